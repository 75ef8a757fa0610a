/*
 * Serves as the BepInEx entry point that brings up the whole host. Awake sets the log and
 * preferences first, since everything after relies on them. It then applies the theme and language
 * and starts Hooks. Each feature is attached through Start, so one that throws is logged under its
 * name and the rest still come up. Last, it hands the pages to Window and creates the persistent
 * object that carries Deck, which begins its per-frame work only after every part has been
 * attached.
 */
using AllInOneHost.Features;
using AllInOneHost.Game;
using AllInOneHost.Pilot;
using AllInOneHost.Pages;
using AllInOneHost.Ui;
using AllInOneHost.Guards;
using BepInEx;
using BepInEx.Logging;
using System;
using UnityEngine;

namespace AllInOneHost
{
    [BepInPlugin(Guid, Title, Version)]
    public sealed class HostPlugin : BaseUnityPlugin
    {
        public const string Guid = "AllInOneHost";
        public const string Title = "All In One Host";
        public const string Version = "1.0.0";

        internal static ManualLogSource Journal;
        internal static Prefs Prefs;

        void Awake()
        {
            // This must be set before any Start call, because Start's error path logs through it.
            Journal = Logger;
            Prefs = new Prefs(Config);
            Opt.Bind(Config);
            // Theme and language are applied once from the saved values here, and SettingChanged
            // handles later edits while the game runs.
            Palette.Apply(Prefs.Theme.Value);
            Tr.Use(Prefs.Language.Value);
            Prefs.Language.SettingChanged += (s, e) => Tr.Use(Prefs.Language.Value);
            Prefs.Theme.SettingChanged += (s, e) =>
            {
                Palette.Apply(Prefs.Theme.Value);
            };

            Hooks.Start();
            // Each part does its own reaching, so a step the game has renamed
            // drops out alone and the rest of the host comes up behind it.
            Start("Lobby watch", Watchman.Attach);
            Start("Their Mods", ModList.InstallGate);
            Start("Mod rules", ModRules.Attach);
            Start("Cart list", Game.Carts.Attach);
            Start("Object lists", Game.Census.Attach);
            Start("Extraction Control", PadControl.Attach);
            Start("Run tools", RunTools.Attach);
            Start("Lobby return", LobbyReturn.Attach);
            Start("Infinite Cart Storage", CartBank.Attach);
            Start("Spawn", Maker.Attach);
            Start("Load watch", Strain.Attach);
            Start("Lobby status", Board.Attach);
            Start("Powers", Powers.Attach);
            Start("No Aggro Enemies", Calm.Attach);
            Start("Tumble Wings", TumbleWings.Attach);
            Start("Carry Player On Back", CarryOnBack.Attach);
            Start("Ghost Pilot", Ghost.Attach);
            Start("Lobby", Entrance.Attach);
            Start("Inventory", Pockets.Attach);
            Start("Eyes", Eyes.Attach);
            Start("Third Person", Chase.Attach);
            Start("Noise Suppression", Hush.Attach);
            Start("Cosmetic Tokens", Tokens.Attach);
            Start("Voice moderation", Voices.Attach);
            Start("Upgrades", Upgrades.Attach);
            Start("Batteries and weapons", Arsenal.Attach);
            Start("Cart rules", CartRules.Attach);
            Start("Hauler", CartHauler.Attach);
            Start("Reveal Valuables", Survey.Attach);
            Start("Level rules", LevelRules.Attach);
            Start("Late join", Latecomer.Attach);
            Start("Game fixes", Mending.Attach);
            Start("Cosmetics On Map", BoxScatter.Attach);
            Start("Claim Cosmetic Boxes In Shop", ShopClaim.Attach);
            Start("Crush List", CrushList.Attach);
            Start("Auto Recharge", Recharge.Attach);
            Start("Enemy Orbs", Orbs.Attach);
            Start("Mentalist watch", Floaters.Attach);
            Start("Level end", LevelExit.Attach);
            Start("Box cooldown", Liftoff.Attach);
            Start("Grab beams", Beams.Attach);
            Start("Slot keeper", SlotKeeper.Attach);
            Start("Box health bar", BoxBar.Attach);
            Start("Frame meter", Meter.Attach);
            Start("Chores", Rounds.Attach);
            Start("Overlays", Overlays.Attach);
            Start("Header emblem", Crest.Prepare);

            // The pages are assigned after every Attach call and before Deck exists, so the window
            // has them from its first frame.
            Window.Pages = Book.All();

            var holder = new GameObject("AllInOneHost.Deck");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps Deck alive across scene loads.
            holder.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(holder);
            holder.AddComponent<Deck>();

            // The summary reports how many hooks Hooks placed and how many it missed, for example
            // "40 hooks placed, 2 missing".
            Journal.LogInfo(Title + " " + Version + " ready: " + Hooks.Placed
                + " hooks placed, " + Hooks.Missed
                + " missing. Window key: " + Prefs.MenuKey.Value);
        }

        // What this adds is a named line when a part comes down, instead of
        // the same message with a stack and no name.
        static void Start(string part, Action attach)
        {
            // Only exceptions thrown during attach are caught. The logged exception text includes
            // its stack, and startup goes on with the next part.
            try { attach(); }
            catch (Exception e) { Journal.LogError(part + " could not start: " + e); }
        }

        void OnApplicationQuit()
        {
            // Opt's pending values are written out when the game quits.
            Opt.Flush(true);
        }
    }
}
