using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace AllInOneHost.Ui
{
    /// <summary>
    /// Where the cards go, kept in the settings: each sheet's reading order and
    /// its cards in their columns, plus the cards the player folded shut.
    /// </summary>
    internal static class Order
    {
        /// <summary>
        /// Counts the layout resets, so views can tell that their cached
        /// layout is stale.
        /// </summary>
        internal static int Era;

        /// <summary>
        /// Null until ReadSaved first runs; every entry point calls ReadSaved before touching
        /// sheets or folds, and Of relies on that.
        /// </summary>
        private static Dictionary<string, Saved> sheets;
        private static HashSet<string> folds;

        /// <summary>True when the player has locked the layout in the settings.</summary>
        internal static bool LayoutLocked => HostPlugin.Prefs != null && HostPlugin.Prefs.LockLayout.Value;

        /// <summary>The saved entry for a sheet, created when make is set.</summary>
        private static Saved Of(string sheet, bool make)
        {
            Saved s;
            // With make false, a sheet with no entry gives null, and callers must check for it.
            if (!sheets.TryGetValue(sheet, out s) && make)
            {
                s = new Saved();
                sheets[sheet] = s;
            }
            return s;
        }

        private sealed class Saved
        {
            internal int Cols;
            internal readonly List<string> Reading = new List<string>();
            internal readonly List<string> Cards = new List<string>();
            internal readonly List<int> Columns = new List<int>();
        }

        /// <summary>
        /// Parses the settings only once, since LaidOut runs on every repaint.
        /// </summary>
        private static void ReadSaved()
        {
            if (sheets != null) return;
            sheets = new Dictionary<string, Saved>();
            folds = new HashSet<string>();

            // The setting holds ';'-separated entries: "sheet=card,card" is a reading order and
            // "sheet#cols=card@column,..." a layout, e.g. "Me.Main#2=powers@0,stats@1". Sheet
            // names holding '=', '#' or ';' and card names holding ',' or ';' do not read back as
            // written.
            string from = HostPlugin.Prefs != null ? HostPlugin.Prefs.CardOrder.Value : "";
            foreach (string s in (from ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int body = s.IndexOf('=');
                // Skips an entry with no '=' or with an empty sheet name.
                if (body <= 0) continue;
                string key = s.Substring(0, body);
                string[] names = s.Substring(body + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                int hash = key.IndexOf('#');
                if (hash < 0)
                {
                    string sheet = NewSheet(key);
                    Saved bar = Of(sheet, true);
                    // An entry under an old sheet name does not overwrite a
                    // reading order already stored under the current name.
                    if (sheet != key && bar.Reading.Count > 0) continue;
                    bar.Reading.Clear();
                    foreach (string name in names)
                    {
                        string card = NewCard(name);
                        // Renaming comes before the duplicate check, so an old and a new name for
                        // the same card collapse into one entry.
                        if (!bar.Reading.Contains(card)) bar.Reading.Add(card);
                    }
                    continue;
                }

                int cols;
                if (!int.TryParse(key.Substring(hash + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out cols) || cols < 1) continue;
                Saved s2 = Of(NewSheet(key.Substring(0, hash)), true);
                s2.Cols = cols;
                s2.Cards.Clear();
                s2.Columns.Clear();
                foreach (string name in names)
                {
                    // The last '@' splits name from column, so a card name may itself hold '@'.
                    // Items without a readable column are skipped.
                    int at = name.LastIndexOf('@');
                    int column;
                    if (at <= 0 || !int.TryParse(name.Substring(at + 1), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out column)) continue;
                    string card = NewCard(name.Substring(0, at));
                    // The first occurrence of a card wins. Cards and Columns are added together,
                    // so index i in one always belongs to index i in the other.
                    if (s2.Cards.Contains(card)) continue;
                    s2.Cards.Add(card);
                    // A column out of range is pulled into 0..cols-1: with cols 3, column 7
                    // becomes 2 and -1 becomes 0.
                    s2.Columns.Add(Mathf.Clamp(column, 0, cols - 1));
                }
            }

            string shut = HostPlugin.Prefs != null ? HostPlugin.Prefs.Folded.Value : "";
            foreach (string s in (shut ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = s.IndexOf('/');
                // A fold key is "sheet/card"; only keys with a sheet before the '/' are renamed,
                // the rest are kept as written.
                folds.Add(at <= 0 ? s : NewSheet(s.Substring(0, at)) + "/" + NewCard(s.Substring(at + 1)));
            }
        }

        // Older settings used other names for some sheets and cards; they are
        // mapped to the current names when read.
        private static string NewSheet(string name)
        {
            // E.g. "Player.Stats" reads as "Me.Stats".
            return name.StartsWith("Player.", StringComparison.Ordinal)
                ? "Me." + name.Substring("Player.".Length)
                : name;
        }

        private static string NewCard(string key)
        {
            return key == "abilities" ? "powers" : key;
        }

        /// <summary>
        /// Fills in the saved cards and their columns for a sheet and returns true,
        /// if a layout was saved for this many columns and holds at least one card.
        /// </summary>
        internal static bool LaidOut(string sheet, int cols, List<string> cards, List<int> columns)
        {
            ReadSaved();
            cards.Clear();
            columns.Clear();
            Saved s = Of(sheet, false);
            // A layout saved for another column count is not used, and the lists are left empty.
            if (s == null || s.Cols != cols || s.Cards.Count == 0) return false;
            cards.AddRange(s.Cards);
            columns.AddRange(s.Columns);
            return true;
        }

        /// <summary>The saved reading order of a sheet, if any.</summary>
        internal static void Reading(string sheet, List<string> into)
        {
            ReadSaved();
            into.Clear();
            Saved s = Of(sheet, false);
            if (s != null) into.AddRange(s.Reading);
        }

        /// <summary>
        /// Saves the order of the cards, their columns and the reading order of a
        /// sheet. Cards saved earlier for the same column count but not shown now
        /// are kept after the given ones, and so are earlier reading entries.
        /// </summary>
        internal static void Keep(string sheet, int cols, List<string> order, Dictionary<string, int> columns,
                                  List<string> reading)
        {
            ReadSaved();
            Saved s = Of(sheet, true);

            List<string> was = new List<string>(order);
            List<int> would = new List<int>(order.Count);
            foreach (string key in order)
            {
                int c;
                // A card with no entry in columns goes to column 0.
                would.Add(columns.TryGetValue(key, out c) ? c : 0);
            }
            // Only a layout for the same column count is merged; one for another count is replaced
            // outright, hidden cards included.
            if (s.Cols == cols)
                for (int i = 0; i < s.Cards.Count; i++)
                    if (!was.Contains(s.Cards[i]))
                    {
                        was.Add(s.Cards[i]);
                        would.Add(s.Columns[i]);
                    }

            s.Cols = cols;
            s.Cards.Clear();
            s.Cards.AddRange(was);
            s.Columns.Clear();
            s.Columns.AddRange(would);

            // The given reading order comes first and earlier entries not in it are appended, so
            // Keep never drops a card from a reading order.
            List<string> wasReading = new List<string>(reading);
            foreach (string key in s.Reading)
                if (!wasReading.Contains(key)) wasReading.Add(key);
            s.Reading.Clear();
            s.Reading.AddRange(wasReading);
            // Every Keep rewrites the whole setting, for all sheets.
            Write();
        }

        private static void Write()
        {
            StringBuilder all = new StringBuilder();
            foreach (KeyValuePair<string, Saved> kv in sheets)
            {
                Saved s = kv.Value;
                // A sheet can have a reading entry, a layout entry, both or neither; a ';' goes
                // only between entries.
                if (s.Reading.Count > 0)
                {
                    if (all.Length > 0) all.Append(';');
                    all.Append(kv.Key).Append('=').Append(string.Join(",", s.Reading.ToArray()));
                }
                // Matches the read rules: a layout with no cards or under one column would be
                // dropped on reading, so it is not written.
                if (s.Cols < 1 || s.Cards.Count == 0) continue;
                if (all.Length > 0) all.Append(';');
                all.Append(kv.Key).Append('#').Append(s.Cols.ToString(CultureInfo.InvariantCulture)).Append('=');
                for (int i = 0; i < s.Cards.Count; i++)
                {
                    if (i > 0) all.Append(',');
                    all.Append(s.Cards[i]).Append('@')
                       .Append(s.Columns[i].ToString(CultureInfo.InvariantCulture));
                }
            }
            if (HostPlugin.Prefs != null) HostPlugin.Prefs.CardOrder.Value = all.ToString();
        }

        /// <summary>Drops the saved layout; folded cards stay folded. Reset layout.</summary>
        internal static void Forget()
        {
            // Loads first so that sheets exists before it is cleared.
            ReadSaved();
            Era++;
            sheets.Clear();
            if (HostPlugin.Prefs != null) HostPlugin.Prefs.CardOrder.Value = "";
        }

        // ---- Closing cards ---------------------------------------------

        internal static bool Folded(string full)
        {
            ReadSaved();
            return folds.Contains(full);
        }

        internal static void Fold(string full, bool shut)
        {
            ReadSaved();
            // Folding a folded card or opening an open one changes nothing, but the setting is
            // still rewritten.
            if (shut) folds.Add(full);
            else folds.Remove(full);

            // The saved order follows the set's enumeration and may differ from the order of
            // folding.
            if (HostPlugin.Prefs != null) HostPlugin.Prefs.Folded.Value = string.Join(";", new List<string>(folds).ToArray());
        }
    }
}
