/*
 * Saves and restores named profiles of the plugin's settings as text files in a profiles folder
 * under the BepInEx config path. Keep writes one section|key=value line per setting, leaving out
 * window geometry, and then live| lines for the current god mode, flying and similar switches.
 * Open reads those lines back and passes each value through the setting's own serializer. It
 * applies the live lines only while this player hosts. Both find the file through FileFor, so a
 * name maps to the same tidied file each time. BackToDefaults resets the same store in place and
 * also leaves geometry alone, while SwitchAllOff turns off on/off settings apart from a helper
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AllInOneHost.Game;
using AllInOneHost.Ui;
using BepInEx.Configuration;
using UnityEngine;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Saved setting combinations. A profile is a small text file of
    /// section|key=value lines; nothing applies until a profile is opened.
    /// </summary>
    internal static class ProfileBook
    {
        /// <summary>
        /// Used both when writing and as the search pattern in All, whose listed names are file
        /// names with this ending stripped.
        /// </summary>
        private const string Ending = ".profile";

        /// <summary>Marks the live switches (god mode, flying and the like) that
        /// are stored in the profile but not in the settings file.</summary>
        private const string LiveMark = "live|";

        /// <summary>
        /// Setting keys that SwitchAllOff leaves on; they are matched by key alone, in any section.
        /// </summary>
        private static readonly HashSet<string> Helpers = new HashSet<string>(StringComparer.Ordinal)
        {
            "Late Join", "Invite Button", "Remember Server Name", "Choose Save", "Keep Save On Wipe", "Teleport Shield",
        };

        /// <summary>
        /// Builds the profile folder path and creates the folder if needed; this runs on every
        /// access to Folder, and CreateDirectory does nothing when the folder already exists. A
        /// failure is swallowed so the path is still returned.
        /// </summary>
        private static string MadeFolder()
        {
            var folder = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "AllInOneHost", "profiles");
            try
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            catch (Exception)
            {
                // Saving later reports the same failure in words.
            }
            return folder;
        }

        /// <summary>
        /// Each read creates the folder again if it was removed while the game ran.
        /// </summary>
        internal static string Folder
        {
            get { return MadeFolder(); }
        }

        /// <summary>What these profiles write to: the same settings file the menu
        /// reads and saves, so a loaded profile shows up in the settings pages.</summary>
        private static ConfigFile Settings
        {
            get { return Opt.Store; }
        }

        /// <summary>A name that is safe in a file name and short enough for the list.</summary>
        internal static string Tidy(string name)
        {
            // Trims the name and drops '|' and every character the platform forbids in file names,
            // then trims again and caps the result at LongestName (40) characters, trimming the
            // cut end; for example, a 45-character name keeps its first 40 characters. A null name
            // gives an empty string, which Keep refuses.
            char[] refused = System.IO.Path.GetInvalidFileNameChars();
            var kept = new string((from letter in (name ?? string.Empty).Trim()
                                   where letter != '|' && !refused.Contains(letter)
                                   select letter).ToArray()).Trim();
            return kept.Length > LongestName ? kept.Remove(LongestName).Trim() : kept;
        }

        /// <summary>
        /// Keep, Open, SavedAt and Remove all find their file through here; a name read back from
        /// All is already tidied, so it maps to its own file again.
        /// </summary>
        private static string FileFor(string name)
        {
            return System.IO.Path.Combine(Folder, Tidy(name) + Ending);
        }

        internal static List<string> All()
        {
            try
            {
                // Lists profiles by file name, not by content, so any file with the profile ending
                // appears. Sorting ignores case, and any error, such as an unreadable folder,
                // gives an empty list.
                var names = (from path in System.IO.Directory.GetFiles(Folder, "*" + Ending)
                             select System.IO.Path.GetFileNameWithoutExtension(path)).ToList();
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return names;
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        internal static string SavedAt(string name)
        {
            try
            {
                // Formats the file's last write time, in local time and to the minute, for the
                // list; an error gives an empty string.
                return System.IO.File.GetLastWriteTime(FileFor(name)).ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Snapshot of the live switches under the keys that Keep writes after LiveMark and PutLive
        /// reads back; Steady is read off the local avatar and counts as off when there is none.
        /// </summary>
        private static Dictionary<string, bool> LiveNow()
        {
            var mine = World.Me;
            return new Dictionary<string, bool>
            {
                { "God", Deeds.GodSelf },
                { "Energy", Powers.Tireless },
                { "Hidden", Powers.Hidden },
                { "Steady", mine != null && Deeds.In(Powers.Steady, mine) },
                { "Lethal", Powers.Lethal },
                { "Fly", Powers.Flying },
                { "Noclip", Powers.Ghosting },
            };
        }

        internal static string Keep(string name)
        {
            try
            {
                // Every path returns a message for the user, including on exceptions, which are
                // also logged.
                var clean = Tidy(name);
                if (clean.Length == 0)
                {
                    return "Type a name for the profile first.";
                }
                if (Settings == null)
                {
                    return "The settings are not ready yet.";
                }

                // The first line starts with '#', which Open skips, so it only labels the file.
                var written = new StringBuilder();
                written.Append("# ").Append("All In One Host").Append(" profile ")
                    .Append("1.0.0").Append('\n');
                var stored = 0;
                // The keys are copied to a list so the loop walks a fixed snapshot of the store.
                foreach (var setting in Settings.Keys.ToList())
                {
                    if (Geometry(setting))
                    {
                        continue;
                    }
                    // Each value is written as the setting's own serialized text. Line breaks in
                    // it become spaces so a setting never spans two lines, since Open reads one
                    // setting per line.
                    var value = Settings[setting].GetSerializedValue() ?? string.Empty;
                    written.Append(setting.Section).Append('|').Append(setting.Key).Append('=')
                        .Append(value.Replace('\r', ' ').Replace('\n', ' ')).Append('\n');
                    stored++;
                }
                foreach (var live in LiveNow())
                {
                    // bool.ToString writes True or False, which bool.TryParse in Open accepts.
                    written.Append(LiveMark).Append(live.Key).Append('=').Append(live.Value).Append('\n');
                }

                var file = FileFor(clean);
                var existed = System.IO.File.Exists(file);
                // Written without a byte order mark. An existing file with the same tidied name is
                // replaced, and existed picks the word used in the message.
                System.IO.File.WriteAllText(file, written.ToString(), new UTF8Encoding(false));
                HostPlugin.Journal.LogInfo("[profiles] saved '" + clean + "' with " + stored + " settings");
                return "Profile '" + clean + "' " + (existed ? "overwritten" : "saved") + " (" + stored + " settings).";
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[profiles] save: " + error.Message);
                return "Could not save: " + error.Message;
            }
        }

        /// <summary>
        /// The name is tidied through FileFor only to find the file; messages and the log use it as
        /// given.
        /// </summary>
        internal static string Open(string name)
        {
            try
            {
                var file = FileFor(name);
                if (!System.IO.File.Exists(file))
                {
                    return "That profile is gone.";
                }
                if (Settings == null)
                {
                    return "The settings are not ready yet.";
                }

                var applied = 0;
                var skipped = 0;
                var live = new Dictionary<string, bool>(StringComparer.Ordinal);
                var lines = System.IO.File.ReadAllLines(file, Encoding.UTF8);
                // Checked across the whole file before the loop, because the marker line may come
                // after the UIScale line it governs.
                var keepsSize = lines.Any(written => written.StartsWith("Interface|UIScaleIsFactor=", StringComparison.Ordinal));
                foreach (var line in lines)
                {
                    // The first '=' splits key from value, so a value may itself contain '='.
                    // Lines with no '=', lines with nothing before it, and the '#' header are
                    // ignored.
                    var split = line.IndexOf('=');
                    if (line.StartsWith("#", StringComparison.Ordinal) || split <= 0)
                    {
                        continue;
                    }
                    var written = line.Remove(split);
                    var serialized = line.Substring(split + 1);
                    // Live lines are only collected here and applied after every setting; a value
                    // that does not parse as a boolean is dropped.
                    if (written.StartsWith(LiveMark, StringComparison.Ordinal))
                    {
                        if (bool.TryParse(serialized, out var wanted))
                        {
                            live[written.Substring(LiveMark.Length)] = wanted;
                        }
                        continue;
                    }
                    // The text before the first '|' is the section; a line with no section is
                    // skipped.
                    var bar = written.IndexOf('|');
                    if (bar <= 0)
                    {
                        continue;
                    }
                    // The key goes through Opt.NameNow, with its section, before the lookup.
                    // Geometry settings and settings absent from the store are passed over without
                    // counting as skipped.
                    var source = new ConfigDefinition(written.Remove(bar), Opt.NameNow(written.Remove(bar), written.Substring(bar + 1)));
                    if (Geometry(source) || !Settings.ContainsKey(source))
                    {
                        continue;
                    }
                    if (source.Section == "Interface" && source.Key == "Theme")
                    {
                        // A theme name that Palette.Renamed knows is replaced by what it returns;
                        // null keeps the stored text.
                        serialized = Palette.Renamed(serialized.Trim()) ?? serialized;
                    }
                    // A file written before the scale became a factor holds the old
                    // value, which is converted so it opens at the same size.
                    // Files that carry the factor marker read the value as it is.
                    if (source.Section == "Interface" && source.Key == "UIScale" && !keepsSize && float.TryParse(serialized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var legacy))
                    {
                        serialized = Prefs.FactorFrom(legacy).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // A value the setting cannot take is counted as skipped, and the remaining
                    // lines still load.
                    try
                    {
                        Settings[source].SetSerializedValue(serialized);
                        applied++;
                    }
                    catch (Exception)
                    {
                        skipped++;
                    }
                }
                var keepAgain = string.Empty;
                // Live switches are applied only when World.Host is true; otherwise the message
                // says they were left out.
                if (live.Count >= 1 && World.Host)
                {
                    PutLive(live);
                    keepAgain = " Live switches applied.";
                }
                else if (live.Count >= 1)
                {
                    keepAgain = " (Live switches such as God Mode only come back in your own lobby.)";
                }
                HostPlugin.Journal.LogInfo("[profiles] loaded '" + name + "': " + applied + " settings, " + skipped + " skipped");
                return "Profile '" + name + "' loaded (" + applied + " settings" + (skipped >= 1 ? ", " + skipped + " skipped" : string.Empty) + ")." + keepAgain;
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[profiles] load: " + error.Message);
                return "Could not load: " + error.Message;
            }
        }

        /// <summary>
        /// Only called with at least one live entry; any switch missing from that set counts as off
        /// and is turned off.
        /// </summary>
        private static void PutLive(Dictionary<string, bool> live)
        {
            bool Want(string key)
            {
                return live.TryGetValue(key, out var wanted) && wanted;
            }
            Deeds.GodSelf = Want("God");
            Powers.Tireless = Want("Energy");
            Powers.Lethal = Want("Lethal");
            var mine = World.Me;
            // Steady can only be flipped, so it is flipped only when its current state differs
            // from the wanted one, and not at all without a local avatar.
            if (mine != null && Deeds.In(Powers.Steady, mine) != Want("Steady"))
            {
                Deeds.Flip(Powers.Steady, mine);
            }
            // SetHidden runs only on a change.
            if (Powers.Hidden != Want("Hidden"))
            {
                Powers.SetHidden(Want("Hidden"));
            }
            // Passing through walls wins when a profile holds both.
            if (Want("Noclip"))
            {
                // Flying is not touched on this path.
                Powers.SetGhosting(true);
            }
            else
            {
                // Ghosting is turned off first, so flying is applied with ghosting already off.
                if (Powers.Ghosting)
                {
                    Powers.SetGhosting(false);
                }
                Powers.SetFlying(Want("Fly"));
            }
        }

        /// <summary>
        /// Returns false only when deleting throws; the outcome is logged either way.
        /// </summary>
        internal static bool Remove(string name)
        {
            try
            {
                System.IO.File.Delete(FileFor(name));
                HostPlugin.Journal.LogInfo("[profiles] deleted '" + name + "'");
                return true;
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[profiles] delete: " + error.Message);
                return false;
            }
        }

        /// <summary>Turns off every on/off setting that is on, except the helpers
        /// listed above, and returns how many were turned off.</summary>
        internal static int SwitchAllOff()
        {
            // Returns 0 while the store is not loaded.
            if (Settings == null)
            {
                return 0;
            }
            var cleared = 0;
            foreach (var setting in Settings.Keys.ToList())
            {
                var item = Settings[setting];
                // Only boolean settings that are currently true are changed; for example, a store
                // with five true switches, one of them Late Join, returns 4.
                if (item.SettingType != typeof(bool) || Helpers.Contains(setting.Key) || !(bool)item.BoxedValue)
                {
                    continue;
                }
                item.BoxedValue = false;
                cleared++;
            }
            return cleared;
        }

        /// <summary>
        /// Cap on the length of a tidied profile name.
        /// </summary>
        private const int LongestName = 40;

        /// <summary>The window's position and size and the player panels stay out of
        /// profiles, so loading one keeps the window exactly where it is.</summary>
        private static bool Geometry(ConfigDefinition setting)
        {
            // Only these five Window keys count as geometry; other Window settings still travel
            // with profiles.
            if (setting.Section == "Window")
            {
                return setting.Key == "Left" || setting.Key == "Top" ||
                       setting.Key == "Width" || setting.Key == "Height" || setting.Key == "OwnWindow";
            }
            // Players keys beginning with 'Panel ' (including the space) are also excluded.
            return setting.Section == "Players" && setting.Key.StartsWith("Panel ", StringComparison.Ordinal);
        }

        /// <summary>Returns every switch to its shipped setting.</summary>
        internal static int BackToDefaults()
        {
            if (Settings == null)
            {
                return 0;
            }
            var changed = 0;
            foreach (var setting in Settings.Keys.ToList())
            {
                var item = Settings[setting];
                // Equals compares the boxed values, so a setting already at its default is not
                // counted; geometry stays as it is.
                if (Geometry(setting) || Equals(item.BoxedValue, item.DefaultValue))
                {
                    continue;
                }
                item.BoxedValue = item.DefaultValue;
                changed++;
            }
            return changed;
        }
    }
}
