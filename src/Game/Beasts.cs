using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AI;

namespace AllInOneHost.Game
{
    /// <summary>
    /// The enemies that turn up on a run, with a plain name for each machine
    /// and a line about it.
    ///
    /// The machine names the game uses say what to spawn rather than what a
    /// thing of that kind is called to play. "Headgrab" is a fast little
    /// jumper, "Headman" is a huge head and "Tumbler" is a roller, so a list
    /// of raw names reads as nonsense to anyone who hasn't memorised them.
    ///
    /// The zoo below gives them back, each row names the face its bundle
    /// carries, and anything not in the zoo still carries its own name whole.
    /// </summary>
    internal static class Beasts
    {
        // The name without the "Enemy" front or the "(Clone)" the spawn leaves on it.
        private static string Plain(string raw) => Front.Replace(raw ?? "", "").Replace("(Clone)", "").Trim();

        // Given with no space between words, so plain and spaced names both match one row.
        private static string Squash(string raw)
        {
            // Plain drops the front and the "(Clone)" first, then spaces, underscores and dashes
            // go and the rest is lowercased, so "Enemy - Slow Walk(Clone)" becomes "slowwalk".
            var plain = Plain(raw);
            var sb = new System.Text.StringBuilder(plain.Length);
            foreach (char c in plain)
                if (c != ' ' && c != '_' && c != '-') sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        // The row a machine name answers to, -1 for one that is not in the zoo.
        private static int Row(string raw)
        {
            var s = Squash(raw);
            if (s.Length == 0) return -1;
            // Rows are tried top to bottom and the first hit wins, so a name holding two keys
            // takes the earlier row. Every key must be non-empty, since its first character is
            // read to spot the "=".
            for (int i = 0; i < Zoo.GetLength(0); i++)
            {
                string key = Zoo[i, 0];
                // A "=" key is compared whole against the squashed name; any other key only has to
                // appear somewhere in it.
                if (key[0] == '=' ? s == key.Substring(1) : s.Contains(key)) return i;
            }
            return -1;
        }

        // The "Group x6" on a level file, which decoration grows into a pack.
        private static string Many(string raw)
        {
            // Read from the raw name, not the plain one. "Enemy Group - 3 Gnome" gives " x3", and
            // a name with no group count gives an empty string.
            var m = Crowd.Match(raw ?? "");
            return m.Success ? " x" + m.Groups[1].Value : "";
        }

        // What the enemy calls itself inside the parent it spawned under. Null when
        // it was not given a name of its own, or when that name is no help.
        internal static string Inner(EnemyParent ep)
        {
            try
            {
                var n = ep != null ? ep.enemyName : null;
                if (string.IsNullOrWhiteSpace(n)) return null;
                n = n.Trim();
                // A name that only repeats the object's own, such as "Robe" on "Enemy -
                // Robe(Clone)" (both squash to "robe"), counts as no name at all.
                bool none = Squash(n) == Squash(ep.name);
                return none ? null : n;
            }
            catch (Exception) { return null; }
        }

        internal static string Inner(EnemySetup setup)
        {
            try
            {
                // The Unity test also treats a destroyed setup as absent.
                if (!setup || setup.spawnObjects == null) return null;
                foreach (var pref in setup.spawnObjects)
                {
                    var prefab = pref != null ? pref.Prefab : null;
                    var prep = prefab != null ? prefab.GetComponent<EnemyParent>() : null;
                    // Only the first spawn object whose prefab carries an EnemyParent is asked. If
                    // it gives null, later ones are not tried.
                    if (prep != null) return Inner(prep);
                }
            }
            catch { }
            return null;
        }

        // Needed only when the zoo does not know the machine itself.
        internal static bool NeedsInner(string raw)
        {
            var row = Row(raw);
            // Rows with an empty name, such as tumbler and virus, count as unknown here, though
            // they still carry a kind and a face.
            return row < 0 || Zoo[row, 1].Length == 0;
        }

        internal static string Label(string raw, string inner)
        {
            var row = Row(raw);
            // The zoo name comes first, then the enemy's own name, then the raw name with its
            // front and clone mark taken off.
            var name = row >= 0 && Zoo[row, 1].Length > 0 ? Zoo[row, 1] : (string.IsNullOrEmpty(inner) ? Plain(raw) : inner);
            name = name + Many(raw);
            // An enemy outside the zoo gets no bracketed kind.
            if (row < 0) return name;                          // nothing on hand

            // Column 2 is the short kind, so "Enemy - Duck" reads "Apex Predator (duck)". The
            // longer line in column 3 is what About gives.
            var kind = Zoo[row, 2];
            // Compared after the group count is added, so only a name without a count can swallow
            // an identical kind.
            return string.Equals(kind, name, StringComparison.OrdinalIgnoreCase) ? name : name + " (" + kind + ")";
        }

        /// <summary>
        /// A null enemy or setup gives an empty string, never null.
        /// </summary>
        internal static string Label(EnemyParent ep) => ep == null ? "" : Label(ep.name, Inner(ep));
        internal static string Label(EnemySetup setup) => setup == null ? "" : Label(setup.name, Inner(setup));

        // The name alone with the group size, kept to a couple of words.
        internal static string Short(EnemyParent ep)
        {
            if (!ep) return string.Empty;
            var row = Row(ep.name);
            // Chooses the name the same way Label does, but leaves off the kind.
            var beast = row >= 0 && Zoo[row, 1].Length > 0 ? Zoo[row, 1] : (Inner(ep) ?? Plain(ep.name));
            return beast + Many(ep.name);
        }

        // The face the game shows for it, named by a bundle.
        internal static string Face(string raw)
        {
            var row = Row(raw);
            // The zoo key without its "=" is the Faces key, so "=head" looks up "head". A row with
            // no entry in Faces gets null.
            return row >= 0 && Faces.TryGetValue(Zoo[row, 0].TrimStart('='), out var id) ? id : null;
        }

        // Whether the level file meant a group rather than one machine.
        internal static bool IsGroup(string raw) => Crowd.IsMatch(raw ?? "");

        // A line about what kind of machine it is, for naming one in a menu.
        internal static string About(string raw)
        {
            var row = Row(raw);
            return row >= 0 ? Zoo[row, 3] : "";
        }

        // Every machine in the level, awake or not.
        internal static List<EnemyParent> All()
        {
            var list = new List<EnemyParent>();
            try
            {
                var director = EnemyDirector.instance;
                // An empty list when there is no director yet.
                if (director == null || director.enemiesSpawned == null) return list;
                // A new list each call, so callers such as Active may remove from it freely.
                foreach (var ep in director.enemiesSpawned)
                    if (ep != null) list.Add(ep);
            }
            catch { }
            // After an exception part way through, whatever was gathered so far is returned.
            return list;
        }

        // Awake and still there, which is what a queue should be offering from.
        internal static bool Awake(EnemyParent ep)
        {
            // Must be both active in the scene and Spawned. One sent away but still on the
            // director's list is left out.
            try { return ep != null && ep.gameObject.activeInHierarchy && ep.Spawned; }
            catch { return false; }
        }

        internal static List<EnemyParent> Active()
        {
            var list = All();
            list.RemoveAll(ep => !Awake(ep));
            return list;
        }

        // Where one is, for walking someone up to it.
        internal static Vector3 Where(EnemyParent ep)
        {
            try
            {
                if (ep.Enemy != null && ep.Enemy.CenterTransform != null) return ep.Enemy.CenterTransform.position;
            }
            catch { }
            // Falls back to the root transform when there is no centre, and to the origin for a
            // null enemy.
            return ep != null ? ep.transform.position : Vector3.zero;
        }

        // The network key the game uses to find one of its own, so a kill can be
        // passed to the machine that is simulating it instead of following it round.
        internal static int Tag(EnemyParent ep)
        {
            // 0 stands for "no key", which is why ByTag refuses it.
            try { return ep != null && ep.Enemy != null && ep.Enemy.PhotonView != null ? ep.Enemy.PhotonView.ViewID : 0; }
            catch { return 0; }
        }

        // The enemy carrying that key, which is how a kill the host is asked to make
        // gets to the one machine running it.
        internal static EnemyParent ByTag(int tag)
        {
            if (tag == 0) return null;
            // A linear search over every enemy, awake or not, on each call.
            foreach (var ep in All())
                if (Tag(ep) == tag) return ep;
            return null;
        }

        // Killed outright, so it stays gone instead of coming back somewhere else.
        internal static bool Kill(EnemyParent ep)
        {
            try
            {
                if (!ep) return false;
                var enemy = ep.Enemy;
                var health = enemy != null ? enemy.Health : null;
                if (health == null && enemy != null) health = enemy.GetComponentInChildren<EnemyHealth>(true);
                if (health != null)
                {
                    // Saved so it can be put back after the hit.
                    float resist = health.damageResistance;
                    int had = health.healthCurrent;

                    health.damageResistance = 0f;                                // a hard hit may not bounce off armour
                    // Example: 150 health takes 99999 and 60000 health takes 120000.
                    health.Hurt(Mathf.Max(99999, had * 2), Vector3.up);          // past whatever health it has left
                    health.damageResistance = resist;

                    // Any one of the three signs counts as a kill.
                    if (health.dead || health.deadImpulse || health.healthCurrent <= 0)
                    {
                        Features.Maker.Retire(ep, 3f);           // it is not coming back to hear the name
                        // Only enemies the Maker did not make are watched for a return.
                        if (!Features.Maker.Ours(ep)) Moves.Run(TimeAway(ep));
                        return true;
                    }
                    HostPlugin.Journal.LogInfo("[enemy] " + ep.name + " survived the kill blow (health " + health.healthCurrent + ")");
                }

                // Reached when no EnemyHealth was found or the hit left it alive. It still returns
                // true, so true does not always mean killed.
                ep.Despawn();                                // it stays gone rather than waking somewhere else
                Features.Maker.Retire(ep, 1f);
                HostPlugin.Journal.LogInfo("[enemy] " + ep.name + " could not be killed, sent away instead");
                return true;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[enemy] kill: " + e.Message); return false; }
        }

        // Watches a killed body: how long the game took to send it away, how long
        // it means to wait before it returns, and when it does come back.
        private static System.Collections.IEnumerator TimeAway(EnemyParent ep)
        {
            // The name is taken now because the object may be destroyed before the log lines are
            // written.
            string name = ep ? ep.name : "?";
            float start = Time.time;

            float left = -1f, wait = -1f;
            // Checked once a frame for up to 15 s after the kill.
            while (ep != null && Time.time - start < 15f)
            {
                // The return timer is read at the moment it leaves, before the director starts
                // counting it down.
                if (!ep.Spawned) { left = Time.time; wait = ep.DespawnedTimer; break; }
                yield return null;
            }
            // If the body is destroyed while being watched, it stops without logging.
            if (!ep) yield break;

            if (left < 0f)
            {
                HostPlugin.Journal.LogInfo("[enemy] " + name + " was killed but not sent away within 15 s");
                yield break;
            }

            // The pace the director counts returns down at and whether every
            // extraction is done, written down beside the wait.
            float pace = -1f; bool done = false;
            // These stay at -1 and false when the directors are absent.
            try { pace = EnemyDirector.instance.despawnedDecreaseMultiplier; }
            catch { }
            try { done = RoundDirector.instance.allExtractionPointsCompleted; }
            catch { }

            HostPlugin.Journal.LogInfo("[enemy] " + name + " left " + (left - start).ToString("0.0") +
                " s after the kill; the game waits " + wait.ToString("0.0") + " s before it returns (pace " + pace.ToString("0.00") +
                ", all extractions done " + done + ")");

            // Followed for up to ten minutes, to note when it comes back.
            while (ep != null && Time.time - left < 600f)
            {
                if (ep.Spawned)
                {
                    HostPlugin.Journal.LogInfo("[enemy] " + name + " returned after " + (Time.time - left).ToString("0.0") + " s");
                    yield break;
                }
                yield return null;
            }
        }

        // Every machine awake, for a run gone badly.
        internal static int KillAll()
        {
            int done = 0;
            // Iterates the Active snapshot. The count includes enemies that were sent away instead
            // of killed.
            foreach (var ep in Active()) if (Kill(ep)) done++;
            return done;
        }

        // Pulled to the host. A guest with one awake has nothing of it to call
        // from, so the host takes it to themselves on their request.
        internal static bool Pull(EnemyParent ep, Vector3 to)
        {
            try
            {
                if (ep == null || ep.Enemy == null) return false;
                // True means the teleport call returned, not that the enemy arrived.
                ep.Enemy.EnemyTeleported(to);
                return true;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[enemy] pull: " + e.Message); return false; }
        }

        // Gone as if it had left, which is what a fleeing enemy makes the game do.
        internal static bool SendAway(EnemyParent ep)
        {
            try
            {
                if (!ep) return false;
                ep.Despawn();

                // Back with the game once it is out of sight, so one sent away does
                // not lie there for the rest of the run.
                Features.Maker.Retire(ep, 1f);

                if (ep.Enemy != null) ep.Enemy.CurrentState = EnemyState.Despawn;
                HostPlugin.Journal.LogInfo("[enemy] " + ep.name + " despawned");
                return true;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[enemy] despawn: " + e.Message); return false; }
        }

        // Removed outright. Leaving the director's list strikes it from the
        // count, which otherwise makes the game spawn a replacement for it, and
        // the machine is taken apart so nothing left behind can bring it back.
        internal static bool Delete(EnemyParent ep)
        {
            try
            {
                if (!ep) return false;
                // Taken before the list removal, so Wipe gets the object either way.
                var go = ep.gameObject;
                // If removal fails, the error is ignored and the wipe still happens.
                try { EnemyDirector.instance.enemiesSpawned.Remove(ep); }
                catch (Exception) { }

                Features.Maker.Wipe(go);
                return true;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[enemy] delete: " + e.Message); return false; }
        }

        // Every machine in the level, brought to the host.
        //
        // It puts them a step or two out in front of the host rather than on top
        // of them, scattered a little, so they do not pile up in one spot.
        internal static int PullAllToMe()
        {
            var me = AllInOneHost.Game.World.Me;
            // Does nothing unless this player is the host and has a body in the level.
            if (me == null || !AllInOneHost.Game.World.Host) return 0;

            // Example: a host at the origin facing +z gives a centre at (0, 0, 2.5). Each enemy
            // lands within 1.5 units of (0, 0.5, 2.5).
            Vector3 heart = me.transform.position + me.transform.forward * 2.5f;
            int done = 0;
            // Uses All, so sleeping enemies are pulled as well.
            foreach (var ep in All())
                if (Pull(ep, heart + UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * 0.5f)) done++;
            HostPlugin.Journal.LogInfo("[enemy] pulled " + done + " to the host");
            return done;
        }


        // The machines the game has, each with what it is called, a short kind
        // and a line on what it does, for whoever has to pick one out at a glance.
        //
        // A key starting with "=" must match the whole name; the others match
        // anywhere in it. A machine not on this list shows its raw name.
        private static readonly string[,] Zoo = {
            { "headgrab", "Headgrab", "goblin", "A fast little jumper that kicks, clings to heads and carries off dead players' heads." },
            { "=headman", "Headman", "floating head", "A huge head that rushes and flies at you." },
            { "=head", "Headman", "floating head", "A huge head that rushes and flies at you." },
            { "bombthrow", "Cleanup Crew", "head thrower", "Lobs heads that blow up, and keeps its distance when you come near." },
            { "birthday", "Birthday Boy", "balloon kid", "Sets out balloons that get angry, then swoops at you from above or below." },
            { "beamer", "Clown", "laser clown", "Shoots a beam from afar and punches hard up close." },
            { "ceilingeye", "Peeper", "ceiling eye", "Sits on the ceiling and keeps its stare fixed on you." },
            { "hearthug", "Heart Hugger", "flytrap", "Puffs up when it sees you, sprays gas and bites." },
            { "slowmouth", "Spewer", "flying mouth", "Drifts slowly, latches on and throws up on you." },
            { "slowwalk", "Trudge", "mace giant", "A slow, heavy walker that looks under things and strikes hard." },
            { "valuablethrow", "Rugrat", "valuable thrower", "Grabs loot and hurls it at players." },
            { "thinman", "Shadow Child", "tall and thin", "Blinks from place to place and hurts you while you watch it." },
            { "tricycle", "Bella", "tricycle kid", "Pedals toward you and lunges in fast." },
            { "upscream", "Upscream", "face grabber", "Shrieks the moment it spots you and leaves you stunned." },
            { "snatcher", "Pony", "ceiling kicker", "Drops from the ceiling, kicks back and grabs players." },
            { "shadow", "Loom", "clapping shadow", "A tall shade that always finds you, trails you and claps at you." },
            { "oogl", "Oogly", "green fly", "Hangs from the ceiling, jumps place and falls onto players." },
            { "floater", "Mentalist", "floating mage", "Hovers, builds up power and lets loose a heavy blast." },
            { "gnome", "Gnome", "small group", "Tiny and quick, they come in a pack from every side." },
            { "hidden", "Hidden", "invisible grabber", "An unseen grabber that lifts you and drags you away." },
            { "hunter", "Huntsman", "shotgun grandpa", "Takes aim and fires at you from range." },
            { "bowtie", "Bowtie", "cloud screamer", "Sees you and shouts to bring other enemies." },
            { "spinny", "Gambit", "wheel hand", "Spins a wheel that hands you a random effect." },
            { "gambler", "Gambit", "wheel hand", "Spins a wheel that hands you a random effect." },
            { "tumbler", "", "roller", "Rolls into players and knocks them flat." },
            { "runner", "Reaper", "fast runner", "Sprints straight at you." },
            { "animal", "Animal", "four-legged", "Wanders about, then hunts you down at speed." },
            { "robe", "Robe", "robed stalker", "Strikes when you linger in its view and checks hiding spots." },
            { "duck", "Apex Predator", "duck", "Waddles after you, then takes wing and dives at you." },
            { "elsa", "Elsa", "dog", "Has a small and a big shape, and both leap over things to reach you." },
            { "virus", "", "virus", "Appears close by, creeps around and strikes." },
            { "tick", "Tick", "bug", "Clings to you, bites, and mends enemies around it." },
            { "bang", "Banger", "walking bomb", "A walking bomb that lights its fuse beside you." },
        };

        /// <summary>
        /// Strips "Enemy " or "Enemy - " from the start only, in any case.
        /// </summary>
        private static readonly Regex Front = new Regex(@"^Enemy (- )?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Needs at least one digit, so "Group" alone is not a pack.
        /// </summary>
        private static readonly Regex Crowd = new Regex(@"Group\s*-?\s*(\d+)", RegexOptions.IgnoreCase);

        // The face each row shows, by the name its bundle carries.
        private static readonly System.Collections.Generic.Dictionary<string, string> Faces =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["headgrab"] = "e_headgrab", ["headman"] = "e_headman", ["head"] = "e_headman",
                ["bombthrow"] = "e_cleanup", ["birthday"] = "e_birthday", ["beamer"] = "e_clown",
                ["ceilingeye"] = "e_peeper", ["hearthug"] = "e_hearthug", ["slowmouth"] = "e_spewer",
                ["slowwalk"] = "e_trudge", ["valuablethrow"] = "e_rugrat", ["thinman"] = "e_thinman",
                ["tricycle"] = "e_bella", ["upscream"] = "e_upscream", ["snatcher"] = "e_pony",
                ["shadow"] = "e_loom", ["oogl"] = "e_oogly", ["floater"] = "e_mentalist",
                ["gnome"] = "e_gnome", ["hidden"] = "e_hidden", ["hunter"] = "e_hunter",
                ["bowtie"] = "e_bowtie", ["spinny"] = "e_gambit", ["gambler"] = "e_gambit",
                ["tumbler"] = "e_chef", ["runner"] = "e_reaper", ["animal"] = "e_animal",
                ["robe"] = "e_robe", ["duck"] = "e_duck", ["elsa"] = "e_elsa",
                ["virus"] = "e_virus", ["tick"] = "e_tick", ["bang"] = "e_banger",
            };
    }
}
