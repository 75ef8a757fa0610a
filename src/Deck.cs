/*
 * Runs the host window's open and closed state, along with the keyboard and mouse input that
 * drives it. Open saves the cursor state, and Hide restores it unless another tool still wants the
 * mouse. Every frame, Update advances the window's animations and holds the player still while the
 * window or such a tool is open. Key presses from OnGUI and mouse buttons from the input system
 * share one held-key set. A repeated press fires only once, and presses are ignored while a text
 * field is focused. Presses either toggle the window or go on to Hub, which also gets the fixed,
 * late and GUI callbacks.
 */
using AllInOneHost.Features;
using AllInOneHost.Ui;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost
{
    internal sealed class Deck : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake. All the static members work without it.
        /// </summary>
        internal static Deck Instance;
        internal static bool Shown;
        /// <summary>
        /// Written by Open and RememberMouse and read back by GiveMouseBack. Because Open returns
        /// early when already shown, the freed cursor is never saved over the player's own state.
        /// </summary>
        static CursorLockMode lockBefore;
        static bool visibleBefore;

        void Awake()
        {
            Instance = this;
        }

        internal static void Toggle()
        {
            if (Shown)
                Hide();
            else
                Open();
        }

        internal static void Open()
        {
            if (Shown) return;

            Shown = true;
            lockBefore = Cursor.lockState;
            visibleBefore = Cursor.visible;
            Window.Restore();
            Window.Raise();
        }

        // The tools that put the cursor to work for themselves (free-look,
        // third person, binoculars) ask for it back here.
        internal static Func<bool> OtherNeedsMouse = () => false;

        internal static void Hide()
        {
            if (!Shown) return;
            Shown = false;
            // Clearing the Kit state matters because Keys and MouseKey drop every press while
            // InField is true, so a field left focused would block the menu key.
            Kit.Active = null;
            Kit.Capturing = null;
            Kit.Unfocus();
            Kit.InField = false;
            // The tools with their own mouse decide for themselves. The
            // window does not close them.
            if (OtherNeedsMouse()) return;
            GiveMouseBack();
        }

        internal static void GiveMouseBack()
        {
            Cursor.lockState = lockBefore;
            Cursor.visible = visibleBefore;
        }

        internal static void TakeMouse()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal static void RememberMouse()
        {
            lockBefore = Cursor.lockState;
            visibleBefore = Cursor.visible;
        }

        void Update()
        {
            // Animations and the theme run while the window is shut.
            Motion.StepAll(Time.unscaledDeltaTime);
            Palette.Advance();
            Shelf.Advance();
            Glyphs.EachFrame();
            // At 60 frames a second this runs about every five seconds.
            if (Time.frameCount % 300 == 0) Glaze.Sweep();

            // The player has to be held still every frame the window is open.
            if (Shown || OtherNeedsMouse()) HoldPlayer(Shown);
            MouseKeys();
            Hub.Tick();
        }

        // The middle button and the thumb buttons.
        static void MouseKeys()
        {
            var m = UnityEngine.InputSystem.Mouse.current;
            if (m == null) return;
            MouseKey(m.middleButton, KeyCode.Mouse2);
            MouseKey(m.backButton, KeyCode.Mouse3);
            MouseKey(m.forwardButton, KeyCode.Mouse4);
        }

        static void MouseKey(UnityEngine.InputSystem.Controls.ButtonControl button, KeyCode code)
        {
            if (button == null) return;
            // The release is handled before the press check. Down.Add refusing a code already held
            // stops a held button from firing again.
            if (button.wasReleasedThisFrame) Down.Remove(code);
            if (!button.wasPressedThisFrame) return;
            // A press caught by Kit is never added to Down.
            if (Kit.CatchMouse(code)) return;
            if (!Down.Add(code)) return;
            if (Kit.InField || GameIsTyping()) return;
            if (code == HostPlugin.Prefs.MenuKey.Value) { Toggle(); return; }
            Hub.Key(code);
        }

        void FixedUpdate()
        {
            Hub.Step();
        }

        void LateUpdate()
        {
            // The cursor is freed again after the game's own Update has run, in case that code
            // locked it.
            if (Shown || OtherNeedsMouse()) TakeMouse();
            Hub.Late();
        }

        static void HoldPlayer(bool stillCamera)
        {
            try
            {
                var gd = GameDirector.instance;
                // Nothing is held during a level load.
                if (gd != null && gd.currentState == GameDirector.gameState.Load)
                    return;
                var pc = PlayerController.instance;
                // The short timeouts lapse soon after holding stops, because they are renewed each
                // frame only while the window or a tool is open.
                if (pc != null) pc.InputDisable(0.1f);
                var im = InputManager.instance;
                if (im != null)
                {
                    if (stillCamera) im.DisableAiming(0.2f);
                    // The empty list means no control is exempt while typing in a field.
                    if (Kit.InField) im.DisableControlsExcept(0.1f, NothingAllowed);
                }
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogDebug("hold player: " + e.Message);
            }
        }

        internal static bool GameIsTyping()
        {
            // If the game call throws, the answer is "not typing", so keys still work.
            try { return !SemiFunc.NoTextInputsActive(); }
            catch { return false; }
        }

        void OnGUI()
        {
            // A lower depth draws in front of GUI with a higher depth.
            GUI.depth = -40;
            Event e = Event.current;
            // OnGUI runs for several events each frame, so this is limited to the Layout event to
            // run once per frame.
            if (e.type == EventType.Layout)
                Kit.TypingFrame();
            // Kit gets the event first, so capturing a key binding takes precedence over the menu
            // key and Hub.
            if (Kit.Catch(e)) return;
            Keys(e);
            Hub.Gui();
            if (!Shown) return;
            TakeMouse();
            try { Window.Paint(); }
            catch (System.Exception x) { HostPlugin.Journal.LogError("window: " + x); }
        }

        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        static readonly List<InputKey> NothingAllowed = new List<InputKey>();

        static void Keys(Event e)
        {
            if (e.type == EventType.KeyUp) { Down.Remove(e.keyCode); return; }
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            if (!Down.Add(e.keyCode)) return;
            if (Kit.InField || GameIsTyping()) return;

            if (e.keyCode == HostPlugin.Prefs.MenuKey.Value)
            {
                Toggle();
                // Consuming the event keeps later GUI code from also acting on the menu key.
                e.Use();
                return;
            }
            Hub.Key(e.keyCode);
        }

        // Is the key held down.
        internal static bool IsDown(KeyCode k) => k != KeyCode.None && Down.Contains(k);

        /// <summary>
        /// Releases that happen while unfocused may never arrive, so clearing here stops keys from
        /// staying held.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (!focus) Down.Clear(); }
    }
}
