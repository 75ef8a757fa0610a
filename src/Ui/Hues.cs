/*
 * Turns meanings into colours for the window. An action button's English label maps to one of four
 * tones and its hue. Rarity, threat and worth tiers, catalog groups, item and upgrade names, and
 * eye presets each map to a tint. `Kinds` is filled once from the `Put` calls. `ToneFor` tries an
 * exact label first, then the sign at its start. `Item` tries words in the name before the group's
 * tint. The WCAG luminance and contrast helpers let `InkOn` choose black or white text over any
 * fill. `Icon` gathers what one entry can show as its icon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Ui;

internal static class Hues
{
    // The four action hues.
    internal static readonly Color Help = new(0.42f, 0.92f, 0.45f); // green
    internal static readonly Color Move = new(0.40f, 0.78f, 1.00f); // blue
    internal static readonly Color Care = new(1.00f, 0.62f, 0.25f); // orange
    internal static readonly Color Harm = new(1.00f, 0.40f, 0.38f); // red

    /// <summary>
    /// Plain, and any tone not listed, falls to the palette's base colour instead of an action hue.
    /// </summary>
    internal static Color Of(Tone tone)
    {
        switch (tone)
        {
            case Tone.Good:
                return Help;
            case Tone.Info:
                return Move;
            case Tone.Warn:
                return Care;
            case Tone.Bad:
                return Harm;
            default:
                return Palette.B;
        }
    }

    /// <summary>
    /// Built once when the class is first used. The ordinal comparer makes lookups exact and
    /// case-sensitive, so "heal" does not find "Heal".
    /// </summary>
    private static readonly Dictionary<string, Tone> Kinds = Build();
    private static Dictionary<string, Tone> Build()
    {
        Dictionary<string, Tone> m =
            new Dictionary<string, Tone>(StringComparer.Ordinal);
        // `Put` assigns through the indexer, so a label repeated in a later call takes that call's
        // tone instead of throwing.
        Put(m, Tone.Good, "Heal", "Revive", "Heal All", "Revive All",
            "Revive Here", "Save", "Save Run", "Unban", "Give", "Add", "Fill",
            "Go", "Spawn Selected", "Give Selected", "All On", "All",
            "Scatter Now", "Load");
        Put(m, Tone.Info, "Teleport", "Teleport To Me", "Teleport To Truck",
            "Teleport To Extraction", "Teleport To Player", "To Truck",
            "To Extraction", "Teleport All To Me", "Teleport All To Truck",
            "Teleport All To Extraction", "Teleport Death Heads",
            "Teleport Death Heads To Me", "Teleport Me There",
            "Teleport To Destination", "Open", "Open Next Extraction",
            "Teleport Me", "Launch Next Level", "Invite", "Go To", "Select All",
            "Sync Map", "Call Cart", "Open & Enter", "Next Cart",
            "Reset Position", "Open Players Panel", "Close Players Panel",
            "Open Slot Viewer", "Close Slot Viewer", "Sync Slots");
        Put(m, Tone.Warn, "Kick", "Despawn", "Complete Extraction", "Change Now",
            "Clear Last", "Reload Level", "Reset Peaks", "Reset Sliders",
            "Spawn Shotgun", "Stop", "Stop All", "All Off", "Overwrite",
            "Unban All", "Teleport Enemies To Me",
            "Clear Offences", "Clear Enemies", "Clear Items", "Clear Valuables",
            "Clear Cosmetics", "Remove", "Take", "None", "Undo Delete", "Reset");
        Put(m, Tone.Bad, "Kill", "Ban", "Delete", "Clear All",
            "Return To Lobby", "Truck Lobby", "Break All Doors", "Kill All Enemies",
            "Reset Upgrades", "Kill All", "Defaults", "Despawn All Enemies",
            "Remove Selected", "Delete Target", "Forever", "Confirm Delete");
        return m;
    }

    private static void Put(Dictionary<string, Tone> map, Tone tone,
        params string[] names)
    {
        foreach (string n in names)
        {
            map[n] = tone;
        }
    }

    // The one rule the buttons are judged by, judged once: help green, move
    // blue, change orange, harm red.
    internal static Tone ToneFor(string english)
    {
        // Null and empty labels are Plain without a lookup.
        if (string.IsNullOrEmpty(english))
        {
            return Tone.Plain;
        }
        if (Kinds.TryGetValue(english, out Tone t))
        {
            return t;
        }
        // Levels that start with the sign of the change they make.
        if (english.StartsWith("+", StringComparison.Ordinal)
            || english.StartsWith("All Upgrades", StringComparison.Ordinal))
        {
            return Tone.Good;
        }
        // The sign tested here is the typographic minus, not the ASCII hyphen, so "-5" stays
        // Plain. A lone minus also stays Plain because of the length test.
        if (english.StartsWith("−", StringComparison.Ordinal) && english.Length > 1)
        {
            return Tone.Warn;
        }
        return Tone.Plain;
    }

    /// <summary>
    /// Each byte is divided by 255 and alpha is fixed at 1; for example `Rgb(0, 195, 255)` gives
    /// about (0, 0.765, 1).
    /// </summary>
    private static Color Rgb(int r, int g, int b)
    {
        // sRGB bytes to a colour.
        return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    // The rarity colours, sRGB; 0..3 is Common, Uncommon, Rare, Ultra Rare.
    internal static Color Rarity(SemiFunc.Rarity rarity)
    {
        // Common, and any rarity not listed, falls to the green.
        switch (rarity)
        {
            case SemiFunc.Rarity.Uncommon:
                return Rgb(0, 195, 255);
            case SemiFunc.Rarity.Rare:
                return Rgb(255, 110, 244);
            case SemiFunc.Rarity.UltraRare:
                return Rgb(255, 199, 0);
            default:
                return Rgb(0, 255, 2);
        }
    }

    internal static Color Rarity(int index)
    {
        // The index is clamped before the cast, so -1 reads as Common and 7 as Ultra Rare.
        return Rarity((SemiFunc.Rarity)Mathf.Clamp(index, 0, 3));
    }

    // The rarity colour read from the words of a label.
    internal static Color RarityOf(string label)
    {
        // A null label counts as empty and gives Common. Ultra is tested before rare because
        // "ultra rare" also contains "rare"; "uncommon" does not contain "rare", so its place
        // among the later tests is free.
        string low = (label ?? string.Empty).ToLowerInvariant();
        if (low.Contains("ultra") || low.Contains("legend"))
        {
            return Rarity(SemiFunc.Rarity.UltraRare);
        }
        if (low.Contains("uncommon"))
        {
            return Rarity(SemiFunc.Rarity.Uncommon);
        }
        if (low.Contains("rare"))
        {
            return Rarity(SemiFunc.Rarity.Rare);
        }
        return Rarity(SemiFunc.Rarity.Common);
    }

    // Threat 0 safe, higher hotter; Worth, higher greener, the opposite way.
    internal static Color Threat(int tier)
    {
        // Tier 3 and above is red and tier 2 orange. Every other tier, negatives included, is the
        // yellow-green.
        if (tier >= 3)
        {
            return Red;
        }
        if (tier == 2)
        {
            return new Color(1.00f, 0.60f, 0.15f);
        }
        return new Color(0.65f, 0.90f, 0.35f);
    }

    /// <summary>
    /// The same tiers reversed: 3 and above green, 2 orange, and anything lower red.
    /// </summary>
    internal static Color Worth(int tier)
    {
        if (tier >= 3)
        {
            return new Color(0.40f, 0.90f, 0.45f);
        }
        if (tier == 2)
        {
            return new Color(1.00f, 0.60f, 0.15f);
        }
        return Red;
    }

    // One tint per catalog group.
    private static readonly Dictionary<string, Color> Groups =
        new(StringComparer.Ordinal)
        {
            ["Melee"] = new(1.00f, 0.58f, 0.30f),
            ["Guns"] = new(1.00f, 0.40f, 0.40f),
            ["Grenades"] = new(1.00f, 0.82f, 0.30f),
            ["Mines"] = new(0.85f, 0.55f, 0.95f),
            ["Void Staff"] = new(0.58f, 0.32f, 0.95f),
            ["Drones"] = new(0.45f, 0.85f, 1.00f),
            ["Orbs"] = new(0.70f, 0.58f, 1.00f),
            ["Carts"] = new(0.72f, 0.78f, 0.88f),
            ["Upgrades"] = new(0.45f, 0.95f, 0.55f),
            ["Health"] = new(0.35f, 0.95f, 0.40f),
            ["Crystals"] = new(0.95f, 0.86f, 0.25f),
            ["Hauler / Scout"] = new(0.95f, 0.86f, 0.50f),
            ["Cash Bags"] = new(1.00f, 0.80f, 0.20f),
        };
    /// <summary>
    /// The fallback for unknown groups, unmatched upgrades and unknown eye looks.
    /// </summary>
    private static readonly Color Neutral = new(0.82f, 0.84f, 0.90f);

    // An item's colour: words in its name first, then words that matter
    // within its group, then the group's own tint.
    internal static Color Item(string group, string name)
    {
        // A null name becomes empty, so no word matches and the group decides.
        string low = (name ?? "").ToLowerInvariant();
        bool cart = low.Contains("cart");
        if (group != "Upgrades")
        {
            // "Laser Mine" and any laser cart skip this test and go on to the word table.
            if (low.Contains("laser") && !cart && !low.Contains("mine"))
            {
                return Yellow;
            }
            if (low.Contains("gun") || low.Contains("pistol")
                || low.Contains("revolver"))
            {
                // A shotgun skips here and then meets "shotgun" first in `Words`, taking brown
                // instead of yellow.
                if (!cart && !low.Contains("grenade") && !low.Contains("shotgun"))
                {
                    return Yellow;
                }
            }
            if (low.Contains("gravity") && (low.Contains("drone")
                || low.Contains("orb")))
            {
                return Blue;
            }
            // `Words` is read in order and the first contained word wins, so earlier entries take
            // precedence over later ones.
            foreach (KeyValuePair<string, Color> w in Words)
            {
                if (low.Contains(w.Key))
                {
                    return w.Value;
                }
            }
        }
        // Reached only when no name word matched, or always for Upgrades, which skip the word
        // tests.
        switch (group)
        {
            case "Void Staff":
                if (low.Contains("void"))
                {
                    return Red;
                }
                if (low.Contains("torque"))
                {
                    return Purple;
                }
                if (low.Contains("gravity"))
                {
                    return Blue;
                }
                break;
            case "Drones":
                if (low.Contains("feather"))
                {
                    return new Color(0.95f, 0.95f, 0.98f);
                }
                if (low.Contains("torque") || low.Contains("roll"))
                {
                    return Purple;
                }
                if (low.Contains("recharge"))
                {
                    return new Color(0.95f, 0.8f, 0.25f);
                }
                break;
            case "Orbs":
                if (low.Contains("battery"))
                {
                    return Yellow;
                }
                break;
            case "Upgrades":
                // Upgrades take their colour from the name alone and never from the group table.
                return Upgrade(name);
        }
        return Group(group);
    }

    internal static readonly Color WingPink = new(1.00f, 0.42f, 0.78f);
    internal static readonly Color WingBlue = new(0.36f, 0.66f, 1.00f);
    internal static Color Group(string group)
    {
        // Enemies red, Valuables the palette's own colour, Cosmetics orange,
        // the rest from the table.
        if (group == "Enemies")
        {
            return Harm;
        }
        if (group == "Valuables")
        {
            return Palette.B;
        }
        if (group == "Cosmetics")
        {
            return Care;
        }
        // Enemies, Valuables and Cosmetics are fixed before the table is read. A null or unknown
        // group gives `Neutral`.
        return group != null && Groups.TryGetValue(group, out Color c) ? c : Neutral;
    }

    /// <summary>
    /// Red is shared by high threat, low worth, void staves and the "indestructible" word.
    /// </summary>
    private static readonly Color Red = new(0.95f, 0.22f, 0.20f);
    private static readonly Color Blue = new(0.35f, 0.55f, 1.00f);
    private static readonly Color Green = new(0.40f, 0.92f, 0.50f);
    private static readonly Color Purple = new(0.72f, 0.32f, 0.95f);
    // Tints picked by words in an item's name.
    private static readonly Color Brown = new(0.72f, 0.48f, 0.28f);
    private static readonly Color Yellow = new(0.95f, 0.86f, 0.25f);
    private static readonly Color Pinkish = new(1f, 0.55f, 0.8f);
    private static readonly KeyValuePair<string, Color>[] Words =
    {
        new("shotgun", Brown),
        new("photon", Yellow),
        new("tranq", Yellow),
        new("inflatable", Pinkish),
        new("sledge", Brown),
        new("hammer", Brown),
        new("sword", Brown),
        new("baseball", Yellow),
        new("baton", Yellow),
        new("prodzap", Yellow),
        new("whip", Yellow),
        new("indestructible", Red),
        new("leaf", Green),
        new("extraction tracker", Green),
        new("duck bucket", Yellow),
        new("phase", Blue),
        new("revive", Green),
        new("walkie", Pinkish),
        new("valuable tracker", Yellow),
    };

    // Upgrades take a tint by the words in their name, neutral otherwise.
    internal static Color Upgrade(string name)
    {
        // Spaces are removed first, so "Extra Jump" matches "extrajump". The tests run in order
        // and the first hit wins, so "Sprint Speed" is amber and "Grab Range" orange.
        string low = (name ?? "").ToLowerInvariant().Replace(" ", "");
        if (low.Contains("health"))
        {
            return new Color(0.6f, 0.86f, 0.28f);
        }
        if (low.Contains("tumblewings") || low.Contains("wings")
            || low.Contains("tumbleclimb") || low.Contains("climb")
            || low.Contains("launch") || low.Contains("extrajump")
            || low.Contains("doublejump"))
        {
            return new Color(0.42f, 0.72f, 1f);
        }
        if (low.Contains("stamina") || low.Contains("energy")
            || low.Contains("speed") || low.Contains("sprint")
            || low.Contains("crouch"))
        {
            return new Color(0.96f, 0.76f, 0.12f);
        }
        if (low.Contains("strength") || low.Contains("range")
            || low.Contains("throw") || low.Contains("grab"))
        {
            return new Color(0.95f, 0.42f, 0.2f);
        }
        if (low.Contains("map") || low.Contains("playercount"))
        {
            return new Color(0.52f, 0.62f, 0.3f);
        }
        if (low.Contains("deathhead") || low.Contains("battery"))
        {
            return new Color(0.88f, 0.7f, 0.42f);
        }
        return Neutral;
    }

    // The tints of the eye presets: red, green, love (pink), ceiling,
    // inverted, energy (yellow); anything else is neutral.
    internal static Color Eye(string look)
    {
        // The switch compares exact strings, so "red" in lower case falls to `Neutral`.
        switch (look)
        {
            case "Red":
                return new Color(1f, 0f, 0f);
            case "Green":
                return new Color(0f, 1f, 0f);
            case "Love":
                return new Color(1f, 0f, 0.5f);
            case "CeilingEye":
                return new Color(1f, 0.4f, 0f);
            case "Inverted":
                return new Color(0.08f, 0.08f, 0.09f);
            case "Energy":
                return new Color(0.98f, 1f, 0f);
            default:
                return Neutral;
        }
    }

    // True luminance per WCAG, 0 black ... 1 white.
    internal static float Lightness(Color c)
    {
        // The standard luminance weights applied to linearised channels; white gives 1 and black
        // 0.
        return 0.2126f * Channel(c.r) + 0.7152f * Channel(c.g) + 0.0722f * Channel(c.b);
    }

    private static float Channel(float c)
    {
        c = Mathf.Clamp01(c);
        // Clamping keeps values above 1 from raising luminance past white. Below the small
        // threshold the curve is linear, above it a 2.4 power.
        return c <= 0.03928f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    // WCAG contrast ratio of two colours, 1 ... 21.
    internal static float Contrast(Color a, Color b)
    {
        float la = Lightness(a);
        float lb = Lightness(b);
        // The 0.05 added to both sides keeps the ratio finite. White over black gives 1.05 / 0.05
        // = 21, and two equal colours give 1.
        return (Mathf.Max(la, lb) + 0.05f) / (Mathf.Min(la, lb) + 0.05f);
    }

    // A fill's own ink: black or white, whichever contrasts more.
    internal static Color InkOn(Color fill)
    {
        // Black ink's ratio over the fill is (L + 0.05) / 0.05, white
        // ink's is 1.05 / (L + 0.05).
        float l = Lightness(fill);
        float onWhite = 1.05f / (l + 0.05f);
        // For mid grey, 0.5 linearises to about 0.214, so black scores 0.264 / 0.05 ≈ 5.3 against
        // white's 1.05 / 0.264 ≈ 4.0, and black ink wins. The two ratios cross near L ≈ 0.18, and
        // a tie goes to black.
        return (l + 0.05f) / 0.05f >= onWhite ? new Color(0.04f, 0.05f, 0.06f, 1f)
            : new Color(1f, 1f, 1f, 1f);
    }
}

/// <summary>
/// `Any` is true when a picture, a letter or a late slot is set. Tint, Shine, Ground and Grounded
/// on their own do not count.
/// </summary>
internal struct Icon
{
    internal Texture2D Picture;
    internal Color Tint;
    internal string Letter;
    internal bool Shine;
    internal Shelf.Slot Late;
    internal float Ground;
    internal bool Grounded;
    internal bool Any => Picture != null || Letter != null || Late != null;
}
