/*
 * Tracks and changes the game's player upgrades for the host. Three tables map each upgrade's
 * internal name to a display name, to the PunManager method that raises it, and to the item that
 * grants it. Give sends level changes through PunManager's TesterUpgradeCommandRPC. Harmony hooks
 * on the raise methods cap raises (BeforeRaise) and copy them to the other players (AfterRaise);
 * other hooks on StatsManager, ItemUpgrade and ItemManager remember bought-but-unused items and
 * restore them before the truck fills. Frame runs the cap holds, team-level keeping and map
 * scattering, each throttled by its own timestamp. _sharingNow, OwnLevels and HandedUntil let
 * these paths tell hand-outs from the window apart from ordinary raises, so the window's own
 * changes are not shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using AllInOneHost.Game;
using AllInOneHost.Guards;
using AllInOneHost.Ui;
using Object = UnityEngine.Object;

namespace AllInOneHost.Features
{
    /// <summary>
    /// The game's player upgrades: shown with pictures, given or cleared
    /// by the host, capped, shared across the team, and kept when bought
    /// but unused.
    /// </summary>
    internal static class Upgrades
    {
        // ---------------- naming ----------------

        /// <summary>
        /// The upgrades by the game's own names.
        /// </summary>
        internal static readonly string[] Names =
        {
            "Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb",
            "TumbleWings", "Speed", "CrouchRest", "Strength", "Throw",
            "Range", "MapPlayerCount", "DeathHeadBattery"
        };

        /// <summary>
        /// Display names keyed by internal name. Title falls back to these, and IsName accepts both
        /// the keys and the values.
        /// </summary>
        private static readonly Dictionary<string, string> ShopNames = new Dictionary<string, string>
        {
            ["Health"] = "Health", ["Stamina"] = "Stamina", ["ExtraJump"] = "Extra Jump",
            ["Launch"] = "Tumble Launch", ["TumbleClimb"] = "Tumble Climb",
            ["TumbleWings"] = "Tumble Wings", ["Speed"] = "Sprint Speed",
            ["CrouchRest"] = "Crouch Rest", ["Strength"] = "Strength",
            ["Throw"] = "Throw", ["Range"] = "Range",
            ["MapPlayerCount"] = "Map Player Count",
            ["DeathHeadBattery"] = "Death Head Battery"
        };

        /// <summary>
        /// PunManager method names per upgrade. Attach hooks every value, HoldPersonal looks them
        /// up by reflection, and Give refuses any name that is not a key here.
        /// </summary>
        private static readonly Dictionary<string, string> GameMethods =
            new Dictionary<string, string>
        {
            ["Health"] = "UpgradePlayerHealth",
            ["Stamina"] = "UpgradePlayerEnergy",
            ["ExtraJump"] = "UpgradePlayerExtraJump",
            ["Launch"] = "UpgradePlayerTumbleLaunch",
            ["TumbleClimb"] = "UpgradePlayerTumbleClimb",
            ["TumbleWings"] = "UpgradePlayerTumbleWings",
            ["Speed"] = "UpgradePlayerSprintSpeed",
            ["CrouchRest"] = "UpgradePlayerCrouchRest",
            ["Strength"] = "UpgradePlayerGrabStrength",
            ["Throw"] = "UpgradePlayerThrowStrength",
            ["Range"] = "UpgradePlayerGrabRange",
            ["MapPlayerCount"] = "UpgradeMapPlayerCount",
            ["DeathHeadBattery"] = "UpgradeDeathHeadBattery"
        };

        /// <summary>
        /// Reverse lookup from a game method name to the upgrade name. The raise hooks use it to
        /// work out, from __originalMethod.Name, which upgrade is being changed. ToDictionary would
        /// throw on a repeated value; the values above are all distinct.
        /// </summary>
        private static readonly Dictionary<string, string> NameOfMethod =
            GameMethods.ToDictionary(pair => pair.Value, pair => pair.Key);

        /// <summary>
        /// Upgrade item names. They are passed to Wares.Name for titles and to Wares.Find for
        /// pictures.
        /// </summary>
        private static readonly Dictionary<string, string> UpgradeItems =
            new Dictionary<string, string>
        {
            ["Health"] = "Item Upgrade Player Health",
            ["Stamina"] = "Item Upgrade Player Energy",
            ["ExtraJump"] = "Item Upgrade Player Extra Jump",
            ["Launch"] = "Item Upgrade Player Tumble Launch",
            ["TumbleClimb"] = "Item Upgrade Player Tumble Climb",
            ["TumbleWings"] = "Item Upgrade Player Tumble Wings",
            ["Speed"] = "Item Upgrade Player Sprint Speed",
            ["CrouchRest"] = "Item Upgrade Player Crouch Rest",
            ["Strength"] = "Item Upgrade Player Grab Strength",
            ["Throw"] = "Item Upgrade Player Grab Throw",
            ["Range"] = "Item Upgrade Player Grab Range",
            ["MapPlayerCount"] = "Item Upgrade Map Player Count",
            ["DeathHeadBattery"] = "Item Upgrade Death Head Battery"
        };

        /// <summary>
        /// Cache of built pictures. It is only filled when the upgrade item was found, so a letter
        /// icon is never cached and a later call can still pick up the real item.
        /// </summary>
        private static readonly Dictionary<string, Icon> Pictures =
            new Dictionary<string, Icon>();

        /// <summary>
        /// Registers all hooks. Methods that take `ref int __result` or `out int __state` follow
        /// Harmony's injected-parameter convention. A bool-returning before-hook can skip the game
        /// method by returning false.
        /// </summary>
        internal static void Attach()
        {
            // Caps and sharing both sit on the game's upgrade methods.
            Hooks.For("Sharing Upgrades", () =>
                Opt.Team.Sharing.Value || Opt.Team.CapOn.Value
                || Opt.Team.CapLevel.Value > 0 || Opt.Me.PersonalCap.Value);
            // Every upgrade method gets the same before/after pair. The hooks learn which upgrade
            // is involved only through NameOfMethod.
            foreach (string method in GameMethods.Values)
                Hooks.On(typeof(PunManager), method, typeof(Upgrades),
                    nameof(Upgrades.BeforeRaise), nameof(Upgrades.AfterRaise), null);

            // Keep purchases: what was bought and not used is remembered
            // and put back when the truck fills.
            Hooks.For("Keep Purchases", () =>
                Opt.Run.KeepPurchases.Value || Opt.Make.ItemsStay.Value);
            // After-hook only: AfterBuy reads the game's own count once the purchase has been
            // recorded.
            Hooks.On(typeof(StatsManager), nameof(StatsManager.ItemPurchase),
                typeof(Upgrades), null, nameof(Upgrades.AfterBuy), null);
            Hooks.On(typeof(StatsManager), nameof(StatsManager.SetItemPurchase),
                typeof(Upgrades), null, nameof(Upgrades.AfterBoughtSet), null);
            // The before-hook stores the purchased count in __state, and the after-hook compares
            // against it to see whether the removal used up a purchase.
            Hooks.On(typeof(StatsManager), nameof(StatsManager.ItemRemove),
                typeof(Upgrades), nameof(Upgrades.BeforeItemGone),
                nameof(Upgrades.AfterItemGone), null);

            // A used upgrade no longer counts as bought.
            Hooks.On(typeof(ItemUpgrade), nameof(ItemUpgrade.PlayerUpgrade),
                typeof(Upgrades), nameof(Upgrades.BeforeUpgradeUsed),
                nameof(Upgrades.AfterUpgradeUsed), null);

            // Wiping the stats forgets what was bought.
            Hooks.On(typeof(StatsManager), nameof(StatsManager.ResetAllStats),
                typeof(Upgrades), null, nameof(Upgrades.AfterStatsWiped), null);

            // What was bought and unused goes back before the truck fills.
            Hooks.On(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems),
                typeof(Upgrades), nameof(Upgrades.BeforeTruckFill), null, null);

            // Frame and the key handler Pressed are handed to Hub.Join under the "Upgrades" name.
            Hub.Join("Upgrades", Frame, null, Pressed);
        }

        /// <summary>
        /// A case-insensitive cache of the sharing skip list. Skipped rebuilds it only when the
        /// option text differs from _skipText.
        /// </summary>
        private static HashSet<string> _skipSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _skipText;

        /// <summary>
        /// The game's own name for an upgrade, or the shelf's name when
        /// the game has none.
        /// </summary>
        internal static string Title(string name)
        {
            // A null name is returned as null rather than looked up, because Dictionary lookups
            // throw on a null key.
            if (name == null) return name;
            // For example, "Speed" becomes "Sprint Speed"; a name not in the table, such as "Foo",
            // is kept as "Foo".
            string shop = ShopNames.TryGetValue(name, out string s) ? s : name;
            // "Speed" passes "Item Upgrade Player Sprint Speed" with "Sprint Speed" to Wares.Name.
            // A name without an item row gets the shop name directly.
            return UpgradeItems.TryGetValue(name, out string item)
                ? Wares.Name(item, shop)
                : shop;
        }

        /// <summary>
        /// The upgrade item's own picture when the game has it, a letter
        /// until then.
        /// </summary>
        internal static Icon Picture(string name, Color under)
        {
            // A cached picture wins. The `under` colour is therefore only used the first time a
            // picture is built for that name.
            if (name != null && Pictures.TryGetValue(name, out Icon known))
                return known;
            // A null name, an unknown name, or an item Wares.Find does not yet return all lead to
            // the letter icon.
            Item source = name != null && UpgradeItems.TryGetValue(name, out string item)
                ? Wares.Find(item)
                : null;
            // This icon is built from the title and not stored, so the next call tries the item
            // again.
            if (source == null) return Icons.For(Title(name));
            // The letter icon is passed along as well; Icons.Later wraps the drawn slot with the
            // background colour, and the result is cached under the name.
            Shelf.Slot drawn = Shelf.ForItem(source, Wares.Drawing(source.name), Icons.For(Title(name)));
            var icon = Icons.Later(drawn, under);
            Pictures[name] = icon;
            return icon;
        }

        /// <summary>
        /// A player's current level of one upgrade, read from the game's
        /// own table; 0 when it is not there.
        /// </summary>
        internal static int Level(string steamId, string name)
        {
            // The game keeps one table per upgrade, keyed "playerUpgrade" plus the name (for
            // example "playerUpgradeHealth"), with Steam ids as row keys. A missing manager, id,
            // table or row all give 0, as does any exception.
            try
            {
                StatsManager stats = StatsManager.instance;
                if (stats == null || steamId == null) return 0;
                if (!stats.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + name,
                        out Dictionary<string, int> row) || row == null)
                    return 0;
                return row.TryGetValue(steamId, out int level) ? level : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Convenience overload that resolves the avatar to its Steam id through World.Id and reads
        /// the same table.
        /// </summary>
        internal static int Level(PlayerAvatar player, string name)
        {
            return Level(World.Id(player), name);
        }

        // ---------------- titles ----------------

        /// <summary>
        /// The names that are upgrades at all.
        /// </summary>
        private static HashSet<string> _anyName;

        /// <summary>
        /// Whether a name is one of the upgrades, by either name.
        /// </summary>
        internal static bool IsName(string text)
        {
            // Built lazily on first use from the keys and display names together, compared
            // case-insensitively. So both "speed" and "sprint speed" count as upgrade names.
            if (_anyName == null)
                _anyName = new HashSet<string>(
                    ShopNames.Keys.Union(ShopNames.Values),
                    StringComparer.OrdinalIgnoreCase);
            return text != null && _anyName.Contains(text);
        }

        // ---------------- who gets it ----------------

        private static string Slot(string steamId, string name)
        {
            // Key for the per-player dictionaries: "id#name", with null parts turned into empty
            // strings. For example, an id with "Health" gives "id#Health".
            return (steamId ?? string.Empty) + "#" + (name ?? string.Empty);
        }

        /// <summary>
        /// What the window handed each player of each upgrade.
        /// </summary>
        private static readonly Dictionary<string, int> OwnLevels =
            new Dictionary<string, int>();

        /// <summary>
        /// A player's share of the level that was handed to it from the
        /// window.
        /// </summary>
        internal static int Extra(string steamId, string name)
        {
            // Negative stored values are reported as 0. A player the window never touched has no
            // entry and also gets 0.
            return OwnLevels.TryGetValue(Slot(steamId, name), out int own)
                ? System.Math.Max(0, own)
                : 0;
        }

        /// <summary>
        /// A player's level without what the window handed it.
        /// </summary>
        internal static int TeamLevel(string steamId, string name)
        {
            // The level the team shares. For example, game level 5 with 2 handed from the window
            // gives 3. The result never goes below 0, even if the game level dropped under the
            // recorded extra.
            return System.Math.Max(0, Level(steamId, name) - Extra(steamId, name));
        }

        /// <summary>
        /// Hand-outs from the window that may still be reaching the game:
        /// while marked, a change is not shared with the others.
        /// </summary>
        private static readonly Dictionary<string, float> HandedUntil =
            new Dictionary<string, float>();

        /// <summary>
        /// True while the 10-second mark is still running. An expired mark is removed here on first
        /// sight, so later checks miss the dictionary at once.
        /// </summary>
        private static bool Handed(string steamId, string name)
        {
            string key = Slot(steamId, name);
            if (!HandedUntil.TryGetValue(key, out float until)) return false;
            if (Time.unscaledTime <= until) return true;
            HandedUntil.Remove(key);
            return false;
        }

        // How long a hand-out from the window stays marked, in seconds.
        private const float HandHold = 10f;

        /// <summary>
        /// Marks a window hand-out for HandHold seconds and adds its amount, which may be negative,
        /// to OwnLevels. For example, old 3 with amount −5 is stored as 0, not −2.
        /// </summary>
        private static void NoteHanded(string steamId, string name, int amount)
        {
            float now = Time.unscaledTime;
            string key = Slot(steamId, name);
            HandedUntil[key] = now + HandHold;
            if (OwnLevels.TryGetValue(key, out int old) == false) old = 0;
            OwnLevels[key] = System.Math.Max(0, old + amount);
            // Pruning only starts past 256 marks, and then drops only those whose time has passed;
            // live marks stay.
            if (HandedUntil.Count <= 256) return;
            foreach (string stale in HandedUntil
                .Where(pair => pair.Value < now)
                .Select(pair => pair.Key)
                .ToList())
                HandedUntil.Remove(stale);
        }

        /// <summary>
        /// Gives one player a number of levels of one upgrade, through
        /// the game's own path.
        /// </summary>
        internal static bool Give(PlayerAvatar player, string name, int amount,
                                  bool fromWindow = false)
        {
            // Every failure path logs and returns false. A request already at the cap returns true
            // with nothing sent.
            try
            {
                // Only the host may send the RPC that changes another player's levels; guests stop
                // here.
                if (!World.Host)
                {
                    HostPlugin.Journal.LogWarning("[upgrades] only the host can change upgrades");
                    return false;
                }
                string steamId = World.Id(player);
                if (string.IsNullOrEmpty(steamId))
                {
                    HostPlugin.Journal.LogWarning("[upgrades] " + World.Name(player)
                        + " has no Steam id yet");
                    return false;
                }
                // A name outside GameMethods is refused quietly, before anything is sent.
                if (!GameMethods.ContainsKey(name)) return false;
                // Strain only gets a note here; the give goes ahead either way.
                if (fromWindow && amount > 0 && Strain.Behind)
                    Strain.Note("giving the " + name + " upgrade");
                var punManager = PunManager.instance;
                if (punManager == null)
                {
                    HostPlugin.Journal.LogWarning("[upgrades] the game's PunManager is not there");
                    return false;
                }
                // The host's upgrade cap: a player at the cap gets nothing,
                // one below it gets only what is left up to the cap.
                if (amount >= 1)
                {
                    // The host cap applies to raises only; negative amounts (clears) pass
                    // untouched. For example, with cap 10, level 8 and amount 5, only 2 is sent;
                    // at level 10 nothing is sent and true is returned.
                    int capped = HostCap(name);
                    int level = Level(steamId, name);
                    if (capped > 0 && level >= capped)
                        return true;
                    if (capped > 0)
                        amount = System.Math.Min(amount, capped - level);
                }
                // Recorded after the cap trim, so OwnLevels holds what was actually requested, not
                // what was asked for. A give stopped at the cap above is never recorded.
                if (fromWindow) NoteHanded(steamId, name, amount);

                // A change made here is not shared again.
                bool outer = _sharingNow;
                // While this is set, AfterRaise ignores any raise that reaches the hooked methods,
                // so a give is not spread to the team a second time. The previous value is
                // restored in the finally block so nested calls leave the flag as they found it.
                _sharingNow = true;
                try
                {
                    // Offline the RPC method is called directly with an empty PhotonMessageInfo.
                    // In a room it is sent to all clients, including this one, through
                    // PunManager's view.
                    if (!SemiFunc.IsMultiplayer())
                        punManager.TesterUpgradeCommandRPC(steamId, name, amount,
                            default(PhotonMessageInfo));
                    else if (punManager.photonView != null)
                        punManager.photonView.RPC("TesterUpgradeCommandRPC",
                            RpcTarget.All, steamId, name, amount);
                    else
                    {
                        HostPlugin.Journal.LogWarning("[upgrades] the game's PunManager"
                                                      + " has no network view");
                        return false;
                    }
                }
                finally
                {
                    _sharingNow = outer;
                }
                // The log shows signed amounts, for example "Health +2" or "Health -3"; a negative
                // number already carries its own sign.
                HostPlugin.Journal.LogInfo("[upgrades] " + World.Name(player) + " " + name
                    + " " + (amount < 0 ? "" : "+") + amount);
                return true;
            }
            catch (Exception error)
            {
                // Any exception, such as a destroyed avatar, is logged with the upgrade name and
                // reported as failure.
                HostPlugin.Journal.LogWarning("[upgrades] " + name + ": " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Gives one player the same number of levels of every upgrade.
        /// </summary>
        internal static bool GiveAll(PlayerAvatar player, int amount,
                                     bool fromWindow = false)
        {
            // True if at least one upgrade call returned true, and that includes upgrades already
            // at the cap.
            bool any = false;
            foreach (string name in Names)
                any |= Give(player, name, amount, fromWindow);
            return any;
        }

        /// <summary>
        /// Sets every upgrade back to zero for one player.
        /// </summary>
        internal static void ClearAll(PlayerAvatar player, bool fromWindow = false)
        {
            // Each upgrade above 0 gets its own negative give. Negative amounts skip the cap check
            // in Give, so the full level is removed.
            foreach (string name in Names)
            {
                // The level is read again from the game's table for each upgrade rather than taken
                // from OwnLevels.
                int level = Level(player, name);
                if (level > 0) Give(player, name, -level, fromWindow);
            }
        }

        /// <summary>
        /// Sets the host's own upgrades back to the team's level (to zero
        /// without sharing) and forgets what the window handed it.
        /// </summary>
        internal static void ClearMine(PlayerAvatar me)
        {
            try
            {
                // Brings each of the host's levels to the team level, meaning the highest
                // TeamLevel among all present players, the host included.
                string myId = World.Id(me);
                // Without a Steam id there are no per-id records to compare against, so everything
                // is cleared to 0 instead.
                if (string.IsNullOrEmpty(myId))
                {
                    ClearAll(me, true);
                    return;
                }
                bool sharing = Opt.Team.Sharing.Value;
                var everyone = World.Everyone();
                var cleared = new List<string>();
                foreach (string name in Names)
                {
                    // With sharing off, or for a skipped upgrade, the target stays 0. So the
                    // upgrade is cleared completely.
                    int team = 0;
                    if (sharing && !Skipped(name))
                        foreach (PlayerAvatar p in everyone)
                        {
                            string steam = World.Id(p);
                            if (!string.IsNullOrEmpty(steam))
                                team = System.Math.Max(team, TeamLevel(steam, name));
                        }
                    // For example, the host at level 7 (3 of it from the window, so team level 4),
                    // with another player at 5: team is 5 and the host gets −2. Passing true marks
                    // this as a hand-out, so the drop is not followed by the team.
                    int level = Level(myId, name);
                    if (level != team) Give(me, name, team - level, true);
                    // Forced to 0 after the give, because NoteHanded just added the correction
                    // amount to whatever was there before.
                    OwnLevels[Slot(myId, name)] = 0;
                    if (team > 0)
                        cleared.Add(Title(name) + " " + team);
                }
                HostPlugin.Journal.LogInfo("[upgrades] own upgrades cleared"
                    + (cleared.Count > 0 ? ", back to the team's: " + string.Join(", ", cleared)
                                         : " (all at 0)"));
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[upgrades] clear: " + error.Message);
            }
        }

        // ---------------- the key ----------------

        private static void Pressed(KeyCode key)
        {
            // Only the host reacts, and only to the configured key; an unset key (None) is never
            // matched.
            if (!World.Host || key == KeyCode.None || key != Opt.Keys.MaxUpgrades.Value)
                return;
            PlayerAvatar me = World.Me;
            if (me != null) GiveAll(me, Opt.Team.UpgradeAmount.Value, true);
        }

        // ---------------- upgrade cap ----------------

        /// <summary>
        /// A cap-limits text ("Health:30, Speed:20") into upgrade -> cap
        /// level.
        /// </summary>
        internal static Dictionary<string, int> ReadLimits(string text)
        {
            // Parses "name:level" or "name=level" pieces split by commas. For example, "Health:30,
            // speed=20, Foo:5, Range:x" gives Health 30 and speed 20: Foo is not an upgrade and x
            // is not a number. The key keeps the casing as typed, but lookups ignore case.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string piece in text.Split(','))
            {
                // A piece with more than one separator, such as "a:b:c", splits into three parts
                // and is skipped.
                var parts = piece.Split(':', '=');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int cap))
                {
                    string name = parts[0].Trim();
                    // Negative levels are stored as 0, which the callers treat as "no cap".
                    if (Names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        result[name] = Math.Max(0, cap);
                }
            }
            return result;
        }

        private static string WriteLimits(Dictionary<string, int> limits)
        {
            // Writes back the same "name:level" form, joined by ", ", which ReadLimits reads
            // again. Entries with 0 can appear if they were parsed from a negative number.
            return string.Join(", ", limits.Select(pair => pair.Key + ":" + pair.Value));
        }

        /// <summary>
        /// The common per-upgrade cap for one upgrade, or 0 when none is
        /// set.
        /// </summary>
        internal static int Limit(string name)
        {
            // Parses the option text again on every call. It returns 0 both when the upgrade has
            // no entry and when its entry is 0.
            return ReadLimits(Opt.Team.CapPerUpgrade.Value).TryGetValue(name, out int cap) ? cap : 0;
        }

        /// <summary>
        /// This machine's own per-upgrade cap for one upgrade, or 0 when
        /// none is set.
        /// </summary>
        internal static int OwnLimit(string name)
        {
            return ReadLimits(Opt.Me.PersonalLimits.Value).TryGetValue(name, out int cap) ? cap : 0;
        }

        /// <summary>
        /// The cap the host holds the team to: the lower of the common cap
        /// and, while Upgrade Cap is on, the per-upgrade cap; 0 when
        /// neither holds anything back.
        /// </summary>
        internal static int HostCap(string name)
        {
            try
            {
                // Per-upgrade limits only count while CapOn is set; the common CapLevel counts
                // regardless. Settings that fail to read give 0, meaning no cap.
                return Lower(Opt.Team.CapLevel.Value, Opt.Team.CapOn.Value ? Limit(name) : 0);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The cap on this machine while its personal cap is on: the lower
        /// of its own cap and its own per-upgrade cap; 0 when nothing is
        /// held back.
        /// </summary>
        internal static int OwnCap(string name)
        {
            if (!Opt.Me.PersonalCap.Value) return 0;
            // Personal cap switched off means 0 (no hold). Otherwise the lower of PersonalMax and
            // this upgrade's own limit.
            return Lower(Opt.Me.PersonalMax.Value, OwnLimit(name));
        }

        /// <summary>
        /// Zero or negative means "nothing set". For example, (0, 5) gives 5, (10, 0) gives 10,
        /// (10, 5) gives 5, and (0, 0) gives 0.
        /// </summary>
        private static int Lower(int first, int second)
        {
            if (second <= 0) return first;
            if (first <= 0) return second;
            return Math.Min(first, second);
        }

        /// <summary>
        /// Sets one per-upgrade cap (0 to clear) and turns Upgrade Cap on.
        /// </summary>
        internal static void SetLimit(string name, int level)
        {
            // A level above 0 sets or replaces the entry; 0 or less removes it. Either way the
            // text option is rewritten in WriteLimits form.
            var limits = ReadLimits(Opt.Team.CapPerUpgrade.Value);
            if (level > 0) limits[name] = level;
            else limits.Remove(name);
            Opt.Team.CapPerUpgrade.Value = WriteLimits(limits);
            // Setting a positive limit switches the cap on, or it would have no effect. The
            // timestamp reset below makes the next Frame run HoldHostOwn straight away instead of
            // waiting out its one-second gap.
            if (level > 0 && !Opt.Team.CapOn.Value)
            {
                Opt.Team.CapOn.Value = true;
                HostPlugin.Journal.LogInfo(
                    "[upgrades] a limit was set, so Upgrade Cap turned itself on");
            }
            // Re-check the host's own levels at once.
            _ownHeldAt = -100f;
        }

        /// <summary>
        /// Sets one own per-upgrade cap (0 to clear).
        /// </summary>
        internal static void SetOwnLimit(string name, int level)
        {
            // Same rewrite as SetLimit but on this machine's own list. It does not switch the
            // personal cap on.
            var limits = ReadLimits(Opt.Me.PersonalLimits.Value);
            if (level > 0) limits[name] = level;
            else limits.Remove(name);
            Opt.Me.PersonalLimits.Value = WriteLimits(limits);
        }

        // ---------------- skipping upgrades from sharing ----------------

        /// <summary>
        /// Whether one upgrade should be left out of sharing.
        /// </summary>
        internal static bool Skipped(string name)
        {
            // A null option is read as empty text, so _skipText and the set stay in step and the
            // set is not rebuilt every call.
            string text = Opt.Team.SharingSkips.Value ?? string.Empty;
            if (text != _skipText)
            {
                _skipText = text;
                _skipSet = Words(text);
            }
            return _skipSet.Contains(name);
        }

        internal static void SetSkipped(string name, bool skip)
        {
            // Adding an existing name or removing an absent one changes nothing. The list is
            // written back sorted and comma-joined.
            var list = Words(Opt.Team.SharingSkips.Value);
            if (skip) list.Add(name);
            else list.Remove(name);
            Opt.Team.SharingSkips.Value = string.Join(", ",
                list.OrderBy(word => word).ToArray());
        }

        /// <summary>
        /// Splits on commas and trims each piece. Empty pieces from ",," or trailing commas are
        /// dropped, and case is ignored for duplicates.
        /// </summary>
        private static HashSet<string> Words(string text)
        {
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string piece in (text ?? string.Empty).Split(','))
            {
                string word = piece.Trim();
                if (word.Length > 0) words.Add(word);
            }
            return words;
        }

        // ---------------- the game's upgrade methods ----------------

        /// <summary>
        /// Set while this class itself changes a level, so the change is
        /// not shared again.
        /// </summary>
        private static bool _sharingNow;

        /// <summary>
        /// Holds a raise to the cap: the host's cap on the host, this
        /// machine's own cap for its own player elsewhere.
        /// </summary>
        private static bool BeforeRaise(MethodBase __originalMethod, string _steamID,
                                        ref int value, ref int __result)
        {
            try
            {
                // Harmony prefix. Lowering or zero calls, and methods not in the table, pass
                // straight to the game.
                if (value <= 0 || !NameOfMethod.TryGetValue(__originalMethod.Name, out string name))
                    return true;
                int cap;
                // On the host the team cap covers every player. On a guest only its own player's
                // raises are held, and by the personal cap.
                if (World.Host)
                    cap = HostCap(name);
                else
                {
                    string mine = World.Id(World.Me);
                    if (string.IsNullOrEmpty(mine) || _steamID != mine) return true;
                    cap = OwnCap(name);
                }
                // A cap of 0 means none is set, so the raise goes through whole.
                if (cap < 1) return true;
                int level = Level(_steamID, name);
                // Already at or above the cap: the game method is skipped, and its return value
                // becomes the current level.
                if (level >= cap)
                {
                    __result = level;
                    return false;
                }
                // Trims the raise to what is left. For example, cap 10, level 7 and value 5 leave
                // 3.
                value = System.Math.Min(value, cap - level);
            }
            catch (Exception)
            {
            }
            // Any exception lets the game method run unchanged.
            return true;
        }

        /// <summary>
        /// Shares a raise with every other player, unless it came from the
        /// window or the upgrade is skipped.
        /// </summary>
        private static void AfterRaise(MethodBase __originalMethod, string _steamID, int value)
        {
            try
            {
                // Harmony postfix. The value it sees is the amount as BeforeRaise left it. Raises
                // made inside Give, raises seen on guests, and sharing switched off all stop here.
                if (value == 0 || _sharingNow || !World.Host || !Opt.Team.Sharing.Value)
                    return;
                if (!NameOfMethod.TryGetValue(__originalMethod.Name, out string name))
                    return;
                // A raise that came from the window stays with the one player for the 10 seconds
                // it is marked.
                if (Handed(_steamID, name))
                {
                    HostPlugin.Journal.LogInfo("[sharing] " + Title(name) + " +" + value
                        + " came from the window: it stays with that player");
                    return;
                }
                if (Skipped(name))
                {
                    HostPlugin.Journal.LogInfo("[sharing] " + Title(name) + " +" + value
                        + " for " + _steamID + " is in the skip list: not given to the others");
                    return;
                }
                // Each other player gets the same amount through Give, which applies the host cap
                // to them. Give also sets _sharingNow, so those raises are not shared onward.
                foreach (PlayerAvatar player in World.Everyone())
                    if (World.Id(player) != _steamID)
                        Give(player, name, value, false);
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[sharing] " + error.Message);
            }
        }

        // ---------------- holding caps ----------------

        private static readonly Dictionary<string, MethodInfo> RaiseMethods =
            new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Last time HoldPersonal ran, used to limit it to once a second.
        /// </summary>
        private static float _guestHeldAt;

        // Last time the host's own levels were checked against its limits.
        private static float _ownHeldAt = -100f;

        /// <summary>
        /// On a guest with its personal cap on: brings its own levels back
        /// down to the cap, on this machine only.
        /// </summary>
        private static void HoldPersonal()
        {
            // The timestamp is taken before the role and option checks, so the throttle applies
            // even when nothing is held.
            if (Time.unscaledTime - _guestHeldAt < 1f) return;
            _guestHeldAt = Time.unscaledTime;
            if (World.Host || !PhotonNetwork.InRoom || !Opt.Me.PersonalCap.Value) return;
            PunManager punManager = PunManager.instance;
            string mine = World.Id(World.Me);
            if (punManager == null || string.IsNullOrEmpty(mine)) return;
            foreach (string name in Names)
            {
                int cap = OwnCap(name);
                int level = Level(mine, name);
                if (cap <= 0 || level <= cap) continue;
                // The reflected method is cached per upgrade, and a null result is cached too.
                if (!RaiseMethods.TryGetValue(name, out MethodInfo raise))
                    RaiseMethods[name] = raise = typeof(PunManager).GetMethod(GameMethods[name],
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Only a two-parameter (id, amount) method is called. It is called directly on
                // this machine, not sent as an RPC, with a negative amount: level 12 with cap 10
                // passes −2.
                if (raise != null && raise.GetParameters().Length == 2)
                {
                    raise.Invoke(punManager, new object[] { mine, cap - level });
                    HostPlugin.Journal.LogInfo("[personal cap] " + Title(name) + ": the lobby gave "
                        + level + ", held at " + cap + " (only here)");
                }
            }
        }

        /// <summary>
        /// On the host with Upgrade Cap on: brings its own unshared levels
        /// back down to the per-upgrade limit.
        /// </summary>
        private static void HoldHostOwn()
        {
            // Throttled to once a second; SetLimit resets _ownHeldAt so the next call runs at
            // once.
            if (Time.unscaledTime - _ownHeldAt < 1f) return;
            _ownHeldAt = Time.unscaledTime;
            if (!World.Host || !Opt.Team.CapOn.Value) return;
            PlayerAvatar me = World.Me;
            string mine = World.Id(me);
            if (me == null || string.IsNullOrEmpty(mine)) return;
            foreach (string name in Names)
            {
                // Only levels that do not travel to the team are held: sharing off, or the upgrade
                // is on the skip list. Only the per-upgrade Limit counts here, not CapLevel.
                bool unshared = !Opt.Team.Sharing.Value || Skipped(name);
                int limit = Limit(name);
                int level = Level(mine, name);
                if (unshared && limit > 0 && level > limit)
                {
                    // Passed as a window hand-out, so the drop is marked as handed and not
                    // followed by the others.
                    Give(me, name, limit - level, true);
                    HostPlugin.Journal.LogInfo("[upgrade cap] " + Title(name) + ": had " + level
                        + ", back to the own limit " + limit + " (not shared, nobody else changes)");
                }
            }
        }

        /// <summary>
        /// Each hold gets its own try block, so a failure in one does not stop the other.
        /// KeepTeamLevel catches its own errors.
        /// </summary>
        private static void Frame()
        {
            try
            {
                HoldPersonal();
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[personal cap] " + error.Message);
            }
            try
            {
                HoldHostOwn();
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[upgrade cap] " + error.Message);
            }
            KeepTeamLevel();
            ScatterWhenReady();
        }

        // ---------------- keeping purchases ----------------

        /// <summary>
        /// Bought and not yet used, per item.
        /// </summary>
        private static readonly Dictionary<string, int> BoughtCounts =
            new Dictionary<string, int>();

        /// <summary>
        /// Purchases are only tracked for restoring on the host, and only with either keep option
        /// on.
        /// </summary>
        private static bool Keeping =>
            World.Host && (Opt.Run.KeepPurchases.Value || Opt.Make.ItemsStay.Value);

        /// <summary>
        /// −1 means the item has no purchase entry, or the stats are not there. Callers use it to
        /// tell "not tracked" from 0.
        /// </summary>
        private static int BoughtNow(string item)
        {
            StatsManager stats = StatsManager.instance;
            if (stats == null || item == null || stats.itemsPurchased == null) return -1;
            return stats.itemsPurchased.TryGetValue(item, out int count) ? count : -1;
        }

        /// <summary>
        /// Takes the text before the first '/', so "Name/2" gives "Name"; text without a slash is
        /// returned whole.
        /// </summary>
        private static string ItemFromInstance(string instance)
        {
            if (string.IsNullOrEmpty(instance)) return null;
            int slash = instance.IndexOf('/');
            return slash < 0 ? instance : instance.Substring(0, slash);
        }

        /// <summary>
        /// Records the game's count after the buy, with −1 stored as 0.
        /// </summary>
        private static void AfterBuy(string itemName)
        {
            try
            {
                if (!string.IsNullOrEmpty(itemName))
                    BoughtCounts[itemName] = Mathf.Max(0, BoughtNow(itemName));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the record in step when the game sets a purchase count directly.
        /// </summary>
        private static void AfterBoughtSet(Item _item, int value)
        {
            try
            {
                if (_item != null)
                    BoughtCounts[_item.name] = value;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only items already in the record are updated. An unchanged count means the removal did
        /// not use up a purchase. A count dropping to 0 or below forgets the item; otherwise the
        /// new count is kept, so 3 before and 2 after stores 2.
        /// </summary>
        private static void Used(string item, int countBefore)
        {
            if (item == null || !BoughtCounts.ContainsKey(item)) return;
            int count = BoughtNow(item);
            if (count == countBefore) return;
            if (count <= 0)
            {
                BoughtCounts.Remove(item);
                return;
            }
            BoughtCounts[item] = count;
        }

        /// <summary>
        /// Runs before the removal so AfterItemGone can compare the purchased count before and
        /// after.
        /// </summary>
        private static void BeforeItemGone(string instanceName, out int __state)
        {
            __state = BoughtNow(ItemFromInstance(instanceName));
        }

        private static void AfterItemGone(string instanceName, int __state)
        {
            try
            {
                Used(ItemFromInstance(instanceName), __state);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Follows pickup, then attributes, then item. A missing link or any exception gives null,
        /// which Used ignores.
        /// </summary>
        private static string ItemOf(ItemUpgrade pickup)
        {
            try
            {
                ItemAttributes attributes = pickup != null ? pickup.itemAttributes : null;
                return attributes != null && attributes.item != null ? attributes.item.name : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same before/after count comparison as item removal, for upgrade pickups being used.
        /// </summary>
        private static void BeforeUpgradeUsed(ItemUpgrade __instance, out int __state)
        {
            __state = BoughtNow(ItemOf(__instance));
        }

        private static void AfterUpgradeUsed(ItemUpgrade __instance, int __state)
        {
            try
            {
                Used(ItemOf(__instance), __state);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After the game wipes its stats, nothing bought is remembered.
        /// </summary>
        private static void AfterStatsWiped()
        {
            BoughtCounts.Clear();
        }

        /// <summary>
        /// Puts back what was bought and unused but lost from the game's
        /// count.
        /// </summary>
        private static void BeforeTruckFill()
        {
            try
            {
                // Nothing is done unless purchases are being kept and something was recorded.
                if (!Keeping || BoughtCounts.Count == 0) return;
                StatsManager stats = StatsManager.instance;
                if (stats == null || stats.itemsPurchased == null || stats.itemDictionary == null)
                    return;
                int restored = 0;
                // Iterates over a copy of the record.
                foreach (KeyValuePair<string, int> bought in BoughtCounts.ToList())
                {
                    // Items the game no longer has in its item dictionary are not written back.
                    if (bought.Value <= 0 || !stats.itemDictionary.ContainsKey(bought.Key)) continue;
                    int had = Mathf.Max(0, BoughtNow(bought.Key));
                    // Only raises the game's count, never lowers it. For example, the game has 1
                    // and 3 were bought and unused, so 3 is written back.
                    if (had < bought.Value)
                    {
                        stats.itemsPurchased[bought.Key] = bought.Value;
                        restored++;
                        HostPlugin.Journal.LogInfo("[keep purchases] '" + bought.Key + "': the game had "
                            + had + ", bought and unused " + bought.Value + ", put back");
                    }
                }
                // Logs the number of kinds checked when nothing needed restoring.
                if (restored == 0)
                    HostPlugin.Journal.LogInfo("[keep purchases] truck filling: " + BoughtCounts.Count
                        + " bought kind(s) checked, none lost");
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[keep purchases] " + error.Message);
            }
        }

        // ---------------- keeping the team level ----------------

        // Seconds a joiner is given before it is brought up to the team.
        private const float JoinSettle = 8f;

        /// <summary>
        /// Whether the first look in this room has already evened out the team.
        /// </summary>
        private static bool _teamFormed;
        /// <summary>
        /// Last time KeepTeamLevel ran, used to limit it to once a second.
        /// </summary>
        private static float _teamLookAt;

        /// <summary>
        /// When each Steam id was first seen in the room. Joiners are timed against it for
        /// JoinSettle.
        /// </summary>
        private static readonly Dictionary<string, float> FirstSeenAt =
            new Dictionary<string, float>();

        /// <summary>
        /// Players whose levels are followed and shared. New arrivals join only after settling.
        /// </summary>
        private static readonly HashSet<string> OnTeam = new HashSet<string>();

        /// <summary>
        /// Each team member's team levels at the last look.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> LastLook =
            new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// Throttled to once a second. Outside a room everything is reset, so the next room forms a
        /// new team.
        /// </summary>
        private static void KeepTeamLevel()
        {
            if (Time.unscaledTime - _teamLookAt < 1f) return;
            _teamLookAt = Time.unscaledTime;
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    FirstSeenAt.Clear();
                    OnTeam.Clear();
                    LastLook.Clear();
                    _teamFormed = false;
                    return;
                }
                // Not host or sharing off: LastLook is cleared but the team stays formed. When
                // sharing returns, Follow finds no earlier levels on the first pass, so changes
                // made meanwhile are not spread.
                if (!World.Host || !Opt.Team.Sharing.Value)
                {
                    LastLook.Clear();
                    return;
                }
                // While a level loads the player list is empty: that is no one leaving, so the
                // look waits until the level stands.
                if (!World.LevelReady) return;
                // Players without a Steam id are left out of every step below.
                var everyone = World.Everyone();
                var present = new HashSet<string>();
                foreach (PlayerAvatar player in everyone)
                {
                    string steamId = World.Id(player);
                    if (string.IsNullOrEmpty(steamId)) continue;
                    present.Add(steamId);
                    if (!FirstSeenAt.ContainsKey(steamId))
                        FirstSeenAt[steamId] = Time.unscaledTime;
                }
                // Anyone no longer present is forgotten completely, and will count as a new joiner
                // if they come back.
                foreach (string steamId in FirstSeenAt.Keys.ToList())
                {
                    if (present.Contains(steamId)) continue;
                    FirstSeenAt.Remove(steamId);
                    OnTeam.Remove(steamId);
                    LastLook.Remove(steamId);
                }
                // The first look brings every present player up to the best level and records all
                // of them.
                if (!_teamFormed)
                {
                    _teamFormed = true;
                    OnTeam.UnionWith(present);
                    EvenOut(everyone);
                    Remember(everyone);
                    return;
                }
                // A later arrival joins the team once JoinSettle has passed. For example, first
                // seen at time 100, it is caught up at the first look at or after 108.
                foreach (PlayerAvatar player in everyone)
                {
                    string steamId = World.Id(player);
                    if (string.IsNullOrEmpty(steamId) || OnTeam.Contains(steamId)
                        || Time.unscaledTime - FirstSeenAt[steamId] < JoinSettle)
                        continue;
                    OnTeam.Add(steamId);
                    CatchUp(player, steamId, everyone);
                }
                // Changes are followed before the new levels are recorded, so this pass compares
                // against the last look.
                Follow(everyone);
                Remember(everyone);
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[sharing] " + error.Message);
            }
        }

        /// <summary>
        /// Brings a joiner up to the best team level of each upgrade.
        /// </summary>
        private static void CatchUp(PlayerAvatar joiner, string joinerId, List<PlayerAvatar> everyone)
        {
            // Takes the best team level among the other team members for each non-skipped upgrade,
            // and raises the joiner to it.
            int gained = 0;
            var raised = new List<string>();
            var skipped = new List<string>();
            foreach (string name in Names)
            {
                if (Skipped(name))
                {
                    skipped.Add(Title(name));
                    continue;
                }
                int best = 0;
                foreach (PlayerAvatar player in everyone)
                {
                    string steamId = World.Id(player);
                    if (!string.IsNullOrEmpty(steamId) && steamId != joinerId && OnTeam.Contains(steamId))
                        best = Mathf.Max(best, TeamLevel(steamId, name));
                }
                int before = TeamLevel(joinerId, name);
                if (best <= before) continue;
                Give(joiner, name, best - before, false);
                // The level is read again after the give, so the log reports what actually
                // changed, which a cap can make smaller than asked.
                int after = TeamLevel(joinerId, name);
                if (after > before)
                {
                    gained += after - before;
                    raised.Add(Title(name) + " " + before + "→" + after);
                }
            }
            string result = gained > 0
                ? "brought up to the team (" + string.Join(", ", raised) + ")"
                : "already has all the team has";
            string left = skipped.Count > 0
                ? "; skip list left alone: " + string.Join(", ", skipped)
                : string.Empty;
            HostPlugin.Journal.LogInfo("[sharing] " + World.Name(joiner) + " joined: " + result + left);
        }

        /// <summary>
        /// Brings everybody up to the best team level of each upgrade.
        /// </summary>
        private static void EvenOut(List<PlayerAvatar> everyone)
        {
            // Brings every present player up to the highest team level of each non-skipped
            // upgrade. Nobody is lowered.
            var evened = new List<string>();
            foreach (string name in Names)
            {
                if (Skipped(name)) continue;
                int best = 0;
                foreach (PlayerAvatar player in everyone)
                {
                    string steamId = World.Id(player);
                    if (!string.IsNullOrEmpty(steamId))
                        best = Mathf.Max(best, TeamLevel(steamId, name));
                }
                // Upgrades that nobody has are skipped entirely.
                if (best < 1) continue;
                bool any = false;
                foreach (PlayerAvatar player in everyone)
                {
                    string steamId = World.Id(player);
                    if (string.IsNullOrEmpty(steamId)) continue;
                    int level = TeamLevel(steamId, name);
                    if (level < best && Give(player, name, best - level, false))
                        any = true;
                }
                if (any) evened.Add(Title(name) + " " + best);
            }
            if (evened.Count > 0)
                HostPlugin.Journal.LogInfo("[sharing] the team was uneven: everybody brought up to "
                    + string.Join(", ", evened));
        }

        /// <summary>
        /// When a team member's level changed since the last look, the
        /// whole team follows it; the host's own change wins, else the
        /// highest.
        /// </summary>
        private static void Follow(List<PlayerAvatar> everyone)
        {
            // For each upgrade, any team member whose level moved since the last look, and was not
            // handed it from the window, sets the target.
            string mine = World.Id(World.Me);
            foreach (string name in Names)
            {
                if (Skipped(name)) continue;
                bool changed = false;
                bool byHost = false;
                int target = 0;
                string who = null;
                foreach (PlayerAvatar player in everyone)
                {
                    string steamId = World.Id(player);
                    if (string.IsNullOrEmpty(steamId) || !OnTeam.Contains(steamId)
                        || !LastLook.TryGetValue(steamId, out Dictionary<string, int> seen)
                        || !seen.TryGetValue(name, out int before))
                        continue;
                    int level = TeamLevel(steamId, name);
                    if (level == before || Handed(steamId, name)) continue;
                    // The host's change wins outright. Among others the highest wins. For example,
                    // host 3 and another 6 gives 3; two guests at 4 and 6 give 6.
                    if (steamId == mine)
                    {
                        changed = byHost = true;
                        target = level;
                        who = World.Name(player);
                    }
                    else if (!byHost && (!changed || level > target))
                    {
                        changed = true;
                        target = level;
                        who = World.Name(player);
                    }
                }
                if (!changed) continue;
                // Giving the difference can lower players as well as raise them.
                target = Mathf.Max(0, target);
                int followed = 0;
                foreach (PlayerAvatar player in everyone)
                {
                    string steamId = World.Id(player);
                    if (string.IsNullOrEmpty(steamId) || !OnTeam.Contains(steamId)) continue;
                    int level = TeamLevel(steamId, name);
                    // Counted only when Give reports success, so the log shows how many followed.
                    if (level != target && Give(player, name, target - level, false))
                        followed++;
                }
                if (followed > 0)
                    HostPlugin.Journal.LogInfo("[sharing] " + Title(name) + " changed for " + who + ": "
                        + followed + " player(s) follow to " + target);
            }
        }

        /// <summary>
        /// Stores every team member's current team level for each upgrade, so Follow can spot
        /// changes at the next look.
        /// </summary>
        private static void Remember(List<PlayerAvatar> everyone)
        {
            foreach (PlayerAvatar player in everyone)
            {
                string steamId = World.Id(player);
                if (string.IsNullOrEmpty(steamId) || !OnTeam.Contains(steamId)) continue;
                if (!LastLook.TryGetValue(steamId, out Dictionary<string, int> seen))
                    LastLook[steamId] = seen = new Dictionary<string, int>();
                foreach (string name in Names)
                    seen[name] = TeamLevel(steamId, name);
            }
        }

        // ---------------- upgrades on the map ----------------

        private static bool _inLevelBefore;
        /// <summary>
        /// Last time level readiness was checked, used to limit that check to once a second.
        /// </summary>
        private static float _levelLookAt;
        /// <summary>
        /// Time at which to scatter; −1 means nothing is pending.
        /// </summary>
        private static float _scatterAt = -1f;

        /// <summary>
        /// Scatters upgrades on the map a few seconds after a run level
        /// is ready.
        /// </summary>
        private static void ScatterWhenReady()
        {
            // A pending scatter is checked on every call, not throttled. It fires once and clears
            // itself.
            float now = Time.unscaledTime;
            if (_scatterAt > 0f && now >= _scatterAt)
            {
                _scatterAt = -1f;
                int count = Opt.Run.MapUpgradesCount.Value;
                // Range(0, count + 1) on integers gives 0 to count inclusive. For example, 3 gives
                // 0, 1, 2 or 3.
                if (Opt.Run.MapUpgradesRandom.Value)
                    count = UnityEngine.Random.Range(0, count + 1);
                int placed = Maker.ScatterUpgrades(count, out string note);
                HostPlugin.Journal.LogInfo("[upgrades on map] " + placed + " placed"
                    + (string.IsNullOrEmpty(note) ? string.Empty : " (" + note + ")"));
            }
            if (now - _levelLookAt < 1f) return;
            _levelLookAt = now;
            bool ready = World.LevelReady;
            // Fires only on the change from not ready to ready, seen at the once-a-second check.
            bool arrived = ready && !_inLevelBefore;
            _inLevelBefore = ready;
            // Host-only, with map upgrades on and only on run levels. The scatter waits 6 seconds
            // after arrival.
            if (arrived && World.Host && Opt.Run.MapUpgrades.Value && World.RunLevel)
                _scatterAt = now + 6f;
        }
    }
}
