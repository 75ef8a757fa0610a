/*
 * Binds the Players section: upgrade amounts, sharing and caps, carrying players, auto revive and
 * its spots, god mode, the crown, mod-list sharing and anti-cheat words, the voice monitor,
 * per-player volumes and the Players Panel's saved place. Besides the plain entries, Bind attaches
 * SwapReviveHealth to the Use Percent switch. Turning percent mode on parks the fixed revive
 * health in a second entry, and turning it off brings that value back. Several string entries hold
 * comma-separated lists or records kept as text.
 */
using BepInEx.Configuration;

using UnityEngine;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>Upgrades, players and the rest of the crew.</summary>
        internal static class Team
        {
            /// <summary>
            /// How many levels the All Upgrades +N buttons give, from 1 to 1000, 20 by default.
            /// </summary>
            internal static ConfigEntry<int> UpgradeAmount;
            internal static ConfigEntry<bool> Sharing;
            /// <summary>Upgrades that sharing skips, as a list of names.</summary>
            internal static ConfigEntry<string> SharingSkips;
            /// <summary>
            /// CapOn turns the limits on, and LeaverLoot is a separate switch that shares this
            /// line.
            /// </summary>
            internal static ConfigEntry<bool> CapOn, LeaverLoot;
            /// <summary>
            /// 0 means no overall limit; any value from 1 to 100 is the highest level for every
            /// upgrade.
            /// </summary>
            internal static ConfigEntry<int> CapLevel;
            /// <summary>The per-upgrade limits, as Name:Level pairs.</summary>
            internal static ConfigEntry<string> CapPerUpgrade;

            internal static ConfigEntry<bool> Carry;
            /// <summary>
            /// From 1 to 20, with 20 as both the default and the top.
            /// </summary>
            internal static ConfigEntry<int> CarryMax;
            /// <summary>
            /// CarryHeight is metres above the carrier's feet, from 0.6 to 3. CarryHold is seconds
            /// a key must be held, from 0 to 3, and 0 acts at once.
            /// </summary>
            internal static ConfigEntry<float> CarryHeight, CarryHold;
            /// <summary>
            /// Defaults are X, C and R.
            /// </summary>
            internal static ConfigEntry<KeyCode> CarryKey, CarryLockKey, RideKey;
            internal static ConfigEntry<bool> Revive;
            internal static ConfigEntry<bool> ReviveSpots;
            internal static ConfigEntry<bool> ReviveByPercent;
            /// <summary>
            /// From 1 to 500 and never above the player's own maximum; SwapReviveHealth sets it to
            /// 1 while percent mode is on.
            /// </summary>
            internal static ConfigEntry<int> ReviveHealth;
            /// <summary>
            /// Share of maximum health from 1 to 100; 50 gives a player with 200 maximum health 100
            /// on revive.
            /// </summary>
            internal static ConfigEntry<int> RevivePercent;
            /// <summary>The health value kept aside while the percent mode is on; given back when it is switched off.</summary>
            internal static ConfigEntry<int> ReviveHealthBefore;
            /// <summary>
            /// Seconds from 1 to 60 before Auto Revive brings a player back.
            /// </summary>
            internal static ConfigEntry<float> ReviveDelay;
            /// <summary>
            /// Held to RevivePlaces; an unknown value reads back as InPlace, the first entry.
            /// </summary>
            internal static ConfigEntry<string> RevivePlace;
            /// <summary>
            /// These places are read through ReviveSpots; by default the truck and extraction spots
            /// are on and the cart and host spots are off.
            /// </summary>
            internal static ConfigEntry<bool> SpotTruck, SpotExtraction, SpotCart, SpotHost;
            internal static ConfigEntry<float> KillLoopStep;
            internal static ConfigEntry<bool> GodTopUp, GodRevive;
            /// <summary>
            /// A Steam id kept as text, empty when nobody holds the crown.
            /// </summary>
            internal static ConfigEntry<string> CrownedId;

            internal static ConfigEntry<bool> ShareMods;
            internal static ConfigEntry<bool> AntiCheat;
            /// <summary>Comma-separated words that mark a mod as forbidden.</summary>
            internal static ConfigEntry<string> MarkWords;
            internal static ConfigEntry<bool> AntiCheatNotify;
            internal static ConfigEntry<bool> LoudnessWatch;
            /// <summary>
            /// Loud is a level from 0.05 to 1; the default 0.12 sits between talking and shouting.
            /// Fall is how far the peak drops each second, so at 0.05 a peak of 0.25 is back at
            /// 0.10 after three seconds.
            /// </summary>
            internal static ConfigEntry<float> VoiceLoud, VoiceFall;

            /// <summary>Steam id, volume, mute and filter per player; the host's own copy.</summary>
            internal static ConfigEntry<string> VolumeHost;
            /// <summary>The same list as a guest, only on this PC.</summary>
            internal static ConfigEntry<string> VolumeGuest;
            /// <summary>Where the Players Panel was left; written when it is dragged.</summary>
            internal static ConfigEntry<float> PanelLeft, PanelTop, PanelWidth, PanelHeight;
            /// <summary>
            /// Off leaves the panel resizable from its corner; on keeps the saved size.
            /// </summary>
            internal static ConfigEntry<bool> PanelLock;

            /// <summary>Where a dead player comes back.</summary>
            internal static readonly string[] RevivePlaces = ["InPlace", "Truck", "Extraction", "Me"];

            internal static void Bind()
            {
                UpgradeAmount = Whole("Players", "Upgrade Amount", 20, 1, 1000, "Levels of each upgrade that the All Upgrades +N buttons hand out.");
                Sharing = On("Players", "Sharing Upgrades", true, "Any upgrade one player gets is given to every other player too. Do not run it next to another upgrade-sharing mod.");
                SharingSkips = Text("Players", "Sharing Upgrades Skip", "", "Upgrades that are never shared, comma separated (Health, Stamina, ExtraJump, Launch, TumbleClimb, ...).");
                CapOn = On("Players", "Upgrade Cap", false, "Turns the per-upgrade limits on. The host holds them for every player, with or without the mod.");
                CapLevel = Whole("Players", "Upgrade Cap Level", 0, 0, 100, "Highest level any upgrade may reach. 0 means no limit.");
                // Name:Level pairs, comma separated; empty by default, so no upgrade has its own
                // limit.
                CapPerUpgrade = Text("Players", "Upgrade Cap Per Upgrade", "", "Limits as Name:Level pairs, comma separated, for example Speed:5, Strength:15.");
                LeaverLoot = On("Players", "Leaver Loot To Truck", false, "When a player drops out while holding things, those things are set down at the truck.");

                Carry = On("Players", "Carry Player On Back", false, "Host: a player can lift another player, standing or lying, or a dead player's head onto their back with the carry key.");
                CarryMax = Whole("Players", "Carry Player On Back Max Riders", 20, 1, 20, "Host: how many players or heads fit on a single back.");
                CarryHeight = Real("Players", "Carry Player On Back Height", 1.25f, 0.6f, 3f, "Host: metres above the carrier's feet where a rider sits.");
                CarryHold = Real("Players", "Carry Player On Back Hold Time", 0.6f, 0f, 3f, "Your key: seconds a carry key must be held before it acts. 0 acts at once.");
                CarryKey = Button("Players", "Carry Player On Back Key", KeyCode.X, "Your key: lift what you hold or look at onto your back; a rider lifted this way may jump off. Pressed again it sets everyone down.");
                CarryLockKey = Button("Players", "Carry Player On Back Lock Key", KeyCode.C, "Your key: lift somebody onto your back locked in place; they cannot get off until you set them down.");
                RideKey = Button("Players", "Carry Player On Back Ride Key", KeyCode.R, "Your key: hold it while looking at a player to climb onto their back. Hold it again to get off.");
                Revive = On("Players", "Auto Revive", false, "Host: dead players come back on their own after the delay.");
                ReviveDelay = Real("Players", "Auto Revive Delay", 5f, 1f, 60f, "Seconds a player stays dead before Auto Revive brings them back.");
                ReviveSpots = On("Players", "Auto Revive Spots", false, "Host: a dead player's head that reaches one of the ticked places brings that player back.");
                SpotTruck = On("Players", "Revive Spot Truck", true, "A head inside the truck revives its player.");
                SpotExtraction = On("Players", "Revive Spot Extraction", true, "A head on an extraction point revives its player.");
                SpotCart = On("Players", "Revive Spot Cart", false, "A head inside a cart revives its player.");
                SpotHost = On("Players", "Revive Spot Host", false, "A head within two metres of the host revives its player.");
                ReviveHealth = Whole("Players", "Auto Revive Health", 100, 1, 500, "Health a revived player gets, never above their own maximum. Above 100 needs health upgrades.");
                ReviveByPercent = On("Players", "Auto Revive Use Percent", false, "A revived player gets a share of their own maximum health instead of the fixed health.");
                RevivePercent = Whole("Players", "Auto Revive Percent", 50, 1, 100, "Share of the maximum health used while Use Percent is on.");
                // The fixed health stored for the percent mode; written by the mod.
                ReviveHealthBefore = Whole("Players", "Auto Revive Health Saved", 0, 0, 500, "Written by the mod: the health value from before Use Percent was turned on, given back when it goes off.");
                RevivePlace = Pick("Players", "Auto Revive Place", "InPlace", "Where an auto-revived player is put.", RevivePlaces);
                // Attached after both health entries exist. It runs only when Use Percent changes
                // later, not for the value read from the file at startup.
                ReviveByPercent.SettingChanged += (_, _) => SwapReviveHealth();
                KillLoopStep = Real("Players", "Kill Loop Interval", 3f, 0.5f, 30f, "Seconds between each kill and revive of the Kill Loop.");
                GodTopUp = On("Players", "God Mode Full Health", false, "Players with god mode are held at full health. This is what makes god mode work for players without the mod.");
                GodRevive = On("Players", "God Mode Revive", false, "A god mode player who dies anyway is brought back at once.");
                CrownedId = Text("Players", "Crown Holder", "", "Steam id of the player the host crowned. The crown stays with them through restarts until it is given to someone else.");

                ShareMods = On("Players", "Share My Mod List", false, "Lets other players with this mod see the names of your mods in their Mod List. They always see that you run All In One Host.");
                AntiCheat = On("Players", "Anti-Cheat", false, "Marks players whose mod list holds one of the flag words. Only for the host to look at, nobody is kicked.");
                // The default list holds nine words; a mod name that contains any of them marks
                // its player.
                MarkWords = Text("Players", "Anti-Cheat Words", "cheat,hack,trainer,godmode,noclip,flyhack,speedhack,spawner,unlimited", "Comma separated words. A mod name that holds one of them gets the player marked.");
                AntiCheatNotify = On("Players", "Anti-Cheat Notify", false, "Shows a message in the window when a player gets marked.");
                LoudnessWatch = On("Players", "Voice Monitor", false, "Measures how loud each player is, to spot soundboards and screaming.");
                VoiceLoud = Real("Players", "Voice Monitor Loud Threshold", 0.12f, 0.05f, 1f, "Level that counts as too loud. Talking stays under 0.1, shouting reaches 0.15 to 0.25.");
                VoiceFall = Real("Players", "Voice Monitor Peak Fall", 0.05f, 0.005f, 1f, "How quickly the peak level sinks back, per second.");
                // One string for all players, with each player kept as steamid,percent,mute,filter
                // as the description lays out.
                VolumeHost = Text("Players", "Player Volume Host", "", "Host: volume, mute and noise filter per player as steamid,percent,mute,filter; set in the window.");
                VolumeGuest = Text("Players", "Player Volume Guest", "", "As a guest: volume, mute and noise filter per player, only on this PC; set in the window.");
                // The floors of 640 by 420 keep the saved panel size from going below that; left
                // and top start at 0.
                PanelLeft = Real("Players", "Panel Left", 60f, 0f, 8000f, "Saved spot of the Players Panel from the left edge.");
                PanelTop = Real("Players", "Panel Top", 40f, 0f, 8000f, "Saved spot of the Players Panel from the top edge.");
                PanelWidth = Real("Players", "Panel Width", 920f, 640f, 8000f, "Saved width of the Players Panel.");
                PanelHeight = Real("Players", "Panel Height", 720f, 420f, 6000f, "Saved height of the Players Panel.");
                PanelLock = On("Players", "Panel Lock Size", false, "The Players Panel keeps its size. Off gives a grip in its corner to resize it.");
            }

            /// <summary>Keeps the fixed health aside while the percent mode is on and gives it back when it is switched off.</summary>
            private static void SwapReviveHealth()
            {
                // Percent mode on: a fixed health above 1 is parked in ReviveHealthBefore, then
                // the live value is set to 1. With 150 set, turning percent on gives Health 1 and
                // Before 150.
                if (ReviveByPercent.Value)
                {
                    // Skipping a value of 1 means that a call which finds Health already at 1 does
                    // not overwrite the parked value with 1.
                    if (ReviveHealth.Value > 1)
                    {
                        ReviveHealthBefore.Value = ReviveHealth.Value;
                    }
                    ReviveHealth.Value = 1;
                    return;
                }
                // Percent mode off with nothing parked: Health stays at whatever value it holds,
                // which may be 1.
                if (ReviveHealthBefore.Value <= 0)
                {
                    return;
                }
                // To finish the trace, switching off gives Health 150 and Before 0. Each
                // assignment raises a change and stamps the file for Flush.
                ReviveHealth.Value = ReviveHealthBefore.Value;
                ReviveHealthBefore.Value = 0;
            }
        }
    }
}
