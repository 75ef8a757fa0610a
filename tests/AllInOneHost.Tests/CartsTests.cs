/*
 * Exercises the Valuables and Carts pages of the window and the cart pilot against one running
 * Game. Each test loads a fresh level, clicks controls by the labels GuiFrame recorded as drawn,
 * lets frames pass through game.Run, and then checks the world, the log, the config entries and
 * the text on screen. Press finds a label, wheels the page until it sits clear of the overlays and
 * inside the view, and clicks its centre. The config entries are statics shared by every test in
 * the "game" collection, so each test sets what it needs and its finally block puts them back with
 * Reset; the pilot tests also halt every drive. Most options are toggle buttons, so a test resets
 * an entry before pressing it, which makes the state after the press known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    /// <summary>The jobs of the Valuables and Carts pages, with the cart pilot.</summary>
    [Collection("game")]
    public sealed class CartsTests
    {
        /// <summary>
        /// xUnit hands this same Game to every test in the "game" collection, so anything one test
        /// leaves in the level or the settings can reach the next.
        /// </summary>
        readonly Game game;
        public CartsTests(Game game) => this.game = game;

        // ─── helpers ───────────────────────────────────────────────────

        // The overlays in front of the window: the FPS box and the crush list.
        static bool Covered(Vector2 c) => (c.x < 240f && c.y > 335f && c.y < 435f) || (c.x < 160f && c.y < 258f);

        /// <summary>
        /// Keeps only rects whose trimmed text equals label exactly and that lie at x &gt;= 60 and
        /// y &gt;= 195, so anything drawn above or left of those bounds is ignored; text that only
        /// contains label does not match.
        /// </summary>
        static List<Rect> Drawn(string label) =>
            GuiFrame.Drawn.Where(d => d.Text.Trim() == label).Select(d => d.Rect).Where(r => r.x >= 60f && r.y >= 195f).ToList();

        /// <summary>Scrolls the page down from its top until the control with this label (the
        /// first one at or below the text <paramref name="under"/>, when given) is in view, then
        /// clicks it.</summary>
        void Press(string label, string under = null)
        {
            // Every search starts the same way, with a large negative wheel, as the summary's
            // "from its top" requires, and 30 frames before the drawn list is read.
            game.Run("wheel 600 400 -400", "frames 30");
            // For each round, trace collects the centre y of every match; it is used only in the
            // failure message thrown after the loop.
            string trace = "";
            // Holds the centre y of the last match found under an overlay; seeing the same y twice
            // means the wheel did not move the page, so the other direction is tried.
            float lastCovered = -1f;
            // At most 30 rounds; each ends either in a click and a return, or in a wheel and
            // another look.
            for (int i = 0; i < 30; i++)
            {
                trace += string.Join(",", Drawn(label).Select(r => r.center.y.ToString("0"))) + "; ";
                // Without under, head is an empty rect at y 150, so any match whose centre y is
                // 146 or more qualifies.
                Rect head = new Rect(0f, 150f, 0f, 0f);
                if (under != null)
                {
                    // The first heading between y 150 and 620 becomes the anchor; if none is in
                    // view, the page is wheeled by 15 and the round starts over.
                    var heads = Drawn(under).Where(r => r.y >= 150f && r.y <= 620f).ToList();
                    if (heads.Count == 0) { game.Run("wheel 600 400 15", "frames 30"); continue; }
                    head = heads[0];
                }
                // Rect compares by value, so when label and under are the same text, as with
                // "Teleport To Me", the heading itself is skipped and the button below it is
                // chosen; matches more than 4 px above the heading are dropped.
                var all = Drawn(label).Where(r => r != head && r.center.y >= head.y - 4f).ToList();
                if (all.Count > 0)
                {
                    var r = all[0];
                    var c = r.center;
                    if (Covered(c))
                    {
                        // Up below the FPS box, or down above it when the page is at its top.
                        int by = c.y == lastCovered ? Math.Max(1, (int)((c.y - 260f) / 18f)) : (int)Math.Floor((c.y - 460f) / 18f);
                        lastCovered = c.y;
                        game.Run("wheel 600 400 " + by, "frames 30");
                        continue;
                    }
                    // A click needs the centre between y 200 and 620 and a rect at least 12 px
                    // high, so a control only partly scrolled into view is not clicked.
                    if (c.y >= 200f && c.y <= 620f && r.height >= 12f)
                    {
                        // The invariant culture keeps the command text the same on every machine;
                        // two frames run before the caller goes on.
                        game.Run(string.Format(CultureInfo.InvariantCulture, "click {0:0} {1:0}", c.x, c.y), "frames 2");
                        return;
                    }
                    if (c.y > 620f)
                    {
                        // For a match below the view: with a heading, the wheel amount comes from
                        // the heading's distance from y 260, e.g. a heading at 500 gives 240 / 18
                        // = 13; without one, from the match's distance from 400, e.g. 700 gives
                        // 16; never less than 1.
                        float by = under != null ? head.y - 260f : c.y - 400f;
                        game.Run("wheel 600 400 " + Math.Max(1, (int)(by / 18f)), "frames 30");
                        continue;
                    }
                }
                // Reached when there is no match this round, or the match lies above y 200 or is
                // under 12 px high; the page is wheeled by 15 and searched again.
                game.Run("wheel 600 400 15", "frames 30");
            }
            // After 30 rounds, the failure names the label and includes the per-round trace and
            // the screen listing.
            throw new Xunit.Sdk.XunitException("no \"" + label + "\" to click: " + trace + "\n" + game.Screen());
        }

        /// <summary>
        /// A substring test over all drawn text, unlike Drawn's exact match within bounds, so it
        /// also finds status messages that have counts in them.
        /// </summary>
        bool Shows(string text) => GuiFrame.Drawn.Any(d => d.Text.Contains(text));

        /// <summary>
        /// Every valuable in the scene except those carrying an EnemyValuable, which are the orbs
        /// the orb tests track on their own.
        /// </summary>
        static List<ValuableObject> Loot() =>
            UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                .Where(v => v != null && v.GetComponent<EnemyValuable>() == null).ToList();

        /// <summary>
        /// Read anew on each use, so it follows the avatar of whatever level is loaded at the time.
        /// </summary>
        static PlayerAvatar Me => AllInOneHost.Game.World.Me;

        /// <summary>A fresh level with two guests and the window open on a page.</summary>
        void Level(string tab)
        {
            // The two named guests are set before the fresh level is made; the passenger test
            // later finds Bob by name in the player list.
            game.Players("Bob", "Ann");
            game.FreshLevel();
            game.Open(tab);
        }

        /// <summary>Puts settings back to their defaults.</summary>
        static void Reset(params ConfigEntryBase[] entries)
        {
            // Uses the untyped BoxedValue and DefaultValue, so one helper resets entries of any
            // value type; an empty list does nothing.
            foreach (var e in entries) e.BoxedValue = e.DefaultValue;
        }

        // ─── Valuables ─────────────────────────────────────────────────

        [Fact]
        public void OrbRulesLiftTheCeilingTakeTheBlastAndKeepOrbsWhole()
        {
            Level("Valuables");
            try
            {
                // Merging (on by default) lifts the ceiling too, so both start off here.
                Opt.Loot.OrbsMerge.Value = false;
                Opt.Loot.OrbsUnlimited.Value = false;
                game.Run("frames 2");
                // The baseline with both options off: every enemy may spawn at most 3 orbs, and
                // after Unlimited the same field must read int.MaxValue.
                Assert.All(UnityEngine.Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None), e => Assert.Equal(3, e.spawnValuableMax));
                // Each Press toggles its option; the Reset in finally restores all four, whatever
                // state they end in.
                Press("Unlimited");
                Press("No Explosion");
                Press("Unbreakable");
                game.Run("frames 5");
                var enemies = UnityEngine.Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None);
                Assert.NotEmpty(enemies);
                Assert.All(enemies, e => Assert.Equal(int.MaxValue, e.spawnValuableMax));
                // An enemy that dies now drops an orb that never explodes and does not break.
                var dying = enemies.First(e => !e.dead);
                // A 99999 hit is how the test kills the first living enemy; 120 frames then pass
                // before the new orb is looked for.
                dying.Hurt(99999, Vector3.zero);
                game.Run("frames 120");
                var orb = UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None).FirstOrDefault();
                Assert.NotNull(orb);
                Assert.False(orb.hasExplosion);
                // A positive overrideIndestructibleTimer is how the test sees Unbreakable at work
                // on the orb.
                Assert.True(orb.GetComponent<PhysGrabObject>().overrideIndestructibleTimer > 0f);
                Assert.Contains("[orbs] no orb ceiling on", game.Log());
            }
            finally { Reset(Opt.Loot.OrbsUnlimited, Opt.Loot.OrbsMerge, Opt.Loot.OrbsNoExplosion, Opt.Loot.OrbsUnbreakable); }
        }

        static EnemyValuable DropOrb(EnemyHealth enemy)
        {
            // Takes a snapshot of the orbs already present, so the orb returned is the one this
            // death produced.
            var before = UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None).ToList();
            enemy.Hurt(99999, Vector3.zero);
            // No frames run between Hurt and this search, so the orb must exist as soon as Hurt
            // returns; First throws if no new orb appeared.
            return UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None).First(o => !before.Contains(o));
        }

        [Fact]
        public void TouchingOrbsMergeIntoOneWorthBothWithinTheTwoLimits()
        {
            Level("Valuables");
            try
            {
                Opt.Loot.OrbsMerge.Value = false;
                Opt.Loot.OrbsUnlimited.Value = false;
                Press("Merge");
                Assert.True(Opt.Loot.OrbsMerge.Value);
                Assert.True(Opt.Loot.OrbsUnlimited.Value);   // merging lifts the ceiling too
                // Only living enemies count, and at least three are needed, because one orb is
                // dropped from each of the first three.
                var enemies = UnityEngine.Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None).Where(e => !e.dead).ToList();
                var one = DropOrb(enemies[0]);
                var two = DropOrb(enemies[1]);
                var three = DropOrb(enemies[2]);
                game.Run("frames 60");
                // The values are read before any merge; the merged orb must hold the sum of their
                // whole-dollar parts, e.g. 120.6 and 80.3 give 120 + 80 = 200.
                float a = one.GetComponent<ValuableObject>().dollarValueCurrent, b = two.GetComponent<ValuableObject>().dollarValueCurrent;
                // Two orbs laid side by side on the truck's floor.
                Vector3 spot = Me.transform.position + new Vector3(4f, 0f, 0f);
                one.transform.position = spot;
                // The two orbs sit 0.2 m apart along x, close enough to touch; 90 frames then pass
                // for the merge.
                two.transform.position = spot + new Vector3(0.2f, 0f, 0f);
                game.Run("frames 90");
                // Unity's == reports a destroyed object as null, so the XOR holds only when
                // exactly one of the pair is gone; the log serves as the failure message.
                Assert.True(one == null ^ two == null, game.Log());
                // The conditional is used instead of ?? so that the choice goes through Unity's
                // ==, and a destroyed orb is never picked.
                var kept = (one != null ? one : two).GetComponent<ValuableObject>();
                Assert.Equal(Mathf.Floor(a) + Mathf.Floor(b), kept.dollarValueCurrent);
                // A value limit below what they would make: the third orb stays apart.
                Opt.Loot.OrbsMergeValue.Value = (int)kept.dollarValueCurrent;
                three.transform.position = kept.transform.position + new Vector3(-0.2f, 0f, 0f);
                game.Run("frames 90");
                Assert.NotNull(three);
                Assert.NotNull(kept);
                Assert.Equal(Mathf.Floor(a) + Mathf.Floor(b), kept.dollarValueCurrent);
                // No value limit but one merge at most: the orb that merged once merges no more.
                Opt.Loot.OrbsMergeValue.Value = 0;
                Opt.Loot.OrbsMergeLimit.Value = 1;
                // c is read while the third orb still stands apart, for the three-way sum at the
                // end.
                float c = three.GetComponent<ValuableObject>().dollarValueCurrent;
                game.Run("frames 60");
                Assert.NotNull(three);
                Assert.Equal(Mathf.Floor(a) + Mathf.Floor(b), kept.dollarValueCurrent);
                // Without limits the third one joins too.
                Opt.Loot.OrbsMergeLimit.Value = 0;
                game.Run("frames 60");
                Assert.True(three == null ^ kept == null);
                // The survivor is whichever of kept and three remains, and it must hold floor(a) +
                // floor(b) + floor(c).
                Assert.Equal(Mathf.Floor(a) + Mathf.Floor(b) + Mathf.Floor(c), (kept != null ? kept : three.GetComponent<ValuableObject>()).dollarValueCurrent);
            }
            finally { Reset(Opt.Loot.OrbsMerge, Opt.Loot.OrbsUnlimited, Opt.Loot.OrbsMergeValue, Opt.Loot.OrbsMergeLimit); }
        }

        [Fact]
        public void TeleportToMeBringsTheSmallValuablesNearestFirstUpToTheAmount()
        {
            Level("Valuables");
            try
            {
                // Small sets the size filter that the checks below read as volumeType 2 or less;
                // finally restores both size and amount.
                Press("Small");
                Press("+", "Amount");   // Amount 10 -> 11
                Assert.Equal(11, Opt.Loot.PullAmount.Value);
                // The heading and the button read the same, so under names the heading and Press
                // clicks the match below it.
                Press("Teleport To Me", "Teleport To Me");
                game.Run("frames 90");
                Vector3 me = Me.transform.position;
                // Anything within 6 m of the host counts as brought; the next checks require that
                // only small valuables are near and that a larger one is still far away.
                var near = Loot().Where(v => Vector3.Distance(v.transform.position, me) < 6f).ToList();
                Assert.NotEmpty(near);
                Assert.All(near, v => Assert.True((int)v.volumeType <= 2, v.name));
                Assert.Contains(Loot(), v => (int)v.volumeType > 2 && Vector3.Distance(v.transform.position, me) > 6f);
                // Both counts in the message must equal the number of valuables found near the
                // host.
                Assert.True(Shows("Teleported " + near.Count + "/" + near.Count + " valuable(s) to you."), game.Screen());
            }
            finally { Reset(Opt.Loot.PullSize, Opt.Loot.PullAmount); }
        }

        [Fact]
        public void TeleportToMeWhereThereIsNoLootSaysSo()
        {
            game.Lobby();   // the truck between levels holds no loot
            game.Open("Valuables");
            Press("Teleport To Me", "Teleport To Me");
            game.Run("frames 10");
            Assert.True(Shows("No valuables of that size were found."), game.Screen());
        }

        [Fact]
        public void TeleportByTypeSendsTheTickedTypesToTheCartAndCancelStopsABatch()
        {
            Level("Valuables");
            try
            {
                // Picks Cart among the Destination choices; with Valuables ticked, as finally
                // restores it, every valuable must end up in some cart's itemsInCart.
                Press("Cart", "Destination");
                Press("Teleport To Destination");
                game.Run("frames 120");
                Assert.All(Loot(), v => Assert.True(InAnyCart(v), v.name + " is not in a cart\n" + game.World()));
                // One at a time, a second apart: Cancel stops it after the first batch.
                Opt.Loot.BatchSize.Value = 1;
                Opt.Loot.StepPause.Value = 1f;
                Press("Extraction", "Destination");
                Press("Teleport To Destination");
                game.Run("frames 30");
                // Cancel is pressed 30 frames into a run of single-item batches with a 1 s pause
                // between them; 90 more frames pass before Haul is read.
                Press("Cancel");
                game.Run("frames 90");
                Assert.False(AllInOneHost.Game.Haul.Busy);
                Assert.StartsWith("Cancelled - Teleported ", AllInOneHost.Game.Haul.Status);
                // Done below Total shows that the cancel left part of the run unmoved.
                Assert.True(AllInOneHost.Game.Haul.Done < AllInOneHost.Game.Haul.Total);
                // With no type ticked nothing moves.
                Press("Valuables", "Types");
                Press("Teleport To Destination");
                Assert.True(Shows("Tick at least one type first."), game.Screen());
                // The carts brought to the host end side by side on the floor by him, neither in the other.
                Press("Carts", "Types");
                Press("Me", "Destination");
                game.Close();
                game.Run("down W", "frames 30", "up W");
                game.Open("Valuables");
                Press("Teleport To Destination");
                game.Run("frames 60");
                Vector3 me = Me.transform.position;
                // Each cart must end within 6 m of the host and within 0.5 m of his height, so it
                // is on the floor and not on another cart, and must hold no other cart.
                Assert.All(Carts(), c => Assert.True(Vector3.Distance(c.transform.position, me) < 6f && Mathf.Abs(c.transform.position.y - me.y) < 0.5f
                    && !c.itemsInCart.Any(o => o.GetComponent<PhysGrabCart>() != null), c.name + "\n" + game.World()));
            }
            finally
            {
                Reset(Opt.Loot.BatchSize, Opt.Loot.StepPause);
                if (!Shows("Teleport By Type")) game.Open("Valuables");
                // Kinds and _dest are private statics of ValuablesPage with no config entry behind
                // them, so they are put back by reflection: the tick set to Valuables alone and
                // the destination to 0.
                var tick = typeof(AllInOneHost.Pages.ValuablesPage).GetField("Kinds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var kinds = (HashSet<string>)tick.GetValue(null);
                kinds.Clear();
                kinds.Add("Valuables");
                typeof(AllInOneHost.Pages.ValuablesPage).GetField("_dest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0);
            }
        }

        /// <summary>
        /// A valuable is looked up by its PhysGrabObject in each cart's itemsInCart.
        /// </summary>
        static bool InAnyCart(ValuableObject v) =>
            UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Any(c => c.itemsInCart.Contains(v.GetComponent<PhysGrabObject>()));

        [Fact]
        public void TheTeleportShieldKeepsWhatWasMovedWholeForItsDuration()
        {
            Level("Valuables");
            try
            {
                // Resetting first makes the shield known to be on at its default duration before
                // any toggle below.
                Reset(Opt.Loot.Shield, Opt.Loot.ShieldSeconds);
                // On by default: switched off, what is moved is left as it is.
                Press("Enabled", "Teleport Shield");
                Assert.False(Opt.Loot.Shield.Value);
                Press("Teleport To Me", "Teleport To Me");
                game.Run("frames 60");
                var moved = Loot().Where(v => Vector3.Distance(v.transform.position, Me.transform.position) < 6f).ToList();
                Assert.NotEmpty(moved);
                // A timer of 0 or less means the object is not guarded.
                Assert.All(moved, v => Assert.True(v.GetComponent<PhysGrabObject>().overrideIndestructibleTimer <= 0f));
                // On again with a longer duration: each moved thing is unbreakable for that long.
                Press("Disabled", "Teleport Shield");
                Press("+", "Duration");
                // One step of + takes the duration to 7 s, which the range check below depends on.
                Assert.Equal(7f, Opt.Loot.ShieldSeconds.Value);
                Press("Teleport To Me", "Teleport To Me");
                game.Run("frames 60");
                // After 60 frames part of the 7 s has passed, hence the 5 to 7 range; the list
                // from the first teleport is reused, so the second teleport must bring the same
                // objects.
                Assert.All(moved, v => Assert.InRange(v.GetComponent<PhysGrabObject>().overrideIndestructibleTimer, 5f, 7f));
                // The 400 further frames must outlast the 7 s.
                game.Run("frames 400");
                Assert.All(moved, v => Assert.True(v.GetComponent<PhysGrabObject>().overrideIndestructibleTimer <= 0f));
            }
            finally { Reset(Opt.Loot.Shield, Opt.Loot.ShieldSeconds); }
        }

        [Fact]
        public void IndestructibleKindsAllNoneAndInvert()
        {
            Level("Valuables");
            game.Calm();   // no monster near the loot while it is guarded
            // The order of these six entries is the order the expected array in the Invert check
            // follows.
            var six = new[] { Opt.Loot.SafeValuables, Opt.Loot.SafeWeapons, Opt.Loot.SafeItems, Opt.Loot.SafeCash, Opt.Loot.SafeCosmetics, Opt.Loot.SafeCarts };
            try
            {
                Reset(six);
                // All sets every entry to true; the guarded objects follow at the next refresh,
                // which the loop below waits for.
                Press("All", "Indestructible");
                Assert.All(six, e => Assert.True(e.Value));
                // The guarded list is made again every 1.5 s: wait for the next one (up to 5 s).
                for (int i = 0; i < 30 && !Loot().All(v => v.GetComponent<PhysGrabObject>().overrideIndestructibleTimer > 0f); i++) game.Run("frames 10");
                Assert.All(Loot(), v => Assert.True(v.GetComponent<PhysGrabObject>().overrideIndestructibleTimer > 0f, v.name));
                Press("None");
                Assert.All(six, e => Assert.False(e.Value));
                Press("Carts", "Indestructible");   // one tick, then Invert turns the other five on
                Press("Invert");
                // Invert flips each entry: only Carts was on, so the first five become true and
                // Carts false.
                Assert.Equal(new[] { true, true, true, true, true, false }, six.Select(e => e.Value).ToArray());
            }
            finally { Reset(six); }
        }
            // ─── Carts ─────────────────────────────────────────────────────

        static List<PhysGrabCart> Carts() =>
            UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Where(c => c != null).OrderBy(c => c.transform.position.x).ToList();

        static void Lay(Component thing, PhysGrabCart cart, float side)
        {
            // The thing is placed 0.2 m above the cart's inCart point, shifted along the cart's
            // right by side; e.g. sides -0.3, 0 and 0.3 lay three things in a row 0.3 m apart.
            thing.transform.position = cart.inCart.position + cart.transform.right * side + Vector3.up * 0.2f;
            var rb = thing.GetComponent<Rigidbody>();
            // Clearing the velocity makes the thing drop in place instead of keeping its old
            // motion; a thing without a Rigidbody is only moved.
            if (rb != null) rb.linearVelocity = Vector3.zero;
        }

        [Fact]
        public void InfiniteStorageSwallowsWhatIsLaidInACartAndShowsItsValue()
        {
            Level("Carts");
            try
            {
                Reset(Opt.Carts.Storage, Opt.Carts.StoreCosmetics, Opt.Carts.StoreDelay);
                Press("Disabled", "Infinite Cart Storage");
                Assert.True(Opt.Carts.Storage.Value);
                // Carts() sorts by x when it is called, so index 0 is the cart with the smallest x
                // at that moment; moving a cart past another changes its index on the next call.
                var cart = Carts()[0];
                var three = Loot().Take(3).ToList();
                // The sum is taken before storing, e.g. 40.5 + 100 + 12.25 = 152.75; the chest
                // must hold exactly this, and the bank holds it rounded to 153.
                float sum = three.Sum(v => v.dollarValueCurrent);
                for (int i = 0; i < 3; i++) Lay(three[i], cart, -0.3f + 0.3f * i);
                game.Run("frames 60");
                // One of them is the cart's chest, worth all three; the other two are gone.
                var left = three.Where(v => v != null).ToList();
                Assert.Single(left);
                Assert.Equal(sum, left[0].dollarValueCurrent);
                Assert.Equal(Mathf.RoundToInt(sum), AllInOneHost.Features.CartBank.Banked);
                Assert.Contains("$" + sum.ToString("N0"), game.World());
                game.Open("Carts");
                // After the press, the screen must show the banked sum rounded and grouped with
                // N0.
                Press("Stored Value");
                Assert.True(Shows("$" + Mathf.RoundToInt(sum).ToString("N0")), game.Screen());
            }
            finally { Reset(Opt.Carts.Storage); }
        }

        [Fact]
        public void StorageWaitsTheDelayAndParksCosmeticBoxesOnlyWhenAsked()
        {
            Level("Carts");
            try
            {
                // The entries are set directly rather than pressed, so the state does not depend
                // on what they held before.
                Opt.Carts.Storage.Value = true;
                Opt.Carts.StoreDelay.Value = 1f;
                var cart = Carts()[1];
                // The cosmetic box is reached through the parent PhysGrabObject of its
                // CosmeticWorldObject, which is what Lay moves; First throws if the level has
                // none.
                var box = UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).First().GetComponentInParent<PhysGrabObject>();
                var loot = Loot().First();
                Lay(loot, cart, -0.3f);
                Lay(box, cart, 0.3f);
                // The 1 s delay is checked twice: nothing banked after 30 frames, the loot banked
                // after 90 frames in all.
                game.Run("frames 30");
                Assert.Equal(0, AllInOneHost.Features.CartBank.Banked);   // not a second in the cart yet
                game.Run("frames 60");
                Assert.Equal(Mathf.RoundToInt(loot.dollarValueCurrent), AllInOneHost.Features.CartBank.Banked);
                Assert.False(AllInOneHost.Features.CartBank.AnyParked);
                // With Store Cosmetics still off, the box is only reported and not parked; the
                // press below turns the option on.
                Assert.Contains("boxes are not stored", game.Log());
                Press("Store Cosmetics");
                game.Run("frames 90");
                Assert.True(AllInOneHost.Features.CartBank.AnyParked, game.Log());
                Assert.NotNull(box);   // hidden, never destroyed
            }
            finally { Reset(Opt.Carts.Storage, Opt.Carts.StoreCosmetics, Opt.Carts.StoreDelay); }
        }

        [Fact]
        public void CrushInsideKillsAnEnemyInTheCartOnlyWhenOn()
        {
            Level("Carts");
            try
            {
                // Both crush options go back to their defaults, so Crush Inside starts off and the
                // first lay must leave the enemy alive.
                Reset(Opt.Carts.CrushInside, Opt.Carts.CrushOnImpact);
                var cart = Carts()[0];
                // Takes the first spawned enemy that is still alive; passing true to
                // GetComponentInChildren also searches inactive children.
                var enemy = EnemyDirector.instance.enemiesSpawned.Select(p => p.GetComponentInChildren<Enemy>(true)).First(e => e != null && !e.Health.dead);
                Lay(enemy, cart, 0f);
                game.Run("frames 30");
                Assert.False(enemy.Health.dead);
                Press("Crush Inside");
                // The enemy is laid in the cart again so that it is there once the option is on.
                Lay(enemy, cart, 0f);
                game.Run("frames 30");
                string log = game.Log();
                Assert.True(enemy.Health.dead, log);
                Assert.Contains("[cart crush] an enemy was crushed (in the bin)", log);
            }
            finally { Reset(Opt.Carts.CrushInside); }
        }

        [Fact]
        public void CrushOnImpactKillsTheTwoMonstersAHeldCartIsCarriedInto()
        {
            Level("Carts");
            try
            {
                Reset(Opt.Carts.CrushInside, Opt.Carts.CrushOnImpact);
                Press("Crush On Impact");
                Assert.True(Opt.Carts.CrushOnImpact.Value);
                game.Close();
                game.Calm();   // no monster wanders up first
                var cart = Carts()[0];
                // Up to the cart (it stops him) and take hold of it: of it by name, as something an
                // earlier test left may lie nearer than the cart, where the grab key would take that.
                game.Run("down W", "frames 95", "up W", "frames 5");
                PhysGrabber.instance.GrabStart(cart.physGrabObject);
                game.Run("frames 5");
                // playerGrabbing must hold someone at this point; otherwise the host and cart
                // positions are printed.
                Assert.True(cart.physGrabObject.playerGrabbing.Count > 0, Me.transform.position + " " + cart.transform.position);
                // Two monsters stand side by side ahead; he carries the cart on into them.
                var two = EnemyDirector.instance.enemiesSpawned.Where(p => p != null).Take(2).Select(p => p.Enemy).ToList();
                for (int i = 0; i < 2; i++)
                {
                    two[i].EnemyParent.Spawn();
                    // The monsters stand 3.5 m ahead of the host; i = 0 and 1 give -0.5 and +0.5 m
                    // along his right, so they are 1 m apart across the cart's path.
                    two[i].EnemyTeleported(Me.transform.position + Me.transform.forward * 3.5f + Me.transform.right * (i - 0.5f));
                    two[i].SetState(EnemyState.Stunned, 5f);   // standing still
                }
                // Sixty frames of walking forward carry the held cart into the two monsters.
                game.Run("down W", "frames 60", "up W", "frames 5");
                Assert.All(two, e => Assert.True(e.Health.dead, e.name + " at " + e.transform.position + ", cart at " + cart.transform.position + "\n" + game.World()));
                Assert.Contains("[cart crush] an enemy was crushed (", game.Log());   // on the touch, or rammed first
            }
            finally { PhysGrabber.instance.ReleaseObject(); Reset(Opt.Carts.CrushOnImpact); }
        }

        [Fact]
        public void CartRecoveryBringsACartThatFellOutOfTheWorldBackToTheTruck()
        {
            Level("Carts");
            try
            {
                Reset(Opt.Carts.CartRecovery, Opt.Carts.PitRescue);
                // Press toggles, so it is pressed only while the entry is on; either way, the
                // option is off before the cart is dropped.
                if (Opt.Carts.CartRecovery.Value) Press("Cart Recovery");
                Assert.False(Opt.Carts.CartRecovery.Value);
                var cart = Carts()[0];
                Vector3 home = cart.transform.position;
                // The spot has y -60; after 150 frames with recovery off, the cart must still be
                // below y -40.
                cart.transform.position = new Vector3(30f, -60f, 30f);
                game.Run("frames 150");
                Assert.True(cart.transform.position.y < -40f);   // off: it stays lost
                Press("Cart Recovery");
                game.Run("frames 150");
                Assert.True(Vector3.Distance(cart.transform.position, home) < 6f, cart.transform.position.ToString());
                Assert.Contains("[cart recovery] 'Item Cart Medium(Clone)' is back at the truck", game.Log());
            }
            finally { Reset(Opt.Carts.CartRecovery); }
        }

        [Fact]
        public void PitRescueBringsACartInADeathPitBackToTheTruck()
        {
            Level("Carts");
            try
            {
                Reset(Opt.Carts.CartRecovery, Opt.Carts.PitRescue);
                if (Opt.Carts.PitRescue.Value) Press("Pit Rescue");
                Assert.False(Opt.Carts.PitRescue.Value);
                // Takes the first HurtCollider flagged as a death pit; First throws on a level
                // without one.
                var pit = UnityEngine.Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None).First(h => h.deathPit);
                var cart = Carts()[1];
                Vector3 home = cart.transform.position;
                // The cart is moved onto the pit's own position; 60 frames later, with rescue off,
                // it must still be within 1 m of it.
                cart.transform.position = pit.transform.position;
                game.Run("frames 60");
                Assert.True(Vector3.Distance(cart.transform.position, pit.transform.position) < 1f);   // off: it stays
                Press("Pit Rescue");
                game.Run("frames 60");
                Assert.True(Vector3.Distance(cart.transform.position, home) < 6f, cart.transform.position.ToString());
                Assert.Contains("[pit rescue] 'Item Cart Medium(Clone)' was in a death pit and is back at the truck", game.Log());
            }
            finally { Reset(Opt.Carts.PitRescue); }
        }

        [Fact]
        public void HaulerLimitsLiftTheBoxLimitsAndGiveThemBack()
        {
            Level("Carts");
            try
            {
                Reset(Opt.Carts.HaulerNoLimit, Opt.Carts.HaulerSizes, Opt.Carts.HaulerCapThousands);
                // A fresh valuable box is spawned 3 m out on x and z and 0.3 m up from the host;
                // its own limits are saved to check that they come back.
                var hauler = LevelStock.Spawn("Items/Item Valuable Box", Me.transform.position + new Vector3(3f, 0.3f, 3f), Quaternion.identity).GetComponent<ItemValuableBox>();
                float value = hauler.valueLimit;
                var size = hauler.typeLimit;
                Press("No Limit");
                // Seventy frames pass before each look at the box's limits.
                game.Run("frames 70");
                Assert.True(hauler.valueLimit >= 1e9f);
                Assert.Equal(ValuableVolume.Type.VeryTall, hauler.typeLimit);
                Press("Small Only");
                // Small Only and one step of Max Value are pressed while No Limit is on: a cap of
                // 1 thousand gives a value limit of 1 x 1000 = 1000 and Small as the size.
                Press("+", "Max Value");
                Assert.Equal("SmallOnly", Opt.Carts.HaulerSizes.Value);
                Assert.Equal(1, Opt.Carts.HaulerCapThousands.Value);
                game.Run("frames 70");
                Assert.Equal(1000f, hauler.valueLimit);
                Assert.Equal(ValuableVolume.Type.Small, hauler.typeLimit);
                // A second press turns No Limit off, and the box must then have its own value and
                // size limits again.
                Press("No Limit");
                game.Run("frames 70");
                Assert.Equal(value, hauler.valueLimit);
                Assert.Equal(size, hauler.typeLimit);
            }
            finally { Reset(Opt.Carts.HaulerNoLimit, Opt.Carts.HaulerSizes, Opt.Carts.HaulerCapThousands); }
        }
            // ─── the pilot ─────────────────────────────────────────────────

        static readonly ConfigEntryBase[] PilotSetup = { Opt.Pilot.Enabled, Opt.Pilot.Speed, Opt.Pilot.Farthest, Opt.Pilot.PocketCarts };

        /// <summary>
        /// Halts both the picked drive and the others before the Reset, so no cart driven by an
        /// earlier test keeps moving; Reset leaves the pilot off, and the press turns it on.
        /// </summary>
        void Pilot()
        {
            Level("Carts");
            AllInOneHost.Pilot.Ghost.Halt("test");
            AllInOneHost.Pilot.Ghost.HaltOthers("test");
            Reset(PilotSetup);
            Press("Disabled", "Ghost Pilot");
            Assert.True(Opt.Pilot.Enabled.Value);
        }

        [Fact]
        public void OpenAndEnterDrivesThePickedCartIntoTheExtractionAndOpensIt()
        {
            Pilot();
            try
            {
                Press("+", "Speed");
                // One step of + from the default gives 2.8, compared to 3 decimals; the speed is
                // then set to 8 directly.
                Assert.Equal(2.8f, Opt.Pilot.Speed.Value, 3);
                Opt.Pilot.Speed.Value = 8f;   // a quick drive
                // Picking only selects the cart: the status still reads idle, now naming cart 2.
                Press("Cart 2");
                Assert.StartsWith("idle (cart 2", AllInOneHost.Pilot.Ghost.Status);
                var cart = Carts()[1];
                Press("Open & Enter");
                Assert.StartsWith("opening the extraction and driving in (cart 2", AllInOneHost.Pilot.Ghost.Status);
                // Round by the room's doorway, slower at its door, to the end of the trip.
                for (int i = 0; i < 90 && !AllInOneHost.Pilot.Ghost.Status.StartsWith("idle"); i++) game.Run("frames 10");
                // After the wait for idle (up to 90 rounds of 10 frames), the extraction nearest
                // the cart is taken as the one it drove to.
                var pad = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
                    .OrderBy(p => Vector3.Distance(p.transform.position, cart.transform.position)).First();
                string world = game.World();
                // The world listing serves as the failure message; it must name the pad as Active
                // and the medium cart as inside it.
                Assert.True(Vector3.Distance(pad.transform.position, cart.transform.position) < 3f, world);
                Assert.Contains(pad.name + ": Active", world);
                Assert.Contains("Item Cart Medium, in extraction point " + pad.name, world);
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); }
        }

        [Fact]
        public void FarthestAndPocketCartsChangeWhereTheCartGoesAndWhichCartsArePicked()
        {
            Pilot();
            try
            {
                // A small cart is placed 3 m along x from the host; 40 frames pass before the
                // pilot's list is read.
                LevelStock.Spawn("Items/Item Cart Small", Me.transform.position + new Vector3(3f, 0.3f, 0f), Quaternion.identity);
                game.Run("frames 40");
                Assert.Equal(3, AllInOneHost.Pilot.Ghost.CartList().Count);   // on by default: the pocket cart too
                Press("Pocket Carts Too");
                game.Run("frames 40");
                Assert.Equal(2, AllInOneHost.Pilot.Ghost.CartList().Count);
                Assert.DoesNotContain(AllInOneHost.Pilot.Ghost.CartList(), c => c.isSmallCart);
                // Off, the nearest unfinished extraction; on, the one farthest from the truck.
                var pads = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
                    .OrderBy(p => Vector3.Distance(p.transform.position, Me.transform.position)).ToList();
                Press("Cart 1");
                game.Log();
                Press("To Extraction");
                Press("Stop");
                // Front matches only the x and the ", " after it, so the log must name that
                // extraction's x to one decimal, e.g. x 12.34 gives "(12.3, ".
                Assert.Contains(Front(pads[0]), game.Log());
                Press("Farthest Extraction");
                Press("To Extraction");
                Press("Stop");
                Assert.Contains(Front(pads[pads.Count - 1]), game.Log());
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); }
        }

        // The spot 4 m in front of an extraction, as the pilot writes it.
        static string Front(ExtractionPoint pad) =>
            "in front of the extraction at (" + pad.transform.position.x.ToString("0.0", CultureInfo.InvariantCulture) + ", ";

        [Fact]
        public void NextCartPicksInTurnAndStopLeavesTheOtherDrivingUntilStopAll()
        {
            Pilot();
            try
            {
                Press("Next Cart");
                // PickedPlace gives the number of the picked cart: 1, then 2 after the second Next
                // Cart.
                Assert.Equal(1, AllInOneHost.Pilot.Ghost.PickedPlace());
                Press("To Extraction");
                Press("Next Cart");
                Assert.Equal(2, AllInOneHost.Pilot.Ghost.PickedPlace());
                Press("To Extraction");
                game.Run("frames 30");
                Assert.True(Shows("Also driving: cart 1"), game.Screen());
                // Stop halts only the picked cart 2; cart 1 is left among OthersDriving.
                Press("Stop");
                Assert.StartsWith("idle (cart 2", AllInOneHost.Pilot.Ghost.Status);
                Assert.Equal("cart 1", AllInOneHost.Pilot.Ghost.OthersDriving());
                var carts = Carts();
                Vector3 first = carts[0].transform.position, second = carts[1].transform.position;
                game.Run("frames 30");
                // Over 30 frames, cart 1 must move more than 0.5 m while cart 2 moves less than
                // 0.2 m.
                Assert.True(Vector3.Distance(carts[0].transform.position, first) > 0.5f);    // cart 1 drives on
                Assert.True(Vector3.Distance(carts[1].transform.position, second) < 0.2f);  // cart 2 stands
                Press("Stop All");
                Assert.Equal("", AllInOneHost.Pilot.Ghost.OthersDriving());
                first = carts[0].transform.position;
                game.Run("frames 30");
                Assert.True(Vector3.Distance(carts[0].transform.position, first) < 0.2f);
                Assert.Contains("stopped from the window", game.Log());
                // Cart 1 gone from the level: the picked cart 2 counts as cart 1 from then on.
                UnityEngine.Object.Destroy(carts[0].gameObject);
                game.Run("frames 60");
                Assert.StartsWith("idle (cart 1", AllInOneHost.Pilot.Ghost.Status);
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); AllInOneHost.Pilot.Ghost.HaltOthers("test"); Reset(PilotSetup); }
        }

        [Fact]
        public void ThePilotRefusesWhileOffAndItsExtractionKeyStartsAndStops()
        {
            Level("Carts");
            // Reset without Pilot(), so the pilot stays off for the refusal check.
            Reset(PilotSetup);
            try
            {
                Press("To Extraction");
                Assert.True(Shows("Turn Ghost Pilot on first."), game.Screen());
                Assert.False(AllInOneHost.Pilot.Ghost.Active(AllInOneHost.Pilot.Errand.Pad));
                Press("Disabled", "Ghost Pilot");
                game.Close();
                game.Run("key K", "frames 10");
                Assert.StartsWith("heading for the extraction", AllInOneHost.Pilot.Ghost.Status);
                game.Run("key K", "frames 10");
                Assert.StartsWith("idle", AllInOneHost.Pilot.Ghost.Status);
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); }
        }

        [Fact]
        public void StuckTimeoutIsHowLongACartBlockedByAPlayerTriesBeforeBackingOut()
        {
            Pilot();
            try
            {
                Reset(Opt.Pilot.StuckTimeout);
                // After the Reset, four presses of + reach 5 s.
                for (int i = 0; i < 4; i++) Press("+", "Stuck Timeout");
                Assert.Equal(5f, Opt.Pilot.StuckTimeout.Value, 3);
                Press("Cart 1");
                // The host stands right in front of the cart, in its way.
                game.Whole();
                var cart = Carts()[0];
                // The host stands 1.5 m ahead of the cart along its forward, in its way.
                Me.transform.position = cart.transform.position + cart.transform.forward * 1.5f;
                Press("To Extraction");
                string log = game.Log();
                int frames = 0;
                // Up to 420 frames in steps of 10, collecting run output and the log until a stuck
                // line shows; frames counts the frames that have passed.
                for (; frames < 420 && !log.Contains("stuck ("); frames += 10) log += game.Run("frames 10") + game.Log();
                Assert.Contains("[pilot] cart 1: stuck (moved 0.", log);
                Assert.Contains(" m in 5.0 s), backing out", log);
                // More than 290 frames before the report means the cart kept trying for the
                // timeout and did not back out early.
                Assert.True(frames > 290, frames + " frames");
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); Reset(Opt.Pilot.StuckTimeout); }
        }

        // Sends cart 1 to the extraction, round the bend into its room by the doorway, and gives
        // its slowest speed on the way (over tenths of a second) once it has got going.
        float SlowestIntoTheRoom()
        {
            game.Calm();
            var cart = Carts()[0];
            // The goal is the extraction nearest cart 1; the loop ends within 7 m of it or after
            // 300 rounds.
            var pad = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).OrderBy(p => Vector3.Distance(p.transform.position, cart.transform.position)).First();
            Press("Cart 1");
            Press("To Extraction");
            float slowest = float.MaxValue, speed = 0f;
            Vector3 was = cart.transform.position;
            for (int i = 0; i < 300 && Vector3.Distance(cart.transform.position, pad.transform.position) > 7f; i++)
            {
                game.Run("frames 6");
                Vector3 moved = cart.transform.position - was;
                was = cart.transform.position;
                // Six frames count as 0.1 s and only horizontal motion is used, e.g. 0.25 m in a
                // round is 2.5 m/s. Until a round passes 2 m/s only speed is set; after that the
                // minimum is kept, so the start from rest does not count as slow.
                if (speed > 2f) slowest = Mathf.Min(slowest, new Vector2(moved.x, moved.z).magnitude / 0.1f);
                else speed = new Vector2(moved.x, moved.z).magnitude / 0.1f;
            }
            // If the cart never passed 2 m/s, float.MaxValue is returned and the callers' checks
            // for under 0.8 fail.
            return slowest;
        }

        [Fact]
        public void DoorSpeedIsTheCartsSpeedCloseToADoor()
        {
            Pilot();
            try
            {
                DragLeft("Door Speed");
                // Dragged fully left, the slider reads 0.5.
                Assert.Equal(0.5f, Opt.Pilot.DoorSpeed.Value, 3);
                float slowest = SlowestIntoTheRoom();
                Assert.True(slowest < 0.8f, slowest + " m/s");   // the corner alone (2.2) and the turn keep it over 1.5
                Assert.Contains("[pilot] cart 1: breaking door 'Door Module - ", game.Log());
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); Reset(Opt.Pilot.DoorSpeed); }
        }

        [Fact]
        public void CornerSpeedIsTheCartsSpeedThroughTheBendAtARoomsDoorway()
        {
            Pilot();
            try
            {
                DragLeft("Corner Speed");
                Assert.Equal(0.5f, Opt.Pilot.CornerSpeed.Value, 3);
                float slowest = SlowestIntoTheRoom();
                Assert.True(slowest < 0.8f, slowest + " m/s");   // the door alone (1.5) and the turn keep it over 1.5
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); Reset(Opt.Pilot.CornerSpeed); }
        }

        [Fact]
        public void TwoStorageCartsMeetingNeitherPassesThroughNorTakesTheOthersChest()
        {
            Pilot();
            game.Calm();
            try
            {
                Opt.Carts.Storage.Value = true;
                var carts = Carts();
                var loot = Loot().First();
                float worth = loot.dollarValueCurrent;
                // The loot laid in cart 2 is banked there and becomes its hidden chest.
                Lay(loot, carts[1], 0f);
                game.Run("frames 30");
                Assert.Equal(Mathf.RoundToInt(worth), AllInOneHost.Features.CartBank.Banked);   // cart 2's chest
                // Cart 1 set down on cart 2's spot: the hidden chest touches nothing, so cart 1 does not count it.
                Vector3 home = carts[0].transform.position;
                // Cart 1 is put right on cart 2's position for 30 frames.
                carts[0].transform.position = carts[1].transform.position;
                game.Run("frames 30");
                Assert.DoesNotContain(carts[0].itemsInCart, o => o.GetComponent<ValuableObject>() != null);
                Assert.Equal(Mathf.RoundToInt(worth), AllInOneHost.Features.CartBank.Banked);
                // Back home, with cart 2 in its way as it drives off to the extraction.
                carts[1].transform.position = home + carts[0].transform.forward * 3f;
                carts[0].transform.position = home;
                Press("Cart 1");
                Press("To Extraction");
                // For 40 rounds of 10 frames, the carts' centres must stay more than 1.3 m apart,
                // checked every round.
                for (int i = 0; i < 40; i++)
                {
                    game.Run("frames 10");
                    Assert.True(Vector3.Distance(carts[0].transform.position, carts[1].transform.position) > 1.3f, carts[0].transform.position + " " + carts[1].transform.position);
                }
                Assert.Equal(Mathf.RoundToInt(worth), AllInOneHost.Features.CartBank.Banked);
                // After the drive, cart 1 must hold nothing, and the banked sum for cart 2 must be
                // unchanged.
                Assert.Empty(carts[0].itemsInCart);
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); Reset(Opt.Carts.Storage); }
        }

        // Drags the slider on the row that reads label as far left as it goes.
        void DragLeft(string label)
        {
            // game.Find gives the rect of the row's label; the minus button on that row is the one
            // drawn within 6 px of the label's y.
            var row = game.Find(label);
            // The text is the Unicode minus sign, not a hyphen; with a hyphen nothing would match
            // and First would throw.
            var minus = GuiFrame.Drawn.First(d => d.Text.Trim() == "−" && Math.Abs(d.Rect.y - row.y) < 6f).Rect;
            // Drags along the row's centre y from 80 px left of the minus button to 100 px right
            // of the label's x; e.g. a minus at 500 and a label at 70 drag from 420 to 170.
            game.Run(string.Format(CultureInfo.InvariantCulture, "drag {0:0} {1:0} {2:0} {1:0}", minus.x - 80f, row.center.y, row.x + 100f), "frames 2");
        }

        [Fact]
        public void AdvancedClearanceWidensTheRoomyMapAndPassengerSpeedSlowsACartWithAPlayerInIt()
        {
            // The two advanced entries, which PilotSetup leaves out and which are reset on their
            // own.
            var advanced = new ConfigEntryBase[] { Opt.Pilot.Clearance, Opt.Pilot.PassengerSpeed };
            Pilot();
            game.Calm();
            try
            {
                Reset(advanced);
                Press("+", "Clearance");
                Press("+", "Clearance");
                // Two presses of + land on 0.45, the clearance in the map line checked below.
                Assert.Equal(0.45f, Opt.Pilot.Clearance.Value, 3);
                DragLeft("Passenger Speed");
                Assert.Equal(0.5f, Opt.Pilot.PassengerSpeed.Value, 3);
                Press("Cart 1");
                game.Log();
                Press("To Extraction");
                game.Run("frames 60");
                // The cart is 0.70 m to its side, plus 0.15 m: snug 0.85, roomy 0.85 plus the clearance.
                Assert.Contains("[pilot] making the cart maps: snug 0.85 m from the middle, roomy 1.30 m", game.Log());
                var cart = Carts()[0];
                // Up to 60 rounds of 2 frames for the cart to pass 2 m/s before Bob climbs in.
                for (int i = 0; i < 60 && cart.actualVelocity.magnitude <= 2f; i++) game.Run("frames 2");
                Assert.True(cart.actualVelocity.magnitude > 2f, cart.actualVelocity + " at " + cart.transform.position + ": " + AllInOneHost.Pilot.Ghost.Status + "\n" + game.World());   // Speed 2.7 on its own
                // Bob (alive: the dead are no riders) climbs in: the cart slows to the passenger speed.
                var bob = GameDirector.instance.PlayerList.First(p => p != null && p.playerName == "Bob");
                // Revive is retried every 2 frames while deadSet holds, up to 60 times.
                for (int i = 0; i < 60 && bob.deadSet; i++) { bob.Revive(true); game.Run("frames 2"); }
                Lay(bob, cart, 0f);
                string said = "";
                // Run output and the log are collected every 5 frames until the pilot reports
                // players in the cart, for up to 60 rounds.
                for (int i = 0; i < 60 && !said.Contains(" player(s) in the cart, carried"); i++) said += game.Run("frames 5") + game.Log();
                Assert.Contains(" player(s) in the cart, carried", said);
                // A band of 0.3 to 0.7 m/s around the 0.5 the slider was dragged to.
                bool Slow() => cart.actualVelocity.magnitude >= 0.3f && cart.actualVelocity.magnitude <= 0.7f;
                for (int i = 0; i < 60 && !Slow(); i++) game.Run("frames 2");
                Assert.True(Slow(), cart.actualVelocity + " at " + cart.transform.position + ": " + AllInOneHost.Pilot.Ghost.Status + "\n" + game.Log());
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); Reset(advanced); }
        }

        [Fact]
        public void APilotKeyReboundInTheWindowWorksAndTheOldOneNoLonger()
        {
            Pilot();
            try
            {
                Reset(Opt.Pilot.ExtractionKey);
                // Under the Keys heading, the key button shows the bound key, K; clicking it makes
                // the window wait for a key.
                Press("K", "Keys");                 // the To Extraction key
                Assert.True(Shows("press a key…"), game.Screen());
                game.Run("key M", "frames 3");
                Assert.Equal(KeyCode.M, Opt.Pilot.ExtractionKey.Value);
                game.Close();
                game.Run("key K", "frames 10");
                // The old key K no longer starts the errand; M starts it, and a second M stops it.
                Assert.False(AllInOneHost.Pilot.Ghost.Active(AllInOneHost.Pilot.Errand.Pad));
                game.Run("key M", "frames 10");
                Assert.StartsWith("heading for the extraction", AllInOneHost.Pilot.Ghost.Status);
                game.Run("key M", "frames 10");
                Assert.StartsWith("idle", AllInOneHost.Pilot.Ghost.Status);
            }
            finally { AllInOneHost.Pilot.Ghost.Halt("test"); Reset(PilotSetup); Reset(Opt.Pilot.ExtractionKey); }
        }

        [Fact]
        public void APocketCartGoesIntoASlotAndComesBackOutWithTheLootStoredInIt()
        {
            Level("Carts");
            game.Calm();
            PhysGrabCart cart = null;
            try
            {
                Reset(Opt.Carts.Storage, Opt.Carts.StoreDelay, Opt.Carts.PocketKeeps);
                Opt.Carts.Storage.Value = true;
                Press("Pocket Cart Keeps Loot");
                Assert.True(Opt.Carts.PocketKeeps.Value);
                game.Close();
                // A small cart is spawned 0.6 m ahead of the host; after the G key and 10 more
                // frames, it must be held.
                cart = LevelStock.Spawn("Items/Item Cart Small", Me.transform.position + Me.transform.forward * 0.6f, Quaternion.identity).GetComponent<PhysGrabCart>();
                game.Run("frames 5", "key G", "frames 5");
                Assert.True(cart.physGrabObject.grabbed);
                var loot = Loot().First();
                int value = Mathf.RoundToInt(loot.dollarValueCurrent);
                Lay(loot, cart, 0f);
                game.Run("frames 60");
                // BankedFor gives the value banked in this cart alone, rounded to compare with the
                // loot's value.
                Assert.Equal(value, Mathf.RoundToInt(AllInOneHost.Features.CartBank.BankedFor(cart)));
                // Alpha1 puts the held cart into inventory slot 1, after which the cart must be
                // inactive.
                game.Run("key Alpha1", "frames 10");
                Assert.Contains("inventory: 1: Item Cart Small", game.World());
                Assert.False(cart.gameObject.activeInHierarchy);
                game.Run("frames 40");                      // the pilot's list is read again each half second
                Assert.DoesNotContain(cart, AllInOneHost.Pilot.Ghost.CartList());
                // The total in Banked still counts the stored loot while the cart is in the slot.
                Assert.Equal(value, AllInOneHost.Features.CartBank.Banked);
                game.Run("key Alpha1", "frames 30");
                Assert.True(cart.gameObject.activeInHierarchy);
                Assert.Equal(value, Mathf.RoundToInt(AllInOneHost.Features.CartBank.BankedFor(cart)));
                // Once taken out, the loot must sit within 0.3 m of the cart's inCart point, and
                // the cart's value screen must show at least its value.
                Assert.True(Vector3.Distance(loot.transform.position, cart.inCart.position) < 0.3f, loot.transform.position + " vs " + cart.inCart.position);
                Assert.True(cart.valueScreen.valueCurrent >= value, cart.valueScreen.text);
            }
            finally
            {
                // A cart that is still inactive is still in the slot; it is unequipped so it does
                // not stay there for later tests.
                if (cart != null && !cart.gameObject.activeSelf) cart.GetComponent<ItemEquippable>().RequestUnequip();
                Reset(Opt.Carts.Storage, Opt.Carts.StoreDelay, Opt.Carts.PocketKeeps);
            }
        }
    }
}
