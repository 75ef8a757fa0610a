/*
 * Declares the player-side settings under Opt.Me as BepInEx ConfigEntry fields and binds all of
 * them in Bind, each under the "Player" section, through the Real, On, Whole, Button, Pick and
 * Text helpers of Opt. The fields are static and stay null until Bind has run, so Bind has to be
 * called before anything reads them. Each call passes a key, a default and a description. Numeric
 * calls also pass two numbers around the default, and Pick calls pass a list of choices.
 * MostExtraSlots ties SlotCount, SlotKeys and the default key table together.
 */
using System.Collections.Generic;

using BepInEx.Configuration;

using UnityEngine;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>Your own character and the tools on it.</summary>
        internal static class Me
        {
            /// <summary>
            /// Fly speed, and the hand-set size of the small slot viewer, which only counts while
            /// SlotViewerFree is on.
            /// </summary>
            internal static ConfigEntry<float> FlySpeed, SlotViewerWidth, SlotViewerHeight;
            internal static ConfigEntry<bool> ExtraSlots, KeepInventory, SlotViewer, SlotViewerFree;
            internal static ConfigEntry<int> SlotCount;
            /// <summary>
            /// One key entry per possible added slot. Index i belongs to slot i + 4, because the
            /// game's own slots are the first three.
            /// </summary>
            internal static ConfigEntry<KeyCode>[] SlotKeys;
            /// <summary>
            /// Bound through Pick with EyeLooks and EyeShows as their choice lists.
            /// </summary>
            internal static ConfigEntry<string> EyeColor, EyeCycle;
            /// <summary>Your own wings: 0 none, 1 blue, 2 pink.</summary>
            internal static ConfigEntry<int> Wings;
            /// <summary>Set once you chose your own wings; until then a host's colour wins.</summary>
            internal static ConfigEntry<bool> WingsChosen;
            /// <summary>
            /// Placement and scale of the painted wings: height on the body, depth behind it, and a
            /// size factor where 1 matches the game.
            /// </summary>
            internal static ConfigEntry<float> WingsHeight, WingsBack, WingsSize;
            /// <summary>Which player wears which wing colour, written by the mod across restarts.</summary>
            internal static ConfigEntry<string> WingsMemory;
            internal static ConfigEntry<bool> ThirdPerson;
            /// <summary>
            /// Third-person camera offsets in metres: behind you, above your eyes, and sideways.
            /// </summary>
            internal static ConfigEntry<float> ThirdDistance, ThirdHeight, ThirdOffset;
            internal static ConfigEntry<bool> Hush, HushNatural, HushMicTest;
            /// <summary>
            /// Noise suppression strength from 0 to 100. 0 removes nothing.
            /// </summary>
            internal static ConfigEntry<int> HushStrength;
            internal static ConfigEntry<bool> TokensAll, TokensSeveral, TokensWholeStack;
            internal static ConfigEntry<string> TokenColors;
            /// <summary>Whole Stack pushed a colour pick aside; given back when it is unticked.</summary>
            internal static ConfigEntry<string> TokenColorsBefore;
            /// <summary>
            /// How many tokens of each chosen colour go in one use. Whole Stack makes the amount
            /// ignored.
            /// </summary>
            internal static ConfigEntry<int> TokenAmount;
            internal static ConfigEntry<bool> Overlay;
            /// <summary>
            /// OverlayX and OverlayY use -1 for "not dragged yet". The lowest value passed for them
            /// is -1 itself, so that value can be stored.
            /// </summary>
            internal static ConfigEntry<float> OverlaySize, OverlayX, OverlayY;
            internal static ConfigEntry<bool> PersonalCap, InfiniteBattery, StandBackUp;
            /// <summary>
            /// Highest level for every own upgrade while PersonalCap is on. 0 means no limit.
            /// </summary>
            internal static ConfigEntry<int> PersonalMax;
            /// <summary>Your own limits per upgrade, as Name:Level pairs, kept in the file when off.</summary>
            internal static ConfigEntry<string> PersonalLimits;
            /// <summary>Most slots that can be added, each with its own key.</summary>
            internal const int MostExtraSlots = 7;

            /// <summary>The eye looks to pick from. None switches the eye look off again.</summary>
            internal static readonly string[] EyeLooks = ["None", "Red", "Green", "Love", "CeilingEye", "Inverted", "Energy"];
            /// <summary>The eye cycles to pick from.</summary>
            internal static readonly string[] EyeShows = ["Off", "RedGreen", "LoveCeiling", "AllFour"];

            /// <summary>
            /// Registers every entry and fills the fields, in declaration-independent order. The
            /// order only matters inside the slot-key loop.
            /// </summary>
            internal static void Bind()
            {
                FlySpeed = Real("Player", "Fly Speed", 10f, 1f, 40f, "Metres per second while flying or in noclip. Holding Shift goes faster.");
                ExtraSlots = On("Player", "Extra Slots", true, "Adds inventory slots after the game's own three. The new bar is built when the next level loads. The host must allow at least as many.");
                // The top of the count is MostExtraSlots, so every slot it can add has a key in
                // SlotKeys.
                SlotCount = Whole("Player", "Slot Count", 1, 1, MostExtraSlots, "How many slots are added on top of the three built-in ones. Used from the next level or a level reload.");
                // Sized by the same constant as the loop below, so no slot is left without an
                // entry.
                SlotKeys = new ConfigEntry<KeyCode>[MostExtraSlots];
                // Needs at least MostExtraSlots keys. If the constant grows past seven,
                // defaultKeys[i] throws IndexOutOfRangeException in the loop.
                KeyCode[] defaultKeys =
                [
                    KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7,
                    KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0
                ];
                for (int i = 0; i < MostExtraSlots; i++)
                {
                    // Worked numbers: i = 0 gives "Slot 4 Key" with Alpha4, and i = 6 gives "Slot
                    // 10 Key" with Alpha0.
                    SlotKeys[i] = Button("Player", "Slot " + (i + 4) + " Key", defaultKeys[i], "Equips or puts away whatever sits in slot " + (i + 4) + ".");
                }
                KeepInventory = On("Player", "Keep Inventory", true, "Slot contents survive death, the truck, the shop and the next level. Things held in the hands still fall.");
                SlotViewer = On("Player", "Slot Viewer", false, "Host: shows what each player carries in their slots, in the Players tab, the Players Panel and the small viewer.");
                SlotViewerFree = On("Player", "Slot Viewer Free Size", false, "Off: the small slot viewer sizes itself to its list. On: the width and height below are used.");
                SlotViewerWidth = Real("Player", "Slot Viewer Width", 232f, 160f, 700f, "Width of the small slot viewer when its size is set by hand.");
                SlotViewerHeight = Real("Player", "Slot Viewer Height", 240f, 120f, 900f, "Height of the small slot viewer when its size is set by hand.");
                // The default "None" is EyeLooks[0], and it switches the look off.
                EyeColor = Pick("Player", "Eye Color", "None", "A lasting eye look on your own character. The game sends it to everybody.", EyeLooks);
                // The default "Off" is EyeShows[0].
                EyeCycle = Pick("Player", "Eye Cycle", "Off", "An eye look that keeps changing on your own character. Off keeps the fixed look.", EyeShows);
                // Default 1 is blue. The range 0 to 2 covers none, blue and pink.
                Wings = Whole("Player", "Tumble Wings", 1, 0, 2, "Your own wings in any lobby: 0 none, 1 blue, 2 pink. Players running this mod see them.");
                WingsChosen = On("Player", "Tumble Wings Own Choice", false, "Set by the window once you choose your own wings. While on, a host cannot change your colour.");
                WingsHeight = Real("Player", "Tumble Wings Height", 0.25f, -0.5f, 1f, "Height of the painted wings on the body. 0.25 sits at the neck, 0 on the back.");
                WingsBack = Real("Player", "Tumble Wings Depth", -0.2f, -0.6f, 0.3f, "Distance of the painted wings behind the body. More negative means further back.");
                WingsSize = Real("Player", "Tumble Wings Size", 1f, 0.4f, 2f, "Size factor of the painted wings. 1 matches the game.");
                WingsMemory = Text("Player", "Tumble Wings Memory", "", "Written by the mod: which Steam ids wear which wing colour, so it lasts through levels and restarts.");
                ThirdPerson = On("Player", "Third Person", false, "Shows your own character from behind. Only on this PC.");
                ThirdDistance = Real("Player", "Third Person Distance", 3.2f, 1f, 8f, "Metres between you and the camera behind you.");
                ThirdHeight = Real("Player", "Third Person Height", 0.6f, -1f, 3f, "Metres the camera floats above your eyes.");
                ThirdOffset = Real("Player", "Third Person Offset", 0f, -2f, 2f, "Sideways camera shift in metres. Positive is to the right.");
                Hush = On("Player", "Noise Suppression", true, "Filters keyboard clicks, fans and other noise out of your own microphone, in any lobby.");
                HushStrength = Whole("Player", "Noise Suppression Strength", 85, 0, 100, "0 removes nothing, 100 removes as much noise as it can.");
                HushNatural = On("Player", "Natural Voice", true, "Keeps soft words and the ends of sentences: the gate stays open while you talk and closes slowly.");
                HushMicTest = On("Player", "Mic Test", false, "Plays your filtered microphone back to you. Use headphones and turn it off after testing.");
                TokensAll = On("Player", "Claim All Tokens", false, "One use of the cosmetic machine spends up to the set amount of every chosen token colour in a row. Money-only tokens pay out together.");
                // The default "1" chooses Uncommon alone. Several colours are written like "0,2".
                TokenColors = Text("Player", "Token Colors", "1", "Chosen token colours as the game numbers them: 0 Common, 1 Uncommon, 2 Rare, 3 Ultra Rare. Comma separated.");
                TokensSeveral = On("Player", "Token Multi-Select", false, "More than one token colour may be chosen at once.");
                TokenAmount = Whole("Player", "Token Amount", 5, 1, 999, "Tokens of each chosen colour spent in one go.");
                TokensWholeStack = On("Player", "Token Whole Stack", false, "Spends every token of the chosen colours in one go. The amount is ignored while this is on.");
                // Empty means Whole Stack has not pushed any choice aside.
                TokenColorsBefore = Text("Player", "Token Colors Before", "", "Written by the window: the colour choice from before Whole Stack was ticked, given back when it is unticked.");
                Overlay = On("Player", "Performance Overlay", true, "A small box at the left edge with frames per second, frame time and ping.");
                OverlaySize = Real("Player", "Overlay Size", 1.4f, 0.7f, 3f, "Size of the performance overlay.");
                // -1, the default, keeps the standard spot until the overlay is dragged.
                OverlayX = Real("Player", "Overlay Left", -1f, -1f, 8000f, "Where the overlay was dragged to, from the left edge. -1 uses the standard spot.");
                OverlayY = Real("Player", "Overlay Top", -1f, -1f, 8000f, "Where the overlay was dragged to, from the top edge. -1 uses the standard spot.");
                PersonalCap = On("Player", "Personal Cap", false, "Holds your own upgrades at the limits below in every lobby. Only yours, only on this PC.");
                // 0, the default, puts no limit on the level.
                PersonalMax = Whole("Player", "Personal Cap Max Level", 0, 0, 100, "Highest level any of your own upgrades may reach while Personal Cap is on. 0 means no limit.");
                // Empty by default, so no upgrade has its own limit.
                PersonalLimits = Text("Player", "Personal Cap Per Upgrade", "", "Your own limits per upgrade as Name:Level pairs, comma separated, for example Speed:7, Strength:15.");
                InfiniteBattery = On("Player", "Infinite Battery (Mine)", false, "Weapons, drones and other battery items you hold never run dry, in any lobby. Only on this PC.");
                StandBackUp = On("Player", "No Knockdown (Mine)", false, "In another host's lobby: when a hit, a cart or a throw knocks you down, you get back up right away.");
            }
        }
    }
}
