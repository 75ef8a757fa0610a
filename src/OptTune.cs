/*
 * Binds two sections: Performance, with the physics tuning values, sleeping of distant loot and a
 * teleport log, and Hotkeys, with the global keybinds. All entries are plain bound values with
 * ranges or key codes, and only Slot Viewer has a key out of the box.
 */
using BepInEx.Configuration;

using UnityEngine;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>Performance (physics) and developer logging.</summary>
        internal static class Tune
        {
            /// <summary>
            /// Physics turns the tuning values on; SleepFar and TeleportLog are separate switches.
            /// </summary>
            internal static ConfigEntry<bool> Physics, SleepFar, TeleportLog;
            internal static ConfigEntry<float> SleepThreshold, MaxDelta, TickRate, SleepDistance;
            internal static ConfigEntry<int> Solver, Velocity;

            internal static void Bind()
            {
                Physics = On("Performance", "Physics Tuning", true, "Lighter physics for levels full of loot: objects rest sooner and the solver does fewer passes.");
                // The ranges keep the values close to the game's own: sleep threshold 0.005 to
                // 0.3, max delta 0.05 to 0.333, solver passes 1 to 12, velocity passes 1 to 8 and
                // tick rate 20 to 60.
                SleepThreshold = Real("Performance", "Sleep Threshold", 0.12f, 0.005f, 0.3f, "How still an object must be before it may rest. The game uses 0.005. Higher gives a calmer scene.");
                MaxDelta = Real("Performance", "Max Delta", 0.1f, 0.05f, 0.333f, "Most physics catch-up after a slow frame. The game uses 0.333.");
                Solver = Whole("Performance", "Solver Iterations", 4, 1, 12, "Physics solver passes. The game uses 6. Lower is cheaper.");
                Velocity = Whole("Performance", "Velocity Iterations", 1, 1, 8, "Velocity solver passes. The game uses 1.");
                // At 50 steps per second each physics step lasts 0.02 s; at 60 it lasts about
                // 0.0167 s.
                TickRate = Real("Performance", "Tick Rate", 50f, 20f, 60f, "Physics steps per second. The game uses 50.");
                SleepFar = On("Performance", "Sleep Distant Objects", true, "Loot far from every player is put to rest to save CPU.");
                // From 8 to 120 metres, measured from every player; used with SleepFar on.
                SleepDistance = Real("Performance", "Sleep Distance", 50f, 8f, 120f, "Metres from every player before Sleep Distant Objects puts loot to rest.");
                TeleportLog = On("Performance", "Teleport Log", false, "Writes whether each teleported player really arrived. Helps to find mods that pull players back.");
            }
        }

        /// <summary>Global keybinds.</summary>
        internal static class Keys
        {
            internal static ConfigEntry<KeyCode> Fly, Noclip, DeleteTarget, God, OneShot, MaxUpgrades, Overlay, PlayersPanel, SlotViewer, ThirdPerson;

            internal static void Bind()
            {
                // KeyCode.None is the default for every key except Slot Viewer's G, so those
                // actions have no key until one is chosen.
                Fly = Button("Hotkeys", "Fly", KeyCode.None, "Turns flying on or off.");
                Noclip = Button("Hotkeys", "Noclip", KeyCode.None, "Turns noclip on or off: move through walls.");
                DeleteTarget = Button("Hotkeys", "Delete Target", KeyCode.None, "Host: removes the object you are looking at.");
                God = Button("Hotkeys", "God Mode", KeyCode.None, "Turns your god mode on or off.");
                OneShot = Button("Hotkeys", "One-Shot", KeyCode.None, "Turns one-shot enemies on or off.");
                MaxUpgrades = Button("Hotkeys", "Max Upgrades", KeyCode.None, "Gives you the Upgrade Amount of every upgrade.");
                Overlay = Button("Hotkeys", "Overlay", KeyCode.None, "Shows or hides the performance overlay.");
                PlayersPanel = Button("Hotkeys", "Players Panel", KeyCode.None, "Opens or closes the Players Panel on its own.");
                SlotViewer = Button("Hotkeys", "Slot Viewer", KeyCode.G, "Shows or hides the small window with every player's slots.");
                ThirdPerson = Button("Hotkeys", "Third Person", KeyCode.None, "Turns third person on or off.");
            }
        }
    }
}
