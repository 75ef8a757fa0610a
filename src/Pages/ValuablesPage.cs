/*
 * Draws the Valuables page. The host sees every card, a non-host with the loot right sees only
 * Teleport To Me, and any other player sees a note. Most controls edit BepInEx config entries in
 * place through Bits helpers. A non-host's teleport goes to the host as a PullLoot request through
 * Asks.Send. The chosen loot types and destination live in static fields, so they survive redraws
 * but are not saved.
 */
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Ui;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AllInOneHost.Pages
{
    /// <summary>Valuables Options. Teleporting is sent to the host when this
    ///     machine is not the host.</summary>
    sealed class ValuablesPage : Ui.Page
    {
        internal override string Name => "Valuables";

        internal override void Body(int sub)
        {
            // The orb settings only take effect on the host, so only the host sees them.
            if (Bits.Host) Orbs();
            // A player with the loot right can use Teleport To Me, which sends the request to the
            // host.
            if (Bits.Host || Rights.ILoot) Pull();
            if (!Bits.Host)
            {
                // The controls below are the host's own, so a player here
                // only gets a note.
                if (!Rights.ILoot && Kit.Card("val.guest", "Valuables"))
                {
                    Bits.HostOnly();
                    Kit.End();
                }
                // Non-hosts stop here, so the cards below are only ever drawn on the host.
                return;
            }
            Group();
            Shield();
            Unbreakable();
        }

        // ─── What they drop ─────────────────────────────────────────────

        static void Orbs()
        {
            // Each card is built only when Kit.Card returns true, and Kit.End is called only in
            // that case.
            if (!Kit.Card("val.orbs", "Enemy Orbs")) return;
            Bits.Flag(Opt.Loot.OrbsUnbreakable, "Unbreakable",
                "Enemy orbs cannot break.");
            Bits.Flag(Opt.Loot.OrbsUnlimited, "Unlimited",
                "Enemies have no limit on how many orbs they drop.");
            Bits.Flag(Opt.Loot.OrbsNoExplosion, "No Explosion",
                "Enemy orbs never explode. Deeper levels normally give every orb a blast.");
            Bits.Flag(Opt.Loot.OrbsMerge, "Merge",
                "Orbs that touch become one orb worth both. Switches Unlimited on as well.");
            // The limits only matter while merging is on.
            if (Opt.Loot.OrbsMerge.Value)
            {
                // A value of 0 reads as "no limit".
                Bits.Slide(Opt.Loot.OrbsMergeLimit, "Merge Limit", 0, 1000,
                    n => n == 0 ? Ui.Tr.T("no limit") : n.ToString());
                Bits.Slide(Opt.Loot.OrbsMergeValue, "Merge Value Limit", 0, 1000000,
                    n => n == 0 ? Ui.Tr.T("no limit") : "$" + n.ToString("N0"));
            }
            Kit.End();
        }

        // ─── Bringing loot around ───────────────────────────────────────

        static void Pull()
        {
            if (!Kit.Card("val.pull", "Teleport To Me")) return;
            // Kit.Choice gives the picked index: 0 All, 1 Small, 2 Big. The index is stored
            // straight into PullSize.
            Opt.Loot.PullSize.Value = Kit.Choice("val.size",
                new[] { "All", "Small", "Big" }, Opt.Loot.PullSize.Value);
            // An amount of 0 reads as "Max".
            Bits.Slide(Opt.Loot.PullAmount, "Amount", 0, 500, n => n == 0 ? Ui.Tr.T("Max") : n.ToString());
            Kit.Flow(false);
            if (Kit.Button("val.pull.go", "Teleport To Me"))
            {
                // The host pulls at once. A non-host sends the size index as text in the target
                // and the amount as arg, and Carry on the host parses them back.
                if (Bits.Host) Haul.Pull();
                // Sent to the host when this machine is not the host, with the size picked here.
                else MePage.Asked(Asks.Send(Deed.PullLoot, Opt.Loot.PullSize.Value.ToString(), Opt.Loot.PullAmount.Value));
            }
            // Only the host's own pull can be cancelled from here.
            if (Bits.Host && Haul.Busy && Kit.Button("val.pull.stop", "Cancel", Ui.Tone.Warn)) Haul.Cancel();
            Kit.EndFlow();
            // While a teleport runs this says how far it has got; otherwise
            // it shows the last status, if any.
            if (Haul.Busy)
                Kit.Raw(Ui.Tr.T(Haul.Label) + "  " + Haul.Done + " / " + Haul.Total,
                    Kit.Amber, 12);
            else if (!string.IsNullOrEmpty(Haul.Status)) Kit.Raw(Haul.Status, Kit.Soft);
            Kit.End();
        }

        /// <summary>
        /// "Valuables" starts ticked.
        /// </summary>
        static readonly HashSet<string> Kinds = new HashSet<string> { "Valuables" };
        /// <summary>
        /// The destination index in Haul.ToNames, cast to Haul.To when a teleport starts.
        /// </summary>
        static int _dest;

        static void Group()
        {
            if (!Kit.Card("val.group", "Teleport By Type")) return;
            Kit.Heading("Types");
            Kit.Flow(false);
            foreach (string kind in Game.Loot.Kinds)
            {
                bool on = Kinds.Contains(kind);
                // The set changes only when Kit.Check returns a state different from the current
                // one.
                if (Kit.Check("val.kind." + kind, Game.Loot.KindName(kind), on, "Valuables") != on)
                {
                    if (on) Kinds.Remove(kind);
                    else Kinds.Add(kind);
                }
            }
            Kit.EndFlow();
            Kit.Heading("Destination");
            _dest = Kit.Choice("val.dest", Haul.ToNames, _dest);
            Kit.Flow(false);
            if (Kit.Button("val.send", "Teleport To Destination"))
            {
                // No types ticked, or a teleport still running, only gives a message.
                if (Kinds.Count == 0) Bits.Tell("Tick at least one type first.");
                else if (Haul.Busy) Bits.Tell("Another teleport is still running.");
                else Haul.Kinds(new List<string>(Kinds), (Haul.To)_dest, true);
            }
            if (Haul.Busy && Kit.Button("val.send.stop", "Cancel", Ui.Tone.Warn)) Haul.Cancel();
            Kit.EndFlow();
            // The pacing that keeps a busy scene from being flooded.
            Bits.Slide(Opt.Loot.BatchSize, "Batch Size", 1, 100);
            // Seconds between batches, from 0.02 to 2 in steps of 0.02.
            Bits.Slide(Opt.Loot.StepPause, "Batch Delay", 0.02f, 2f, 0.02f, "0.00");
            Kit.End();
        }

        // ─── Keeping them safe ──────────────────────────────────────────

        static void Shield()
        {
            if (!Kit.Card("val.shield", "Teleport Shield")) return;
            Bits.Flag(Opt.Loot.Shield, "Enabled",
                "Things this mod teleports cannot break on the way, and turn normal again after the duration.");
            Bits.Slide(Opt.Loot.ShieldSeconds, "Duration", 1f, 30f, 1f, "0");
            Kit.End();
        }

        static void Unbreakable()
        {
            if (!Kit.Card("val.safe", "Indestructible")) return;
            Kit.Checks(2);
            Bits.Tick(Opt.Loot.SafeValuables, "Valuables");
            Bits.Tick(Opt.Loot.SafeWeapons, "Weapons");
            Bits.Tick(Opt.Loot.SafeItems, "Items");
            Bits.Tick(Opt.Loot.SafeCash, "Cash Bags");
            Bits.Tick(Opt.Loot.SafeCosmetics, "Cosmetics");
            Bits.Tick(Opt.Loot.SafeCarts, "Carts");
            Kit.EndChecks();
            Kit.Flow(false);
            if (Kit.Button("val.safe.all", "All", Ui.Tone.Plain)) SetAll(v => true);
            if (Kit.Button("val.safe.none", "None", Ui.Tone.Plain)) SetAll(v => false);
            if (Kit.Button("val.safe.flip", "Invert", Ui.Tone.Plain)) SetAll(v => !v);
            Kit.EndFlow();
            Kit.End();
        }

        /// <summary>
        /// Applies change to all six entries. Invert turns true, false into false, true.
        /// </summary>
        static void SetAll(Func<bool, bool> change)
        {
            foreach (ConfigEntry<bool> entry in new[] { Opt.Loot.SafeValuables, Opt.Loot.SafeWeapons,
                Opt.Loot.SafeItems, Opt.Loot.SafeCash, Opt.Loot.SafeCosmetics, Opt.Loot.SafeCarts })
                entry.Value = change(entry.Value);
        }
    }
}
