using UnityEngine;

namespace AllInOneHost.Ui;

/// <summary>
/// Picks a small picture for a piece of text, from the words in it.
/// No words need to be listed: a new level or name gets a tag in a colour worked out from its
/// words, and keeps that colour as long as it is the same words.
/// </summary>
internal static class Icons
{
    private static readonly Color Red = new(1f, 0.42f, 0.42f, 1f);
    private static readonly Color Green = new(0.47f, 0.93f, 0.52f, 1f);
    private static readonly Color Blue = new(0.45f, 0.74f, 1f, 1f);
    private static readonly Color Cyan = new(0.38f, 0.9f, 0.95f, 1f);
    private static readonly Color Gold = new(1.0f, 0.83f, 0.32f, 1f);
    private static readonly Color Orange = new(1f, 0.62f, 0.28f, 1f);
    private static readonly Color Purple = new(0.78f, 0.60f, 1f, 1f);
    private static readonly Color Pink = new(1f, 0.50f, 0.78f, 1f);
    private static readonly Color Grey = new(0.80f, 0.84f, 0.92f, 1f);
    private static readonly Color Yellow = new(1f, 0.92f, 0.35f, 1f);

    // A '=' first means the whole, trimmed name has to be exactly this - for names that also
    // happen to contain a word that gets a bigger, more common meaning.
    //
    // Anything not matched by a word gets the tag picture, in a colour worked out from its
    // words, so every name still comes out the same every time without a list being kept up
    // by hand.
    private static readonly Rule[] Rules =
    [
        // An exact value settles it, before a word inside it gets a say. These are the game's
        // rarities, each drawn as a crate in that rarity's colour.
        Crate("=common", SemiFunc.Rarity.Common), Crate("=common cosmetic", SemiFunc.Rarity.Common),
        Crate("=uncommon", SemiFunc.Rarity.Uncommon), Crate("=uncommon cosmetic", SemiFunc.Rarity.Uncommon),
        Crate("=rare", SemiFunc.Rarity.Rare), Crate("=rare cosmetic", SemiFunc.Rarity.Rare),
        Crate("=ultra rare", SemiFunc.Rarity.UltraRare), Crate("=ultra rare cosmetic", SemiFunc.Rarity.UltraRare),
        Crate("=legendary", SemiFunc.Rarity.UltraRare),

        R("=hauler / scout", "cart", Gold),
        R("=small only", "cart", Gold),
        R("=all on", "tick", Green), R("=all off", "cross", Red), R("=complete extraction", "tick", Green),
        R("=enemy orbs unbreakable", "shield", Gold),
        R("=keep one-time-use purchases (defib, mines & others)", "box", Orange),
        R("=all types", "list", Grey),

        R("=in", "mic", Purple), R("=out", "speaker", Purple),
        R("=test", "bell", Gold), R("=now", "bolt", Yellow), R("=none", "cross", Red),
        R("=small", "resize", Grey), R("=big", "resize", Grey),
        R("=load", "folder", Gold),
        R("=placed", "pin", Green),

        R("=enabled", "tick", Green), R("=on", "tick", Green), R("=done", "tick", Green),
        R("=ready", "tick", Green), R("=set", "tick", Green), R("=apply", "tick", Green), R("=yes", "tick", Green),
        R("=go", "arrow", Blue),
        R("=cancel", "cross", Red), R("=off", "cross", Red), R("=disabled", "cross", Red), R("=no", "cross", Red), R("=close", "cross", Red),

        R("=all", "people", Blue), R("=selected", "people", Blue), R("=me", "person", Green),
        R("players panel", "people", Blue), R("player overview", "people", Blue),
        R("unban", "tick", Green), R("ban", "ban", Red), R("bans", "ban", Red), R("banned", "ban", Red),
        R("kick", "exit", Orange), R("health", "heart", Red), R("heal", "heart", Red), R("revive", "medic", Green),
        R("one-shot", "aim", Red), R("kill", "skull", Red), R("slay", "skull", Red),
        R("powers", "spark", Gold), R("god", "shield", Gold), R("indestructible", "shield", Gold),
        R("safe", "shield", Gold), R("protect", "shield", Gold), R("guard", "shield", Gold), R("teleport shield", "shield", Gold),
        R("crown", "crown", Gold),
        R("tumble wings", "wings", Pink), R("wings", "wings", Blue), R("fly", "wings", Blue),
        R("pink", "wings", Pink), R("blue", "wings", Blue),
        R("strength", "dumbbell", Orange), R("weight", "dumbbell", Orange),
        R("unlimited", "infinity", Cyan), R("infinite", "infinity", Cyan), R("no limit", "infinity", Cyan),

        R("stamina", "bolt", Yellow), R("energy", "bolt", Yellow), R("battery", "bolt", Yellow),
        R("charg", "bolt", Yellow), R("recharge", "bolt", Yellow),
        R("jump", "jump", Blue), R("launch", "jump", Blue), R("climb", "jump", Blue),
        R("sprint", "speed", Yellow), R("speed", "speed", Yellow), R("run", "speed", Yellow), R("crouch", "speed", Yellow),
        R("range", "aim", Orange), R("aim", "aim", Orange), R("throw", "throw", Orange),
        R("no aggro", "calm", Purple), R("calm", "calm", Purple),

        R("=truck lobby", "globe", Blue), R("=return to lobby", "house", Pink),
        R("truck", "truck", Cyan), R("map", "map", Green), R("arena", "monster", Red),
        R("extract", "tube", Cyan), R("open", "tube", Cyan), R("point", "tube", Cyan), R("haul", "coin", Gold),
        R("teleport", "arrow", Blue), R("to me", "arrow", Blue), R("to player", "arrow", Blue), R("go to", "arrow", Blue),
        R("pull", "arrow", Blue), R("bring", "arrow", Blue), R("move", "arrow", Blue), R("all to", "arrow", Blue),

        R("delete", "trash", Orange), R("clear", "trash", Orange), R("wipe", "trash", Orange),
        R("remove", "trash", Orange), R("despawn", "trash", Orange),
        R("reset", "reset", Orange), R("reload", "reset", Orange), R("refresh", "reset", Orange),
        R("undo", "reset", Orange), R("again", "reset", Orange),
        R("door", "door", Purple), R("next level", "door", Purple), R("level select", "door", Purple), R("level", "door", Purple),
        R("lock", "lock", Gold),

        R("enem", "monster", Red), R("monster", "monster", Red), R("director", "monster", Red),
        R("beast", "monster", Red),
        R("grenade", "bomb", Orange), R("bomb", "bomb", Orange), R("mine", "bomb", Orange), R("explo", "bomb", Orange),
        R("shotgun", "gun", Grey), R("gun", "gun", Grey), R("weapon", "gun", Grey),

        R("cash", "coin", Gold), R("money", "coin", Gold), R("fill", "coin", Gold), R("surplus", "coin", Gold),
        R("tax", "coin", Gold), R("$", "coin", Gold),
        R("valuable", "gem", Cyan), R("loot", "gem", Cyan), R("orb", "gem", Cyan),
        new Rule { Word = "cosmetic", Picture = "box", Tint = Purple, Shine = true },
        R("rarity", "spark", Purple), R("common", "spark", Purple), R("uncommon", "spark", Purple),
        R("rare", "spark", Purple), R("ultra", "spark", Purple), R("legendary", "spark", Purple),
        R("token", "spark", Purple), R("spawn", "spark", Purple),
        R("cart", "cart", Gold), R("ghost pilot", "cart", Gold), R("pilot", "cart", Gold), R("vehicle", "cart", Gold),

        R("give", "plus", Green), R("add", "plus", Green), R("upgrade", "plus", Green), R("expand", "plus", Green),
        R("+", "plus", Green),
        R("−", "minus", Orange), R("-", "minus", Orange), R("collapse", "minus", Orange), R("downgrade", "minus", Orange),

        R("player", "people", Blue), R("everyone", "people", Blue), R("team", "people", Blue),
        R("select", "people", Blue), R("multi", "people", Blue),
        R("share", "people", Blue), R("sharing", "people", Blue), R("carry", "people", Blue), R("actions", "people", Blue),
        R("me", "person", Green), R("you", "person", Green), R("my", "person", Green),
        R("own", "person", Green), R("individual", "person", Green), R("personal", "person", Green), R("self", "person", Green),
        R("home", "house", Pink),
        R("lobby", "globe", Blue), R("server", "globe", Blue), R("room", "globe", Blue), R("join", "globe", Blue),
        R("world", "globe", Blue), R("language", "globe", Blue), R("steam", "globe", Blue), R("guest", "globe", Blue),
        R("invite", "mail", Blue), R("message", "bell", Gold), R("notify", "bell", Gold), R("bell", "bell", Gold),
        R("voice", "speaker", Purple), R("volume", "speaker", Purple), R("mute", "speaker", Purple),
        R("noise", "speaker", Purple), R("sound", "speaker", Purple),
        R("delay", "clock", Grey), R("time", "clock", Grey), R("wait", "clock", Grey),
        R("interval", "clock", Grey), R("hold", "clock", Grey), R("auto", "clock", Grey),
        R("second", "clock", Grey), R("week", "clock", Grey),
        R("eye", "eye", Cyan), R("reveal", "eye", Cyan), R("show", "eye", Cyan), R("overlay", "eye", Cyan),
        R("monitor", "eye", Cyan), R("view", "eye", Cyan), R("crush", "eye", Cyan), R("fps", "eye", Cyan),
        R("status", "eye", Cyan), R("panel", "eye", Cyan), R("overview", "eye", Cyan),
        R("key", "key", Gold), R("hotkey", "key", Gold),
        R("size", "resize", Grey), R("scale", "resize", Grey), R("height", "resize", Grey), R("width", "resize", Grey),
        R("maximize", "resize", Grey), R("minimize", "shrink", Grey),
        R("window", "resize", Grey), R("radius", "resize", Grey), R("spacing", "resize", Grey), R("position", "resize", Grey),
        R("theme", "drop", Pink), R("colour", "drop", Pink), R("color", "drop", Pink), R("look", "drop", Pink),
        R("bright", "drop", Pink), R("opacity", "drop", Pink), R("appearance", "drop", Pink),
        R("red", "drop", Red), R("green", "drop", Green),
        R("cap", "star", Gold), R("max", "star", Gold), R("min", "star", Gold), R("limit", "star", Gold),
        R("most", "star", Gold), R("amount", "star", Gold),
        R("item", "box", Orange), R("box", "box", Orange), R("crate", "box", Orange), R("slot", "box", Orange), R("purchase", "box", Orange),
        R("shop", "bag", Green), R("machine", "bag", Green), R("buy", "bag", Green),
        R("rule", "flag", Red), R("flag", "flag", Red), R("cheat", "flag", Red), R("mark", "flag", Red),
        R("offence", "flag", Red), R("ban", "flag", Red),
        R("mod", "list", Grey), R("list", "list", Grey), R("names", "list", Grey),
        R("search", "lens", Grey), R("find", "lens", Grey),
        R("fall", "fall", Orange), R("pit", "fall", Orange), R("drop", "fall", Orange), R("rescue", "fall", Orange),
        R("setting", "gear", Grey), R("option", "gear", Grey), R("interface", "gear", Grey), R("layout", "gear", Grey),
        R("save", "tick", Green), R("complete", "tick", Green), R("confirm", "tick", Green),
        R("stop", "cross", Red),
        R("melee", "sword", Grey), R("sword", "sword", Grey), R("staff", "staff", Purple),
        R("drone", "drone", Cyan), R("crystal", "crystal", Purple), R("tool", "wrench", Grey),
        R("advanced", "wrench", Grey), R("physics", "wrench", Grey),
        R("type", "list", Grey), R("catalog", "list", Grey), R("menu", "list", Grey), R("value", "coin", Gold),
        R("unbreakable", "shield", Gold), R("anti-cheat", "shield", Gold), R("knockdown", "shield", Gold), R("steady", "shield", Gold),
        R("lethal", "skull", Red),
        R("merge", "merge", Cyan),
        R("destination", "pin", Red), R("in place", "pin", Green),
        R("duration", "clock", Grey), R("loading", "clock", Grey), R("once", "clock", Grey), R("early", "clock", Grey), R("day", "clock", Grey), R("forever", "infinity", Cyan),
        R("invert", "swap", Cyan), R("change", "swap", Cyan),
        R("overcharge", "bolt", Yellow),
        R("noclip", "ghost", Purple),
        R("inventory", "box", Orange), R("stack", "stack", Orange), R("keep", "lock", Gold),
        R("love", "eye", Cyan), R("ceiling", "eye", Cyan), R("four", "eye", Cyan), R("current", "eye", Cyan),
        R("third person", "camera", Blue),
        R("sleep", "moon", Blue), R("distance", "camera", Blue), R("offset", "camera", Blue),
        R("mic", "mic", Purple), R("speech", "mic", Purple), R("loud", "speaker", Purple), R("peak", "speaker", Purple),
        R("claim", "gift", Pink),
        R("ping", "signal", Green),
        R("permission", "key", Gold), R("access", "key", Gold), R("host", "crown", Gold),
        R("percent", "percent", Gold), R("threshold", "gauge", Grey), R("performance", "gauge", Green), R("progress", "gauge", Green),
        R("iteration", "gauge", Grey), R("rate", "gauge", Grey),
        R("profile", "folder", Gold),
        R("overwrite", "pen", Orange), R("fresh", "plus", Green), R("default", "reset", Orange),
        R("random", "dice", Purple), R("scatter", "dice", Purple),
        R("lobbies", "globe", Blue), R("remember", "tag", Gold), R("forget", "trash", Orange),
        R("cancel", "cross", Red), R("send", "arrow", Blue), R("apply", "tick", Green),
        R("driving", "cart", Gold), R("blocked", "map", Green), R("memory", "map", Green), R("risk", "flag", Red), R("trackers", "aim", Orange),
        R("ride", "people", Blue), R("getting off", "fall", Orange), R("put down", "fall", Orange), R("ballast", "dumbbell", Orange),
        R("left", "resize", Grey), R("top", "resize", Grey), R("ownwindow", "resize", Grey),
        R("yellow", "drop", Yellow), R("purple", "drop", Purple), R("orange", "drop", Orange), R("cyan", "drop", Cyan),
        R("white", "drop", Grey), R("black", "drop", Grey),

        R("=aurora", "drop", Pink), R("=violet", "drop", Purple), R("=nature", "drop", Green), R("=ocean", "drop", Blue),
        R("=dawn", "drop", Orange), R("=gold", "drop", Gold), R("=ice", "drop", Cyan), R("=crimson", "drop", Red),
                R("=light", "drop", Grey), R("=dark", "drop", Grey), R("=mono", "drop", Grey), R("=neon", "drop", Green),
        R("=arial", "pen", Grey), R("=verdana", "pen", Grey), R("=segoe ui", "pen", Grey), R("=georgia", "pen", Grey),
        R("=consolas", "pen", Grey), R("=courier new", "pen", Grey), R("=impact", "pen", Grey),
        R("=trebuchet ms", "pen", Grey), R("=comic sans ms", "pen", Grey),
        R("=english", "globe", Blue), R("=nederlands", "globe", Blue), R("=deutsch", "globe", Blue),
        R("=français", "globe", Blue), R("=español", "globe", Blue), R("=русский", "globe", Blue),
        R("=polski", "globe", Blue), R("=български", "globe", Blue), R("=монгол", "globe", Blue),
        R("=afrikaans", "globe", Blue),
        R("=italiano", "globe", Blue),

        // The enemies themselves, so a monster's name is drawn as a monster rather than given
        // a tag coloured from its name.
        R("=headgrab", "monster", Red), R("=headman", "monster", Red), R("=cleanup crew", "monster", Red),
        R("=birthday boy", "monster", Red), R("=clown", "monster", Red), R("=peeper", "monster", Red),
        R("=heart hugger", "monster", Red), R("=spewer", "monster", Red), R("=trudge", "monster", Red),
        R("=rugrat", "monster", Red), R("=shadow child", "monster", Red), R("=bella", "monster", Red),
        R("=upscream", "monster", Red), R("=pony", "monster", Red), R("=loom", "monster", Red),
        R("=oogly", "monster", Red), R("=mentalist", "monster", Red), R("=gnome", "monster", Red),
        R("=hidden", "monster", Red), R("=huntsman", "monster", Red), R("=bowtie", "monster", Red),
        R("=gambit", "monster", Red), R("=chef", "monster", Red), R("=reaper", "monster", Red),
        R("=animal", "monster", Red), R("=robe", "monster", Red), R("=apex predator", "monster", Red),
        R("=elsa", "monster", Red), R("=tick", "monster", Red), R("=banger", "monster", Red),
    ];

    /// <summary>
    /// Word must be lower case and not empty, since Find compares it with lower-cased text and
    /// reads Word[0]. A leading '=' asks for an exact match. Shine is set only by Crate and the
    /// cosmetic rule.
    /// </summary>
    private struct Rule { internal string Word; internal string Picture; internal Color Tint; internal bool Shine; }

    private static readonly System.Collections.Generic.Dictionary<string, Icon> Known = new(System.StringComparer.Ordinal);
    /// <summary>
    /// A gleam crosses during the first GleamTakes of every GleamEvery, both on the Motion.Now
    /// clock.
    /// </summary>
    private const float GleamEvery = 7f;
    private const float GleamTakes = 0.7f;

    /// <summary>
    /// Rules made here never shine.
    /// </summary>
    private static Rule R(string word, string picture, Color tint) => new() { Word = word, Picture = picture, Tint = tint };
    /// <summary>
    /// Every rarity crate shines, tinted in the colour Hues gives that rarity.
    /// </summary>
    private static Rule Crate(string word, SemiFunc.Rarity rarity) => new() { Word = word, Picture = "box", Tint = Hues.Rarity(rarity), Shine = true };

    /// <summary>The icon for a name, from the words it is made of; the same name always gets the same one.</summary>
    internal static Icon For(string english)
    {
        // A null or empty name gets the default Icon and is not stored in Known.
        if (string.IsNullOrEmpty(english)) return default;
        // Keyed by the name exactly as passed, so "Kick" and " Kick" are stored apart even though
        // Find trims both to the same result.
        if (Known.TryGetValue(english, out Icon got)) return got;
        var icon = Find(english);
        // Past 6000 names the whole cache is dropped rather than trimmed, and each name is found
        // again on its next use. Pictures is kept, so no image is made twice.
        if (Known.Count > 6000) Known.Clear();
        Known[english] = icon;
        return icon;
    }

    private static Icon Find(string english)
    {
        var text = english.Trim();
        bool words = false;
        // char.IsLetter is true for any script, so Cyrillic or accented names count as words too.
        foreach (var ch in text) if (char.IsLetter(ch)) { words = true; break; }
        if (!words)
        {
            // A name without letters gets a plain sign from how it starts, or nothing.
            if (text.StartsWith("+")) return Make("plus", Green);
            // Both the minus sign "−" and the ASCII hyphen give the minus picture.
            if (text.StartsWith("−") || text.StartsWith("-")) return Make("minus", Orange);
            // A name such as "42" or "..." gets the default Icon, not a tag.
            return default;
        }

        // Every Word in Rules is lower case to match this.
        var lower = text.ToLowerInvariant();
        // The space at each end lets " word " match at the very start and end. '(', '/' and '·'
        // also split words, so "keep (defib)" holds " defib)". Other punctuation stays attached,
        // so in "me," the word "me" does not stand whole.
        var spaced = " " + lower.Replace('(', ' ').Replace('/', ' ').Replace('·', ' ') + " ";
        // Rules are tried in order and the first hit wins, so a phrase has to sit above any word
        // it contains. "tumble wings" is listed before "wings"; the other way round, it would come
        // out blue instead of pink. An '=' rule low in the list only counts if no word rule above
        // it hit first.
        foreach (var rule in Rules)
        {
            // Compared with the trimmed, lower-cased name, not the spaced one, so "=all on"
            // matches " All On " but not "all  on" with two spaces.
            if (rule.Word[0] == '=') { if (lower == rule.Word[1..]) return Use(rule); continue; }
            // A single sign has to start the name; a short word only counts as a whole word or
            // its plural, so 'me' does not light up 'menu'; a longer one matches the start of
            // any word, so 'explo' still draws for 'exploring'.
            bool hit = rule.Word.Length == 1 ? lower.StartsWith(rule.Word)
                : rule.Word.Length <= 3 ? spaced.Contains(" " + rule.Word + " ") || spaced.Contains(" " + rule.Word + "s ")
                : spaced.Contains(" " + rule.Word);
            // With these rules, "run" (three letters) hits "Run" and "Runs" but not "Running", and
            // "explo" hits "Explosion". "$" hits "$5 bonus" but not "Cost $5". A one-sign rule is
            // only reached by names with letters, since letter-less names are settled above.
            if (hit) return Use(rule);
        }
        // The same words always give the same colour, since it is worked out from them rather
        // than kept in a list anyone has to keep up to date.
        int hash = 17;
        // Overflow wraps round, as C# arithmetic is unchecked by default. The mask clears the sign
        // bit so the remainder is 0 to 359. For "ab": 17 × 31 + 97 = 624, then 624 × 31 + 98 =
        // 19442, and 19442 % 360 = 2, a hue of 2/360.
        foreach (var ch in lower) hash = hash * 31 + ch;
        float hue = ((hash & 0x7FFFFFFF) % 360) / 360f;
        // Half saturation at full brightness, so every tag is a pale tint at the same lightness.
        var letter = Make("tag", Color.HSVToRGB(hue, 0.5f, 1f));
        return letter.Picture != null ? letter : default;
    }

    /// <summary>A name given a file picture, with a colour taken from what it means.</summary>
    internal static Icon Tinted(string picture, Color tint) => Make(picture, tint);

    // A picture is made only the first time it is used, and kept after that -
    // otherwise every row would be making its own little image all over again.
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> Pictures = new(System.StringComparer.Ordinal);

    private static Icon Make(string picture, Color tint)
    {
        // A picture Raster.Picture cannot make is stored as null as well. TryGetValue still finds
        // it, so it is never asked for again.
        if (!Pictures.TryGetValue(picture, out var png))
        {
            png = Raster.Picture(picture);
            Pictures[picture] = png;
        }

        // With no picture the result is the default Icon, never one with a Tint but no Picture.
        return png != null ? new Icon { Picture = png, Tint = tint } : default;
    }

    private static Icon Use(Rule rule)
    {
        var icon = Make(rule.Picture, rule.Tint);
        // Shine is copied only onto an icon that has a picture.
        if (icon.Picture != null) icon.Shine = rule.Shine;
        return icon;
    }

    /// <summary>How large an icon is beside text of the given size.</summary>
    internal static float Side(float fontSize) => fontSize * 1.2f;

    /// <summary>
    /// Draws an icon, and does nothing while the window is laying things out rather than
    /// actually painting.
    /// </summary>
    internal static void Paint(Rect r, Icon icon, float alpha)
    {
        if (!icon.Any || !Draw.Painting) return;
        if (icon.Late != null)
        {
            var slot = icon.Late;
            // A failed lookup draws its fallback icon in the same place and at the same fade.
            if (slot.Failed) { Paint(r, slot.Instead, alpha); return; }
            // Not loaded yet: nothing is drawn this pass, and the slot is read again on the next
            // one.
            if (slot.Picture == null) return;
            if (slot.Game)
            {
                // A picture from the game itself: a soft rounded shadow under it, then the
                // picture, whole with rounded corners or only the piece of it the slot names.
                var rounding = r.width * 0.2f;
                // The shadow is pushed down by 6% of the height but at least 1 px, so a 20 px icon
                // gets 1.2 px, at 40% of the fade. Corners are rounded by 20% of the width, 4 px
                // on a 20 px icon.
                Draw.Fill(new Rect(r.x, r.y + Mathf.Max(1f, r.height * 0.06f), r.width, r.height), new Color(0f, 0f, 0f, 0.4f * alpha), rounding);
            // A piece within 0.001 of the full width and height counts as the whole picture, and
            // only then are the corners rounded.
            if (slot.Piece.width >= 0.999f && slot.Piece.height >= 0.999f) { Draw.Image(r, slot.Picture, new Color(1f, 1f, 1f, alpha), rounding); return; }
                Draw.Part(r, slot.Picture, slot.Piece, new Color(1f, 1f, 1f, alpha));
                return;
            }
            // Given a backing of its own where the picture is too close in lightness to what
            // it is drawn on.
            if (icon.Grounded) Disc(r, slot.Luminance, icon.Ground, alpha);
            if (!slot.Own)
            {
                // A picture not made by the window gets a soft shadow under it, like the
                // window's own pictures.
                Draw.Flat(new Rect(r.x, r.y + Mathf.Max(1f, r.height * 0.06f), r.width, r.height), slot.Picture, new Color(0f, 0f, 0f, 0.4f * alpha));
            }

            Draw.Flat(r, slot.Picture, new Color(1f, 1f, 1f, alpha));
            return;
        }

        var tint = icon.Tint;
        // The fade multiplies the rule colour's own alpha, which is 1 for every colour above.
        tint.a *= alpha;
        if (icon.Picture != null)
        {
            // A black silhouette of the same picture, offset as in the game-picture branch, serves
            // as its shadow.
            Draw.Flat(new Rect(r.x, r.y + Mathf.Max(1f, r.height * 0.06f), r.width, r.height), icon.Picture, new Color(0f, 0f, 0f, 0.4f * alpha));
            Draw.Flat(r, icon.Picture, tint);
            // Drawn after the picture so the sheen lies on top of it.
            if (icon.Shine) Shine(r, icon.Picture, alpha);
            return;
        }

        // Half the width as the corner radius turns a square rect into a circle.
        var corner = r.width * 0.5f;
        Draw.Fill(r, new Color(tint.r, tint.g, tint.b, 0.28f * alpha), corner);
        Draw.Shine(r, 0.55f, new Color(1f, 1f, 1f, 0.30f * alpha), corner);
        Ink.Put(r, icon.Letter, r.height * 0.62f, new Color(1f, 1f, 1f, alpha), bold: true, anchor: TextAnchor.MiddleCenter);
    }

    /// <summary>An icon that cannot be worked out until it is drawn, from the game's own picture looked up at that moment.</summary>
    internal static Icon Later(Shelf.Slot slot, Color under) => slot == null
        ? default
        : new Icon { Late = slot, Ground = Hues.Lightness(under), Grounded = under.a > 0f };

    // Put behind a picture whose lightness is too close to the lightness of what it is drawn
    // on, so it keeps its shape; a picture that already stands out on its own gets none.
    // How far apart the two have to be, as a contrast ratio, before no backing is needed.
    private const float Apart = 3f;
    private static void Disc(Rect r, float picture, float ground, float alpha)
    {
        // A negative picture lightness draws no backing.
        if (picture < 0f) return;
        float light = Mathf.Max(picture, ground), dark = Mathf.Min(picture, ground);
        // Contrast ratio with 0.05 added to each side. A picture at 0.5 on a ground at 0.2 gives
        // 0.55 / 0.25 = 2.2, which is under 3, so it gets a backing. A picture at 0.9 on 0.1 gives
        // 0.95 / 0.15 ≈ 6.3 and gets none.
        if ((light + 0.05f) / (dark + 0.05f) >= Apart) return;
        // A darker backing for a light picture, a lighter one for a dark picture.
        Color tone = picture > 0.179f ? new Color(0f, 0f, 0f, 0.38f * alpha) : new Color(1f, 1f, 1f, 0.45f * alpha);
        // A little larger than the picture on every side, and round.
        var back = Draw.Scale(r, 1.16f);
        Draw.Fill(back, tone, back.width * 0.5f);
    }

    // A gleam drifting sideways over a picture only, never the ones that are really letter
    // shapes, and group by group rather than the whole row at once.
    private static void Shine(Rect r, Texture2D picture, float alpha)
    {
        // A faint sheen over the top part of the picture, then now and then a gleam passing
        // across it.
        Draw.Part(new Rect(r.x, r.y, r.width, r.height * 0.45f), picture, new Rect(0f, 0.55f, 1f, 0.45f), new Color(1f, 1f, 1f, 0.16f * alpha));
        // Shifted by 0.0006 per pixel of x, so an icon 500 px further right gleams 0.3 later and
        // the gleam travels along a row. Repeat keeps the time within 0 to 7.
        float now = Mathf.Repeat(Motion.Now - r.x * 0.0006f, GleamEvery);
        // Only the first 0.7 of every 7 shows a gleam, a tenth of the time.
        if (now > GleamTakes) return;
        // The sweep runs from -0.25 to 1.25, so even the wider band (half-width 0.17) starts and
        // ends wholly off the picture.
        float middle = Mathf.Lerp(-0.25f, 1.25f, now / GleamTakes);
        // A wide faint band, with a narrow brighter core drawn over it.
        Band(r, picture, middle, 0.34f, 0.20f * alpha);
        Band(r, picture, middle, 0.14f, 0.42f * alpha);
    }

    private static void Band(Rect r, Texture2D picture, float middle, float width, float strength)
    {
        // Clamped to the picture: a middle of 0.05 with width 0.34 gives a = 0 and b = 0.22.
        float a = Mathf.Clamp01(middle - width * 0.5f), b = Mathf.Clamp01(middle + width * 0.5f);
        // Slivers under 1% are skipped. This also covers a band wholly off either edge, where a
        // and b are equal.
        if (b - a < 0.01f) return;
        // The same fraction of the texture is taken as of the rect, so the band brightens the
        // picture's own shape in place.
        Draw.Part(new Rect(r.x + r.width * a, r.y, r.width * (b - a), r.height), picture, new Rect(a, 0f, b - a, 1f), new Color(1f, 1f, 1f, strength));
    }
}
