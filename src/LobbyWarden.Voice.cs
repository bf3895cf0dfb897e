using System.Collections.Generic;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Everyone's voice level as the host hears it — smoothed, with a held peak and how long
    /// it has stayed loud.
    /// </summary>
    internal static class Voice
    {
        internal class Info
        {
            public float Level, Peak;
            public string Name = "";
            public float LoudFor;
        }
        internal static readonly Dictionary<string, Info> ByPlayer = new Dictionary<string, Info>();

        internal static void Tick(float dt)
        {
            try
            {
                if (!Cfg.VoiceMonitor.Value || !Game.IsHost()) return;
                float loud = Cfg.VoiceLoudThreshold.Value, decay = Cfg.VoicePeakDecay.Value;
                foreach (var p in Game.Players())
                {
                    if (p == null) continue;
                    var id = Extras.SteamId(p); if (string.IsNullOrEmpty(id)) continue;
                    var vc = Game.Get<object>(p, "voiceChat", null); if (vc == null) continue;
                    float clip = Game.Get<float>(vc, "clipLoudness", 0f);
                    if (!ByPlayer.TryGetValue(id, out var inf)) { inf = new Info(); ByPlayer[id] = inf; }
                    inf.Name = Game.NameOf(p);
                    // Smoothed a little, and for how long the peaks are held
                    inf.Level = Mathf.Lerp(inf.Level, clip, 0.3f);
                    // The peak falls by decay per second but never below the current level.
                    inf.Peak = Mathf.Max(inf.Peak - decay * dt, inf.Level);
                    // LoudFor goes back to 0 on the first tick at or below the threshold.
                    inf.LoudFor = inf.Level > loud ? inf.LoudFor + dt : 0f;
                }
            }
            catch { }
        }

        internal static void Reset()
        {
            // Level and Name are kept, and entries are never removed.
            foreach (var kv in ByPlayer) { kv.Value.Peak = 0f; kv.Value.LoudFor = 0f; }
        }
    }
}
