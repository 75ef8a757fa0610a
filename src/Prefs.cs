/*
 * Binds the mod's settings to a BepInEx config file and repairs two stored values while doing so.
 * Before any entry is bound, the constructor reads the raw file once, so the theme name and UI
 * scale are known exactly as they were written, apart from whatever binding makes of them. After
 * binding, a theme name that Palette.Renamed maps to another set is written back. An older fixed
 * scale is turned once into a factor on top of Window.AutoScale, guarded by a flag entry. Stored
 * and Find are the plain-text readers behind that first pass.
 */
using BepInEx.Configuration;
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using AllInOneHost.Ui;

namespace AllInOneHost
{
    /// <summary>Saved values: window size, position and behaviour, card layout, language, the theme's colour set and the menu hotkey.</summary>
    internal sealed class Prefs
    {
        /// <summary>
        /// Readonly: each entry is bound once in the constructor, and its value changes only
        /// through Value, never by replacing the entry.
        /// </summary>
        internal readonly ConfigEntry<KeyCode> MenuKey;
        internal readonly ConfigEntry<string> Theme;
        internal readonly ConfigEntry<float> Brightness;
        internal readonly ConfigEntry<float> Scale;
        internal readonly ConfigEntry<float> Opacity;
        internal readonly ConfigEntry<float> Left;
        internal readonly ConfigEntry<float> Top;
        internal readonly ConfigEntry<string> Tab;
        internal readonly ConfigEntry<float> Width;
        internal readonly ConfigEntry<float> Height;
        internal readonly ConfigEntry<bool> LockSize;
        internal readonly ConfigEntry<string> OwnWindow;
        internal readonly ConfigEntry<bool> LockLayout;
        internal readonly ConfigEntry<string> CardOrder;
        internal readonly ConfigEntry<string> Folded;
        internal readonly ConfigEntry<string> Language;

        // The UI scale is a factor on top of an automatic size
        internal const float FactorStart = 1f;
        /// <summary>
        /// These bounds serve both as Scale's acceptable range and as FactorFrom's clamp, so a
        /// converted scale always lands inside the range.
        /// </summary>
        internal const float FactorLow = 0.75f;
        internal const float FactorHigh = 2f;

        /// <summary>
        /// Stored and Find must run before the Bind calls below, so that the raw text is captured
        /// before binding.
        /// </summary>
        internal Prefs(ConfigFile file)
        {
            // One read of the existing config file, for the stored theme and scale as they were written before binding
            string[] stored = Stored(file);
            // Null when the file is missing, has no [Interface] section or has no Theme key; the
            // rename step below is then skipped.
            string savedColours = Find(stored, "Interface", "Theme");
            string savedScale = Find(stored, "Interface", "UIScale");

            Language = file.Bind(
                "Interface", "Language", "English",
                new ConfigDescription("Language of every text in the window.", new AcceptableValueList<string>(AllInOneHost.Ui.Tr.Languages)));

            Width = file.Bind("Window", "Width", 1020f, new ConfigDescription("Window width before the UI scale is applied.",
                new AcceptableValueRange<float>(420f, 4000f)));
            Height = file.Bind("Window", "Height", 620f, new ConfigDescription("Window height before the UI scale is applied.",
                new AcceptableValueRange<float>(320f, 3000f)));
            LockSize = file.Bind("Window", "LockSize", true,
                "When on, the window cannot be resized. Turn it off to get a corner grip for resizing.");
            LockLayout = file.Bind("Window", "LockLayout", true,
                "When on, cards stay where they are. When off, a card can be moved by dragging its title.");
            CardOrder = file.Bind("Window", "CardOrder", "",
                "Card order per page, written by dragging cards. Leave empty for the built-in order.");
            Folded = file.Bind("Window", "FoldedCards", "",
                "Cards that are folded shut, written by clicking card titles.");
            MenuKey = file.Bind(
                "Hotkeys", "Menu", KeyCode.F5,
                "Key that shows or hides the All In One Host window. Can also be picked in the window under Settings > Hotkeys > Menu.");
            // Colour sets for the window
            Theme = file.Bind(
                "Interface", "Theme", "Aurora",
                new ConfigDescription(
                    "Colour set for the tab bubble, the glow behind the glass, a lit switch, the main button, the sliders and the cards.",
                    new AcceptableValueList<string>(Palette.Names)));
            // A theme renamed later stays the same set after a mod update
            string renamed = savedColours == null ? null : Palette.Renamed(savedColours);
            // A null from Palette.Renamed leaves the bound theme as it is, and the comparison
            // avoids writing a value that is already set.
            if (renamed != null && renamed != Theme.Value) Theme.Value = renamed;
            // Tint of the glass that the selected coloured glow shines through
            Brightness = file.Bind("Interface", "BackgroundBrightness", 0f,
                new ConfigDescription("Tint of the glass. 0 is deep and dark, 1 is a lighter grey-blue.", new AcceptableValueRange<float>(0f, 1f)));
            Scale = file.Bind("Interface", "UIScale", FactorStart,
                new ConfigDescription("Size factor for the whole window, text and controls together, on top of the automatic size. 1 fits the screen: the window then takes about 60 % of the screen height.",
                    new AcceptableValueRange<float>(FactorLow, FactorHigh)));

            // An older stored scale was a fixed multiplier; it is turned into a factor once
            ConfigEntry<bool> scaleIsFactor = file.Bind("Interface", "UIScaleIsFactor", false,
                "Set by the mod after it turned an older fixed UI scale into a factor on top of the automatic size. Leave it as it is.");
            // Runs once: after this block the flag is true and later starts skip it. On a first
            // start with no file, savedScale is null, so Scale simply gets FactorStart.
            if (!scaleIsFactor.Value)
            {
                // Invariant culture matches the dot decimal written in the file, so "1.5" parses
                // as 1.5 under any system locale. Text that does not parse falls through to
                // FactorStart.
                if (savedScale != null && float.TryParse(savedScale, NumberStyles.Float, CultureInfo.InvariantCulture, out float old)) Scale.Value = FactorFrom(old);
                else Scale.Value = FactorStart;
                scaleIsFactor.Value = true;
            }
            Opacity = file.Bind("Interface", "Opacity", 1f,
                new ConfigDescription("How solid the glass is. 1 is fully solid; lower values let the game shine through.",
                    new AcceptableValueRange<float>(0.2f, 1f)));
            Left = file.Bind("Window", "Left", 24f, new ConfigDescription("Saved distance of the window from the left screen edge, in pixels. Drag the header to move it.",
                new AcceptableValueRange<float>(0f, 8000f)));
            Top = file.Bind("Window", "Top", 24f, new ConfigDescription("Saved distance of the window from the top screen edge, in pixels.",
                new AcceptableValueRange<float>(0f, 8000f)));
            Tab = file.Bind("Window", "Tab", "Me", "Tab that is in front when the window opens.");
            OwnWindow = file.Bind("Window", "OwnWindow", "", "Written by the mod when Maximize fills the screen: the window that a second press of Maximize brings back. Leave it as it is.");
        }

        // The factor for an older fixed scale: a stored 1.25 starts at 1, other values are divided by the automatic size.
        internal static float FactorFrom(float old)
        {
            // The 0.001 tolerance absorbs float rounding. For example, a stored 1.25 gives 1,
            // while 1.5 with an automatic size of 1.2 gives 1.25.
            if (Mathf.Abs(old - 1.25f) < 1e-3f) return FactorStart;
            // A large old value is capped: a stored 3 with an automatic size of 1 gives 3, clamped
            // to 2.
            return Mathf.Clamp(old / Window.AutoScale(), FactorLow, FactorHigh);
        }

        private static string[] Stored(ConfigFile file)
        {
            try
            {
                string path = file.ConfigFilePath;
                // An unset path or a missing file gives an empty array, so every Find returns null
                // and the constructor behaves as on a first start.
                return string.IsNullOrEmpty(path) || !File.Exists(path) ? new string[0] : File.ReadAllLines(path);
            }
            catch (Exception)
            {
                // Any read failure has the same outcome as a missing file.
                return new string[0];
            }
        }

        // The value of a key inside a section of the config file
        private static string Find(string[] lines, string section, string key)
        {
            // Tracks whether the current line lies inside the requested section.
            bool mine = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#', including BepInEx's description lines,
                // are skipped.
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[')
                {
                    // The trimmed header must match exactly, so "[Interface]" matches but "[
                    // Interface ]" does not.
                    mine = line == "[" + section + "]";
                    continue;
                }
                if (!mine) continue;
                int split = line.IndexOf('=');
                // The split is at the first '=', so a value may itself contain '='. "Theme =
                // Aurora" yields "Aurora". The first match in the section wins, and split > 0
                // ignores lines that start with '='.
                if (split > 0 && line.Substring(0, split).Trim() == key) return line.Substring(split + 1).Trim();
            }
            return null;
        }
    }
}
