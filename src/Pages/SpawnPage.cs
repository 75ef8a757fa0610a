using System;
using System.Collections.Generic;
using System.Globalization;
using AllInOneHost.Features;
using AllInOneHost.Net;
using AllInOneHost.Ui;

namespace AllInOneHost.Pages
{
    /// The catalogue, in groups, with icons.
    internal sealed class SpawnPage : Ui.Page
    {
        /// One group of entries, with the colour it is marked with.
        private sealed class Part
        {
            internal string Title;
            internal UnityEngine.Color Dot;
            internal Icon Look;
            internal readonly List<Maker.Entry> Entries = new List<Maker.Entry>();
        }

        internal override string Name => "Spawn";
        private static bool _stillLoading;
        private static List<Maker.Entry> _catalog = new List<Maker.Entry>();
        /// The colour enemy groups are marked with.
        private static readonly UnityEngine.Color GroupDot = new UnityEngine.Color(1f, 0.478f, 0.753f, 1f);
        private static string _search = "";
        /// The chosen kind, an index into Kinds.
        private static int _kind;
        /// The scope chips beside the kind, only for kinds whose entries carry one. "All types" stands in
        /// for the rest: it is the picked kind with every scope at once.
        private static string[] _categories = new string[0];
        private static UnityEngine.Color[] _categoryShades = new UnityEngine.Color[0];
        /// The chosen scope, "" for The whole kind. With Items it is the item type, read off the item.
        private static string _category = "";
        /// Several entries spawned with one click, and the ticks already put on them.
        private static bool _several;
        private static readonly List<Maker.Entry> Picked = new List<Maker.Entry>();
        /// <summary>
        /// Must line up index for index with Kinds: chip 0 has no kind and filters nothing, and the
        /// Cosmetics chip shows Crate entries.
        /// </summary>
        private static readonly Maker.Kind?[] KindOfChip =
        {
            null, Maker.Kind.Item, Maker.Kind.Valuable, Maker.Kind.Enemy, Maker.Kind.Crate,
        };
        private static readonly string[] Kinds = { "All", "Items", "Valuables", "Enemies", "Cosmetics" };
        private static readonly UnityEngine.Color[] KindShades = new UnityEngine.Color[5];
        private static readonly List<Part> Parts = new List<Part>();
        private static string _query = "";
        private static string _countLine = "";
        /// The filters and the rank everything was laid under; the area is laid out again when one moves.
        private static List<Maker.Entry> _laidFrom;
        private static int _laidKind = -1;
        private static int _laidLimit = -1;
        private static int _laidLanguage = -1;
        private static int _laidStamp = -1;
        /// The last search typed, so laying out does not read it again only to find nothing changed.
        private static string _laidSearch;
        /// How many of each kind are alive right now, counted once per draw.
        private static readonly int[] LiveOfKind = new int[4];
        private static readonly string[] ClearTitles = new string[4];
        private static readonly string[] ClearWords =
        {
            "Clear Enemies", "Clear Items", "Clear Valuables", "Clear Cosmetics",
        };
        private static readonly string[] ClearKeys =
        {
            "spawn.clear.enemy", "spawn.clear.item", "spawn.clear.valuable", "spawn.clear.crate",
        };
        /// The last language and count each of these were asked under, so a heading is
        /// rebuilt only when something they show has changed and not every frame.
        private static long _tallied = -1;
        private static string _madeTitle = "";
        private static string _madeLine = "";
        internal override void Body(int sub)
        {
            // A guest without the spawn right sees only a host-only card; with it he sees the
            // catalogue and nothing below it.
            if (!Bits.Host && !Rights.ISpawn)
            {
                if (Ui.Kit.Card("spawn.guest", "Spawn", 1))
                {
                    Bits.HostOnly();
                    Ui.Kit.End();
                }

                return;
            }

            // The host may rebuild the catalogue; the last one stays shown until a new one is ready.
            if (Maker.Ready != null) _catalog = Maker.Ready;
            _stillLoading = Maker.Ready == null || Maker.Making;
            Catalog();
            // Options, spawned counts and tools stay with the host even when a guest may spawn.
            if (!Bits.Host) return; // the rest is for the host only
            Options();
            Spawned();
            Tools();
        }

        private static void Catalog()
        {
            if (!Ui.Kit.Card("spawn.catalog", "Catalog", 8))
                return;
            Ui.Kit.Flow(false);
            _search = Ui.Kit.Field("spawn.search", _search, "Search", 220f);
            if (Ui.Kit.Button("spawn.refresh", "Refresh", Tone.Plain)) Maker.Rebuild();
            Ui.Kit.EndFlow();
            KindShades[0] = Hues.Group(null);
            KindShades[1] = Hues.Move;
            KindShades[2] = Hues.Group("Valuables");
            KindShades[3] = Hues.Group("Enemies");
            KindShades[4] = Hues.Group("Cosmetics");
            int kind = Painted("spawn.kind", Kinds, KindShades, _kind);
            if (kind != _kind)
            {
                _kind = kind;
                // Without this reset, a scope picked under one kind would keep narrowing the
                // entries under another.
                _category = ""; // a scope belongs to the kind it was picked under
            }

            // Under All and Items, items can be narrowed further by their in-game type.
            if (_kind == 0 || _kind == 1)
            {
                Categories();
                if (_categories.Length > 1)
                {
                    int pick = Painted("spawn.cat", _categories, _categoryShades,
                        Math.Max(0, Array.IndexOf(_categories, _category.Length == 0 ? "All types" : _category)));
                    // Chip 0 and anything below it mean the whole kind, kept as "".
                    string want = pick <= 0 ? "" : _categories[pick];
                    if (want != _category)
                    {
                        _category = want;
                        // Switching All to Items keeps the scope row shown and makes the scope,
                        // which only narrows items, agree with the kind.
                        if (want.Length > 0 && _kind == 0) _kind = 1; // a scope means Items
                    }
                }
            }

            // How many of each one a press puts into the level.
            Ui.Kit.Heading("Amount");
            Ui.Kit.Flow(false);
            foreach (int many in new[] { 1, 2, 3, 5, 10, 25 })
                if (Ui.Kit.Check("spawn.n" + many, many.ToString(CultureInfo.InvariantCulture), Opt.Make.Amount.Value == many)
                    && Opt.Make.Amount.Value != many)
                {
                    Opt.Make.Amount.Value = many;
                    Bits.Retype("spawn.amount");
                }

            // Kept within 1 to 100 whatever a chip or the field set.
            Opt.Make.Amount.Value = Bits.Number("spawn.amount", Opt.Make.Amount.Value, 1, 100, 64f);
            Ui.Kit.EndFlow();

            // Multi-select and the shotgun button are for the host only.
            if (!Bits.Host)
            {
                // Forced off so a guest never gets tick boxes that only the host can act on.
                _several = false;
            }
            else
            {
                Ui.Kit.Flow(false);
                bool several = Ui.Kit.Check("spawn.several", "Multi-Select", _several);
                if (several != _several)
                {
                    _several = several;
                    // Picks made in one mode are dropped when the mode changes.
                    Picked.Clear();
                }

                if (_several)
                {
                    if (Ui.Kit.Button("spawn.go", Ui.Tr.T("Spawn Selected") + " (" + Picked.Count + ")", Tone.Main)
                        && Picked.Count > 0)
                        foreach (Maker.Entry entry in new List<Maker.Entry>(Picked))
                            Game.Moves.Run(Maker.Spawn(entry, Opt.Make.Amount.Value, Bits.Line));
                    if (Ui.Kit.Button("spawn.unpick", "Clear Selection", Tone.Plain))
                        Picked.Clear();
                }

                if (Ui.Kit.Button("spawn.gun", "Spawn Shotgun", Tone.Warn))
                {
                    string name = Opt.Make.ShotgunName.Value;
                    if (Maker.SpawnNamed(name)) Bits.Tell("Spawned", name);
                    else Ui.Kit.SayRaw(Ui.Tr.F("No item named '{0}' (only inside a level).", name));
                }

                Ui.Kit.EndFlow();
            }

            Lay();
            // The note shows only while nothing is listed; a rebuild behind an old list does not
            // show it.
            if (_stillLoading && _catalog.Count == 0)
                Ui.Kit.Note("Loading the list…");
            Ui.Kit.Raw(_countLine, Ui.Kit.Soft, 11.5f, wrap: false);
            for (int i = 0; i < Parts.Count; i++)
            {
                Part part = Parts[i];
                Ui.Kit.Section(part.Title, part.Dot, i == 0, part.Look);
                // Set for every part and cleared once after them all, so it never reaches the
                // cards drawn later.
                Ui.Kit.OneCell = true;
                Ui.Kit.Flow(false);
                foreach (Maker.Entry entry in part.Entries)
                {
                    Dress(entry);
                    if (_several)
                    {
                        bool on = Picked.Contains(entry);
                        bool after = Ui.Kit.Swatch(entry.Id, entry.Label, on, entry.Shade, entry.Look);
                        if (after != on)
                        {
                            if (on) Picked.Remove(entry);
                            else Picked.Add(entry);
                        }
                        continue;
                    }

                    // Only the host spawns; a guest asks the host to spawn it in his place.
                    if (!Ui.Kit.Button(entry.Id, entry.Label, entry.Shade, entry.Look))
                        continue;
                    // A guest sends the entry's key and the amount; the host does the spawning.
                    if (Bits.Host) Game.Moves.Run(Maker.Spawn(entry, Opt.Make.Amount.Value, Bits.Line));
                    else MePage.Asked(Asks.Send(Deed.Make, Maker.KeyOf(entry), Opt.Make.Amount.Value));
                }

                Ui.Kit.EndFlow();
            }
            Ui.Kit.OneCell = false;
            if (!Bits.Host)
                Ui.Kit.Note("Press an entry to ask the host to spawn it in front of you, at most 25 at a time. Only inside a level.");
            else
                Ui.Kit.Note(_several
                    ? "Tick entries, then press Spawn Selected. The amount is made of each."
                    : "Press an entry to spawn it in front of you, one per frame. Only inside a level.");
            Ui.Kit.End();
        }
        /// The item types found in the catalogue, sorted, after "All types", with their colours.
        /// Caught up once per catalogue.
        private static void Categories()
        {
            // Compared by reference, so only a new list from Maker.Ready rebuilds the chips; a
            // list changed in place keeps the old types.
            if (ReferenceEquals(_categoriesFrom, _catalog)) return;
            _categoriesFrom = _catalog;
            var names = new List<string>();
            foreach (Maker.Entry e in _catalog)
                if (e.Kind == Maker.Kind.Item && e.Category.Length > 0 && !names.Contains(e.Category)) names.Add(e.Category);
            names.Sort();
            names.Insert(0, "All types");
            _categories = names.ToArray();
            _categoryShades = new UnityEngine.Color[_categories.Length];
            for (int i = 0; i < _categoryShades.Length; i++) _categoryShades[i] = Hues.Group(i == 0 ? null : _categories[i]);
        }

        /// Filters and groups the catalogue, but only when the catalogue, the search, the chips,
        /// the limit, the language or the item stamp changed, not every frame.
        private static void Lay()
        {
            int stamp = Game.Wares.Stamp;
            // A new item stamp re-reads every item's name, clears its lowered label so Words
            // rebuilds it, ranks the catalogue again and forces a new layout.
            if (stamp != _laidStamp && _catalog.Count > 0)
            {
                // The translation may have changed, and every item's name is kept with the item.
                foreach (Maker.Entry e in _catalog)
                    if (e.Kind == Maker.Kind.Item && e.Source is Item item)
                    {
                        e.Label = Game.Wares.Name(item);
                        e.Low = null;
                    }

                Maker.Rank(_catalog);
                // A null source never equals the catalogue, so the check below cannot skip the
                // layout.
                _laidFrom = null;
            }
            if (!string.Equals(_search, _laidSearch, StringComparison.Ordinal))
            {
                _laidSearch = _search;
                // Lowered with the invariant culture to match the fields Words lowers, and
                // compared ordinally below.
                _query = _search == null ? "" : _search.Trim().ToLowerInvariant();
                _laidFrom = null;
            }

            int limit = Opt.Make.ListLimit.Value;
            if (ReferenceEquals(_laidFrom, _catalog) && _laidKind == _kind && _laidCategory == _category
                && _laidLimit == limit && _laidLanguage == Ui.Tr.Language && _laidStamp == stamp)
                return;
            _laidFrom = _catalog;
            _laidKind = _kind;
            _laidCategory = _category;
            _laidLimit = limit;
            _laidLanguage = Ui.Tr.Language;
            _laidStamp = stamp;
            Parts.Clear();
            int kept = 0, shown = 0;
            string part = null;
            Part section = null;
            Maker.Kind? only = KindOfChip[_kind];
            foreach (Maker.Entry entry in _catalog)
            {
                if (only != null && entry.Kind != only.Value) continue;
                // The scope narrows items only; entries of other kinds pass through it.
                if (_category.Length > 0 && entry.Kind == Maker.Kind.Item
                    && entry.Category != _category) continue;
                if (_query.Length > 0)
                {
                    Words(entry);
                    if (entry.Low.IndexOf(_query, StringComparison.Ordinal) < 0
                        && entry.ShortLow.IndexOf(_query, StringComparison.Ordinal) < 0
                        && entry.RawLow.IndexOf(_query, StringComparison.Ordinal) < 0)
                        continue;
                }

                kept++;
                // Matches past the limit are still counted, so the line can say how many are
                // hidden; with a limit of 200 and 350 matches it reads "200 shown of 350".
                if (shown >= limit) continue; // counted, but nothing more is laid out
                shown++;

                // A new part starts wherever the part key changes.
                string key = PartKey(entry);
                // Parts are runs of equal keys, so the grouping relies on the order Maker.Rank
                // leaves; a key that comes back after another starts a second part with the same
                // title.
                if (section == null || key != part)
                {
                    part = key;
                    section = new Part { Title = PartTitle(entry), Dot = PartDot(entry), Look = PartLook(entry) };
                    Parts.Add(section);
                }
                section.Entries.Add(entry);
            }
            _countLine = Ui.Tr.F(kept > shown ? "{0} shown of {1} (narrow the search to see the rest)" : "{0} shown", shown, kept);
        }
        /// One part per kind: enemies per tier with groups apart, items per category,
        /// valuables per tier.
        private static string PartKey(Maker.Entry e)
        {
            switch (e.Kind)
            {
                case Maker.Kind.Enemy: return e.Group ? "enemy groups" : "enemy " + e.Tier;
                case Maker.Kind.Item: return "item " + e.Category;
                case Maker.Kind.Valuable: return "valuable " + e.Tier;
                default: return "cosmetic";
            }
        }
        private static string PartTitle(Maker.Entry e)
        {
            switch (e.Kind)
            {
                case Maker.Kind.Enemy:
                    // Tier 3 and above is Hard and 2 is Medium; every other tier, 0 and below
                    // included, is Easy.
                    return e.Group ? Ui.Tr.T("Enemy Groups") : Ui.Tr.T("Enemies") + " · " + Ui.Tr.T(e.Tier >= 3 ? "Hard" : e.Tier == 2 ? "Medium" : "Easy");
                case Maker.Kind.Item: return Ui.Tr.T(e.Category);
                // The same tier cut-offs as enemies: 3 and above high, 2 medium, anything else
                // low.
                case Maker.Kind.Valuable: return Ui.Tr.T("Valuables") + " · " + Ui.Tr.T(e.Tier >= 3 ? "High Value" : e.Tier == 2 ? "Medium Value" : "Low Value");
                default: return Ui.Tr.T("Cosmetics");
            }
        }
        /// The icon drawn with the name, in the colour the entry is marked with.
        private static Icon PartLook(Maker.Entry e)
        {
            Icon look;
            switch (e.Kind)
            {
                case Maker.Kind.Enemy: look = Icons.For("Enemies"); break;
                case Maker.Kind.Item: look = Icons.For(e.Category); break;
                case Maker.Kind.Valuable: look = Icons.For("Valuables"); break;
                default: look = Icons.For("Common cosmetic"); break;
            }
            // Only an icon with a picture is tinted.
            if (look.Picture != null) look.Tint = PartDot(e);
            return look;
        }
        /// The colour the part is marked with; an item's is its category's, not its rarity's,
        /// since the part already says what the thing is.
        private static UnityEngine.Color PartDot(Maker.Entry e)
        {
            switch (e.Kind)
            {
                case Maker.Kind.Enemy: return e.Group ? GroupDot : Hues.Threat(e.Tier);
                case Maker.Kind.Item: return Hues.Group(e.Category);
                case Maker.Kind.Valuable: return Hues.Worth(e.Tier);
                default: return Hues.Group("Cosmetics");
            }
        }
        private static string _laidCategory;
        private static List<Maker.Entry> _categoriesFrom;
        /// The lower-case words a search is matched against, caught up once per entry so
        /// every keystroke does not lower-case the whole catalogue again.
        private static void Words(Maker.Entry e)
        {
            // Each field is filled only while null; a missing Short or Raw becomes "" so IndexOf
            // never runs on null.
            e.Low ??= e.Label.ToLowerInvariant();
            e.ShortLow ??= (e.Short ?? "").ToLowerInvariant();
            e.RawLow ??= (e.Raw ?? "").ToLowerInvariant();
        }
        internal static void Dress(Maker.Entry e)
        {
            // Done once per entry; Lay clears only the lowered label, so colour, icon and Id keep
            // what they were first given.
            if (e.Dressed) return;
            e.Dressed = true;
            // A crate whose source is a rarity is keyed by that rarity's number; every other entry
            // uses Raw, and the kind in front keeps equal raws of different kinds apart.
            string key = e.Kind == Maker.Kind.Crate && e.Source is SemiFunc.Rarity
                ? ((int)(SemiFunc.Rarity)e.Source).ToString(CultureInfo.InvariantCulture) : e.Raw;
            e.Id = "spawn.e." + e.Kind + "." + key;
            switch (e.Kind)
            {
                case Maker.Kind.Crate:
                    e.Shade = Hues.RarityOf(e.Label);
                    e.Look = Icons.For(e.Label);
                    break;
                case Maker.Kind.Enemy:
                    e.Shade = Hues.Threat(e.Tier);
                    // The enemy's own picture once it is ready, else the plain enemy icon.
                    Shelf.Slot shot = Shelf.ForDrawing(Game.Beasts.Face(e.Raw), Icons.For("Enemies"));
                    e.Look = shot != null ? Icons.Later(shot, e.Shade) : Icons.For("Enemies");
                    break;
                case Maker.Kind.Valuable:
                    e.Shade = Hues.Worth(e.Tier);
                    e.Look = Icons.For("Valuables");
                    break;
                default:
                    e.Shade = Hues.Item(e.Category, e.Short);
                    // The item's own picture once it is ready, else its icon.
                    Item item = e.Source as Item;
                    // Only entries whose source is an Item can get their own picture; the rest
                    // keep the icon for Short.
                    Shelf.Slot wear = item != null ? Shelf.ForItem(item, Game.Wares.Drawing(e.Raw), Icons.For(e.Short)) : null;
                    e.Look = wear != null ? Icons.Later(wear, e.Shade) : Icons.For(e.Short);
                    break;
            }
        }
        /// A row of coloured chips, one of which is picked.
        private static int Painted(string key, string[] labels, UnityEngine.Color[] shades, int picked)
            => Ui.Kit.Choice(key, labels, picked, shades);

        private static void Options()
        {
            if (!Ui.Kit.Card("spawn.options", "Options", 1))
                return;
            Bits.Flag(Opt.Make.EnemiesStay, "Spawned Enemies Stay", "Enemies spawned here never despawn by themselves.");
            Bits.Flag(Opt.Make.ItemsStay, "Spawned Items Stay", "Items spawned here count as bought, so they come back in the next level like shop items.");
            Ui.Kit.End();
        }
        /// What Spawned counts, tallied over the list once per kind below, and the last
        /// language and counts a heading was drawn under; the whole list is walked every
        /// frame otherwise.
        private static void Tally()
        {
            int total = 0;
            Array.Clear(LiveOfKind, 0, LiveOfKind.Length);
            foreach (Maker.Made made in Maker.Spawned)
            {
                // An entry without a live object is not counted, though it still adds to
                // Spawned.Count in the stamp.
                if (made == null || made.Go == null) continue;
                total++;
                // The kind's number is the slot, the same numbering the clear buttons use; a kind
                // outside the four slots counts toward the total only.
                int at = (int)made.Kind;
                if (at >= 0 && at < LiveOfKind.Length) LiveOfKind[at]++;
            }

            long stamp = total;
            // Each count stays apart from the next only while it is below the multiplier that
            // follows it: kind counts under 4099, Spawned.Count under 131, the language under 64.
            // Beyond that, two states can share a stamp, and the long wraps silently in unchecked
            // arithmetic.
            for (int i = 0; i < LiveOfKind.Length; i++) stamp = stamp * 4099L + LiveOfKind[i];
            stamp = stamp * 131L + Maker.Spawned.Count;
            stamp = stamp * 64L + Ui.Tr.Language; // the language is something the heading shows
            // An equal stamp means the same counts under the same language, so the texts from last
            // time still stand.
            if (stamp == _tallied) return;
            _tallied = stamp;

            _madeTitle = Ui.Tr.T("Spawned") + " (" + total + ")";
            for (int i = 0; i < ClearTitles.Length; i++)
                ClearTitles[i] = Ui.Tr.T(ClearWords[i]) + " (" + LiveOfKind[i] + ")";

            // How many of each, by name, sorted by name.
            var tally = new SortedDictionary<string, int>();
            // A sorted dictionary keeps the line in name order, so the text does not reshuffle
            // from one rebuild to the next.
            foreach (Maker.Made made in Maker.Spawned)
            {
                if (made == null || made.Go == null) continue;
                tally.TryGetValue(made.Label, out int have);
                tally[made.Label] = have + 1;
            }
            var lines = new List<string>(tally.Count);
            foreach (KeyValuePair<string, int> one in tally) lines.Add(one.Value + "× " + one.Key);
            _madeLine = string.Join("    ", lines);
        }
        private static void Spawned()
        {
            // Runs before the card because the card's title is the tally's heading.
            Tally();
            if (!Ui.Kit.Card("spawn.made", _madeTitle, 1))
                return;
            if (_madeLine.Length == 0)
                Ui.Kit.Note("Nothing spawned yet.");
            else
                Ui.Kit.Raw(_madeLine, Ui.Kit.Soft, 11.5f, wrap: false);

            Ui.Kit.Flow(false);
            if (Ui.Kit.Careful("spawn.clearall", "Clear All", Tone.Warn))
                Bits.Tell("Removed", Maker.Clear().ToString(CultureInfo.InvariantCulture));
            if (Ui.Kit.Button("spawn.clearlast", "Clear Last", Tone.Plain))
                Bits.Tell(Maker.ClearNewest() ? "Removed the newest one." : "Nothing to remove.");
            Ui.Kit.EndFlow();
            // One clear button per kind.
            Ui.Kit.Flow(false);
            // The index is cast straight to Maker.Kind, so ClearKeys, ClearWords, ClearTitles and
            // LiveOfKind must follow the enum's numbering, not the order of the kind chips.
            for (int i = 0; i < ClearKeys.Length; i++)
                if (Ui.Kit.Button(ClearKeys[i], ClearTitles[i], Tone.Plain))
                    Bits.Tell("Removed", Maker.Clear((Maker.Kind)i).ToString(CultureInfo.InvariantCulture));
            Ui.Kit.EndFlow();
            Ui.Kit.End();
        }
        private static void Tools()
        {
            if (!Ui.Kit.Card("spawn.tools", "Tools", 1))
                return;
            Ui.Kit.Note("Delete Target removes what you look at or hold. For a few seconds Undo Delete (or Ctrl+Z) puts it back on the same spot; after that it is gone for good, also from the save.");
            Ui.Kit.Flow(false);
            if (Ui.Kit.Button("spawn.delete", "Delete Target", Tone.Warn))
                Bits.Line(Maker.DeleteTarget());
            bool can = Maker.CanUndo;
            // The Undo button is locked while there is nothing to undo; the lock is lifted right
            // after so later buttons stay usable.
            Ui.Kit.Locked = !can;
            if (Ui.Kit.Button("spawn.undo", Ui.Tr.T("Undo Delete") + (can ? " (" + Maker.UndoSecondsLeft + " s)" : ""), Tone.Plain))
                Bits.Line(Maker.Undo());
            Ui.Kit.Locked = false;
            if (Ui.Kit.Careful("spawn.despawn", "Despawn All Enemies", Tone.Warn))
            {
                int n = 0;
                foreach (EnemyParent e in Game.Beasts.All())
                    if (Game.Beasts.Delete(e)) n++;
                Bits.Tell("Removed", Ui.Tr.F("{0} enemy(ies)", n));
            }
            Ui.Kit.EndFlow();
            Bits.KeyRow(Opt.Keys.DeleteTarget, "Delete Target");
            Ui.Kit.End();
        }
    }
}
