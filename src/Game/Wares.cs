using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Game
{
    /// <summary>
    /// THE NAME OF AN ITEM, THE WAY THE GAME SPELLS IT, in the language being played, and the
    /// drawing that goes with it.
    /// </summary>
    internal static class Wares
    {
        /// <summary>
        /// Names already spelled out, keyed by object name. This is emptied whenever the language
        /// changes.
        /// </summary>
        static readonly Dictionary<string, string> Shown = new Dictionary<string, string>(System.StringComparer.Ordinal);
        static object tongue;
        static int stamp;

        /// <summary>Goes up whenever the language changes and every name is spelled out again.</summary>
        internal static int Stamp { get { Check(); return stamp; } }

        /// <summary>
        /// The locale is compared by reference. With no localization manager it is null, and going
        /// from a locale to null also counts as a change.
        /// </summary>
        static void Check()
        {
            object now = null;
            try { if (LocalizationManager.instance != null) { now = LocalizationManager.instance.ActiveLocale; } }
            catch { now = null; }
            if (now == tongue) { return; }
            tongue = now;
            Shown.Clear();
            stamp++;
        }

        /// <summary>The item with exactly this object name, or null.</summary>
        internal static Item Find(string raw)
        {
            try
            {
                if (StatsManager.instance != null && raw != null
                    && StatsManager.instance.itemDictionary.TryGetValue(raw, out var exact) && exact != null)
                {
                    return exact;
                }
            }
            catch { }
            return null;
        }

        /// <summary>What the game calls the item, in the language being played.</summary>
        internal static string Name(Item it)
        {
            if (it == null) { return ""; }
            Check();
            // Each name is worked out once per language.
            if (Shown.TryGetValue(it.name, out var said)) { return said; }
            string name = null;
            try { if (it.itemNameLocalized != null) { name = it.itemNameLocalized.GetLocalizedString(); } } catch { }
            if (string.IsNullOrWhiteSpace(name)) { name = it.itemName; }
            // A name of "N/A" counts as no name at all.
            if (string.IsNullOrWhiteSpace(name) || name == "N/A")
            {
                name = Features.Maker.ItemLabel(it.name);
            }
            name = name.Trim();
            // Fallback names are stored too, and stay until the language changes.
            Shown[it.name] = name;
            return name;
        }

        /// <summary>
        /// Returns otherwise unchanged when raw is not an item the game knows.
        /// </summary>
        internal static string Name(string raw, string otherwise)
        {
            Item it = Find(raw);
            return it != null ? Name(it) : otherwise;
        }

        /// <summary>Which image this item gets: its name in lower case without "Item ", spaces,
        /// dashes or underscores, with "melee" or "gun" dropped from the front where that has one.</summary>
        internal static string Drawing(string raw)
        {
            if (string.IsNullOrEmpty(raw)) { return null; }
            // The "Item " prefix is matched case-sensitively. Example: "Item Gun_Handgun" gives
            // "gunhandgun", which becomes "handgun" when only "handgun" has a drawing.
            string body = raw.StartsWith("Item ", System.StringComparison.Ordinal) ? raw.Substring(5) : raw;
            var letters = new System.Text.StringBuilder(body.Length);
            foreach (char ch in body)
            {
                if (ch == ' ' || ch == '-' || ch == '_') { continue; }
                letters.Append(char.ToLowerInvariant(ch));
            }
            string key = letters.ToString();
            // These two vehicle keys are always mapped to fixed drawing names, whether or not a
            // drawing exists.
            if (key == "vehiclesemiscooter") { return "hauler"; }
            if (key == "vehiclesemiscootersmall") { return "scout"; }
            if (Ui.Drawings.Of(key) != null) { return key; }
            foreach (string strip in new[] { "melee", "gun" })
            {
                if (key.StartsWith(strip, System.StringComparison.Ordinal) && Ui.Drawings.Of(key.Substring(strip.Length)) != null)
                {
                    return key.Substring(strip.Length);
                }
            }
            // The key is returned even when no drawing matches it.
            return key;
        }
    }
}
