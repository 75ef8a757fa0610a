/*
 * Adds extra inventory slots to the slot bar, keeps their key captions current, lets the Keep
 * Inventory option hold items through a death, and reads what every player carries for display.
 * Attach hooks game methods to the static methods here and hands Frame and Pressed to Hub. Frame
 * calls KeepSpots every quarter second, which switches extra spots back on and clones missing
 * ones; BeforeBarWakes builds them before the bar's Awake. The death hooks share _settleStarted,
 * _dropsStopped and _someoneDown, so BeforeSlotsDropped and BeforeSlotStat can refuse calls.
 * SlotLines, SlotKinds and CarriedBy read one cache that FreshRead refreshes at most every 0.25 s.
 */
using System.Collections.Generic;
using AllInOneHost.Game;
using AllInOneHost.Ui;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace AllInOneHost.Features
{
    internal static class Pockets
    {
        /// <summary>
        /// Stock slot count. Extra spots take indexes from 3 upward, and the last stock spot, index
        /// 2, is the clone template.
        /// </summary>
        internal const int GameSlots = 3;
        /// <summary>
        /// Extra slots used when the ExtraSlots option is off. Wanted clamps the value to
        /// 0..MostExtra before it is used.
        /// </summary>
        internal static int Granted;
        /// <summary>
        /// Flipped by Pressed whenever the SlotViewer key is pressed outside chat.
        /// </summary>
        internal static bool ViewerOpen;
        /// <summary>
        /// Unscaled time before which Frame skips KeepSpots.
        /// </summary>
        private static float _liveAt;
        /// <summary>
        /// Starting at -10 means the first CountChanged call is never throttled.
        /// </summary>
        private static float _noteAt = -10f;
        /// <summary>
        /// Starting at -10 means the first FreshRead call always reads.
        /// </summary>
        private static float _readAt = -10f;
        /// <summary>
        /// Upper bound on extra spots. It is also the number of SlotKeys entries read, so at most 3
        /// + 7 = 10 slots.
        /// </summary>
        private static int MostExtra { get { return 7; } }

        internal static void Attach()
        {
            // The slot hooks count as wanted while the menu option is on or a positive grant
            // exists.
            Hooks.For("Extra Slots", () => Opt.Me.ExtraSlots.Value || Granted > 0);
            // Runs before InventoryUI.Awake, so the cloned spots exist when the bar first reads
            // its slots.
            Hooks.On(typeof(InventoryUI), "Awake", typeof(Pockets), "BeforeBarWakes", null, null);
            // Runs before InventorySpotAddAtIndex, so the spot list is long enough for an extra
            // index.
            Hooks.On(typeof(Inventory), "InventorySpotAddAtIndex", typeof(Pockets), "BeforeSpotJoins", null, null);
            Hooks.On(typeof(InventorySpot), "Update", typeof(Pockets), null, "AfterSpotUpdate", null);
            Hooks.For("Keep Inventory", () => Opt.Me.KeepInventory.Value);
            Hooks.On(typeof(PlayerAvatar), "PlayerDeath", typeof(Pockets), null, "AfterSomeoneDied", null);
            Hooks.On(typeof(PlayerAvatar), "ReviveRPC", typeof(Pockets), null, "AfterRevived", null);
            // PlayerDeathDone is bracketed on both sides, so the filled-slot counts before and
            // after the death can be compared.
            Hooks.On(typeof(PlayerAvatar), "PlayerDeathDone", typeof(Pockets), "BeforeDeathSettles",
                "AfterDeathSettles", null);
            // A before-hook on ForceUnequip; its false return is used to keep items during the
            // window after a death.
            Hooks.On(typeof(Inventory), "ForceUnequip", typeof(Pockets), "BeforeSlotsDropped", null, null);
            Hooks.On(typeof(StatsManager), "PlayerInventoryUpdate", typeof(Pockets), "BeforeSlotStat",
                null, null);
            Hooks.On(typeof(MainMenuOpen), "Start", typeof(Pockets), null, "AfterMainMenu", null);
            // Changing either option only logs. The bar is rebuilt when the next level's
            // InventoryUI wakes or KeepSpots runs.
            Opt.Me.ExtraSlots.SettingChanged += delegate { CountChanged(); };
            Opt.Me.SlotCount.SettingChanged += delegate { CountChanged(); };
            Hub.Join("Extra slots", Frame, null, Pressed);
        }

        // What the players are owed: the menu count when it is on, else what was granted.
        private static int Wanted
        {
            // Examples: option on with SlotCount 12 gives 7. Option off with Granted 2 gives 2. A
            // negative value gives 0.
            get { return Mathf.Clamp(Opt.Me.ExtraSlots.Value ? Opt.Me.SlotCount.Value : Granted, 0, MostExtra); }
        }

        /// <summary>
        /// With 4 extra slots wanted, Total is 3 + 4 = 7.
        /// </summary>
        internal static int Total { get { return GameSlots + Wanted; } }

        private static bool InArena()
        {
            // When the check throws, the catch returns true, so callers treat the run as an arena
            // and build nothing.
            try { return SemiFunc.RunIsArena(); }
            catch { return true; } // asked too early: new slots would stay out
        }

        private static void CountChanged()
        {
            float now = Time.unscaledTime; // The menu wobbles the number.
            // Changes arriving within one second of the last note are not logged again.
            if (now - _noteAt < 1f) { return; }
            _noteAt = now;
            HostPlugin.Journal.LogInfo("[slots] " + Total + " slots asked for; the bar is built again when " +
                                       "the next level starts (or after a level reload).");
        }

        // The bar reads its starting slots in Awake, so the extra ones are built
        // before it does.
        private static void BeforeBarWakes(InventoryUI __instance)
        {
            try
            {
                // Arena runs keep the stock bar.
                if (__instance == null || InArena()) { return; }
                // No relayout is requested here, because Awake has not run yet.
                AddSpots(__instance, Wanted, false);
            }
            catch (System.Exception e)
            {
                HostPlugin.Journal.LogWarning("[slots] bar: " + e.Message);
            }
        }

        // Grow the spot list to the index being added, so an extra spot past
        // the stock slots has a place to go.
        private static void BeforeSpotJoins(Inventory __instance, int index)
        {
            try
            {
                // Indexes outside 0..20 leave the list untouched.
                if (index < 0 || index >= 21) { return; }
                List<InventorySpot> spots = __instance.GetAllSpots();
                // The list is padded with nulls up to the index. Example: a list of 3 and index 5
                // gets three nulls, giving a count of 6. Readers of GetAllSpots such as Filled
                // therefore skip nulls.
                while (spots.Count <= index) { spots.Add(null); }
            }
            catch { } // A setup catch is not a round failure worth warning about.
        }

        // Extra spots keep their key label up to date on every update.
        private static void AfterSpotUpdate(InventorySpot __instance)
        {
            try
            {
                // Example: spot index 4 gives extra 1. Stock spots give a negative value and are
                // ignored.
                int extra = __instance.inventorySpotIndex - GameSlots;
                if (extra >= 0 && extra < MostExtra) { KeepCaption(__instance, extra); }
            }
            catch { }
        }

        private static void Pressed(KeyCode key)
        {
            // While Deck is shown, no key here is handled.
            if (Deck.Shown) { return; }
            // The viewer key toggles only while chat is closed. The slot keys below do not check
            // chat.
            if (key == Opt.Keys.SlotViewer.Value && !World.ChatIsOpen())
            {
                ViewerOpen = !ViewerOpen;
                return;
            }
            // The first SlotKeys entry bound to the key wins. The method returns even if its spot
            // is missing or inactive.
            for (int i = 0; i < MostExtra; i++)
            {
                if (Opt.Me.SlotKeys[i].Value != key) { continue; }
                InventorySpot spot = SpotNumbered(GameSlots + i);
                // The matching extra spot handles the press through its own HandleInput.
                if (spot != null && spot.isActiveAndEnabled) { spot.HandleInput(); }
                return;
            }
        }

        private static InventorySpot SpotNumbered(int number)
        {
            InventoryUI inventory = InventoryUI.instance;
            if (inventory == null) { return null; }
            // Passing true includes inactive spots, so switched-off clones are found too.
            var all = inventory.GetComponentsInChildren<InventorySpot>(true);
            foreach (InventorySpot spot in all)
            {
                if (spot != null && spot.inventorySpotIndex == number) { return spot; }
            }
            return null;
        }

        private static void ShowExtraSpots(InventoryUI bar)
        {
            var spots = bar.GetComponentsInChildren<InventorySpot>(true);
            foreach (InventorySpot spot in spots)
            {
                // The last stock spot decides. If it is switched off, the bar is deliberately
                // hidden and the extras stay as they are.
                if (spot != null && spot.inventorySpotIndex == GameSlots - 1)
                {
                    if (!spot.gameObject.activeSelf) { return; } // The stock slot is hidden: leave the bar alone.
                    break;
                }
            }
            int on = 0;
            foreach (InventorySpot spot in spots)
            {
                // Only extra spots are turned on. Stock spots are never touched here.
                if (spot != null && spot.inventorySpotIndex >= GameSlots && !spot.gameObject.activeSelf)
                { spot.gameObject.SetActive(true); on++; }
            }
            if (on > 0) { HostPlugin.Journal.LogInfo("[slots] " + on + " extra slot(s) had been switched off; on again."); }
        }

        // One honest reply for the numpad: say what really happened in the bar.
        internal static string BuildMissingNow()
        {
            try
            {
                InventoryUI inventory = InventoryUI.instance;
                // Each check returns a translated reason instead of throwing.
                if (inventory == null) { return Tr.T("No slot bar here (start a run first)."); }
                bool arena;
                try { arena = SemiFunc.RunIsArena(); }
                catch { return Tr.T("Not here."); }
                if (arena) { return Tr.T("Not in the arena."); }
                int wanted = Wanted;
                // The extra count is taken before and after the repair, so the log shows what
                // changed.
                int before = ExtraCount(inventory);
                ShowExtraSpots(inventory);
                // Relayout is requested because the bar has already woken and laid out its spots.
                AddSpots(inventory, wanted, true);
                int now = ExtraCount(inventory);
                HostPlugin.Journal.LogInfo("[slots] sync: " + before + " -> " + now + " extra slot(s), " + wanted + " asked for.");
                string reply = Tr.F("You now have {0} slots.", GameSlots + now);
                // Spots are never removed here. Example: 2 wanted and 4 present gives "You now
                // have 7 slots." plus the note.
                return now > wanted ? reply + " " + Tr.T("Fewer slots only from the next level.") : reply;
            }
            catch (System.Exception e)
            {
                HostPlugin.Journal.LogWarning("[slots] sync: " + e.Message);
                return Tr.F("That did not work: {0}", e.Message);
            }
        }

        private static int ExtraCount(InventoryUI bar)
        {
            int count = 0;
            foreach (InventorySpot spot in bar.GetComponentsInChildren<InventorySpot>(true))
            {
                if (spot != null && spot.inventorySpotIndex >= GameSlots) { count++; }
            }
            return count;
        }

        // Clear the stored layout values so the bar lays its spots out again.
        private static void LayOutAgain(InventoryUI bar)
        {
            // Both values are zeroed before LayoutSetup runs.
            bar.slotCenterX = 0f;
            bar.itemWidth = 0f;
            bar.LayoutSetup();
        }

        // Clones the last stock spot until the bar holds the wanted number of extra spots.
        private static void AddSpots(InventoryUI bar, int wanted, bool relayout)
        {
            // A count of 0 or less adds nothing and logs nothing.
            if (wanted <= 0) { return; }
            InventorySpot template = null;
            int present = 0;
            foreach (InventorySpot spot in bar.GetComponentsInChildren<InventorySpot>(true))
            {
                // The template is the last stock spot. Present counts the extra spots that already
                // exist, including inactive ones.
                if (spot.inventorySpotIndex == GameSlots - 1) { template = spot; }
                if (spot.inventorySpotIndex >= GameSlots) { present++; }
            }
            // Without a template nothing can be cloned, and a bar that already has enough spots is
            // left as it is.
            if (template == null || present >= wanted) { return; }
            // Example: wanted 4 and present 1 clone for e = 1, 2, 3, giving indexes 4, 5, 6 named
            // "Slot 5" to "Slot 7".
            for (int e = present; e < wanted; e++)
            {
                int number = GameSlots + e;
                var clone = Object.Instantiate(template.gameObject, template.transform.parent);
                // The clone stays switched off while its index, network view and gauges are
                // changed, and is switched on after.
                clone.SetActive(false);
                clone.name = "Slot " + (number + 1);
                InventorySpot spot = clone.GetComponent<InventorySpot>();
                // The new index is what ExtraCount, SpotNumbered and AfterSpotUpdate use to
                // recognise extra spots.
                spot.inventorySpotIndex = number;
                // A spot never owns anything, so the cloned network view goes.
                var networkView = clone.GetComponent<PhotonView>();
                if (networkView != null) { Object.DestroyImmediate(networkView); }
                // The copied battery bars are cleared so the clone's gauge starts empty.
                foreach (BatteryVisualLogic gauge in clone.GetComponentsInChildren<BatteryVisualLogic>(true))
                {
                    if (gauge == null) { continue; }
                    Transform bars = gauge.batteryBarContainer;
                    if (bars != null)
                    {
                        // Children are destroyed from the last one down, so the remaining child
                        // indexes stay valid.
                        for (int i = bars.childCount - 1; i >= 0; i--)
                        { Object.DestroyImmediate(bars.GetChild(i).gameObject); }
                    }
                    gauge.gameObject.SetActive(true);
                }
                clone.SetActive(true);
                // The caption is set as soon as the clone exists, and AfterSpotUpdate keeps it
                // current afterwards.
                CaptionKey(spot, e);
            }
            if (relayout) { LayOutAgain(bar); }
            // The logged number is wanted minus present, which is exactly the number of clones
            // made.
            HostPlugin.Journal.LogInfo("[slots] " + (wanted - present) + " extra slot(s) added" +
                                       (relayout ? " during the level." : "."));
        }

        // Regularly in a level: extra spots that were switched off come back on,
        // and missing ones are built again.
        private static void KeepSpots()
        {
            try
            {
                int wanted = Wanted;
                InventoryUI bar = InventoryUI.instance;
                // Nothing happens before the level is ready, in the arena, or without a bar.
                if (bar == null || InArena() || !World.LevelReady) { return; }
                ShowExtraSpots(bar);
                // A relayout is requested because this runs during a live level.
                if (wanted > 0) { AddSpots(bar, wanted, true); }
            }
            catch (System.Exception e)
            {
                HostPlugin.Journal.LogWarning("[slots] live: " + e.Message);
            }
        }

        // The cloned text may carry an InputGlyphText.  Keep the shared TMP
        // component but stop that helper from replacing its text.
        private static void TakeOver(TMP_Text words, string keyName)
        {
            // The helper is given the key name and its label before it is disabled.
            InputGlyphText glyph = words.GetComponent<InputGlyphText>();
            if (glyph != null)
            {
                glyph.template = keyName;
                glyph.label = words;
                glyph.enabled = false;
            }
            // The key name is written last, after the helper can no longer change it.
            words.text = keyName;
        }

        private static void CaptionKey(InventorySpot spot, int extra)
        {
            // The caption shows the bound key, for example "5" for Alpha5.
            string keyName = KeyName(Opt.Me.SlotKeys[extra].Value);
            // The clone copies the template's caption, which is the stock number "3".
            string copied = (GameSlots).ToString();
            var own = new List<TMP_Text>();
            foreach (TMP_Text words in spot.GetComponentsInChildren<TMP_Text>(true))
            {
                if (words == null) { continue; }
                bool glyph = words.GetComponent<InputGlyphText>() != null;
                bool empty = spot.noItem == words;
                string said = (words.text ?? string.Empty).Trim();
                // A text is taken only when it carries a glyph helper, is the spot's noItem text,
                // or reads the copied "3".
                if (!glyph && !empty && said != copied) { continue; }
                TakeOver(words, keyName);
                own.Add(words);
            }
            // The list is stored even when empty, so KeepCaption does not call CaptionKey again,
            // while its sweep can still add texts.
            Captions[spot.GetInstanceID()] = own;
            if (own.Count == 0)
            { HostPlugin.Journal.LogWarning("[slots] extra slot " + (GameSlots + extra + 1) +
                ": no key text on it, its key cannot be shown."); }
        }

        /// <summary>
        /// The three tables are keyed by the spot's instance id.
        /// </summary>
        private static readonly Dictionary<int, List<TMP_Text>> Captions = new Dictionary<int, List<TMP_Text>>();
        /// <summary>
        /// Per spot, the time at which KeepCaption may next search for stray "3" texts.
        /// </summary>
        private static readonly Dictionary<int, float> NextSweep = new Dictionary<int, float>();
        /// <summary>
        /// Spots whose texts have already been logged in full.
        /// </summary>
        private static readonly HashSet<int> Described = new HashSet<int>();

        // Keeps the key label on the texts taken over; every half second other
        // texts still showing the copied "3" are taken as well, and the spot's
        // texts are logged in full once.
        private static void KeepCaption(InventorySpot spot, int extra)
        {
            int cell = spot.GetInstanceID();
            List<TMP_Text> own;
            // A spot without an entry, for example a clone made before the table held it, is
            // captioned here and handled fully on the next update.
            if (!Captions.TryGetValue(cell, out own))
            {
                CaptionKey(spot, extra);
                return;
            }
            string keyName = KeyName(Opt.Me.SlotKeys[extra].Value);
            foreach (TMP_Text words in own)
            {
                // Text is written only when it differs, so rebinding a key changes the label on
                // the next update.
                if (words != null && words.text != keyName) { words.text = keyName; }
            }
            float now = Time.unscaledTime;
            // The search through all texts runs at most every 0.5 s per spot.
            if (NextSweep.TryGetValue(cell, out float next) && now < next) { return; }
            NextSweep[cell] = now + 0.5f;
            string copied = (GameSlots).ToString();
            int number = GameSlots + extra + 1;
            foreach (TMP_Text words in spot.GetComponentsInChildren<TMP_Text>(true))
            {
                // Texts already taken over are skipped, so each is logged only once.
                if (words == null || own.Contains(words)) { continue; }
                if ((words.text ?? string.Empty).Trim() != copied) { continue; }
                TakeOver(words, keyName);
                own.Add(words);
                HostPlugin.Journal.LogInfo("[slots] extra slot " + number + ": '" + words.name +
                                           "' also said " + copied + "; now " + keyName + ".");
            }
            // HashSet.Add returns false for a spot already described, so the full dump happens
            // once per spot.
            if (!Described.Add(cell)) { return; }
            System.Text.StringBuilder shown = new System.Text.StringBuilder();
            foreach (TMP_Text words in spot.GetComponentsInChildren<TMP_Text>(true))
            {
                if (words == null) { continue; }
                shown.Append(" [").Append(words.name).Append("='").Append(words.text ?? string.Empty).Append('\'');
                if (words.GetComponent<InputGlyphText>() != null) { shown.Append(" glyph"); }
                if (!words.gameObject.activeInHierarchy) { shown.Append(" hidden"); }
                shown.Append(']');
            }
            HostPlugin.Journal.LogInfo("[slots] extra slot " + number + " shows:" + shown);
        }

        internal static string KeyName(KeyCode key)
        {
            // Examples: None gives "-", Alpha5 gives "5", Keypad7 gives "N7", KeypadEnter gives
            // "NEnter", F1 stays "F1".
            if (key == KeyCode.None) { return "-"; }
            string name = key.ToString();
            if (name.StartsWith("Alpha", System.StringComparison.Ordinal)) { return name.Substring("Alpha".Length); }
            if (name.StartsWith("Keypad", System.StringComparison.Ordinal)) { return "N" + name.Substring("Keypad".Length); }
            return name;
        }

        /// <summary>
        /// Read on every call, so toggling the option applies at once.
        /// </summary>
        private static bool Keeping { get { return Opt.Me.KeepInventory.Value; } }

        // Set when someone dies with Keep Inventory on; cleared on revive, on
        // the main menu and when a level starts.
        private static bool _someoneDown;

        /// <summary>
        /// A death marks someone down only while Keep Inventory is on.
        /// </summary>
        private static void AfterSomeoneDied() { if (Keeping) { _someoneDown = true; } }
        /// <summary>
        /// Any revive clears the flag, even if another player is still down.
        /// </summary>
        private static void AfterRevived() { _someoneDown = false; }
        private static void AfterMainMenu() { _someoneDown = false; }

        // How many of the local slots are filled, or -1 when that cannot be read.
        private static int Filled()
        {
            try
            {
                // Reads the local inventory only.
                Inventory inventory = Inventory.instance;
                if (inventory == null) { return -1; }
                int filled = 0;
                foreach (InventorySpot spot in inventory.GetAllSpots())
                { if (spot != null && spot.IsOccupied()) { filled++; } }
                return filled;
            }
            catch (System.Exception) { return -1; }
        }

        /// <summary>
        /// When the last PlayerDeathDone began. BeforeSlotsDropped measures its one-second window
        /// from here.
        /// </summary>
        private static float _settleStarted = -10f;
        /// <summary>
        /// Filled slots when the death began, or -1 when Keep Inventory was off or the count
        /// failed.
        /// </summary>
        private static int _heldBefore = -1;
        /// <summary>
        /// ForceUnequip calls refused since the last death began.
        /// </summary>
        private static int _dropsStopped;

        private static void BeforeDeathSettles()
        {
            _settleStarted = Time.unscaledTime;
            _dropsStopped = 0;
            // With Keep Inventory off the count is skipped and -1 is stored.
            _heldBefore = Keeping ? Filled() : -1;
        }

        private static void AfterDeathSettles()
        {
            try
            {
                // Nothing is logged when Keep Inventory is off at the end of the death.
                if (!Keeping) { return; }
                int heldAfter = Filled();
                string stopped = _dropsStopped > 0
                    ? " (" + _dropsStopped + " drop call(s) stopped)"
                    : " (no drop call came here: another mod stopped it, or the slots were empty)";
                // Example: 4 before and 3 after gives " - lost 1". Any -1 reading leaves this part
                // empty.
                string kept = _heldBefore >= 0 && heldAfter >= 0
                    ? (heldAfter >= _heldBefore ? " - kept" : " - lost " + (_heldBefore - heldAfter))
                    : string.Empty;
                HostPlugin.Journal.LogInfo("[slots] a player died with Keep Inventory on: filled slots before " +
                                           _heldBefore + ", after " + heldAfter + stopped + kept);
            }
            catch { }
        }

        // With Keep Inventory on, a forced unequip within a second of a death
        // settling is stopped, so the items stay in their slots.
        private static bool BeforeSlotsDropped()
        {
            // Example: a death that settles at 100.0 s refuses a ForceUnequip at 100.4 s, while
            // one at 101.0 s runs normally.
            if (!Keeping || Time.unscaledTime - _settleStarted >= 1f) { return true; }
            // The refusal is counted for the log in AfterDeathSettles.
            _dropsStopped++;
            return false;
        }

        // While someone is down with Keep Inventory on, inventory stat updates
        // without an item name are skipped.
        private static bool BeforeSlotStat(string itemName)
        {
            // The update is skipped only when all three hold: Keep Inventory is on, someone is
            // down, and the item name is null or empty.
            return !Keeping || !_someoneDown || !string.IsNullOrEmpty(itemName);
        }

        // What the players are really carrying, read from the equipped items.
        // The read is repeated at most every quarter second: displays poll it
        // several times a frame.
        private static readonly Dictionary<int, SortedDictionary<int, string>> NamesBySlot =
            new Dictionary<int, SortedDictionary<int, string>>();
        /// <summary>
        /// Kind words per owner and slot, filled alongside NamesBySlot.
        /// </summary>
        private static readonly Dictionary<int, SortedDictionary<int, string>> KindsBySlot =
            new Dictionary<int, SortedDictionary<int, string>>();
        /// <summary>
        /// Both cart types map to "Carts". Types not listed give an empty kind through KindOf.
        /// </summary>
        private static readonly Dictionary<SemiFunc.itemType, string> KindWords =
            new Dictionary<SemiFunc.itemType, string>
        {
            { SemiFunc.itemType.melee, "Melee" }, { SemiFunc.itemType.gun, "Guns" },
            { SemiFunc.itemType.grenade, "Grenades" }, { SemiFunc.itemType.mine, "Mines" },
            { SemiFunc.itemType.healthPack, "Health" }, { SemiFunc.itemType.drone, "Drones" },
            { SemiFunc.itemType.orb, "Orbs" }, { SemiFunc.itemType.power_crystal, "Crystals" },
            { SemiFunc.itemType.tracker, "Trackers" }, { SemiFunc.itemType.cart, "Carts" },
            { SemiFunc.itemType.pocket_cart, "Carts" }, { SemiFunc.itemType.item_upgrade, "Upgrades" },
            { SemiFunc.itemType.void_staff, "Void Staff" }, { SemiFunc.itemType.valuable_finder, "Hauler / Scout" },
        };

        private static void FreshRead()
        {
            float now = Time.unscaledTime;
            // Calls within 0.25 s of the last read reuse the cached tables.
            if (now - _readAt <= 0.25f) { return; }
            _readAt = now;
            // The tables are emptied before the manager check, so without an ItemManager every
            // reader sees no items.
            NamesBySlot.Clear();
            KindsBySlot.Clear();
            ItemManager items = ItemManager.instance;
            if (items == null || items.spawnedItems == null) { return; }
            int logged = 0;
            foreach (ItemAttributes attr in items.spawnedItems)
            {
                if (attr == null) { continue; }
                ItemEquippable equipped = attr.GetComponent<ItemEquippable>();
                if (equipped == null || !equipped.IsEquipped()) { continue; }
                int owner = equipped.ownerPlayerId;
                int index = equipped.inventorySpotIndex;
                // Only equipped items with an owner and a slot index in 0..12 are recorded.
                if (owner == -1 || index < 0 || index > 12) { continue; }
                SortedDictionary<int, string> names;
                if (!NamesBySlot.TryGetValue(owner, out names))
                { NamesBySlot[owner] = names = new SortedDictionary<int, string>(); }
                SortedDictionary<int, string> kinds;
                if (!KindsBySlot.TryGetValue(owner, out kinds))
                { KindsBySlot[owner] = kinds = new SortedDictionary<int, string>(); }
                // When the item name is missing, the object name is used instead.
                names[index] = string.IsNullOrEmpty(attr.itemName) ? attr.name : attr.itemName;
                kinds[index] = KindOf(attr.itemType);
                logged++;
            }
            // Logged once per session, on the first read that finds any item.
            if (_readLogged || logged == 0) { return; }
            _readLogged = true;
            HostPlugin.Journal.LogInfo("[slots] reading the players' slots: " + logged + " item(s) in slots right now.");
        }

        private static bool _readLogged;

        /// <summary>
        /// The key into the caches is the ViewID of the player's physGrabber view, or 0 when there
        /// is none or reading fails.
        /// </summary>
        private static int OwnerOf(PlayerAvatar player)
        {
            try
            {
                PhotonView view = player.physGrabber != null ? player.physGrabber.GetComponent<PhotonView>() : null;
                return view != null ? view.ViewID : 0;
            }
            catch (System.Exception) { return 0; }
        }

        private static string KindOf(SemiFunc.itemType type)
        {
            string word;
            return KindWords.TryGetValue(type, out word) ? word : string.Empty;
        }

        // At least the full slot count, longer if an item sits in a higher slot.
        private static int ListLength(SortedDictionary<int, string> names)
        {
            // Example: Total 5 and an item at index 7 gives a length of 8.
            int length = Total;
            foreach (int index in names.Keys)
            { length = Mathf.Max(length, index + 1); }
            return length;
        }

        internal static List<string> SlotLines(PlayerAvatar player)
        {
            var lines = new List<string>();
            try
            {
                FreshRead();
                SortedDictionary<int, string> names;
                // A player with nothing recorded still gets one "empty" line per slot.
                if (!NamesBySlot.TryGetValue(OwnerOf(player), out names)) { names = new SortedDictionary<int, string>(); }
                int length = ListLength(names);
                for (int i = 0; i < length; i++)
                {
                    string word;
                    bool full = names.TryGetValue(i, out word) && !string.IsNullOrEmpty(word);
                    // Labels are 1-based: index 0 prints as "[1] ...".
                    lines.Add("[" + (i + 1) + "] " + (full ? word : Tr.T("empty")));
                }
            }
            catch { }
            return lines;
        }

        internal static List<string> SlotKinds(PlayerAvatar player)
        {
            var kinds = new List<string>();
            try
            {
                FreshRead();
                int owner = OwnerOf(player);
                SortedDictionary<int, string> names;
                if (!NamesBySlot.TryGetValue(owner, out names)) { names = new SortedDictionary<int, string>(); }
                SortedDictionary<int, string> words;
                // Kinds may be missing for the owner, which leaves words null.
                KindsBySlot.TryGetValue(owner, out words);
                int length = ListLength(names);
                for (int i = 0; i < length; i++)
                {
                    string word = null;
                    if (words != null) { words.TryGetValue(i, out word); }
                    // Entries line up with SlotLines, with an empty string where no kind is known.
                    kinds.Add(word ?? string.Empty);
                }
            }
            catch { }
            return kinds;
        }

        // One line per kind of thing carried, with how many.  The kind is
        // taken from the lowest slot holding the name.
        internal sealed class Carried { internal string Name; internal string Kind; internal int Count; }

        internal static List<Carried> CarriedBy(PlayerAvatar player)
        {
            var carried = new List<Carried>();
            try
            {
                FreshRead();
                int owner = OwnerOf(player);
                SortedDictionary<int, string> names;
                // A player without recorded items gets an empty list.
                if (!NamesBySlot.TryGetValue(owner, out names)) { return carried; }
                SortedDictionary<int, string> kinds;
                KindsBySlot.TryGetValue(owner, out kinds);
                // Keys come in ascending order, so the first slot seen for a name is the lowest,
                // and its kind is kept.
                foreach (KeyValuePair<int, string> pair in names)
                {
                    if (string.IsNullOrEmpty(pair.Value)) { continue; }
                    // Example: "Grenade" in slots 0 and 3 gives one row with Count 2 and the kind
                    // from slot 0.
                    Carried row = carried.Find(delegate (Carried c) { return c.Name == pair.Value; });
                    if (row != null) { row.Count++; continue; }
                    string kind = null;
                    if (kinds != null) { kinds.TryGetValue(pair.Key, out kind); }
                    carried.Add(new Carried { Name = pair.Value, Kind = kind ?? string.Empty, Count = 1 });
                }
            }
            catch { }
            return carried;
        }

        private static readonly Dictionary<int, Color> Tints = new Dictionary<int, Color>();

        // A steady colour per player, worked out from the player's name and
        // kept for that avatar.
        internal static Color TintOf(PlayerAvatar player)
        {
            // The fallback colour is returned for a null player and is not cached.
            var fallback = new Color(0.85f, 0.87f, 0.95f);
            if (player == null) { return fallback; }
            int id = player.GetInstanceID();
            Color live;
            if (Tints.TryGetValue(id, out live)) { return live; }
            int hash = 0;
            string name = World.Name(player);
            for (int i = 0; i < name.Length; i++)
            {
                // Example: the name "A" gives hash 65, so the hue is 65/360. Overflow wraps
                // around, since the code is not checked.
                hash = hash * 31 + name[i];
            }
            // Taking the absolute value of hash % 360 keeps the hue in 0..359 even when the hash
            // is negative.
            live = Color.HSVToRGB(Mathf.Abs(hash % 360) / 360f, 0.45f, 1f);
            // The colour is cached per avatar instance, so a later name change does not alter it.
            Tints[id] = live;
            return live;
        }

        private static bool _wasInLevel;

        private static void Frame()
        {
            bool inLevel = World.LevelReady;
            // On entering a level, the down flag is cleared once.
            if (inLevel && !_wasInLevel) { _someoneDown = false; } // a fresh level starts alive
            _wasInLevel = inLevel;
            float now = Time.unscaledTime;
            // KeepSpots runs at most every quarter second, while the level check above runs on
            // every call.
            if (now < _liveAt) { return; }
            _liveAt = now + 0.25f;
            KeepSpots();
        }
    }
}
