/*
 * Binds the Level section. It covers starting values for the level and cash boxes, the Fill
 * top-up, extraction control, the crush list display, respawn and machine speed, charging and
 * healing, upgrades and cosmetic boxes on the map, and the grenade and shotgun switches. Each
 * field is a plain bound entry. The only fixed data is the CrushFonts list, which limits the Crush
 * List Font entry. Bind attaches no handlers and links no entries, so each value stands on its
 * own.
 */
using BepInEx.Configuration;

using Photon.Pun;

using UnityEngine;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>Level, enemies, hauler, and the ends of a level.</summary>
        internal static class Run
        {
            /// <summary>
            /// LevelTarget and CashK are starting values for input boxes. CashK counts thousands,
            /// so the default 1000 stands for 1,000,000 dollars, and the top of 2,000,000 stands
            /// for two billion.
            /// </summary>
            internal static ConfigEntry<int> LevelTarget, CashK;
            /// <summary>
            /// FillCash counts plain dollars up to 2,000,000,000, just under int's maximum of
            /// 2,147,483,647, so the whole range fits an int entry. FillPerRarity multiplies by
            /// each ticked rarity: with 1 and four rarities, one Fill adds four boxes.
            /// </summary>
            internal static ConfigEntry<int> FillCash, FillPerRarity, FillMost;
            /// <summary>
            /// Comma-separated rarity names; an empty string means Fill adds cash only.
            /// </summary>
            internal static ConfigEntry<string> FillRarities;
            /// <summary>
            /// Both in metres: FillHeight from 0.5 to 30, and FillSpacing, the gap between boxes,
            /// from 0 to 0.5.
            /// </summary>
            internal static ConfigEntry<float> FillHeight, FillSpacing;
            /// <summary>
            /// PadControl turns press-to-send extraction on. The other Pad switches change how it
            /// behaves and are bound as separate entries.
            /// </summary>
            internal static ConfigEntry<bool> PadControl, PadHostOnly, PadPressCancel, PadEarly, PadBar;
            /// <summary>
            /// 0 waits for a press; any other value, up to 300, is the number of seconds at the
            /// goal before the haul leaves.
            /// </summary>
            internal static ConfigEntry<int> PadAutoAfter;
            /// <summary>The crush list of the running extraction.</summary>
            internal static ConfigEntry<bool> Crush, CrushPlayers, CrushEnemies;
            /// <summary>Metres from the active point; 0 shows it everywhere.</summary>
            internal static ConfigEntry<int> CrushRange;
            /// <summary>Distance of the list below the energy number.</summary>
            internal static ConfigEntry<int> CrushPosition;
            /// <summary>Place of the list; negatives mean standard spot.</summary>
            internal static ConfigEntry<float> CrushX, CrushY;
            /// <summary>Scale and font of the list.</summary>
            internal static ConfigEntry<float> CrushText;
            /// <summary>
            /// Held to CrushFonts by Pick, so a font name outside the list reads back as Default,
            /// the list's first entry.
            /// </summary>
            internal static ConfigEntry<string> CrushFont;
            /// <summary>The font names the list may use.</summary>
            internal static readonly string[] CrushFonts =
            [
                "Default", "Arial", "Verdana", "Segoe UI", "Georgia", "Consolas",
                "Courier New", "Impact", "Trebuchet MS", "Times New Roman", "Comic Sans MS"
            ];
            /// <summary>1 is the game's own pace; bigger means shorter waits between respawns.</summary>
            internal static ConfigEntry<float> EnemyReturnRate;
            /// <summary>Every valuable counts as discovered from the start of a level.</summary>
            internal static ConfigEntry<bool> RevealValuables;
            /// <summary>The map choice is used for every next level, until it is chosen again or taken away.</summary>
            internal static ConfigEntry<bool> KeepMapChoice;
            /// <summary>The charging station never runs out.</summary>
            internal static ConfigEntry<bool> StationInfinite;
            /// <summary>Every battery item is kept full.</summary>
            internal static ConfigEntry<bool> InfiniteBattery;
            /// <summary>Players near the charging station regain health over time.</summary>
            internal static ConfigEntry<bool> StationHeals;
            /// <summary>
            /// Health per second from 1 to 100, given within HealRange metres. With the defaults of
            /// 10 and 3, a player two metres from the station gets 10 health each second.
            /// </summary>
            internal static ConfigEntry<int> HealRate;
            internal static ConfigEntry<float> HealRange;
            /// <summary>Battery items in the truck are charged by themselves.</summary>
            internal static ConfigEntry<bool> Recharge, RechargeInLevels, RechargeTruckOnly;
            /// <summary>Once per visit per item, and a log line per charge.</summary>
            internal static ConfigEntry<bool> RechargeOnce, RechargeLog;
            /// <summary>
            /// Comma-separated item names, Rubber Duck by default; the description says the
            /// window's item switches set it.
            /// </summary>
            internal static ConfigEntry<string> RechargeSkip;
            /// <summary>A few upgrade pickups lie around on each level.</summary>
            internal static ConfigEntry<bool> MapUpgrades, MapUpgradesRandom;
            /// <summary>
            /// From 1 to 40. With the random switch on, it is the upper end of each level's roll.
            /// </summary>
            internal static ConfigEntry<int> MapUpgradesCount;
            /// <summary>
            /// Comma-separated upgrade names; the default holds the single name MapPlayerCount.
            /// </summary>
            internal static ConfigEntry<string> MapUpgradesSkip;
            /// <summary>1 is the game's own pace; bigger means a faster machine.</summary>
            internal static ConfigEntry<float> MachineSpeed;
            /// <summary>A player who dies in the shop comes back by themselves.</summary>
            internal static ConfigEntry<bool> ShopRevive;
            /// <summary>Cosmetic boxes put in the shop's extraction are claimed, as in a level.</summary>
            internal static ConfigEntry<bool> ShopBoxes;
            /// <summary>
            /// Seconds from 1 to 60, 13 by default; used together with ShopRevive.
            /// </summary>
            internal static ConfigEntry<float> ShopReviveDelay;
            /// <summary>How many cosmetic boxes a level holds, and how their rarity is drawn.</summary>
            internal static ConfigEntry<bool> MapBoxes, MapBoxWeights;
            /// <summary>
            /// Both run from 0 to 10 and default to 1, so out of the box every level gets exactly
            /// one box.
            /// </summary>
            internal static ConfigEntry<int> MapBoxMin, MapBoxMax;
            /// <summary>
            /// Each weight runs from 0 to 100. The defaults 60, 25, 12 and 3 add up to 100, and a
            /// weight of 0 takes its rarity out of the draw.
            /// </summary>
            internal static ConfigEntry<int> WeightCommon, WeightUncommon, WeightRare, WeightLegendary;

            /// <summary>Grenades and the shotgun.</summary>
            internal static ConfigEntry<bool> GrenadeChain, ShotgunOneShot, ShotgunNoBattery;
            /// <summary>Bought items come back at the next level unless really used.</summary>
            internal static ConfigEntry<bool> KeepPurchases;
            /// <summary>A Lobby button on the loading screen, turned into Force if loading drags on.</summary>
            internal static ConfigEntry<bool> LoadingLobby;
            /// <summary>Metres a blast reaches to set off other grenades.</summary>
            internal static ConfigEntry<float> GrenadeRadius;
            /// <summary>Most grenades a single blast may set off.</summary>
            internal static ConfigEntry<int> GrenadeMost;

            internal static void Bind()
            {
                LevelTarget = Whole("Level", "Level Number", 20, 1, 999, "Starting value of the Level Number box.");
                CashK = Whole("Level", "Cash", 1000, 0, 2000000, "Starting value of the Cash box, in thousands.");
                FillCash = Whole("Level", "Haul Top-Up Cash", 150000, 0, 2000000000, "Dollars that Fill drops into the extraction.");
                FillPerRarity = Whole("Level", "Haul Top-Up Cosmetics Per Rarity", 1, 0, 100, "Cosmetic boxes of each ticked rarity that Fill adds.");
                FillRarities = Text("Level", "Haul Top-Up Rarities", "Common,Uncommon,Rare,UltraRare", "Cosmetic box rarities that Fill uses, comma separated. Empty means cash only.");
                FillHeight = Real("Level", "Haul Top-Up Height", 2.5f, 0.5f, 30f, "How tall Fill stacks the boxes, in metres.");
                FillSpacing = Real("Level", "Haul Top-Up Spacing", 0.05f, 0f, 0.5f, "Gap left between boxes placed by Fill, in metres.");
                // Every object Fill creates is a physics body, so this cap, from 1 to 2000, bounds
                // what one Fill may add.
                FillMost = Whole("Level", "Haul Top-Up Max Objects", 200, 1, 2000, "Safety limit on objects one Fill may create. Each one is a physics object.");
                PadControl = On("Level", "Extraction Control", true, "On: an extraction waits for a press on the hand button. Off: no button, the game extracts as soon as the goal is met. Works straight away.");
                PadHostOnly = On("Level", "Extraction Control Host Only", false, "Only the host can send or call off the haul. Lifts itself while the host is dead so nothing gets stuck.");
                PadPressCancel = On("Level", "Extraction Control Press To Cancel", true, "A second press before the haul leaves calls it off. Nothing on the plate goes.");
                PadEarly = On("Level", "Extraction Control Early Send", false, "A press may send the haul before the goal. The missing part moves to the next point's goal, or is lost on the last point.");
                // 0 waits for a press. A value such as 30 sends the haul after 30 seconds at the
                // goal, up to 300.
                PadAutoAfter = Whole("Level", "Extraction Control Auto Extract", 0, 0, 300, "Seconds at the goal before the haul leaves by itself. 0 waits for a press.");
                PadBar = On("Level", "Extraction Control Progress Bar", true, "A bar on the button that fills up toward the moment it can be pressed. Only on your screen.");

                Crush = On("Level", "Crush List", true, "A list on screen of everything the active extraction would crush: loot, items, carts, enemies, players. Display only.");
                CrushPlayers = On("Level", "Crush List Players", true, "Players are part of the crush list.");
                CrushEnemies = On("Level", "Crush List Enemies", true, "Enemies are part of the crush list.");
                // 0 removes the distance check; any other value shows the list only within that
                // many metres of the active point, up to 100.
                CrushRange = Whole("Level", "Crush List Range", 0, 0, 100, "The list shows within this many metres of the active point. 0 shows it from anywhere.");
                // -1 is both the default and the bottom of the range, so any stored value below it
                // clamps back to -1, which means self-placed. Dragged positions up to 8000 are
                // kept as they are.
                CrushX = Real("Level", "Crush List Left", -1f, -1f, 8000f, "Where the list was dragged to from the left edge. -1 places it by itself.");
                CrushY = Real("Level", "Crush List Top", -1f, -1f, 8000f, "Where the list was dragged to from the top edge. -1 places it by itself.");
                CrushText = Real("Level", "Crush List Text Size", 1.2f, 0.7f, 2.5f, "Text size of the crush list.");
                CrushFont = Pick("Level", "Crush List Font", "Default", "Font of the crush list: one installed on this PC, or Default.", CrushFonts);
                // From 50 to 300, 75 by default; a larger number places the list further below the
                // energy number.
                CrushPosition = Whole("Level", "Crush List Position", 75, 50, 300, "Distance of the list below your energy number. Low is close, high is further down.");
                // The game's pace of 1 is both the default and the lowest allowed value, so this
                // entry can only speed respawns up, by up to ten times.
                EnemyReturnRate = Real("Level", "Respawn Speed", 1f, 1f, 10f, "How much faster enemies respawn. 1 is the game's pace.");
                RevealValuables = On("Level", "Reveal Valuables", true, "Every valuable counts as discovered and shows on your map from the start of a level. Only your map.");
                KeepMapChoice = On("Level", "Next Map Keep Choice", false, "The picked map is used for every next level, not only the coming one.");
                StationInfinite = On("Level", "Infinite Charge", false, "The charging station never runs out.");
                InfiniteBattery = On("Level", "Infinite Battery", false, "Host: every battery item of every player is kept full all the time.");
                StationHeals = On("Level", "Station Heals", true, "Host: players close to the charging station regain health every second.");
                HealRate = Whole("Level", "Heal Rate", 10, 1, 100, "Health per second that Station Heals gives.");
                HealRange = Real("Level", "Heal Range", 3f, 0.5f, 15f, "Metres from the charging station that Station Heals reaches.");
                Recharge = On("Level", "Auto Recharge", true, "Host: battery items in the truck, also those in a player's slots, are charged by the station by themselves.");
                RechargeInLevels = On("Level", "Auto Recharge In Levels", true, "Also charges in the truck inside a level, not only between levels.");
                RechargeTruckOnly = On("Level", "Auto Recharge Truck Only", true, "Inside a level, only items in the truck or carried by someone in the truck get charged.");
                RechargeOnce = On("Level", "Auto Recharge Once Per Visit", true, "An item charged to full is skipped until it has left the truck or the level changes.");
                RechargeSkip = Text("Level", "Auto Recharge Skip", "Rubber Duck", "Item names that are never charged by themselves, comma separated. Set with the item switches in the window.");
                RechargeLog = On("Level", "Auto Recharge Log", false, "Writes a log line for each charge.");
                MapUpgrades = On("Level", "Upgrades On Map", false, "Hides some upgrade pickups around each level.");
                MapUpgradesCount = Whole("Level", "Upgrades On Map Per Level", 6, 1, 40, "How many upgrade pickups a level or Scatter Now places.");
                MapUpgradesRandom = On("Level", "Upgrades On Map Random Amount", false, "Each level rolls a random count up to the number above.");
                MapUpgradesSkip = Text("Level", "Upgrades On Map Skip", "MapPlayerCount", "Upgrades that never lie on the map, comma separated.");
                // As with Respawn Speed, 1 is the floor, so the machine can only be made faster,
                // up to 25 times.
                MachineSpeed = Real("Level", "Cosmetic Machine Speed", 1f, 1f, 25f, "How much faster the cosmetic machine works through each token. 1 is the game's pace.");
                ShopRevive = On("Level", "Shop Revive", true, "Host: a player who dies in the shop comes back by themselves after the delay.");
                ShopReviveDelay = Real("Level", "Shop Revive Delay", 13f, 1f, 60f, "Seconds a player stays dead in the shop.");
                ShopBoxes = On("Level", "Claim Cosmetic Boxes In Shop", false, "Host: cosmetic boxes put in the shop's extraction are claimed as in a level. The token comes at once for the host and for players with this mod; players without it get none for these boxes (their game pays box tokens only at the end of a level).");
                // Min and Max bound each level's count, and a change is used from the next level
                // on.
                MapBoxes = On("Level", "Cosmetics On Map", true, "Host: each level gets between Min and Max cosmetic boxes. Off leaves it to the game. Used from the next level.");
                MapBoxMin = Whole("Level", "Cosmetics On Map Min", 1, 0, 10, "Fewest cosmetic boxes in a level.");
                MapBoxMax = Whole("Level", "Cosmetics On Map Max", 1, 0, 10, "Most cosmetic boxes in a level.");
                MapBoxWeights = On("Level", "Cosmetics On Map Rarity Weights", false, "The rarity of each box comes from the weights below instead of the game's own roll.");
                WeightCommon = Whole("Level", "Cosmetics Weight Common", 60, 0, 100, "Weight of Common boxes. 0 never picks them.");
                WeightUncommon = Whole("Level", "Cosmetics Weight Uncommon", 25, 0, 100, "Weight of Uncommon boxes. 0 never picks them.");
                WeightRare = Whole("Level", "Cosmetics Weight Rare", 12, 0, 100, "Weight of Rare boxes. 0 never picks them.");
                // Legendary has the smallest default share, 3 of the 100 the four defaults add up
                // to.
                WeightLegendary = Whole("Level", "Cosmetics Weight Legendary", 3, 0, 100, "Weight of Legendary boxes. 0 never picks them.");

                GrenadeChain = On("Level", "Grenade Chain", false, "A grenade blast sets off other grenades close by.");
                // Radius from 1 to 30 metres and at most 1 to 100 grenades per blast; both are
                // read only while Grenade Chain is on.
                GrenadeRadius = Real("Level", "Grenade Chain Radius", 8f, 1f, 30f, "Metres a blast reaches to set off other grenades.");
                GrenadeMost = Whole("Level", "Grenade Chain Max", 10, 1, 100, "Most grenades a single blast may set off.");
                ShotgunOneShot = On("Level", "Shotgun One-Shot", false, "The shotgun kills any enemy with one shot.");
                ShotgunNoBattery = On("Level", "Shotgun No Battery", false, "The shotgun never uses battery.");
                LoadingLobby = On("Level", "Lobby Button While Loading", true, "On the loading screen the host gets a Lobby button. If loading is really stuck, it turns into Force.");
                // Off by default; the description limits it to cases where the bought count drops
                // for some reason other than use.
                KeepPurchases = On("Level", "Keep Purchases", false, "Host: the truck gets every bought item back at the next level unless it was really used (a thrown grenade, a used health pack). Only matters when something other than using lowers the bought count; in the normal game that does not happen.");
            }
        }
    }
}
