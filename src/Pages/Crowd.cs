using System.Collections.Generic;
using AllInOneHost.Features;
using AllInOneHost.Game;
using UnityEngine;
using Object = UnityEngine.Object;

// The "Only selected" list the Players page and the game rows act on
// together. A player is remembered by their id, or by their view when
// they have none.
namespace AllInOneHost.Pages
{
    internal static class Crowd
    {
        /// <summary>
        /// Holds Key strings, not avatars.
        /// </summary>
        internal static readonly HashSet<string> Selected = new HashSet<string>();
        internal static readonly HashSet<string> Folded = new HashSet<string>();
        internal static readonly HashSet<string> Chosen = new HashSet<string>();

        internal static bool OnlySelected;
        internal static int Pick;
        internal static bool Several;

        internal static int Step = 1;

        internal static string Key(PlayerAvatar p)
        {
            var id = World.Id(p);
            if (!string.IsNullOrEmpty(id)) return id;
            // With no id, 1001 as view id gives "view1001". Players with neither id nor view all
            // share "view0".
            return "view" + (World.ViewOf(p) == null ? 0 : World.ViewOf(p).ViewID);
        }

        internal static bool IsSelected(PlayerAvatar p) => Selected.Contains(Key(p));

        internal static void Select(PlayerAvatar p, bool on)
        {
            if (on) Selected.Add(Key(p)); else Selected.Remove(Key(p));
        }

        /// <summary>Everyone when nobody is picked in particular; the picked people otherwise.</summary>
        internal static List<PlayerAvatar> Targets()
        {
            var all = World.Everyone();
            // With OnlySelected on and nobody selected, the list is empty, not everyone.
            return OnlySelected ? all.FindAll(IsSelected) : all;
        }

        /// <summary>What a spawn row acts on together: nobody, or the people picked.</summary>
        internal static List<PlayerAvatar> OnlyList() => OnlySelected ? Targets() : null;

        internal static string Who => OnlySelected ? "selected" : "everyone";

        // The upgrades picked: with several, the chosen ones in the
        // catalogue's own order; otherwise the single one at Pick.
        internal static List<string> UpgradeSet()
        {
            var names = new List<string>();
            // With Several on and nothing chosen, the set is empty.
            if (Several)
            {
                foreach (var n in Upgrades.Names)
                    if (Chosen.Contains(n)) names.Add(n);
            }
            else
            {
                // A Pick outside the catalogue lands on its first or last name.
                names.Add(Upgrades.Names[Mathf.Clamp(Pick, 0, Upgrades.Names.Length - 1)]);
            }
            return names;
        }
    }
}
