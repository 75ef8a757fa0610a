/*
 * Binds every setting of the mod to one BepInEx ConfigFile and decides when that file is written.
 * Bind stores the file and turns off saving on every change. It then hooks one change timer, runs
 * each group's own Bind in a fixed order, and saves once. The groups reach the file only through
 * the small typed helpers here, which all use the shared _file, so Bind must run before any group
 * field is used. After startup each change only stamps _dirtySince, and Flush, called again and
 * again, writes the file half a second after the last change.
 */
using System.Collections.Generic;
using System.IO;

using BepInEx.Configuration;

using UnityEngine;

namespace AllInOneHost
{
    /// <summary>
    /// Every setting, grouped by what it touches.
    /// </summary>
    /// <remarks>
    /// Setting a value does not write the file; Flush writes it once the values have stopped changing.
    /// </remarks>
    internal static partial class Opt
    {
        /// <summary>
        /// Null until Bind runs. Flush checks for null, but every helper below uses it directly, so
        /// they all need Bind to have set it first.
        /// </summary>
        private static ConfigFile _file;
        /// <summary>The settings file, for the settings tab.</summary>
        internal static ConfigFile Store => _file;

        /// <summary>A switch that is always on; setting it does nothing.</summary>
        internal sealed class Steady
        {
            /// <summary>
            /// Has the same shape as ConfigEntry&lt;bool&gt;.Value, so code written against a
            /// switch can read a Steady. Reads always give true, writes are dropped, and nothing of
            /// it reaches the settings file.
            /// </summary>
            internal bool Value
            {
                get => true;
                set { }
            }
        }

        /// <summary>
        /// Each helper binds one entry under a section and key in the shared file; when the file
        /// already holds that key, its stored value wins over the start value.
        /// </summary>
        private static ConfigEntry<bool> On(string group, string key, bool start, string about) => _file.Bind(group, key, start, about);
        private static ConfigEntry<string> Text(string group, string key, string start, string about) => _file.Bind(group, key, start, about);
        /// <summary>A chosen value from a fixed list.</summary>
        private static ConfigEntry<string> Pick(string group, string key, string start, string about, params string[] allowed) =>
            _file.Bind(group, key, start, new ConfigDescription(about, new AcceptableValueList<string>(allowed)));
        private static ConfigEntry<KeyCode> Button(string group, string key, KeyCode start, string about) => _file.Bind(group, key, start, about);
        /// <summary>
        /// Whole and Real attach a range, as Pick attaches a list, and BepInEx holds values read
        /// from the file or set later to that rule. A Whole(..., 1, 100, ...) entry holding 250 in
        /// the file reads as 100, and a Pick value missing from its list reads as the list's first
        /// entry.
        /// </summary>
        private static ConfigEntry<int> Whole(string group, string key, int start, int low, int high, string about) =>
            _file.Bind(group, key, start, new ConfigDescription(about, new AcceptableValueRange<int>(low, high)));
        private static ConfigEntry<float> Real(string group, string key, float start, float low, float high, string about) =>
            _file.Bind(group, key, start, new ConfigDescription(about, new AcceptableValueRange<float>(low, high)));

        /// <summary>Old names, so a file written by an earlier version keeps its values.</summary>
        private static readonly string[][] OldNames =
        [
            ["Valuables", "Pull Size", "Teleport Size"],
            ["Valuables", "Pull Amount", "Teleport Amount"]
        ];
        /// <summary>The name a setting has today, or its own name when it was never renamed.</summary>
        internal static string NameNow(string group, string key)
        {
            // Each row is group, old key, new key, and the match is exact and case-sensitive.
            // NameNow("Valuables", "Pull Size") gives "Teleport Size", while NameNow("Lobby", "Max
            // Players") falls through and returns "Max Players".
            foreach (string[] choice in OldNames)
            {
                if (choice[0] == group && choice[1] == key)
                {
                    return choice[2];
                }
            }
            return key;
        }
        /// <summary>
        /// Takes over the value of an entry that was renamed, then removes the old entry.
        /// </summary>
        private static void TakeOver(string group, string old, ConfigEntry<int> now)
        {
            // The old key is bound with the new entry's current value as its default. When the
            // file has no old line, before equals now and nothing changes; when it holds, say,
            // Pull Amount = 40, before reads 40 and is copied over.
            ConfigEntry<int> before = _file.Bind(group, old, now.Value);
            if (before.Value != now.Value)
            {
                // Assigning through Value runs the new entry's range check, so an old Pull Amount
                // of 900 arrives as 500, the top of Teleport Amount's range. The assignment also
                // counts as a change and stamps the file for Flush.
                now.Value = before.Value;
            }
            // Dropping the old definition leaves only the new key among the file's entries, so the
            // value is not written back under the old name.
            _file.Remove(before.Definition);
        }

        internal static void Bind(ConfigFile file)
        {
            _file = file;
            // With this off, each Bind and each value change stays in memory. The disk copy
            // changes only through the Save at the end of this method and through Flush, which is
            // why Bare can still read last start's text while the groups bind.
            file.SaveOnConfigSet = false;
            // One handler covers every entry and only records when the latest change happened. It
            // uses unscaled time so a paused or slowed game does not hold the save back. Values
            // assigned inside the group Bind methods, such as taken-over or forced ones, stamp it
            // too, so a Flush after startup may write the file once more.
            file.SettingChanged += (_, _) => _dirtySince = Time.unscaledTime;
            // Every group binds into the same _file. Carts must bind before the Save below,
            // because its Bare checks read the file as it stood before this start.
            Opt.Me.Bind();
            Opt.Team.Bind();
            Opt.Make.Bind();
            Opt.Run.Bind();
            Opt.Loot.Bind();
            Opt.Carts.Bind();
            Opt.Pilot.Bind();
            Opt.Room.Bind();
            Opt.Tune.Bind();
            Opt.Keys.Bind();
            // One write after all groups have bound puts every entry, with its description, into
            // the file in a single pass, including entries that so far had only their start value.
            file.Save();
        }

        /// <summary>
        /// -1 means nothing is waiting to be written; any other value is the unscaled time of the
        /// latest change.
        /// </summary>
        private static float _dirtySince = -1f;

        /// <summary>Writes the file once the settings have calmed down.</summary>
        internal static void Flush(bool now = false)
        {
            // Nothing to do before Bind has set the file, or when no change is pending; passing
            // now does not get past this.
            if (_file == null || _dirtySince < 0f)
            {
                return;
            }
            // Waits until half a second has passed since the latest change. After a change at 10.0
            // s, a call at 10.3 s returns and a call at 10.6 s writes; passing now skips the wait.
            if (!now && Time.unscaledTime - _dirtySince < 0.5f)
            {
                return;
            }
            // The mark is cleared before the save. A failed write is therefore logged once and not
            // tried again until another change stamps the file.
            _dirtySince = -1f;
            try
            {
                _file.Save();
            }
            catch (System.Exception fault)
            {
                // Only the message is logged; the values stay in memory and the game goes on.
                HostPlugin.Journal.LogWarning("Config could not be written: " + fault.Message);
            }
        }

        /// <summary>
        /// True when the file holds a line for this entry in its group that does not sit
        /// directly below a comment line.
        /// </summary>
        private static bool Bare(string group, string key)
        {
            // Any error while reading counts as no bare line, the same result as a missing file.
            try
            {
                string path = _file.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return false;
                }
                bool inside = false;
                // Holds the previous non-empty trimmed line, whatever it was: a section header, a
                // comment or another entry.
                string above = "";
                foreach (string read in File.ReadAllLines(path))
                {
                    string now = read.Trim();
                    if (now.Length == 0)
                    {
                        continue;
                    }
                    // Each header turns the scan on only for the exact text [group] after trimming
                    // the line's ends, so [Carts] matches and [ Carts ] does not.
                    if (now[0] == '[')
                    {
                        inside = now == "[" + group + "]";
                    }
                    else if (inside && now[0] != '#')
                    {
                        // Only the text before the first '=' is the key; a line with no '=', or
                        // one that starts with it, is passed over.
                        int split = now.IndexOf('=');
                        if (split > 0 && now.Substring(0, split).Trim() == key)
                        {
                            // BepInEx writes comment lines above every entry it saves, so an entry
                            // counts as bare when the line before it is a header, another entry or
                            // anything else that is not a comment. For example, "[Carts]" followed
                            // directly by "Cart Recovery = false" returns true.
                            return above.Length == 0 || above[0] != '#';
                        }
                    }
                    above = now;
                }
            }
            catch (System.Exception)
            {
                // The file could not be read.
            }
            // Also reached when the group or the key is not in the file.
            return false;
        }
    }
}
