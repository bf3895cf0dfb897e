/*
 * Answers key-down and key-held checks that try Unity's legacy Input first and, after it throws
 * InvalidOperationException once, switch for good to the new Input System reached through
 * reflection. All state is static: a flag records that the legacy backend failed, and the
 * reflected Keyboard.current property, the indexer and the Key enum are looked up once and reused
 * on every later call.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Input that works whichever Unity input backend the game has.
    ///
    /// When legacy Input is disabled, Input.GetKeyDown throws InvalidOperationException. Once that is
    /// seen, key checks fall back to the new Input System (Keyboard.current) through reflection.
    /// </summary>
    internal static class InputCompat
    {
        /// <summary>
        /// Once set this is never cleared, so a single failure routes every later check to
        /// reflection.
        /// </summary>
        private static bool _legacyBroken;
        private static bool _newInitTried;
        private static bool _newErrorLogged;
        private static PropertyInfo _keyboardCurrent, _keyboardIndexer;
        private static Type _keyEnum;

        /// <summary>
        /// Down is true only on the frame the key is pressed; GetKey stays true while it is held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Check(key, false);
        public static bool GetKey(KeyCode key) => Check(key, true);

        private static bool Check(KeyCode key, bool held)
        {
            if (!_legacyBroken)
            {
                try { return held ? Input.GetKey(key) : Input.GetKeyDown(key); }
                catch (InvalidOperationException e)
                {
                    _legacyBroken = true;
                    Plugin.Log.LogWarning("[LobbyWarden] Legacy Input is disabled (" + e.Message
                        + "). Switching to the new Input System.");
                }
            }
            // Also reached on the very call that first detects the failure, so that key press is
            // still answered.
            return NewInputCheck(key, held);
        }

        private static bool NewInputCheck(KeyCode key, bool held)
        {
            try
            {
                // The lookup runs once; if the types are missing, every later call returns false
                // at the null check below without logging again.
                if (!_newInitTried)
                {
                    _newInitTried = true;
                    Type kb = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    _keyEnum = Type.GetType("UnityEngine.InputSystem.Key, Unity.InputSystem");
                    if (kb == null || _keyEnum == null)
                    {
                        Plugin.Log.LogError(
                            "[LobbyWarden] New Input System not found - key presses cannot be detected.");
                        return false;
                    }
                    _keyboardCurrent = kb.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    // The indexer is the property named "Item" that takes a Key value.
                    _keyboardIndexer = kb.GetProperty("Item", new[] { _keyEnum });
                }
                if (_keyboardCurrent == null || _keyboardIndexer == null) return false;
                object keyboard = _keyboardCurrent.GetValue(null, null);
                if (keyboard == null) return false;

                string name;
                // KeyCode names are mapped to Key names, for example Alpha1 to Digit1 and Keypad5
                // to Numpad5; other names such as Space pass through unchanged.
                if (key == KeyCode.Return) name = "Enter";
                else if (key == KeyCode.KeypadEnter) name = "NumpadEnter";
                else if (key == KeyCode.LeftControl) name = "LeftCtrl";
                else if (key == KeyCode.RightControl) name = "RightCtrl";
                else if (key.ToString().StartsWith("Alpha")) name = "Digit" + key.ToString().Substring(5);
                else if (key.ToString().StartsWith("Keypad")) name = "Numpad" + key.ToString().Substring(6);
                else name = key.ToString();
                // A name with no matching Key returns false here instead of making Enum.Parse
                // throw.
                if (!Enum.IsDefined(_keyEnum, name)) return false;

                object keyControl = _keyboardIndexer.GetValue(keyboard, new[] { Enum.Parse(_keyEnum, name) });
                if (keyControl == null) return false;
                // A held check reads isPressed, a down check reads wasPressedThisFrame.
                PropertyInfo p = keyControl.GetType().GetProperty(held ? "isPressed" : "wasPressedThisFrame");
                return p != null && (bool)p.GetValue(keyControl, null);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a failure that repeats every frame does not
                // flood the log.
                if (!_newErrorLogged)
                {
                    _newErrorLogged = true;
                    Plugin.Log.LogError("[LobbyWarden] New Input System check failed: " + e.Message);
                }
                return false;
            }
        }
    }
}
