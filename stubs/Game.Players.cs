// Stand-in for the game's player classes (global namespace): the avatar, its health, tumble, voice and death head,
// the local controller and grabber. Plain behaviour: hurt kills at 0, death leaves a head, revive brings the body back.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVoiceChat voiceChat;
    public PlayerDeathHead playerDeathHead;
    public string steamID;
    public string playerName;
    public bool isLocal;
    public bool deadSet;

    // Death: the body is disabled and a grabbable head drops where it fell.
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        if (tumble != null) tumble.isTumbling = false;
        var go = new GameObject("Death Head " + playerName);
        go.transform.position = transform.position + Vector3.up * 0.5f;
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhysGrabObject>();
        playerDeathHead = go.AddComponent<PlayerDeathHead>();
        Debug.Log("[game] " + playerName + " died");
    }

    // Back on its feet where the head lies, with a quarter of its health.
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        if (playerDeathHead != null)
        {
            transform.position = playerDeathHead.transform.position;
            Destroy(playerDeathHead.gameObject);
        }
        playerDeathHead = null;
        deadSet = false;
        playerHealth.health = Mathf.Max(1, playerHealth.maxHealth / 4);
        Debug.Log("[game] " + playerName + " revived");
    }
}

public partial class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState { None, Red, Green, Love, Angry, Sad }
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public int maxHealth = 100;
    public bool godMode;
    public EyeOverrideState eyeOverride;
    float _eyeTimer;

    public void Hurt(int damage)
    {
        if (playerAvatar.deadSet || godMode || damage <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath(-1);
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex) => Hurt(damage);

    public void HealOther(int healAmount, bool effect)
    {
        if (playerAvatar.deadSet || healAmount <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void EyeMaterialOverride(EyeOverrideState _state, float _time, int _priority) { eyeOverride = _state; _eyeTimer = _time; }

    void Update()
    {
        if (_eyeTimer > 0f && (_eyeTimer -= Time.deltaTime) <= 0f) eyeOverride = EyeOverrideState.None;
    }
}

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _hurt)
    {
        if (playerAvatar != null && playerAvatar.deadSet) return;
        // The local player stays on its feet while its controller's no-tumble switch is on.
        if (_isTumbling && playerAvatar != null && playerAvatar.isLocal && PlayerController.instance != null && PlayerController.instance.DebugNoTumble) return;
        isTumbling = _isTumbling;
    }
}

// The avatar's voice: how loud its microphone clip is right now (0..1).
public partial class PlayerVoiceChat : MonoBehaviour
{
    public float clipLoudness;
}

public partial class PlayerDeathHead : MonoBehaviour
{
}

// The local player's body.
public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public Collider col;
    public bool DebugEnergy;
    public bool DebugNoTumble;
    public float InputDisableTimer;
    public float EnergyCurrent = 100f;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (InputDisableTimer > 0f) InputDisableTimer -= Time.fixedDeltaTime;
        if (DebugEnergy) EnergyCurrent = 100f;
        if (DebugNoTumble && playerAvatarScript != null && playerAvatarScript.tumble != null) playerAvatarScript.tumble.isTumbling = false;
    }
}

// What the local player holds or looks at.
public partial class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;

    void Awake() { instance = this; }
}
