using System.Collections.Generic;
using System.Text;

namespace AllInOneHost.Ui
{
    /// <summary>
    /// Turns anything the mod has printed into the player's language. What the player picked sits in Language.
    /// </summary>
    internal static partial class Tr
    {
        private const string Mark = "§";

        /// <summary>
        /// The index of the chosen tongue in Languages; 0 leaves every text in English.
        /// </summary>
        internal static int Language;

        internal const string PackRule = "fixed-terms";

        private static readonly string[] Afrikaans;
        private static readonly string[] Bulgarian;
        private static readonly string[] Dutch;
        private static readonly string[] English;
        private static readonly string[] French;
        private static readonly string[] German;
        private static readonly string[] Italian;
        private static readonly string[] Mongolian;
        private static readonly string[] Polish;
        private static readonly string[] Russian;
        private static readonly string[] Spanish;

        /// <summary>
        /// The tongues the mod can be read in. The player asks for one by its name, so the name and its place have to
        /// agree everywhere it is read and everywhere it is written.
        /// </summary>
        internal static readonly string[] Languages;

        /// <summary>
        /// The name of each tongue in English.
        /// </summary>
        internal static readonly string[] InEnglish;

        private static readonly Dictionary<string, string>[] Tables;

        /// <summary>
        /// These indices must follow the order of Languages; 0 and anything unlisted give null.
        /// </summary>
        private static string[] ListOf(int language)
        {
            switch (language)
            {
                case 1: return Dutch;
                case 2: return German;
                case 3: return French;
                case 4: return Spanish;
                case 5: return Russian;
                case 6: return Polish;
                case 7: return Bulgarian;
                case 8: return Mongolian;
                case 9: return Afrikaans;
                case 10: return Italian;
                default: return null;
            }
        }

        /// <summary>
        /// Printable ASCII followed by every further character the English texts and the chosen tongue use.
        /// </summary>
        internal static string Letters()
        {
            HashSet<char> seen = new HashSet<char>();
            StringBuilder all = new StringBuilder(256);
            for (char c = ' '; c <= '~'; c++)
            {
                if (seen.Add(c)) all.Append(c);
            }
            Gather(English, seen, all);
            Gather(ListOf(Language), seen, all);
            return all.ToString();
        }

        private static void Gather(string[] texts, HashSet<char> seen, StringBuilder all)
        {
            if (texts == null) return;
            foreach (string text in texts)
            {
                if (text == null) continue;
                foreach (char c in text)
                {
                    // Control characters and lone surrogate halves are skipped, so characters
                    // beyond the basic plane never end up in the result.
                    if (c < ' ' || char.IsSurrogate(c)) continue;
                    if (seen.Add(c)) all.Append(c);
                }
            }
        }

        /// <summary>
        /// Cuts a list into blocks at each Mark, so two lists can be laid against each other part by part.
        /// </summary>
        private static List<List<string>> Blocks(string[] all)
        {
            // Starts with one open block, so the words before the first Mark form block 0; n Marks
            // give n + 1 blocks.
            List<List<string>> blocks = new List<List<string>> { new List<string>() };
            foreach (string word in all)
            {
                if (word == Mark) blocks.Add(new List<string>());
                else blocks[blocks.Count - 1].Add(word);
            }
            return blocks;
        }

        /// <summary>
        /// Lays the English list beside one of the tongues' and keeps every line that has a translation, so what is
        /// not in the tongues yet goes on appearing in English instead of not at all. A block that does not line up with
        /// the one it is paired against is left out whole: the words after it would otherwise be paired against the wrong
        /// lines, and a wrong translation is worse than none.
        /// </summary>
        private static string[] Pack(int language)
        {
            string[] list = ListOf(language);
            if (list == null) return null;

            List<List<string>> en = Blocks(English);
            List<List<string>> them = Blocks(list);
            List<string> pack = new List<string>(English.Length * 2);
            for (int block = 0; block < en.Count; block++)
            {
                // A missing or short block is dropped whole, but the blocks after it are still
                // paired by their own index.
                if (block >= them.Count || them[block].Count != en[block].Count)
                {
                    HostPlugin.Journal.LogWarning("[language] " + InEnglish[language] + " block " + (block + 1) +
                        " does not line up; that part stays English.");
                    continue;
                }
                for (int line = 0; line < en[block].Count; line++)
                {
                    string english = en[block][line];
                    string theirs = them[block][line];
                    // "=" marks a line with no translation yet; it is left out of the pack, so T
                    // falls back to the English.
                    if (theirs == "=") continue;
                    // A trailing space on the English line is carried over, so text joined
                    // straight after the translated piece keeps its gap, e.g. "Score: " with
                    // "Punkte:" becomes "Punkte: ".
                    if (english.EndsWith(" ") && !theirs.EndsWith(" ")) theirs += " ";
                    pack.Add(english);
                    pack.Add(theirs);
                }
            }
            return pack.ToArray();
        }

        internal static void Use(string name)
        {
            Language = 0;
            for (int i = 0; i < Languages.Length; i++)
            {
                // There is no break, so the last matching name wins; an unknown name leaves 0,
                // English.
                if (Languages[i] == name) Language = i;
            }
        }

        /// <summary>
        /// The player's tongue for a piece of English, or the English itself where there is none.
        /// </summary>
        internal static string T(string english)
        {
            // Returns before any table is built, so English never builds or reads one.
            if (Language == 0 || string.IsNullOrEmpty(english)) return english;
            Dictionary<string, string> table = Tables[Language];
            if (table == null)
            {
                table = new Dictionary<string, string>();
                string[] pack = Pack(Language);
                if (pack != null)
                {
                    // Entries are taken in pairs; if the same English line appears twice, the
                    // later translation wins.
                    for (int i = 0; i + 1 < pack.Length; i += 2) table[pack[i]] = pack[i + 1];
                }
                Tables[Language] = table;
            }
            string was;
            return table.TryGetValue(english, out was) ? was : english;
        }

        /// <summary>
        /// Builds the table of the chosen tongue ahead of its first use.
        /// </summary>
        internal static void Ahead()
        {
            // " " is not empty, so this call builds the table; its result is not needed.
            if (Language != 0) T(" ");
        }

        internal static string F(string english, params object[] values)
        {
            // The placeholders in each translation must match the English ones, since the values
            // are laid into the translated text.
            return string.Format(T(english), values);
        }
    }
}
