/*
 * Reads the running game into a sorted catalog of spawnable things and spawns, removes and
 * restores them for the host. Frame calls Ahead each frame: when Stamp changes it starts the Make
 * iterator, and Step advances it in slices of about a millisecond until it yields Later or ends; a
 * build that completes replaces Ready. Spawn, Crate, ScatterUpgrades and SpawnNamed create objects
 * through Make(PrefabRef) and record them in Spawned, which Count, Clear and ClearNewest read
 * back. DeleteTarget keeps a Gone in Recent so Undo can rebuild it for seven seconds, and the
 * hooks from Attach put spawned enemies on reserved spots and subtract spawned items from the
 * purchase count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using Ink = AllInOneHost.Ui.Ink;
using Draw = AllInOneHost.Ui.Draw;
using Icon = AllInOneHost.Ui.Icon;

namespace AllInOneHost.Features
{
    // Everything the host can put in the world: the game's own enemies, items, valuables
    // and cosmetic boxes, turned into one list. Read from the game itself
    // (StatsManager, EnemyDirector, RunManager, ValuableDirector), so the catalog matches
    // whichever game version is running and there are no wiki files to update.
    internal static class Maker
    {
        // The catalog is read over many frames, with at most about a millisecond of
        // work in each.
        private const double SliceMs = 1;
        /// <summary>
        /// The catalog build in progress, as the iterator Make returns; null when none runs. Step
        /// clears it when the iterator ends or throws, and Rebuild clears it to drop a build
        /// halfway.
        /// </summary>
        private static IEnumerator _making;
        /// <summary>
        /// A marker Make yields to tell Step to end this frame's slice at once, for example while
        /// an asynchronous load is still running; a null yield instead lets Step go on with the
        /// next piece in the same slice.
        /// </summary>
        private static readonly object Later = new object();
        private static readonly Stopwatch Slice = new Stopwatch();
        /// <summary>
        /// Unscaled time before which Ahead does not look at Stamp again; it is set half a second
        /// ahead at each check, so the game's lists are counted at most twice a second.
        /// </summary>
        private static float _lookAgainAt;
        /// <summary>
        /// The LevelGenerator whose level SearchStrays already went through; compared by reference,
        /// so a new generator instance for the next level allows one new search.
        /// </summary>
        private static LevelGenerator _straysSearchedIn;
        /// <summary>
        /// Timing figures for the build's closing log line: the longest single MoveNext, then the
        /// sum, count and slowest of frame times while building, and the usual frame time before it
        /// began.
        /// </summary>
        private static double _longestPiece;
        private static double _frameSum;
        private static double _slowestFrame;
        /// <summary>
        /// Running average of frame time, updated on every Ahead call with weight 0.02: from 16 ms,
        /// one 26 ms frame moves it to 16.2 ms. It starts as the first frame's time.
        /// </summary>
        private static double _frameNormal;
        private static double _frameBefore;
        private static int _frameCount;
        /// <summary>
        /// The stamp the last build started for. Stamp returns 0 or a value of at least 1, so
        /// long.MinValue never equals it and the first ready state starts a build.
        /// </summary>
        private static long _madeFor = long.MinValue;
        /// <summary>
        /// How many prefabs Ask found already in the run's pools versus started loading in the
        /// background, reported in the closing log line.
        /// </summary>
        private static int _fromMemory;
        private static int _fromDisk;
        private static readonly Stopwatch Whole = new Stopwatch();

        /// <summary>
        /// A prefab request: either an object already in memory or an asynchronous load from
        /// Resources or an asset bundle that Make waits on frame by frame.
        /// </summary>
        private sealed class Fetch
        {
            internal GameObject Held;
            internal AsyncOperation Asked;

            // Done means the prefab can be read by the next thing that needs it.
            internal bool Done
            {
                // Also true when nothing was asked for, as with an invalid PrefabRef, so the wait
                // loop ends at once and Prefab then gives null.
                get { return Held != null || Asked == null || Asked.isDone; }
            }
            internal GameObject Prefab
            {
                get
                {
                    // The held object wins; otherwise the finished request's asset, which is null
                    // when it is not a GameObject or the request is neither kind.
                    if (Held != null) return Held;
                    var r = Asked as ResourceRequest;
                    if (r != null) return r.asset as GameObject;
                    var b = Asked as AssetBundleRequest;
                    return b != null ? (b.asset as GameObject) : null;
                }
            }
        }

        /// <summary>
        /// One row of the catalog. Source holds what the entry spawns from: an EnemySetup, an Item,
        /// a PrefabRef, or a boxed SemiFunc.Rarity for cosmetic boxes, and Kind says which cast is
        /// valid. Raw is the game's own name and, with Kind, forms the key from KeyOf.
        /// </summary>
        internal sealed class Entry
        {
            internal Kind Kind;
            internal string Label = "";
            internal string Raw = "";
            internal string Category = "";
            internal string Short = "";
            /// <summary>
            /// Higher means stronger or dearer; Rank sorts enemies and valuables by it, highest
            /// first. Enemies take it from DirectorSetups and valuables from PriceTiers; everything
            /// else keeps 2.
            /// </summary>
            internal int Tier = 2;
            internal object Source;
            /// <summary>
            /// True for enemy setups that Beasts.IsGroup reports; Rank puts these after the single
            /// enemies.
            /// </summary>
            internal bool Group;
            // Filled once entries are shown, so filling the lists is not repeated
            // for every entry.
            internal string Id;
            internal string Low;
            internal string ShortLow;
            internal string RawLow;
            internal Color Shade;
            internal Icon Look;
            internal bool Dressed;
        }

        /// <summary>
        /// The finished catalog. Make assigns it only after every entry is ranked and dressed, so a
        /// new list replaces the old one whole; it stays null until the first build ends, and a
        /// build that throws leaves the previous list in place.
        /// </summary>
        internal static List<Entry> Ready;

        // Drop the catalog so it is read from the game again.
        internal static void Rebuild()
        {
            // Dropping the iterator abandons any half-made list; resetting the stamp makes the
            // next check differ from it, and a zero wait lets Ahead check on its next call.
            _making = null;
            _madeFor = long.MinValue;
            _lookAgainAt = 0;
        }

        internal static bool Making { get { return _making != null; } }

        /// <summary>
        /// Called every frame by Frame. It keeps the frame average current, then, for a host or a
        /// guest with spawn rights, searches for strays, advances a running build, or every half
        /// second starts a new one when Stamp has changed and the level is ready.
        /// </summary>
        private static void Ahead()
        {
            try
            {
                float frameMs = Time.unscaledDeltaTime * 1000f;
                // The average is updated before the rights check, so it stays current even for
                // players who never build.
                _frameNormal = _frameNormal <= 0 ? frameMs : _frameNormal + (frameMs - _frameNormal) * 0.02;
                if (!Game.World.Host && !Net.Rights.ISpawn) return;
                // Strays are looked for while the level is still being generated.
                SearchStrays();
                // While a build runs the stamp is not looked at; a change meanwhile is seen only
                // after this build ends.
                if (_making != null) { Step(frameMs); return; }
                if (Time.unscaledTime < _lookAgainAt) return;
                _lookAgainAt = Time.unscaledTime + 0.5f;
                long stamp = Stamp();
                // Zero means the game's lists are not filled yet; an equal stamp means this state
                // is already built.
                if (stamp == 0 || stamp == _madeFor || !Game.World.LevelReady) return;
                // Recorded before the build starts, so if the build later throws, the same state
                // is not built again until the stamp changes or Rebuild is called.
                _madeFor = stamp;
                // The figures for the closing log line start from zero for each build.
                _longestPiece = _slowestFrame = _frameSum = 0;
                _frameBefore = _frameNormal;
                _fromMemory = _fromDisk = _frameCount = 0;
                Whole.Restart();
                // This only creates the iterator; its first piece of work runs inside Step on a
                // later call.
                _making = Make();
            }
            catch (Exception ex)
            {
                // Any exception stops the current build; Ready keeps whatever list it held.
                _making = null;
                HostPlugin.Journal.LogWarning("[spawn] catalog: " + ex.Message);
            }
        }

        // Changes whenever there would be something new to list: after the first level,
        // after the whole level data arrived, and after enemy lists are filled.
        private static long Stamp()
        {
            // Returns 0 until items and levels exist. Otherwise it folds the item count, the enemy
            // count across the three difficulty lists, the debug list and the strays, and the
            // level count into one number: 120 items, 40 enemies and 5 levels give 1 + 120000360 +
            // 40360 + 5 = 120040726. Only these counts move it, and the leading 1 keeps a ready
            // state from being 0.
            StatsManager s = StatsManager.instance;
            RunManager r = RunManager.instance;
            if (s == null || s.itemDictionary == null || s.itemDictionary.Count == 0) return 0;
            if (r == null || r.levels == null || r.levels.Count == 0) return 0;
            int enemies = Strays.Count;
            EnemyDirector d = EnemyDirector.instance;
            // EnemyDirector is a Unity object, so this test also fails when the director has been
            // destroyed.
            if (d)
            {
                if (d.enemiesDifficulty1 != null) enemies += d.enemiesDifficulty1.Count;
                if (d.enemiesDifficulty2 != null) enemies += d.enemiesDifficulty2.Count;
                if (d.enemiesDifficulty3 != null) enemies += d.enemiesDifficulty3.Count;
                if (d.debugEnemy != null) enemies += d.debugEnemy.Length;
            }
            return 1 + s.itemDictionary.Count * 1000003L + enemies * 1009L + r.levels.Count;
        }

        /// <summary>
        /// Runs MoveNext repeatedly until about SliceMs has passed or the iterator yields Later.
        /// The time is checked only between pieces, so one slow piece can overrun the slice; the
        /// longest piece is kept for the log.
        /// </summary>
        private static void Step(float frame)
        {
            // Nothing is done, and the frame is not counted, while the level is not ready, so a
            // build pauses across level loads.
            if (!Game.World.LevelReady) return;
            _frameSum += frame;
            _frameCount++;
            if (frame > _slowestFrame) _slowestFrame = frame;
            Slice.Restart();
            while (Slice.Elapsed.TotalMilliseconds < SliceMs)
            {
                double before = Slice.Elapsed.TotalMilliseconds;
                bool more;
                try { more = _making.MoveNext(); }
                catch (Exception ex)
                {
                    // An exception inside the build ends it like a normal finish, except that
                    // Ready is not replaced.
                    HostPlugin.Journal.LogWarning("[spawn] catalog stopped: " + ex.Message);
                    more = false;
                }
                double piece = Slice.Elapsed.TotalMilliseconds - before;
                if (piece > _longestPiece) _longestPiece = piece;
                if (!more) { _making = null; return; }

                // Current is read only after a successful MoveNext, so it is the value just
                // yielded.
                if (ReferenceEquals(_making.Current, Later)) return;
            }
        }

        // Enemy setups the game has loaded that are in none of the director's lists:
        // they are listed too, so nothing shows up later by surprise.
        // The game's lists can change from level to level, so the search is done
        // again each time a new level is generated.
        private static readonly List<EnemySetup> Strays = new List<EnemySetup>();

        // Searched once per level, while the level is still being generated.
        private static void SearchStrays()
        {
            // Works only while a LevelGenerator exists and has not finished, once per generator,
            // and only when the EnemyDirector is there to tell which setups are already listed.
            LevelGenerator gen = LevelGenerator.Instance;
            if (gen == null || gen.Generated || ReferenceEquals(gen, _straysSearchedIn) ||
                EnemyDirector.instance == null) return;
            _straysSearchedIn = gen;
            var clock = Stopwatch.StartNew();
            int added = 0;
            try
            {
                var setups = DirectorSetups();
                // Setups are matched by name, not by reference, both against the director's lists
                // and against strays found on earlier levels.
                var known = new HashSet<string>(StringComparer.Ordinal);
                foreach (var pair in setups) known.Add(pair.Key.name);
                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, which
                // is how setups outside the director's lists are seen.
                var all = Resources.FindObjectsOfTypeAll<EnemySetup>();
                for (int i = 0; i < all.Length; i++)
                {
                    var s = all[i];
                    if (s == null || string.IsNullOrEmpty(s.name)) continue;
                    if (known.Contains(s.name)) continue;
                    if (Strays.Exists(k => k != null && k.name == s.name)) continue;
                    Strays.Add(s); added++;
                    HostPlugin.Journal.LogInfo("[spawn] enemy outside the lists found: " + s.name);
                }
                // Unity's == treats destroyed objects as null, so strays whose assets were
                // unloaded are dropped here, including those from earlier levels.
                Strays.RemoveAll(k => k == null);
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] enemy search: " + ex.Message); }
            // Logged after every search, also when it threw, with the count of new strays.
            HostPlugin.Journal.LogInfo("[perf] spawn catalog: enemy setups searched during the loading screen in " +
                clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms, " + added + " new");
        }

        /// <summary>
        /// Merges the director's three difficulty lists into one list of setups and tiers, in order
        /// of first appearance. A name's tier is the number of the highest list it appears in, so a
        /// setup in lists 1 and 3 keeps its place from list 1 with tier 3. Debug enemies absent
        /// from all three are appended with tier 2; with no director the list comes back empty.
        /// </summary>
        private static List<KeyValuePair<EnemySetup, int>> DirectorSetups()
        {
            var list = new List<KeyValuePair<EnemySetup, int>>();
            EnemyDirector d = EnemyDirector.instance;
            if (d == null) return list;
            var tier = new Dictionary<string, int>(StringComparer.Ordinal);
            var byName = new Dictionary<string, EnemySetup>(StringComparer.Ordinal);
            var order = new List<string>();
            var lists = new[] { d.enemiesDifficulty1, d.enemiesDifficulty2, d.enemiesDifficulty3 };
            for (int t = 0; t < lists.Length; t++)
            {
                if (lists[t] == null) continue;
                foreach (var s in lists[t])
                {
                    // The Unity bool test skips both null entries and destroyed setups.
                    if (!s) continue;
                    int seen;
                    // Names decide identity: a second setup with a name already seen only raises
                    // the tier and is otherwise ignored.
                    if (!tier.TryGetValue(s.name, out seen)) { order.Add(s.name); byName[s.name] = s; tier[s.name] = t + 1; }
                    else if (t + 1 > seen) tier[s.name] = t + 1;
                }
            }
            foreach (string n in order) list.Add(new KeyValuePair<EnemySetup, int>(byName[n], tier[n]));
            if (d.debugEnemy != null)
                foreach (var s in d.debugEnemy)
                    if (s && !tier.ContainsKey(s.name)) { tier[s.name] = 2; list.Add(new KeyValuePair<EnemySetup, int>(s, 2)); }
            return list;
        }

        // The prefab of a spawnable that is already loaded (the level pools),
        // otherwise a loading operation that can be waited on without blocking the
        // game: from the Resources folder or from its bundle.
        private static Fetch Ask(PrefabRef pr)
        {
            // A fresh Fetch with nothing set: for a null or invalid reference it is Done at once
            // and its Prefab is null.
            var f = new Fetch();
            if (pr == null || !pr.IsValid()) return f;
            string path = pr.ResourcePath;
            RunManager run = RunManager.instance;
            if (run != null)
            {
                UnityEngine.Object o;
                // The run's single-player pool and the multiplayer pool's cache are keyed by
                // ResourcePath; a hit there needs no loading and counts as from memory.
                if (run.singleplayerPool != null && run.singleplayerPool.TryGetValue(path, out o))
                {
                    var at = o as GameObject;
                    // Both checks are needed: the cast can succeed on a destroyed object, which
                    // only Unity's bool test rejects.
                    if (at != null && at) { f.Held = at; _fromMemory++; return f; }
                }
                GameObject g;
                if (run.multiplayerPool != null && run.multiplayerPool.ResourceCache.TryGetValue(path, out g) && g)
                {
                    f.Held = g; _fromMemory++; return f;
                }
            }
            // A reference with an asset bundle loads from it; all others load from Resources.
            // Either way the request runs in the background and Fetch.Done reports when it is
            // finished.
            f.Asked = pr.Bundle == null
                ? (AsyncOperation)Resources.LoadAsync<GameObject>(path)
                : (AsyncOperation)pr.Bundle.LoadAssetAsync<GameObject>(pr.resourcePath);
            _fromDisk++;
            return f;
        }

        // The whole catalog, made in small pieces between frames, with labels and
        // tiers already worked out. Each prefab is fetched asynchronously first and
        // only then read, so a disk read running in the background does not block
        // the game.
        private static IEnumerator Make()
        {
            // The build runs as an iterator so Step can spread it over frames. Order: enemies from
            // the director and the strays, items from StatsManager, valuables from every level,
            // one box per rarity; then valuable tiers, ranking and dressing, and only then is
            // Ready replaced.
            var list = new List<Entry>(320);
            var setups = DirectorSetups();
            // Strays get the middle tier, since no difficulty list names them.
            foreach (var s in Strays) if (s) setups.Add(new KeyValuePair<EnemySetup, int>(s, 2));
            yield return null;
            List<Entry> loot;
            List<float> prices;
            {
                foreach (var pair in setups)
                {
                    EnemySetup setup = pair.Key;
                    if (!setup) continue;
                    string inner = null;
                    // A prefab is loaded only for enemies whose label needs something read from
                    // the EnemyParent; the first spawn object that has one supplies it, and the
                    // rest are skipped.
                    if (AllInOneHost.Game.Beasts.NeedsInner(setup.name) && setup.spawnObjects != null)
                        foreach (PrefabRef pr in setup.spawnObjects)
                        {
                            Fetch f = Ask(pr);
                            while (!f.Done) yield return Later;
                            GameObject prefab = f.Prefab;
                            EnemyParent ep = prefab != null ? prefab.GetComponent<EnemyParent>() : null;
                            if (ep == null) continue;
                            inner = AllInOneHost.Game.Beasts.Inner(ep);
                            break;
                        }
                    // inner stays null when no prefab had an EnemyParent, and Label then works
                    // from the setup name alone.
                    string label = AllInOneHost.Game.Beasts.Label(setup.name, inner);
                    list.Add(new Entry { Kind = Kind.Enemy, Label = label, Short = label, Raw = setup.name, Source = setup, Tier = pair.Value, Group = AllInOneHost.Game.Beasts.IsGroup(setup.name) });
                    yield return null;
                    inner = null;
                }
                // Static flag: the enemy list goes to the log on the first build of the session
                // only.
                if (!_enemiesListed)
                {
                    _enemiesListed = true;
                    foreach (Entry e in list) HostPlugin.Journal.LogInfo("[spawn] enemy in catalog: " + e.Label + " (" + e.Raw + ", tier " + e.Tier + ")");
                }
                // Later ends this frame's slice between the enemy and item phases.
                yield return Later;
                // A copy of the values, so changes to the game's dictionary while the iterator is
                // paused do not disturb the loop.
                var items = new List<Item>(StatsManager.instance.itemDictionary.Values);
                var itemNames = new HashSet<string>(StringComparer.Ordinal);
                foreach (Item it in items)
                {
                    // Items are deduplicated by name; ItemEntry returns null for the Extendable
                    // Ladder, which leaves it out.
                    if (it == null || !itemNames.Add(it.name)) continue;
                    Entry ent = ItemEntry(it);
                    if (ent != null) list.Add(ent);
                    yield return null;
                }
                NoteItems();
                yield return Later;
                var lootNames = new HashSet<string>(StringComparer.Ordinal);
                loot = new List<Entry>();
                prices = new List<float>();
                // Only the run's level list is walked, without the current level in front of it.
                // Valuable names are deduplicated across all levels, so each prefab is fetched
                // once.
                foreach (Level level in AllLevels(false))
                {
                    foreach (PrefabRef pr in ValuablesOf(level))
                    {
                        if (pr == null || !pr.IsValid() || !lootNames.Add(pr.PrefabName)) continue;
                        // The prefab is fetched and waited on without blocking the game.
                        Fetch f = Ask(pr);
                        while (!f.Done) yield return Later;
                        // loot and prices are filled in step, one price per entry at the same
                        // index, which PriceTiers relies on; a prefab that did not load gets the
                        // price -1.
                        loot.Add(ValuableEntry(pr));
                        prices.Add(MiddlePrice(f.Prefab));
                        yield return null;
                    }
                    yield return null;
                }
            }
            // The tiers need every price at once, so they are set only after all levels are read.
            PriceTiers(loot, prices);
            list.AddRange(loot);
            // One box entry for each value of the game's Rarity enum, whether or not the current
            // level has a box for it; Crate reports that case when spawning.
            foreach (SemiFunc.Rarity rarity in (SemiFunc.Rarity[])Enum.GetValues(typeof(SemiFunc.Rarity)))
            {
                string label = CrateLabel(rarity);
                list.Add(new Entry { Kind = Kind.Crate, Label = label, Short = label, Source = rarity });
            }
            yield return Later;
            // Rank sorts the list in place before dressing, so the dressed list is already in
            // display order.
            Rank(list);
            yield return Later;
            // Entries are dressed for the list one per frame.
            foreach (var e in list)
            {
                // A null yield returns to Step, which goes on while its slice has time, so several
                // entries can be dressed in one frame.
                AllInOneHost.Pages.SpawnPage.Dress(e);
                yield return null;
            }
            // The whole list is swapped in at once; the iterator ends after the log lines and Step
            // then clears _making.
            Ready = list;
            HostPlugin.Journal.LogInfo("[spawn] catalog ready: " + list.Count + " entries");
            HostPlugin.Journal.LogInfo("[perf] spawn catalog made ahead in " +
                Whole.Elapsed.TotalSeconds.ToString("0.0") + " s: " + (_fromDisk + _fromMemory) +
                " prefab(s) read (" + _fromMemory + " already in memory, " + _fromDisk +
                " loaded in the background); longest piece of work " + _longestPiece.ToString("0.00") +
                " ms; frames meanwhile " + (_frameCount > 0 ? (_frameSum / _frameCount).ToString("0.0") : "-") +
                " ms on average, slowest " + _slowestFrame.ToString("0") + " ms (before it " + _frameBefore.ToString("0.0") + " ms)");
        }

        // The order of the item groups in the list.
        internal static readonly string[] GroupOrder = new string[] { "Melee", "Guns", "Grenades", "Mines", "Drones", "Orbs",
            "Void Staff", "Health", "Carts", "Upgrades", "Crystals",
            "Hauler / Scout", "Tools" };
        /// <summary>
        /// Every object the host made through Remember, oldest first, with its kind and label.
        /// Destroyed objects stay in it until Count, Clear or ClearNewest prune them.
        /// </summary>
        internal static readonly List<Made> Spawned = new List<Made>();
        // Where each enemy the host spawned should first appear, kept until the game
        // wakes it there.
        private static readonly Dictionary<EnemyParent, Vector3> FirstSpot =
            new Dictionary<EnemyParent, Vector3>();
        /// <summary>
        /// Item types missing from this map fall back to Tools in Category; both cart types share
        /// Carts and both upgrade types share Upgrades, matching names in GroupOrder.
        /// </summary>
        private static readonly Dictionary<SemiFunc.itemType, string> Groups =
            new Dictionary<SemiFunc.itemType, string> {
                { SemiFunc.itemType.melee, "Melee" }, { SemiFunc.itemType.gun, "Guns" },
                { SemiFunc.itemType.grenade, "Grenades" }, { SemiFunc.itemType.mine, "Mines" },
                { SemiFunc.itemType.staff, "Void Staff" },
                { SemiFunc.itemType.drone, "Drones" }, { SemiFunc.itemType.orb, "Orbs" },
                { SemiFunc.itemType.cart, "Carts" }, { SemiFunc.itemType.pocket_cart, "Carts" },
                { SemiFunc.itemType.item_upgrade, "Upgrades" }, { SemiFunc.itemType.player_upgrade, "Upgrades" },
                { SemiFunc.itemType.healthPack, "Health" }, { SemiFunc.itemType.power_crystal, "Crystals" },
                { SemiFunc.itemType.vehicle, "Hauler / Scout" }
            };

        // The game's own titles for the upgrade powers (UpgradePlayerHealth shows as
        // "Health", UpgradeMapPlayerCount as "Map Player Count"); written down, so the
        // name is right without reading the prefab's strings at runtime.
        private static readonly Dictionary<string, string> UpgradeTitles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "UpgradePlayerHealth", "Health" }, { "UpgradePlayerEnergy", "Stamina" },
                { "UpgradePlayerExtraJump", "Extra Jump" }, { "UpgradePlayerTumbleLaunch", "Tumble Launch" },
                { "UpgradePlayerTumbleClimb", "Tumble Climb" }, { "UpgradePlayerTumbleWings", "Tumble Wings" },
                { "UpgradePlayerSprintSpeed", "Sprint Speed" }, { "UpgradePlayerCrouchRest", "Crouch Rest" },
                { "UpgradePlayerGrabStrength", "Strength" }, { "UpgradePlayerThrowStrength", "Throw" },
                { "UpgradePlayerGrabRange", "Range" }, { "UpgradeMapPlayerCount", "Map Player Count" },
                { "UpgradeDeathHeadBattery", "Death Head Battery" },
            };

        /// <summary>
        /// The ladder is matched by its exact raw name. Label is the game's display name from
        /// Wares, Short the trimmed name from ItemLabel.
        /// </summary>
        private static Entry ItemEntry(Item it)
        {
            if (it == null || it.name == Ladder) return null;
            return new Entry { Kind = Kind.Item, Label = AllInOneHost.Game.Wares.Name(it),
                Short = ItemLabel(it.name), Raw = it.name, Category = Category(it.itemType), Source = it };
        }

        // The Extendable Ladder is kept out of the list. It and a few other items are
        // described once in the log, with whether the ladder and the Phase Bridge
        // share a prefab.
        private const string Ladder = "Item Extendable Ladder";

        /// <summary>
        /// Runs once per session, from the first build; the Extendable Ladder is among the
        /// described items so the log explains its absence from the catalog.
        /// </summary>
        private static void NoteItems()
        {
            if (_itemsNoted) return;
            _itemsNoted = true;
            try
            {
                foreach (string n in new[] { "Item Hidey Box", "Item Duck Bucket", "Item Phase Bridge", Ladder })
                    NoteItem(n);
                Item bridge = AllInOneHost.Game.Wares.Find("Item Phase Bridge");
                Item ladder = AllInOneHost.Game.Wares.Find(Ladder);
                // Compared by ResourcePath, and only when both items and both prefab references
                // exist.
                if (bridge != null && ladder != null && bridge.prefab != null && ladder.prefab != null)
                    HostPlugin.Journal.LogInfo("[spawn] Phase Bridge and Extendable Ladder use the same prefab: " +
                        (bridge.prefab.ResourcePath == ladder.prefab.ResourcePath ? "yes" : "no"));
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] item notes: " + ex.Message); }
        }

        private static void NoteItem(string raw)
        {
            Item it = AllInOneHost.Game.Wares.Find(raw);
            if (it == null) { HostPlugin.Journal.LogInfo("[spawn] item '" + raw + "': not in the game's item list"); return; }
            // Newlines in the description become spaces so each note stays on one log line.
            string prefab = it.prefab != null ? it.prefab.PrefabName + " (" + it.prefab.ResourcePath + ")" : "none";
            string desc = string.IsNullOrEmpty(it.description) ? "(none)" : it.description.Replace("\n", " ").Trim();
            HostPlugin.Journal.LogInfo("[spawn] item '" + raw + "': name '" + it.itemName + "', shown as '" +
                AllInOneHost.Game.Wares.Name(it) + "', status " + it.status + ", disabled " + it.disabled +
                ", type " + it.itemType + ", prefab " + prefab + ", description: " + desc +
                (raw == Ladder ? " (kept out of the spawn list)" : ""));
        }

        /// <summary>
        /// Levels of the run, with the current level first when asked. The current level may then
        /// appear again from the run's level list; one caller deduplicates names and the other
        /// stops at its first match.
        /// </summary>
        private static List<Level> AllLevels(bool currentFirst)
        {
            var list = new List<Level>(8);
            try
            {
                RunManager run = RunManager.instance;
                if (run == null) return list;
                if (currentFirst && run.levelCurrent != null) list.Add(run.levelCurrent);
                if (run.levels != null) list.AddRange(run.levels);
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] level list: " + ex.Message); }
            return list;
        }

        /// <summary>
        /// Every valuable reference in all presets of a level, from the seven size lists in order.
        /// Duplicates across presets and lists are kept; an exception logs a warning and returns
        /// what was gathered so far.
        /// </summary>
        private static List<PrefabRef> ValuablesOf(Level level)
        {
            var list = new List<PrefabRef>();
            try
            {
                if (level == null || level.ValuablePresets == null) return list;
                foreach (LevelValuables pre in level.ValuablePresets)
                {
                    if (null == pre) continue;
                    foreach (List<PrefabRef> refs in new[] { pre.tiny, pre.small, pre.medium, pre.big, pre.wide, pre.tall, pre.veryTall })
                        if (refs != null) list.AddRange(refs);
                }
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] valuables of a level: " + ex.Message); }
            return list;
        }

        private static Entry ValuableEntry(PrefabRef pr)
        {
            // The "Valuable " prefix is nine characters, so "Valuable Vase" becomes "Vase". Raw
            // keeps the full prefab name, which KeyOf uses.
            string name = pr.PrefabName.StartsWith("Valuable ") ? pr.PrefabName.Substring(9) : pr.PrefabName;
            return new Entry { Kind = Kind.Valuable, Label = name, Short = name, Raw = pr.PrefabName, Source = pr };
        }

        // The middle of a valuable's value range, or -1 when it has none.
        private static float MiddlePrice(GameObject prefab)
        {
            // A preset ranging from 1000 to 3000 gives 2000. Any exception while reading also
            // yields -1.
            try
            {
                ValuableObject v = prefab != null ? prefab.GetComponent<ValuableObject>() : null;
                if (v != null && v.valuePreset != null) return (v.valuePreset.valueMin + v.valuePreset.valueMax) * 0.5f;
            }
            catch { }
            return -1f;
        }

        // The game names no bands, so for the cheap filter valuables are sorted by
        // price into three equal thirds of the list instead.
        private static void PriceTiers(List<Entry> loot, List<float> prices)
        {
            // The cut points are the prices at a third and two thirds of the sorted known prices.
            // With known prices 100 to 600 in steps of 100, low is known[2] = 300 and high
            // known[4] = 500, so 100 to 300 get tier 1, 400 and 500 tier 2 and 600 tier 3. A price
            // equal to a cut point takes the lower tier, and an unknown price gets 2.
            try
            {
                var known = prices.FindAll(p => p >= 0);
                known.Sort();
                float low = known.Count > 0 ? known[known.Count / 3] : 0;
                float high = known.Count > 0 ? known[(known.Count * 2) / 3] : 0;
                for (int i = 0; i < loot.Count; i++)
                {
                    float p = prices[i];
                    loot[i].Tier = p < 0 ? 2 : (p <= low ? 1 : (p <= high ? 2 : 3));
                }
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] price tiers: " + ex.Message); }
        }

        /// <summary>
        /// Types missing from the map all become Tools, which GroupOrder also puts last.
        /// </summary>
        internal static string Category(SemiFunc.itemType type)
        {
            string group;
            return Groups.TryGetValue(type, out group) ? group : "Tools";
        }

        // The list's short name for an item: the upgrade's title where there is one,
        // otherwise the file name without its prefixes.
        internal static string ItemLabel(string raw)
        {
            // "Item Upgrade Player Health" becomes "Upgrade Player Health", whose spaceless form
            // UpgradePlayerHealth finds "Health". Names without a title lose only the first
            // matching prefix, the longer upgrade prefixes being tried before "Upgrade ". A null
            // raw gives an empty label, and then raw itself, null, is returned.
            string label = raw ?? "";
            if (label.StartsWith("Item ")) label = label.Substring(5);
            string title;
            if (UpgradeTitles.TryGetValue(label.Replace(" ", ""), out title)) return title;
            foreach (string p in new[] { "Upgrade Player ", "Upgrade Map ", "Upgrade ", "Melee ", "Gun " })
                if (label.StartsWith(p)) { label = label.Substring(p.Length); break; }
            // The two semi-scooters get the names they go by.
            if (Regex.IsMatch(label, @"^Vehicle Semi-?scooter Small$", RegexOptions.IgnoreCase)) return "Scout";
            // Checked after the prefixes are removed; the hyphen is optional and case is ignored,
            // so "Vehicle Semiscooter" also gives Hauler.
            if (Regex.IsMatch(label, @"^Vehicle Semi-?scooter$", RegexOptions.IgnoreCase)) return "Hauler";
            // An empty label means the name was only a prefix, so the raw name is shown rather
            // than nothing.
            return label.Length > 0 ? label : raw;
        }

        /// <summary>
        /// Splits the enum name where a lowercase letter meets a capital, capitalises the first
        /// letter, lowers the rest and adds " cosmetic": a value named VeryRare would read "Very
        /// rare cosmetic". A one-letter name is kept as it is.
        /// </summary>
        internal static string CrateLabel(SemiFunc.Rarity rarity)
        {
            string words = Regex.Replace(rarity.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            return (words.Length > 1 ? char.ToUpperInvariant(words[0]) + words.Substring(1).ToLowerInvariant() : words) + " cosmetic";
        }

        /// <summary>
        /// Offline, the loaded prefab is instantiated locally. Online, Photon creates a room object
        /// from the resource path, owned by the room rather than the host's player, with extra as
        /// its instantiation data; callers therefore pass a PrefabRef, which gives both.
        /// </summary>
        private static GameObject Make(PrefabRef pr, Vector3 at, Quaternion turn, object[] extra = null)
        {
            if (!Game.World.Online) return UnityEngine.Object.Instantiate(pr.Prefab, at, turn);
            return PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, at, turn, 0, extra);
        }

        /// <summary>
        /// For each item-dictionary key, how many copies the host spawned as bought, kept in step
        /// with the tally file by ReadTally and WriteTally. Logged holds the keys already announced
        /// in the log.
        /// </summary>
        private static readonly Dictionary<string, int> SpawnedBought = new Dictionary<string, int>();
        private static readonly HashSet<string> Logged = new HashSet<string>();

        private static void Remember(GameObject go, Kind kind, string label)
        {
            // Nothing is kept for an object that was not made, so callers can pass Make's result
            // straight through.
            if (!go) return;
            if (kind == Kind.Item) CountAsBought(go);
            Spawned.Add(new Made { Go = go, Kind = kind, Label = label });
        }

        /// <summary>
        /// The prefab of the first box setup with that rarity. When none matches, the setup at the
        /// rarity's number in the list is used instead; null when there is no director or setup
        /// list, as outside a level.
        /// </summary>
        internal static PrefabRef BoxPrefab(SemiFunc.Rarity rarity)
        {
            ValuableDirector d = ValuableDirector.instance;
            if (d == null || d.cosmeticWorldObjectSetups == null) return null;
            foreach (ValuableDirector.CosmeticWorldObjectSetup s in d.cosmeticWorldObjectSetups)
                if (s != null && s.rarity == rarity && s.prefab != null) return s.prefab;
            int i = (int)rarity;
            return i >= 0 && i < d.cosmeticWorldObjectSetups.Count ? d.cosmeticWorldObjectSetups[i].prefab : null;
        }

        internal static GameObject Crate(SemiFunc.Rarity rarity, Vector3 at)
        {
            Guards.Strain.Note("spawning a cosmetic box");
            PrefabRef pr = BoxPrefab(rarity);
            if (pr == null)
            {
                HostPlugin.Journal.LogWarning("[spawn] the game has no " + rarity + " box here (boxes exist only inside a level)");
                return null;
            }
            // The box is moved to a free spot of its own size.
            try
            {
                float w, h; Vector3 pivot;
                AllInOneHost.Game.Layout.Measure(pr.Prefab, true, out w, out h, out pivot);
                // The measured footprint is relative to the pivot, so the pivot is taken off
                // before looking for free room and added back after. If measuring or searching
                // throws, the box stays at the spot asked for.
                at = AllInOneHost.Game.Layout.Free(at - pivot, w, h) + pivot;
            }
            catch { }
            GameObject go = Make(pr, at, Quaternion.identity);
            // The director's allowance is raised only for a box that was made.
            if (go) CountBox();
            Remember(go, Kind.Crate, CrateLabel(rarity));
            return go;
        }

        // Boxes the host puts in spend the game's own allowance: the director is asked
        // for one more than it would have on its own, so natural boxes are not lost.
        // The new count is told to the room once each batch.
        private static bool _boxCountChanged;

        /// <summary>
        /// Host only. A target of 3 becomes 4; a negative target is treated as 0 first, so it
        /// becomes 1. SendBoxCount later tells the room.
        /// </summary>
        private static void CountBox()
        {
            ValuableDirector d = ValuableDirector.instance;
            if (d == null || !Game.World.Host) return;
            d.cosmeticWorldObjectTargetAmount = Mathf.Max(0, d.cosmeticWorldObjectTargetAmount) + 1;
            _boxCountChanged = true;
        }

        internal static void SendBoxCount()
        {
            // The flag is cleared before trying, so a send that fails or is skipped, as in single
            // player, is not repeated until another box changes the count.
            if (!_boxCountChanged) return;
            _boxCountChanged = false;
            try
            {
                ValuableDirector d = ValuableDirector.instance;
                if (d == null || d.PhotonView == null || !Game.World.Host || !SemiFunc.IsMultiplayer()) return;
                // Sent to all, the host included, carrying the host's current target.
                d.PhotonView.RPC("CosmeticWorldObjectTargetSetRPC", RpcTarget.All,
                    d.cosmeticWorldObjectTargetAmount);
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] box count to everybody: " + ex.Message); }
        }

        // The prefab the game itself would spawn for an entry, whatever the category.
        private static GameObject PrefabOf(Entry entry)
        {
            // Enemies have no single prefab, so they fall through to null; a wrong Source type is
            // caught and also gives null.
            try
            {
                switch (entry.Kind)
                {
                    case Kind.Item:
                        Item it = entry.Source as Item;
                        return it != null && it.prefab != null ? it.prefab.Prefab : null;
                    case Kind.Valuable:
                        PrefabRef v = entry.Source as PrefabRef;
                        return v != null ? v.Prefab : null;
                    case Kind.Crate:
                        PrefabRef c = BoxPrefab((SemiFunc.Rarity)entry.Source);
                        return c != null ? c.Prefab : null;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Places spawn number index of count in a grid in front of a player: up to three columns
        /// 0.6 m apart, four rows 0.6 m apart from 1.5 m ahead, then further layers 0.5 m higher.
        /// With count 5 and index 4 the spot is in the middle column, 2.1 m ahead and 0.9 m up;
        /// index 13 of 20 is middle column, 1.5 m ahead, 1.4 m up.
        /// </summary>
        internal static Vector3 InFront(PlayerAvatar me, int index, int count)
        {
            Vector3 look = AllInOneHost.Game.World.LookFlat();
            // For another player their own facing is used, flattened; when they look almost
            // straight up or down the host's look stays as the fallback.
            if (!AllInOneHost.Game.World.Mine(me))
            {
                Vector3 f = me.transform.forward;
                f.y = 0;
                if (f.sqrMagnitude > 0.01f) look = f.normalized;
            }
            // The cross product of up with the look direction is the player's right-hand side in
            // Unity's frame.
            Vector3 right = Vector3.Cross(Vector3.up, look);
            int cols = Mathf.Clamp(count, 1, 3);
            int col = index % cols, depth = (index / cols) % 4, lift = index / (cols * 4);
            float side = (col - (cols - 1) * 0.5f) * 0.6f;
            return me.transform.position + look * (1.5f + 0.6f * depth) + right * side + Vector3.up * (0.9f + 0.5f * lift);
        }

        // How a catalog entry is found again: its kind plus the prefab's file name,
        // or the rarity for a cosmetic box.
        internal static string KeyOf(Entry e)
        {
            // Keys have the form kind number, colon, name: kind uses the enum's integer value and
            // a cosmetic box uses its rarity's integer value, so "3:2" is the box of rarity 2. A
            // null entry gives an empty key.
            if (e == null) return "";
            string raw = e.Kind == Kind.Crate && e.Source is SemiFunc.Rarity
                ? ((int)(SemiFunc.Rarity)e.Source).ToString(CultureInfo.InvariantCulture) : e.Raw;
            return ((int)e.Kind).ToString(CultureInfo.InvariantCulture) + ":" + raw;
        }

        internal static Entry ByKey(string key)
        {
            // A linear scan of the catalog, read once into a local so a rebuild swapping Ready
            // meanwhile does not matter; null when no catalog is ready, the key is empty or
            // nothing matches.
            var ready = Ready;
            if (ready == null || string.IsNullOrEmpty(key)) return null;
            foreach (Entry e in ready) if (KeyOf(e) == key) return e;
            return null;
        }

        // Spawns an entry count times in front of a player, or of the host.
        internal static IEnumerator Spawn(Maker.Entry entry, int count, Action<string> tell, PlayerAvatar near = null)
        {
            // A coroutine: messages go to tell, and the final one reports how many copies were
            // made. The checks come before anything is measured or spawned.
            PlayerAvatar me = near != null ? near : AllInOneHost.Game.World.Me;
            if (me == null) { tell("There is no local player."); yield break; }
            if (!AllInOneHost.Game.World.Host) { tell("Only the host can spawn."); yield break; }
            if (!AllInOneHost.Game.World.LevelReady) { tell("Spawning works only inside a level."); yield break; }
            // Enemies choose their own spot far away, so no room is measured for them.
            bool enemy = entry.Kind == Kind.Enemy;
            // The room is measured once for the whole group being asked for, so what is
            // spawned does not stick in the walls or float in the air.
            AllInOneHost.Game.Layout lay = enemy ? null : AllInOneHost.Game.Layout.Before(me, 1.5f);
            // When the prefab can not be found the footprint stays 0.7 by 0.7 m with no pivot
            // offset.
            float w = .7f, h = .7f; Vector3 pivot = Vector3.zero;
            if (lay != null)
            {
                GameObject pf = PrefabOf(entry);
                if (pf != null) AllInOneHost.Game.Layout.Measure(pf, true, out w, out h, out pivot);
            }
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // Waits, up to five seconds, while the game is busy.
                Guards.Strain.Note("spawning " + entry.Label);
                // Each copy waits on its own, so a long batch leaves the game room between copies;
                // after five seconds the copy is made anyway.
                float giveUp = Time.unscaledTime + 5f;
                while (Guards.Strain.Behind && Time.unscaledTime < giveUp) yield return null;
                Vector3 at;
                // A Take that throws falls back to the grid spot; enemies, with no layout, also
                // get the grid spot, which MakeEnemy does not use.
                try { at = lay != null ? lay.Take(w, h, true) + pivot : AllInOneHost.Features.Maker.InFront(me, i, count); }
                catch { at = AllInOneHost.Features.Maker.InFront(me, i, count); }
                bool gone = false;
                try
                {
                    switch (entry.Kind)
                    {
                        case Kind.Item:
                            Remember(Make(((Item)entry.Source).prefab, at, Quaternion.identity), Kind.Item, entry.Label);
                            break;
                        case Kind.Valuable:
                            GameObject v = Make((PrefabRef)entry.Source, at, Quaternion.identity);
                            ValuableObject vo = v != null ? v.GetComponent<ValuableObject>() : null;
                            // The price is set the way the game's own placement sets it.
                            if (vo != null) vo.DollarValueSetLogic();
                            Remember(v, Kind.Valuable, entry.Label);
                            break;
                        case Kind.Crate:
                            // Crate returns null both when the level has no box of that rarity and
                            // when the object was not made; either ends the batch.
                            if (!AllInOneHost.Features.Maker.Crate((SemiFunc.Rarity)entry.Source, at)) gone = true;
                            break;
                        default: MakeEnemy((EnemySetup)entry.Source, entry.Label, me); break;
                    }
                    // made counts every copy whose call did not throw, apart from a box that
                    // failed; an exception is logged and the loop goes on with the next copy.
                    if (!gone) ++made;
                }
                catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] " + entry.Label + " failed: " + ex.Message); }
                if (gone)
                {
                    // Boxes made before the failing one already raised the director's count, so
                    // the room is told before stopping.
                    AllInOneHost.Features.Maker.SendBoxCount();
                    tell("No cosmetic box could be spawned here.");
                    yield break;
                }
                // One copy per frame.
                yield return null;
            }
            // One RPC for the whole batch of boxes; for other kinds the flag is unset and nothing
            // is sent.
            AllInOneHost.Features.Maker.SendBoxCount();
            tell("Spawned " + made + "x " + entry.Label);
        }

        /// <summary>
        /// A group setup lists several spawn objects, and each becomes its own enemy with its own
        /// distant spot. The setup and first-spawn flags keep the game's first placement from
        /// overriding the spot chosen here; the spot is then reserved and WakeUp watches the enemy.
        /// </summary>
        private static void MakeEnemy(EnemySetup setup, string label, PlayerAvatar me)
        {
            foreach (PrefabRef pr in setup.spawnObjects)
            {
                object[] extra = null;
                // Instantiation data from EnemyFloaterHalloweenState for this prefab; if that
                // throws, the enemy is made without extra data.
                try { extra = EnemyFloaterHalloweenState.SpawnData(pr); }
                catch { }
                // Each enemy starts at a far path point, moved onto the navmesh, and
                // that spot is reserved for it until it wakes.
                Vector3 at = Walkable(DistantSpot(me));
                GameObject go = Make(pr, at, Quaternion.identity, extra);
                if (!go) continue;
                Remember(go, Kind.Enemy, label);
                EnemyParent ep = go.GetComponent<EnemyParent>();
                if (ep == null) continue;
                ep.firstSpawnPointUsed = ep.SetupDone = true;
                Enemy body = go.GetComponentInChildren<Enemy>();
                if (body != null) body.EnemyTeleported(at);
                Reserve(ep, at);
                AllInOneHost.Game.Moves.Run(WakeUp(ep, label, at));
            }
        }

        // A level point 18 to 35 m from the player, else 10 to 60 m, else the one
        // furthest away; in front of the player when there is none.
        private static Vector3 DistantSpot(PlayerAvatar me)
        {
            // Each query is tried in turn, a throwing one counting as no result, and the first
            // live point wins. The fallback is 1.5 m in front of the player and 0.9 m up, then 3 m
            // further along the host's view.
            Vector3 origin = me.transform.position;
            Func<LevelPoint>[] tries = { () => SemiFunc.LevelPointGetPlayerDistance(origin, 18f, 35f, false),
                                         () => SemiFunc.LevelPointGetPlayerDistance(origin, 10f, 60f, false),
                                         () => SemiFunc.LevelPointGetFurthestFromPlayer(origin, 6f) };
            foreach (Func<LevelPoint> t in tries)
            {
                LevelPoint p = null;
                try { p = t(); }
                catch { }
                if (p) return p.transform.position;
            }
            HostPlugin.Journal.LogInfo("[spawn] no far path point, the enemy starts ahead of you");
            return Maker.InFront(me, 0, 1) + AllInOneHost.Game.World.LookFlat() * 3f;
        }

        // The nearest spot the navmesh allows, or the point itself when there is no
        // nearby mesh.
        private static Vector3 Walkable(Vector3 at)
        {
            // Snapped to the navmesh within 3 m first, then within 6 m, so a close spot wins over
            // a farther one; all areas are allowed.
            try
            {
                NavMeshHit hit;
                if (NavMesh.SamplePosition(at, out hit, 3f, NavMesh.AllAreas)) return hit.position;
                if (NavMesh.SamplePosition(at, out hit, 6f, NavMesh.AllAreas)) return hit.position;
            }
            catch { }
            return at;
        }

        // Watches a spawned enemy for 15 s: while the game has it asleep its despawn
        // timer is cleared, and after 4 s asleep it is asked to spawn once.
        private static IEnumerator WakeUp(EnemyParent ep, string label, Vector3 spot)
        {
            // Uses scaled game time, unlike the catalog. slept is -1 until the enemy is first seen
            // asleep; if reading Spawned throws, the enemy counts as awake.
            float start = Time.time, slept = -1;
            bool pushed = false;
            while (Time.time - start < 15)
            {
                if (!ep) yield break;
                bool awake; try { awake = ep.Spawned; } catch { awake = true; }
                if (awake && slept >= 0)
                {
                    float gone = -1;
                    try { gone = Vector3.Distance(AllInOneHost.Game.Beasts.Where(ep), spot); } catch { }
                    HostPlugin.Journal.LogInfo("[spawn] " + label + " woke again " +
                        (Time.time - slept).ToString("0.00") + " s after the game put it to sleep" +
                        (pushed ? " (our Spawn call)" : "") + (gone >= 0 ? ", " + gone.ToString("0.0") + " m from its spot" : ""));
                    yield break;
                }
                // An enemy that is awake past three seconds and has never slept needs no help, so
                // the watch ends.
                if (awake && Time.time - start > 3) { HostPlugin.Journal.LogInfo("[spawn] " + label + " stayed awake from the start"); yield break; }
                if (!awake)
                {
                    if (slept < 0) slept = Time.time;
                    try
                    {
                        if (ep.DespawnedTimer > 0) ep.DespawnedTimer = 0;
                        // After four seconds asleep Spawn is called a single time; if anything
                        // throws, pushed is still set so the call is not repeated.
                        if (!pushed && Time.time - slept > 4)
                        {
                            pushed = true;
                            ep.Spawn();
                        }
                    }
                    catch (Exception ex) { pushed = true; HostPlugin.Journal.LogWarning("[spawn] waking " + label + ": " + ex.Message); }
                }
                yield return null;
            }
            // Reached only when the enemy fell asleep and had not woken again by the end.
            HostPlugin.Journal.LogWarning("[spawn] " + label + " was still asleep after 15 s");
        }

        // Puts count random upgrade items on random level points.
        internal static int ScatterUpgrades(int count, out string note)
        {
            // On failure note gets a message for the player; on success, the distance of the
            // closest item from the host when that is known. The return value is how many were
            // made.
            note = "";
            int made = 0;
            try
            {
                if (!AllInOneHost.Game.World.Host) { note = "only the host can do this"; return 0; }
                if (!AllInOneHost.Game.World.LevelReady) { note = "this works only inside a level"; return 0; }
                var skip = new List<string>();
                // The skip option is a comma list; spaces are removed and case lowered, and names
                // are flattened the same way, so "Map Player" skips "Item Upgrade Map Player
                // Count" because "itemupgrademapplayercount" contains "mapplayer".
                foreach (string part in (Opt.Run.MapUpgradesSkip.Value ?? "").Split(','))
                {
                    string s = part.Replace(" ", "").Trim().ToLowerInvariant();
                    if (s.Length > 0) skip.Add(s);
                }
                // Every item of the two upgrade types, less those whose file name
                // contains one of the words to skip.
                var upgrades = new List<Item>();
                foreach (Item it in StatsManager.instance.itemDictionary.Values)
                {
                    if (it == null || it.prefab == null) continue;
                    if (it.itemType != SemiFunc.itemType.item_upgrade && it.itemType != SemiFunc.itemType.player_upgrade) continue;
                    string flatName = it.name.Replace(" ", "").ToLowerInvariant();
                    if (skip.Exists(s => flatName.Contains(s))) continue;
                    upgrades.Add(it);
                }
                HostPlugin.Journal.LogInfo("[scatter] " + upgrades.Count + " upgrade item(s) to pick from" + (skip.Count > 0 ? ", skipped: " + string.Join(", ", skip.ToArray()) : ""));
                var points = SemiFunc.LevelPointsGetAll();
                if (upgrades.Count == 0) { note = "the game lists no upgrade items"; return 0; }
                if (points == null || points.Count == 0) { note = "this level has no places to put them"; return 0; }
                var rng = new System.Random();
                PlayerAvatar me = AllInOneHost.Game.World.Me;
                float nearest = float.MaxValue;
                for (int n = 0; n < count; n++)
                {
                    Guards.Strain.Note("placing upgrades on the map");
                    // Item and point are both drawn at random with repetition, so one item can
                    // come up several times and two can be aimed at the same point.
                    Item it = upgrades[rng.Next(upgrades.Count)];
                    LevelPoint p = points[rng.Next(points.Count)];
                    // A destroyed point still uses up one of the count tries, so fewer than count
                    // may be made.
                    if (!p) continue;
                    Vector3 at = p.transform.position;
                    // The item goes a little above the floor under the level point.
                    RaycastHit hit;
                    float floor = at.y;
                    // The ray starts 1.5 m above the point and reaches 4 m down, hitting any layer
                    // but not triggers; with no hit the point's own height is the floor.
                    if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out hit, 4f, ~0, QueryTriggerInteraction.Ignore)) floor = hit.point.y;
                    // Moved to the nearest free spot, in case the point is against a wall.
                    at = AllInOneHost.Game.Layout.Free(new Vector3(at.x, floor + 0.45f, at.z), 0.5f, 0.5f);
                    GameObject go = null;
                    try { go = Make(it.prefab, at, Quaternion.identity); }
                    catch (Exception ex) { HostPlugin.Journal.LogWarning("[scatter] " + it.name + " could not be made: " + ex.Message); }
                    if (!go) continue;
                    string label = AllInOneHost.Game.Wares.Name(it);
                    // Scattered upgrades are recorded like spawned items, so with Items Stay on
                    // they also count as bought.
                    AllInOneHost.Features.Maker.Remember(go, AllInOneHost.Features.Maker.Kind.Item, label);
                    made++;
                    float d = me != null ? Vector3.Distance(me.transform.position, at) : -1;
                    if (d >= 0 && d < nearest) nearest = d;
                    HostPlugin.Journal.LogInfo("[scatter] " + label + " placed at " + at.ToString("0.0") + (d >= 0 ? ", " + d.ToString("0") + " m from you" : ""));
                }
                // Distances are known only when the local player exists; otherwise note stays
                // empty after a success.
                if (made == 0) note = "the game made none (the log has the details)";
                else if (nearest < float.MaxValue) note = "the closest is " + nearest.ToString("0") + " m from you";
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[scatter] " + ex.Message);
                note = ex.Message;
            }
            return made;
        }

        internal static bool SpawnNamed(string part)
        {
            try
            {
                PlayerAvatar me = AllInOneHost.Game.World.Me;
                // Matches the first item whose raw name contains part, ignoring case, in the
                // dictionary's own order; false when nothing matches, a check fails or anything
                // throws.
                if (me == null || !AllInOneHost.Game.World.Host || !AllInOneHost.Game.World.LevelReady || string.IsNullOrEmpty(part)) return false;
                Guards.Strain.Note("spawning " + part);
                string p = part.ToLowerInvariant();
                Item hit = null;
                foreach (Item it in StatsManager.instance.itemDictionary.Values)
                    if (it != null && it.name.ToLowerInvariant().Contains(p)) { hit = it; break; }
                if (hit == null) return false;
                // A free spot in front of the host, or just in front of them when the
                // room can not be measured.
                Vector3 at;
                try
                {
                    AllInOneHost.Game.Layout room = AllInOneHost.Game.Layout.Before(me, 1.5f);
                    // Thrown so that a missing room takes the same fallback as a failed
                    // measurement.
                    if (room == null) throw new InvalidOperationException("no room measured");
                    float w, h; Vector3 pivot;
                    AllInOneHost.Game.Layout.Measure(hit.prefab != null ? hit.prefab.Prefab : null, true, out w, out h, out pivot);
                    at = room.Take(w, h, true) + pivot;
                }
                catch { at = InFront(me, 0, 1); }
                GameObject go = Make(hit.prefab, at, Quaternion.identity);
                Remember(go, Kind.Item, AllInOneHost.Game.Wares.Name(hit));
                // Unity's bool conversion makes this false when nothing was made.
                return go;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[spawn] item by name '" + part + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the object is gone or going. Offline, or with no PhotonView on it or a parent,
        /// it is destroyed locally. A networked object made by a network instantiate is destroyed
        /// for everyone through its view; a grabbable belonging to the level removes itself through
        /// the game; other level pieces stay and false is returned.
        /// </summary>
        internal static bool Wipe(GameObject go)
        {
            if (!go) return false;
            try
            {
                if (!AllInOneHost.Game.World.Online) { UnityEngine.Object.Destroy(go); return true; }
                PhotonView pv = go.GetComponent<PhotonView>() ?? go.GetComponentInParent<PhotonView>();
                if (pv == null) { UnityEngine.Object.Destroy(go); return true; }
                // A view made by a network instantiate has its instantiation id equal to its view
                // id, which scene objects do not; the view's own GameObject, possibly a parent, is
                // destroyed.
                if (pv.ViewID != 0 && pv.InstantiationId == pv.ViewID) { PhotonNetwork.Destroy(pv.gameObject); return true; }
                PhysGrabObject item = pv.GetComponent<PhysGrabObject>();
                if (item) { item.DestroyPhysGrabObject(); HostPlugin.Journal.LogInfo("[delete] '" + go.name + "' belongs to the level: only this object was removed, for everybody"); return true; }
                HostPlugin.Journal.LogWarning("[delete] '" + go.name + "' is part of level piece '" + pv.name + "'; removing it would remove that piece for the other players, so it stays");
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[delete] removing failed: " + ex.Message); }
            return false;
        }

        internal static int Count(Kind? kind = null)
        {
            // Destroyed objects compare equal to null in Unity, so they are dropped before
            // counting.
            Spawned.RemoveAll(m => m == null || m.Go == null);
            return kind == null ? Spawned.Count : Spawned.FindAll(m => m.Kind == kind.Value).Count;
        }

        // Takes an enemy out of the director's list of spawned enemies.
        private static void Unlist(EnemyParent who)
        {
            // Otherwise the director's list would keep an entry for an enemy that no longer
            // exists; errors, as with no director, are ignored.
            if (who == null) return;
            try { EnemyDirector.instance.enemiesSpawned.Remove(who); } catch { }
        }

        // Everything the host spawned, or all of one kind, removed at once.
        internal static int Clear(Kind? only = null)
        {
            // Host only. The matching records are copied first, then each is unlisted and wiped;
            // cleared counts those that did not throw, even if Wipe declined. Afterwards every
            // chosen record and every dead one leaves Spawned, whether its wipe went through or
            // not.
            if (!AllInOneHost.Game.World.Host) return 0;
            var chosen = Spawned.FindAll(m => m != null && m.Go != null && (!only.HasValue || m.Kind == only.Value));
            int cleared = 0;
            foreach (Made m in chosen)
                try { Unlist(m.Go.GetComponent<EnemyParent>()); Wipe(m.Go); cleared++; }
                catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] clearing: " + ex.Message); }
            Spawned.RemoveAll(m => m == null || m.Go == null || chosen.Contains(m));
            HostPlugin.Journal.LogInfo("[spawn] cleared " + cleared + (only == null ? " spawned object(s)" : " of kind " + only.Value));
            return cleared;
        }

        // The newest spawn of the host, removed if it is still there.
        internal static bool ClearNewest()
        {
            // After pruning, the last record is the newest object still alive. It leaves the list
            // before the wipe, so one that can not be wiped is not tried again.
            Spawned.RemoveAll(m => m == null || m.Go == null);
            if (!AllInOneHost.Game.World.Host || Spawned.Count == 0) return false;
            Made last = Spawned[Spawned.Count - 1];
            Spawned.Remove(last);
            Unlist(last.Go.GetComponent<EnemyParent>());
            Wipe(last.Go);
            return true;
        }

        // Removes what the host holds or looks at; players and Cart 1 stay.
        internal static string DeleteTarget()
        {
            // Acts on what the host holds, else on what they look at, refusing players and Cart 1.
            // The Gone record is made before anything is removed; an item with a run entry leaves
            // the run and save unless in the shop; an enemy goes whole through its parent. Only a
            // removal that went through is kept for undo, up to UndoKeep, oldest dropped first.
            try
            {
                if (!Game.World.Host) return "Only the host can remove things.";
                PhysGrabber gun = PhysGrabber.instance;
                if (gun == null) return "There is nothing to remove.";
                PhysGrabObject target = gun.grabbedPhysGrabObject != null ? gun.grabbedPhysGrabObject : gun.currentlyLookingAtPhysGrabObject;
                if (target == null) return "Look at an object first.";
                if (target.GetComponent<PlayerTumble>() != null || target.GetComponentInParent<PlayerAvatar>() != null) return "That is a player, so it stays.";
                string label = target.name;
                ItemAttributes attrs = target.GetComponent<ItemAttributes>() ?? target.GetComponentInParent<ItemAttributes>();
                // In the shop the item is not taken out of the run and the save.
                bool inShop = Game.World.Shop || (RunManager.instance != null && RunManager.instance.levelIsShop);
                // The first big cart stays.
                PhysGrabCart cart = target.GetComponent<PhysGrabCart>() ?? target.GetComponentInParent<PhysGrabCart>();
                // Only a big cart that Ghost.Label names Cart 1 is kept; small carts and other big
                // carts can be removed.
                if (cart != null && !cart.isSmallCart && AllInOneHost.Pilot.Ghost.Label(cart) == "Cart 1")
                    return "Cart 1 can not be removed.";
                Gone record = Describe(target, attrs);
                // Only items whose instance name the stats know are taken out of the run, and
                // never in the shop.
                if (attrs != null && attrs.item != null && !inShop && StatsManager.instance != null && !string.IsNullOrEmpty(attrs.instanceName) && StatsManager.instance.item.ContainsKey(attrs.instanceName))
                {
                    // Recorded before the removal: the bookkeeping is gone afterwards.
                    if (record != null && record.Item != null)
                    {
                        // The save key is the instance name up to its first slash, "A/2" giving
                        // "A"; the battery is read while the stats entry still exists.
                        record.SaveKey = attrs.instanceName.Split('/')[0];
                        int s;
                        if (StatsManager.instance.itemStatBattery.TryGetValue(attrs.instanceName, out s)) record.Battery = s;
                    }
                    // The item leaves the run and the save as well.
                    StatsManager.instance.ItemRemove(attrs.instanceName);
                    HostPlugin.Journal.LogInfo("[delete] " + attrs.instanceName + " left the run and the save");
                }
                // Any part of an enemy removes the whole enemy, after it leaves the director's
                // list.
                EnemyParent enemy = target.GetComponentInParent<EnemyParent>();
                bool left;
                if (enemy != null)
                {
                    Unlist(enemy);
                    left = Wipe(enemy.gameObject);
                }
                else left = Wipe(target.gameObject);
                if (left && record != null)
                {
                    // Records stay in removal order, newest last, which Undo and the hint read
                    // from the end.
                    Recent.Add(record); if (Recent.Count > UndoKeep) Recent.RemoveAt(0);
                    // The undo hint is shown unless bringing it back would be refused.
                    if (record.Refusal == null) _hintUntil = Time.unscaledTime + HintSeconds;
                }
                return "Removed " + label;
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[delete] target: " + ex.Message); return "That could not be removed."; }
        }

        // What is looked at, while it is still there, so it can be brought back in the
        // same place, turned the same way and worth what it was worth. Enemies and the
        // level's own pieces can not be brought back.
        private static Gone Describe(PhysGrabObject target, ItemAttributes attrs)
        {
            // Checked in this order: enemies are refused, cosmetic boxes keep their rarity, items
            // with a prefab keep the item, valuables keep the prefab found by name and their
            // current value, and anything else is refused as a level piece. The label loses
            // "(Clone)" so it matches the prefab name. Generator and time let the record expire
            // with the level or after UndoSeconds; an exception gives null and nothing is
            // recorded.
            try
            {
                Gone g = new Gone { Spot = target.transform.position, Turn = target.transform.rotation,
                    Label = target.name.Replace("(Clone)", "").Trim(), Level = LevelGenerator.Instance, When = Time.unscaledTime };
                if (target.GetComponentInParent<EnemyParent>() != null) { g.Refusal = "Enemies can not be brought back."; return g; }
                CosmeticWorldObject box = target.GetComponent<CosmeticWorldObject>() ?? target.GetComponentInParent<CosmeticWorldObject>();
                if (box != null) { g.Box = true; g.Rarity = box.rarity; return g; }
                if (attrs != null && attrs.item != null && attrs.item.prefab != null) { g.Item = attrs.item; return g; }
                ValuableObject valuable = target.GetComponent<ValuableObject>() ?? target.GetComponentInParent<ValuableObject>();
                if (valuable == null) { g.Refusal = "Level pieces can not be brought back."; return g; }
                g.Prefab = ValuableNamed(g.Label);
                g.Worth = valuable.dollarValueCurrent;
                if (g.Prefab == null) g.Refusal = "This valuable can not be brought back: its kind was not found.";
                return g;
            }
            catch { return null; }
        }

        /// <summary>
        /// The current level is searched first, then the run's levels; the first prefab whose name
        /// equals the given one, ignoring case, wins.
        /// </summary>
        private static PrefabRef ValuableNamed(string name)
        {
            try
            {
                foreach (Level level in AllLevels(true))
                    foreach (PrefabRef pr in ValuablesOf(level))
                        if (pr != null && string.Equals(pr.PrefabName, name, StringComparison.OrdinalIgnoreCase)) return pr;
            }
            catch { }
            return null;
        }

        // Several removals can be undone, the newest first. Each one counts down on its
        // own; once one is too old the ones under it have had even longer. A level
        // change clears the list.
        internal static bool CanUndo { get { return UndoReady(); } }

        /// <summary>
        /// Also prunes: records from another level generator go, and any older than UndoSeconds are
        /// logged, dropped and stamp _expiredAt. Reading CanUndo therefore changes Recent and can
        /// write to the log.
        /// </summary>
        private static bool UndoReady()
        {
            Recent.RemoveAll(g => g == null || !ReferenceEquals(g.Level, LevelGenerator.Instance));
            for (int i = Recent.Count - 1; i >= 0; i--)
                if (Time.unscaledTime - Recent[i].When > UndoSeconds)
                {
                    HostPlugin.Journal.LogInfo("[delete] '" + Recent[i].Label + "' stays removed: the " + UndoSeconds.ToString("0") + " s to undo are over");
                    Recent.RemoveAt(i);
                    _expiredAt = Time.unscaledTime;
                }
            return Recent.Count > 0;
        }

        internal static int UndoSecondsLeft
        {
            get
            {
                // Counts down from the newest record; rounding up and the floor of 1 keep it from
                // showing 0 while undo still works: 2.3 s after removal, 4.7 s are left and 5 is
                // shown.
                if (Recent.Count == 0) return 0;
                float left = UndoSeconds - (Time.unscaledTime - Recent[Recent.Count - 1].When);
                return Mathf.Max(1, Mathf.CeilToInt(left));
            }
        }

        /// <summary>
        /// Starts far in the past so the "too late" message only follows a real expiry.
        /// </summary>
        private static float _expiredAt = -100f;

        internal static string Undo()
        {
            try
            {
                if (!Game.World.Host) return "Only the host can do that.";
                // Within 30 s after a record expired the player is told it is too late rather than
                // that nothing exists. The text names seven seconds, the value of UndoSeconds.
                if (!CanUndo) return Time.unscaledTime - _expiredAt < 30f ? "Too late: a removal can be undone for 7 seconds only." : "There is nothing to bring back.";
                // The newest record is taken off even when it is then refused, so the next undo
                // reaches the one under it.
                Gone last = Recent[Recent.Count - 1];
                Recent.RemoveAt(Recent.Count - 1);
                if (last.Refusal != null) { HostPlugin.Journal.LogInfo("[delete] undo of '" + last.Label + "': " + last.Refusal); return last.Refusal; }
                Guards.Strain.Note("bringing back " + last.Label);
                GameObject go = null;
                // A box goes through Crate, which can move it into free room and places it without
                // the old rotation; items and valuables return at the old position and rotation.
                if (last.Box)
                {
                    // Crate raises the director's box count, which is then told to the room.
                    go = AllInOneHost.Features.Maker.Crate(last.Rarity, last.Spot);
                    AllInOneHost.Features.Maker.SendBoxCount();
                }
                else if (last.Item != null)
                {
                    go = Make(last.Item.prefab, last.Spot, last.Turn);
                    bool inSave = !string.IsNullOrEmpty(last.SaveKey);
                    // A restored item that was not in the save is tracked like a new spawn, so
                    // with Items Stay on it also counts as bought; one from the save is not added
                    // to Spawned.
                    if (go != null && !inSave) Remember(go, Kind.Item, AllInOneHost.Game.Wares.Name(last.Item));
                    // An item that was in the save is filed back in once the new one is set up.
                    if (go != null && inSave) AllInOneHost.Game.Moves.Run(BackInSave(go, last));
                }
                else if (last.Prefab != null)
                {
                    go = Make(last.Prefab, last.Spot, last.Turn);
                    ValuableObject vo = go != null ? go.GetComponent<ValuableObject>() : null;
                    // Worth -1 means no value was recorded. The value is set locally and, online,
                    // by a buffered RPC, so players who join later get it too.
                    if (vo != null && last.Worth >= 0)
                    {
                        // The valuable is worth what it was when it was removed.
                        vo.dollarValueOriginal = last.Worth;
                        vo.dollarValueCurrent = last.Worth;
                        vo.dollarValueSet = true;
                        PhotonView pv = go.GetComponent<PhotonView>();
                        if (Game.World.Online && pv != null) pv.RPC("DollarValueSetRPC", RpcTarget.AllBuffered, last.Worth);
                    }
                }
                if (go == null) return "It could not be brought back.";
                HostPlugin.Journal.LogInfo("[delete] undo: '" + last.Label + "' is back on its spot" +
                    (last.Worth >= 0 ? " with $" + last.Worth.ToString("0") : "") +
                    (string.IsNullOrEmpty(last.SaveKey) ? "" : " and in the save") + "; " + Recent.Count + " more can be undone");
                // The hint hides after a successful undo even if more records are left.
                _hintUntil = -1;
                return "Brought back " + last.Label;
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[delete] undo: " + ex.Message); return "It could not be brought back."; }
        }

        // Half a second after the clone appears, it is filed back into the save under
        // the removed item's key, with its old battery.
        private static IEnumerator BackInSave(GameObject go, Gone last)
        {
            yield return HalfSecond;
            try
            {
                StatsManager s = StatsManager.instance;
                if (go == null || s == null) yield break;
                ItemAttributes attrs = go.GetComponent<ItemAttributes>();
                PhotonView pv = go.GetComponent<PhotonView>();
                int owned;
                // The purchase count for the key goes up by one before ItemAdd files the object
                // under it with its view id, or -1 when it has no PhotonView.
                s.itemsPurchased.TryGetValue(last.SaveKey, out owned);
                s.itemsPurchased[last.SaveKey] = owned + 1;
                s.ItemAdd(last.SaveKey, attrs, pv != null ? pv.ViewID : -1);
                string name = attrs != null ? attrs.instanceName : null;
                // The old battery is written only when the stats already hold an entry for the new
                // instance name.
                if (last.Battery >= 0 && !string.IsNullOrEmpty(name) && s.itemStatBattery.ContainsKey(name))
                    s.itemStatBattery[name] = last.Battery;
                HostPlugin.Journal.LogInfo("[delete] undo: '" + last.Label + "' is in the save again as " + (name ?? "?") + (last.Battery >= 0 ? ", battery " + last.Battery : ""));
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[delete] undo into the save: " + ex.Message); }
        }

        /// <summary>
        /// Draws only on Repaint events until _hintUntil passes, and hides for good as soon as
        /// nothing can be undone. The seconds text is rebuilt only when the number changes, so no
        /// string is made each frame.
        /// </summary>
        private static void DrawHint()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || Time.unscaledTime > _hintUntil) return;
            if (!CanUndo || Recent.Count == 0) { _hintUntil = -1; return; }
            int left = UndoSecondsLeft;
            if (left != _hintShown) { _hintShown = left; _hintCount = left.ToString(CultureInfo.InvariantCulture) + " s"; }
            string words = AllInOneHost.Ui.Tr.T("Press Ctrl+Z to undo.");
            float size = Ink.Line(20, true) + 18;
            float firstWidth = Ink.Measure(words, 20, true).x;
            float timerWidth = Ink.Measure(_hintCount, 20, true).x + 26;
            float width = firstWidth + 14 + timerWidth;
            // Words and chip are centred as one block, its top at 88% of the screen height less
            // its own height; a black copy one pixel down and right sits under the white words.
            float sx = Mathf.Round((Screen.width - width) * 0.5f);
            float top = Mathf.Round(Screen.height * 0.88f - size);
            Rect plate = new Rect(sx, top, firstWidth + 4, size);
            Ink.Put(new Rect(plate.x + 1, plate.y + 1, plate.width, plate.height), words, 20f, new Color(0f, 0f, 0f, 0.85f), true, TextAnchor.MiddleLeft, false);
            Ink.Put(plate, words, 20f, Color.white, true, TextAnchor.MiddleLeft, false);
            // The seconds left, in a rounded chip beside the words.
            Rect chip = new Rect(sx + firstWidth + 14, top + 5, timerWidth, size - 10);
            Draw.Fill(chip, new Color(0f, 0f, 0f, 0.6f), chip.height * 0.5f);
            Draw.Line(chip, HintAmber, 1.5f, chip.height * 0.5f);
            Ink.Put(chip, _hintCount, 20f, HintAmber, true, TextAnchor.MiddleCenter, false);
            // A bar under both shows what part of the seven seconds is left.
            float share = Mathf.Clamp01((UndoSeconds - (Time.unscaledTime - Recent[Recent.Count - 1].When)) / UndoSeconds);
            // The share of time left on the newest record: 2.1 s after removal, (7 - 2.1) / 7 =
            // 0.7 of the bar is filled; once anything is left it is drawn at least 4 px wide.
            Rect bar = new Rect(sx, top + size + 2, width, 4);
            Draw.Fill(bar, new Color(0f, 0f, 0f, 0.5f), 2f);
            if (share > 0.001f) Draw.Fill(new Rect(bar.x, bar.y, Mathf.Max(4, bar.width * share), bar.height), HintAmber, 2f);
        }
        private static readonly Color HintAmber = new Color(1f, 0.78f, 0.35f, 1f);
        private static readonly List<Gone> Recent = new List<Gone>();
        /// <summary>
        /// At most this many removals are kept; DeleteTarget drops the oldest beyond it.
        /// </summary>
        private const int UndoKeep = 20;
        private const float UndoSeconds = 7f;
        /// <summary>
        /// How long the hint shows after a removal; DrawHint also hides it once nothing can be
        /// undone.
        /// </summary>
        private const float HintSeconds = 7f;
        private static float _hintUntil = -1;
        private static int _hintShown = -1;
        private static string _hintCount = "";
        /// <summary>
        /// Cached, so BackInSave does not allocate a new wait each time.
        /// </summary>
        private static readonly UnityEngine.WaitForSeconds HalfSecond = new UnityEngine.WaitForSeconds(0.5f);

        /// <summary>
        /// What DeleteTarget saw of a removed object. A set Refusal means Undo only reports it;
        /// otherwise one of Box, Item or Prefab says how to rebuild it. Battery and Worth stay -1
        /// when not recorded, and SaveKey stays null when the item was not in the save.
        /// </summary>
        private sealed class Gone
        {
            internal Item Item;
            internal PrefabRef Prefab;
            internal bool Box;
            internal SemiFunc.Rarity Rarity;
            internal string SaveKey;
            internal int Battery = -1;
            internal Vector3 Spot;
            internal Quaternion Turn;
            internal string Label;
            internal string Refusal;
            internal float Worth = -1;
            internal LevelGenerator Level;
            internal float When;
        }

        /// <summary>
        /// One record in Spawned: the object, its kind and the label it was spawned under.
        /// </summary>
        internal sealed class Made { internal GameObject Go; internal Kind Kind; internal string Label; }

        /// <summary>
        /// A linear search through Spawned comparing each enemy record's EnemyParent.
        /// </summary>
        internal static bool Ours(EnemyParent ep)
        {
            if (!ep) return false;
            try { return Spawned.Exists(m => m != null && m.Go != null && m.Kind == Kind.Enemy && m.Go.GetComponent<EnemyParent>() == ep); }
            catch { return false; }
        }

        // Removes an enemy the host spawned after some seconds, for everybody.
        internal static void Retire(EnemyParent ep, float seconds)
        {
            // Only enemies recorded in Spawned can be retired.
            if (ep == null || !Ours(ep)) return;
            AllInOneHost.Game.Moves.Run(RetireLater(ep, seconds));
        }

        private static IEnumerator RetireLater(EnemyParent ep, float seconds)
        {
            // Scaled game time, so slowed or paused time delays the removal.
            yield return new WaitForSeconds(seconds);
            if (!ep) yield break;
            try
            {
                Unlist(ep);
                // Its record leaves Spawned, along with dead ones, before the object is wiped.
                Spawned.RemoveAll(m => m == null || m.Go == null || m.Go.GetComponent<EnemyParent>() == ep);
                Wipe(ep.gameObject);
                HostPlugin.Journal.LogInfo("[spawn] a spawned enemy was removed for good");
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] retiring an enemy: " + ex.Message); }
        }

        // While the option is on, enemies the host spawned do not despawn: their
        // timer is paused each time this runs.
        private static void KeepEnemies()
        {
            // Called every quarter second from Frame; each call pauses the despawn timer for 5 s,
            // so the pause is renewed long before it runs out. With the option off nothing is done
            // and timers run as usual.
            if (!Opt.Make.EnemiesStay.Value) return;
            foreach (Made m in Spawned)
                if (m != null && m.Go != null && m.Kind == Kind.Enemy)
                {
                    EnemyParent ep = m.Go.GetComponent<EnemyParent>();
                    if (ep != null) ep.SpawnedTimerPause(5f);
                }
        }

        // Items the host spawned count as bought on top of the game's own bank, so
        // they return next level. The spawned count is written down next to the mod's
        // config, so the shop's count of bought items can leave them out.
        private static bool _tallyRead;
        /// <summary>
        /// Once-per-session flags for the item and enemy log notes; _keepDue is the next time
        /// KeepEnemies runs.
        /// </summary>
        private static bool _itemsNoted;
        private static bool _enemiesListed;
        private static float _keepDue;
        internal const int GuestMost = 25;
        /// <summary>
        /// The tally sits in an AllInOneHost folder under BepInEx's config path.
        /// </summary>
        private static string TallyPath { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "AllInOneHost"), "items-stay.txt"); } }

        private static void ReadTally()
        {
            // The file is read at most once per session, when it is first needed.
            if (_tallyRead) return; _tallyRead = true;
            try
            {
                if (!File.Exists(TallyPath)) return;
                foreach (string line in File.ReadAllLines(TallyPath))
                {
                    // Each line is key=count; the last '=' splits it, so keys may contain '='.
                    // Lines without a positive count are ignored, and a later line for the same
                    // key overwrites an earlier one.
                    int eq = line.LastIndexOf('=');
                    int n;
                    if (eq > 0 && int.TryParse(line.Substring(eq + 1), out n) && n > 0) SpawnedBought[line.Substring(0, eq)] = n;
                }
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] items-stay list: " + ex.Message); }
        }

        private static void WriteTally()
        {
            try
            {
                // The whole table is rewritten each time; the folder is created first if missing,
                // and write errors are ignored.
                Directory.CreateDirectory(Path.GetDirectoryName(TallyPath));
                var lines = new List<string>();
                foreach (var p in SpawnedBought) if (p.Value > 0) lines.Add(p.Key + "=" + p.Value);
                File.WriteAllLines(TallyPath, lines.ToArray());
            }
            catch { }
        }

        private static void CountAsBought(GameObject go)
        {
            try
            {
                // Only when Items Stay is on and this player is host; power crystals are left out
                // below.
                if (go == null || !Opt.Make.ItemsStay.Value || !AllInOneHost.Game.World.Host) return;
                ItemAttributes attrs = go.GetComponent<ItemAttributes>();
                Item item = attrs != null ? attrs.item : null;
                StatsManager s = StatsManager.instance;
                if (item == null || s == null || item.itemType == SemiFunc.itemType.power_crystal) return;
                string key = null;
                // The dictionary key is found by searching for the Item, since the component holds
                // only the Item itself.
                foreach (KeyValuePair<string, Item> p in s.itemDictionary) if (p.Value == item) { key = p.Key; break; }
                if (string.IsNullOrEmpty(key)) return;
                // The game records one more purchase and the tally records that this one was
                // spawned; the file is read before the increment so counts from earlier sessions
                // are kept.
                s.ItemPurchase(key);
                ReadTally();
                int n;
                SpawnedBought.TryGetValue(key, out n);
                SpawnedBought[key] = n + 1;
                WriteTally();
                if (Logged.Add(key)) HostPlugin.Journal.LogInfo("[spawn] '" + key + "' now counts as bought and returns next level; the shop does not count it");
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] items stay: " + ex.Message); }
        }

        /// <summary>
        /// Lowers the game's result by the number of spawned copies of that item, not below 0:
        /// owned 3 with 1 spawned gives 2, with 5 spawned gives 0. Results below 1 and names with
        /// no tally entry are left alone.
        /// </summary>
        private static void OwnedWithoutSpawned(string itemName, ref int __result)
        {
            try
            {
                if (string.IsNullOrEmpty(itemName) || __result < 1) return;
                ReadTally();
                int n;
                if (!SpawnedBought.TryGetValue(itemName, out n) || n <= 0) return;
                __result = Mathf.Max(0, __result - n);
            }
            catch { }
        }

        internal static void Attach()
        {
            Hooks.For("Spawn");
            // An enemy with a reserved spot wakes on that spot.
            Hooks.On(typeof(SemiFunc), "EnemySpawn", typeof(Maker), "RiseOnSpot");
            // TeleportToPoint is also hooked, so an enemy whose spot is still reserved is sent to
            // the path point nearest it.
            Hooks.On(typeof(Enemy), "TeleportToPoint", typeof(Maker), "PointNearSpot");
            // The shop's count of bought items leaves out the ones the host spawned.
            Hooks.For("Items Stay", () => Opt.Make.ItemsStay.Value);
            Hooks.On(typeof(SemiFunc), "StatGetItemsPurchased", typeof(Maker), null, "OwnedWithoutSpawned");
            // Frame, DrawHint and Pressed are joined under the Spawn name.
            Hub.Join("Spawn", Frame, DrawHint, Pressed);
        }

        // Every frame the catalog moves on; every quarter second spawned enemies are
        // kept from despawning.
        private static void Frame()
        {
            // Ahead runs every frame; KeepEnemies is held to every 0.25 s of unscaled time.
            Ahead();
            if (Time.unscaledTime < _keepDue) return;
            _keepDue = Time.unscaledTime + 0.25f;
            KeepEnemies();
        }

        private static void Pressed(KeyCode key)
        {
            // Host only. The delete key and Ctrl+Z are checked separately, so one call can do
            // both.
            if (!Game.World.Host || key == KeyCode.None) return;
            if (key == Opt.Keys.DeleteTarget.Value)
                HostPlugin.Journal.LogInfo("[spawn] " + DeleteTarget());
            Event e = Event.current;
            // Cmd counts as Ctrl; with no current GUI event there is no modifier, and undo is not
            // triggered.
            bool ctrl = e != null && (e.control || e.command);
            if (key == KeyCode.Z && ctrl && CanUndo)
                HostPlugin.Journal.LogInfo("[spawn] " + Undo());
        }

        // Remembers an enemy's first spot, dropping those of enemies that are gone.
        private static void Reserve(EnemyParent ep, Vector3 at)
        {
            // Destroyed enemies compare equal to null; their keys are collected first because the
            // dictionary can not change while it is enumerated.
            var dead = new List<EnemyParent>();
            foreach (EnemyParent k in FirstSpot.Keys) if (k == null) dead.Add(k);
            foreach (EnemyParent k in dead) FirstSpot.Remove(k);
            if (ep != null) FirstSpot[ep] = at;
        }

        // Moves an enemy onto its reserved spot, once; false when it has none.
        private static bool UseSpot(Enemy enemy)
        {
            // The spot is removed before the teleport, so each reserved spot is used at most once,
            // whichever hook reaches it first.
            if (enemy == null || FirstSpot.Count == 0) return false;
            EnemyParent ep = enemy.EnemyParent;
            Vector3 at; at = default(Vector3);
            if (ep == null || !FirstSpot.TryGetValue(ep, out at)) return false;
            FirstSpot.Remove(ep);
            enemy.EnemyTeleported(at);
            ep.firstSpawnPointUsed = true;
            PlayerAvatar me = AllInOneHost.Game.World.Me;
            string dist = me != null ? ", " + Vector3.Distance(me.transform.position, at).ToString("0") + " m away" : "";
            HostPlugin.Journal.LogInfo("[spawn] " + AllInOneHost.Game.Beasts.Label(ep) + " wakes on its own spot " + at.ToString("0.0") + dist);
            return true;
        }

        // Prefix: an enemy with a reserved spot rises there, and the game's own
        // placement is skipped.
        private static bool RiseOnSpot(Enemy enemy, ref bool __result)
        {
            // Returning false skips the game's EnemySpawn and sets its result to true; with no
            // reserved spot, or on an error, the game's own code runs.
            try
            {
                bool used = UseSpot(enemy);
                if (used) __result = used;
                return !used;
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] first spot: " + ex.Message); return true; }
        }

        private static bool PointNearSpot(Enemy __instance, ref LevelPoint __result)
        {
            try
            {
                // Finds the path point nearest the reserved spot by squared distance, then uses up
                // the spot and returns that point in place of the game's choice. With no usable
                // point or no reserved spot the original method runs and any reserved spot stays.
                if (__instance == null || __instance.EnemyParent == null) return true;
                Vector3 at;
                if (!FirstSpot.TryGetValue(__instance.EnemyParent, out at)) return true;
                LevelPoint near = null; float best = float.MaxValue;
                foreach (LevelPoint p in LevelGenerator.Instance.LevelPathPoints)
                {
                    if (!p) continue;
                    float d = (p.transform.position - at).sqrMagnitude;
                    if (d < best) { best = d; near = p; }
                }
                if (near == null || !UseSpot(__instance)) return true;
                __result = near;
                return false;
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[spawn] first point: " + ex.Message); return true; }
        }

        /// <summary>
        /// Sort order: by Kind in enum order, so enemies, items, valuables, boxes; enemies put
        /// singles before groups; enemies and valuables go from highest tier down; items follow
        /// GroupOrder; remaining ties go by label in the current culture.
        /// </summary>
        internal static void Rank(List<Entry> list)
        {
            list.Sort(delegate(Entry a, Entry b)
            {
                int kind = a.Kind.CompareTo(b.Kind);
                if (kind != 0) return kind;
                if (a.Kind == Kind.Enemy && a.Group != b.Group) return a.Group ? 1 : -1;
                int tier = (a.Kind == Kind.Enemy || a.Kind == Kind.Valuable) ? b.Tier.CompareTo(a.Tier) : 0;
                if (tier != 0) return tier;
                if (a.Kind == Kind.Item) { int g = GroupRank(a.Category).CompareTo(GroupRank(b.Category)); if (g != 0) return g; }
                return string.Compare(a.Label, b.Label, StringComparison.CurrentCulture);
            });
        }

        private static int GroupRank(string category)
        {
            // Categories not in GroupOrder rank after all that are.
            int found = Array.IndexOf(GroupOrder, category);
            return found >= 0 ? found : GroupOrder.Length;
        }

        /// <summary>
        /// The integer values appear in KeyOf keys and the enum order decides Rank's first
        /// comparison, so reordering changes both.
        /// </summary>
        internal enum Kind { Enemy, Item, Valuable, Crate }
    }
}
