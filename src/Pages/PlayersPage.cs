/*
 * Draws the Players page of an IMGUI menu every frame while it is open. Body picks a sub-tab, and
 * each part builds cards from Kit calls that must be closed in pairs: Card or Bare with End, Flow,
 * Even or EvenFit with EndFlow, Columns with EndColumns, and Checks with EndChecks. The host gets
 * per-player controls that act at once through Deeds, Upgrades, Moves and Features.Bans. A guest
 * with granted rights instead sends requests through Net.Asks and hands the result to
 * MePage.Asked. Choices persist across frames in static fields and in Crowd (selection, folded
 * cards, step amount, chosen upgrades), so every place these methods are drawn shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using AllInOneHost.Features;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Ui;
using UnityEngine;

namespace AllInOneHost.Pages
{
    // Players.
    internal sealed class PlayersPage : Page
    {
        /// <summary>
        /// Index into RevivePlaces picked under Revive Here. 0 revives in place with no follow-up
        /// move; 1, 2 and 3 are the truck, the extraction and beside the host, the same numbers
        /// PlaceAfterRevive and RevivedWhere use.
        /// </summary>
        private static int _reviveWhere;
        /// <summary>
        /// Text typed into the Ban By Steam ID field, kept between frames and emptied only after a
        /// ban goes through.
        /// </summary>
        private static string _banId = "";
        /// <summary>
        /// Index into BanDays for the Ban By Steam ID choice; it is clamped to the array before
        /// use.
        /// </summary>
        private static int _banDays;
        // Key of the player whose Ban button waits for the number of days.
        private static string _banAsk;

        /// <summary>
        /// Index 0 acts on everyone and 1 on the selection; Everyone turns the picked index into
        /// Crowd.OnlySelected.
        /// </summary>
        private static readonly string[] ScopeNames = { "All", "Selected" };
        /// <summary>
        /// The same texts as the buttons drawn after each Kit.EvenFit call, passed in ahead of the
        /// row; they must stay in step with those button labels.
        /// </summary>
        private static readonly string[] GroupButtons = { "Heal All", "Revive All", "Kill All" };
        private static readonly string[] GroupTeleports = { "Teleport All To Me", "Teleport All To Truck", "Teleport All To Extraction" };
        private static readonly string[] HeadButtons = { "Revive Here", "Teleport Death Heads To Me" };
        /// <summary>
        /// The order here is the _reviveWhere number, so it has to match the branches in
        /// PlaceAfterRevive and the entries of RevivedWhere.
        /// </summary>
        private static readonly string[] RevivePlaces = { "In Place", "Truck", "Extraction", "Me" };
        /// <summary>
        /// Log suffixes appended after the revived names, picked by _reviveWhere clamped to 0..3.
        /// </summary>
        private static readonly string[] RevivedWhere = { " in place", " at the truck", " at the extraction", " next to the host" };
        /// <summary>
        /// Narrowest unscaled width a player block may get; People fits as many blocks per row as
        /// the width allows at this size plus PersonGap.
        /// </summary>
        private const  float PersonLeast = 422f;
        private const  float PersonGap = 36f;
        /// <summary>
        /// Fraction of an open host card, after the gap, that goes to the action buttons; the
        /// toggles get what is left.
        /// </summary>
        private const  float ButtonShare = 0.56f;
        // Per-call scratch for the row grouping. People() runs every IMGUI frame while the menu is open; reusing these avoids three fresh collections per frame.
        private static readonly List<PlayerAvatar> RowNow = new List<PlayerAvatar>(8);
        /// <summary>
        /// Labels for the per-player teleport row in HostPerson, given to Kit.EvenFit before those
        /// buttons are drawn.
        /// </summary>
        private static readonly string[] Teleports = { "Teleport To Truck", "Teleport To Extraction", "Teleport To Me" };
        /// <summary>
        /// Ban lengths offered on a player's Ban button and on the Steam ID ban, in days; 0 means
        /// forever, both in the button text and in Lasting.
        /// </summary>
        private static readonly int[] BanDays = { 1, 7, 31, 0 };
        /// <summary>
        /// Parallel to TeleportScopes: sub-entry i of the Teleport bubble switches right i.
        /// </summary>
        private static readonly string[] TeleportSubs = { "Self", "Players", "Valuables" };
        private static readonly Net.Right[] TeleportScopes =
        {
            Net.Right.Access, Net.Right.Others, Net.Right.Loot
        };
        /// <summary>
        /// Scratch for whether each Teleport sub-entry is lit, refilled for every player before
        /// Kit.Unfold reads it.
        /// </summary>
        private static readonly bool[] TeleportShown = new bool[3];
        /// <summary>
        /// Parallel to StepNames: the choice index picks the step, and AmountRow finds the current
        /// step's index with Array.IndexOf.
        /// </summary>
        private static readonly int[] Steps = { 1, 5, 10, 20, 50 };
        private static readonly string[] StepNames = { "1", "5", "10", "20", "50" };

        internal override string Name { get { return "Players"; } }

        /// <summary>
        /// The order of these names is the sub number Body switches on; the last entry, Mod List,
        /// reaches the default case.
        /// </summary>
        internal override string[] Subs
        {
            get { return new[] { "Overview", "Sharing Upgrades", "Rules / Auto Revive", "Carry Player On Back", "Mod List" }; }
        }

        internal override void Body(int sub)
        {
            // Sub 0 is the overview, 1 sharing, 2 rules and revive, 3 carrying; any other number
            // shows moderation.
            switch (sub)
            {
                case 0: Hub(); return;
                case 1: Sharing(); return;
                case 2:
                    if (Bits.Host) { Rules(); Revive(); ReviveHereCard(); }
                    else OnlyHost("pl.rules.guest", "Rules / Auto Revive");
                    return;
                case 3:
                    // Carrying opens to a guest the host granted the carry right; every other
                    // host-only tab checks only Bits.Host.
                    if (Bits.Host || Rights.ICarry) Carry();
                    else OnlyHost("pl.carry.guest", "Carry Player On Back");
                    return;
                default:
                    // Moderation is watching, which anyone may do; Player Actions and Bans are the host's doing.
                    Moderation("pl");
                    if (Bits.Host) { PlayerActions("pl"); Bans("pl"); }
                    return;
            }
        }

        private static void OnlyHost(string key, string title)
        {
            // A short card holding just the host-only message, shown to a guest in place of a
            // host-only tab.
            if (Kit.Card(key, title, 1))
            {
                Bits.HostOnly();
                Kit.End();
            }
        }

        // ---- overview ----

        private static void Hub()
        {
            // The full overview: the host's Everyone card with its panel button, the player
            // blocks, then the host's Upgrade Cap card.
            List<PlayerAvatar> all = World.Everyone();
            if (Bits.Host) Everyone("pl", all, true);
            People("pl", all);
            if (Bits.Host && Kit.Card("pl.cap", "Upgrade Cap", 1)) { CapBody(); Kit.End(); }
        }

        // The overview without the full-page extras, for use outside this page.
        internal static void Overview(string at)
        {
            // The false flag leaves out the panel button and draws the Revive Here controls inside
            // the Everyone card.
            List<PlayerAvatar> all = World.Everyone();
            if (Bits.Host) Everyone(at, all, false);
            People(at, all);
        }


        // ---- everyone, host only ----

        private static void Everyone(string at, List<PlayerAvatar> all, bool full)
        {
            // When Kit.Bare returns false nothing else is drawn and End is not called, so End is
            // only reached on the drawn path.
            if (!Kit.Bare(at + ".everyone", "Everyone")) return;
            Kit.Compact = true;
            Kit.Section(Tr.T("Everyone"), Tr.F("{0} player(s)", all.Count), Kit.Amber);

            Kit.Flow(false);
            // Crowd.OnlySelected decides whether ForEach and Group act on all players or only on
            // the ticked ones.
            Crowd.OnlySelected = Kit.Choice(at + ".scope", ScopeNames, Crowd.OnlySelected ? 1 : 0) == 1;
            if (Kit.Button(at + ".selall", "Select All", Tone.Plain))
                foreach (PlayerAvatar p in all) Crowd.Select(p, true);
            if (Kit.Button(at + ".selnone", "Clear", Tone.Plain))
                Crowd.Selected.Clear();
            // One button rather than two: it collapses everyone unless everyone is already collapsed, in which case it opens them, so the same spot says both things.
            bool unfolded = all.Exists(p => !Crowd.Folded.Contains(Crowd.Key(p)));
            if (Kit.Button(at + ".fold", unfolded ? "Collapse All" : "Expand All", Tone.Plain))
            {
                // Each folded player goes into Crowd.Folded by its Crowd.Key, the same key
                // HostPerson checks to hide a card's body.
                if (unfolded) foreach (PlayerAvatar p in all) Crowd.Folded.Add(Crowd.Key(p));
                else Crowd.Folded.Clear();
            }
            // Only the full page shows the panel button, and its label follows Overlays.PanelOpen,
            // so one click opens it and the next closes it.
            if (full && Kit.Button("pl.panel", Overlays.PanelOpen ? "Close Players Panel" : "Open Players Panel", Tone.Main))
                Overlays.PanelOpen = !Overlays.PanelOpen;
            Kit.EndFlow();

            // The step chosen here is Crowd.Step, which the per-player +/− buttons and Give or
            // Remove under Give Upgrades all use.
            AmountRow(at);

            // While a Haul group teleport runs, its progress and a Cancel button replace the
            // status line; once idle, the last non-empty Haul.Status shows.
            if (Haul.Busy)
            {
                Kit.Raw(Tr.T(Haul.Label) + "  " + Haul.Done + " / " + Haul.Total, Kit.Amber, 12f, false);
                Kit.Flow(false);
                if (Kit.Button(at + ".haulstop", "Cancel", Tone.Warn)) Haul.Cancel();
                Kit.EndFlow();
            }
            else if (!string.IsNullOrEmpty(Haul.Status))
                Kit.Raw(Haul.Status, Kit.Soft, 11.5f, false);

            Kit.EvenFit(3, GroupButtons);
            // Heal gets no log text, so it is only reported with a count; Revive and Kill also
            // write the names of those affected to the action log.
            if (Kit.Button(at + ".ev.heal", "Heal All", Tone.Plain))
                ForEach(Deeds.Heal, "Healed");
            if (Kit.Button(at + ".ev.revive", "Revive All", Tone.Plain))
                ForEach(Deeds.Revive, "Revived", "revived");
            // Kill All goes through Kit.Careful, as every destructive button here does, instead of
            // a plain button.
            if (Kit.Careful(at + ".ev.kill", "Kill All", Tone.Bad))
                ForEach(Deeds.Kill, "Killed", "killed");
            Kit.EndFlow();

            Kit.EvenFit(3, GroupTeleports);
            // Group teleports go through Haul, which moves players over time and refuses to start
            // a second run while one is busy.
            if (Kit.Button(at + ".ev.me", "Teleport All To Me", Tone.Plain))
                Group(Haul.Send.ToMe);
            if (Kit.Button(at + ".ev.truck", "Teleport All To Truck", Tone.Plain))
                Group(Haul.Send.ToTruck);
            if (Kit.Button(at + ".ev.pad", "Teleport All To Extraction", Kit.GlassCyan))
                Group(Haul.Send.ToExtraction);
            Kit.EndFlow();

            // Only outside the full page; the full page has its own Revive Here card.
            if (!full)
            {
                Kit.Heading("Revive Here");
                ReviveHere(at);
            }

            Kit.Note(Tr.T("The extraction is the one picked under Level > Extraction > Points: ") + Bits.PadText + ".");

            Kit.Heading(Tr.T("Give Upgrades") + " · " + Tr.T(Crowd.Who));
            // The amount row is already drawn above, so GiveBody is told not to draw it again.
            GiveBody(at, false);
            Kit.Note("Under each player: bubbles for a player who runs this mod, ticks for a player's own other mods. Everything starts off.",
                Kit.Faint);
            Kit.Rule();
            Kit.End();
        }

        private static void People(string at, List<PlayerAvatar> all)
        {
            // Null entries are skipped throughout; if every entry is null, only a small card
            // saying nobody is here is drawn.
            int present = 0;
            foreach (PlayerAvatar p in all)
                if (p != null) present++;
            if (present == 0)
            {
                if (Kit.Card(at + ".nobody", "Player Overview", 1))
                {
                    Kit.Note("Nobody is here yet.");
                    Kit.End();
                }
                return;
            }
            if (!Kit.Bare(at + ".people", "Player Overview")) return;
            Kit.Compact = true;

            float gap = Kit.U(PersonGap);
            // Blocks per row. If Kit.U left values unchanged, a width of 900 gives (900 + 36) /
            // (422 + 36) = 2.04, so 2 per row; 1400 gives 3.13, so 3; at least one always fits.
            int per = Mathf.Max(1, Mathf.FloorToInt((Kit.W + gap) / (Kit.U(PersonLeast) + gap)));

            // RowNow gathers players and is flushed by Row each time it reaches per; the remainder
            // is flushed after the loop. Row empties it every time.
            RowNow.Clear();
            foreach (PlayerAvatar p in all)
            {
                if (p == null) continue;
                RowNow.Add(p);
                // Row reads the players from RowNow rather than from a parameter, so RowNow must
                // hold exactly the current row when it is called.
                if (RowNow.Count == per) Row(at, all, per);
            }
            if (RowNow.Count > 0) Row(at, all, per);

            Kit.End();
        }

        private static void Row(string at, List<PlayerAvatar> all, int per)
        {
            // One block per row needs no columns or dividers, just a rule under each player.
            if (per == 1) { Person(at, RowNow[0], all); Kit.Rule(); RowNow.Clear(); return; }

            // Position and width are taken before Kit.Columns moves the cursor, so the dividers
            // can be placed across the whole row afterwards.
            float top = Kit.Y, left = Kit.X, whole = Kit.W;
            Kit.Columns(per, PersonGap);
            for (int i = 0; i < RowNow.Count; i++)
            {
                if (i > 0) Kit.NextColumn();
                Person(at, RowNow[i], all);
            }
            Kit.EndColumns();

            // A rule between the columns, left out while indexing.
            if (!Kit.Indexing)
            {
                float gap = Kit.U(PersonGap);
                // Column width and divider position. With whole 900, gap 36 and per 2: col = (900
                // − 36) / 2 = 432, and the divider sits at left + 468 − 18 = left + 450, the
                // middle of the gap.
                float col = (whole - gap * (per - 1)) / per;
                // The dividers run from 8 units below the row's top to 14 units above where the
                // tallest column ended, and are never given a negative height.
                float height = Mathf.Max(0f, Kit.Y - top - Kit.U(14f));
                // Dividers are drawn only between filled columns, so a short last row with two of
                // three players gets one divider.
                for (int i = 1; i < RowNow.Count; i++)
                    Draw.Fill(new Rect(left + i * (col + gap) - gap * 0.5f, top + Kit.U(8f),
                        Mathf.Max(1f, Kit.U(1f)), height), Kit.Mist(new Color(1f, 1f, 1f, 0.12f)), 0f);
            }
            Kit.Rule();
            RowNow.Clear();
        }

        // One player's block. Status and controls are up to the host; a guest sees who is here next to them and what is allowed.
        private static void Person(string at, PlayerAvatar p, List<PlayerAvatar> all)
        {
            if (Bits.Host) HostPerson(at, p, all);
            else GuestPerson(at, p);
        }

        private static string Label(PlayerAvatar p)
        {
            // Own row gets "(you)"; otherwise the Photon master client gets "(host)". Other
            // players running this mod are also flagged after the name.
            string name = World.Name(p);
            if (World.Mine(p)) name += "  " + Tr.T("(you)");
            else
            {
                global::Photon.Realtime.Player wire = World.NetOf(p);
                if (wire != null && wire.IsMasterClient) name += "  " + Tr.T("(host)");
            }
            // Flagged with the name, so on a guest's page too.
            if (Deeds.RunsMod(p) && !World.Mine(p)) name += "  · All In One Host";
            return name;
        }

        private static int Levels(PlayerAvatar p)
        {
            // Sum of the player's levels over every upgrade in Upgrades.Names, shown in the header
            // as All Upgrades.
            int n = 0;
            foreach (string key in Upgrades.Names) n += Upgrades.Level(p, key);
            return n;
        }

        private static void Head(PlayerAvatar p)
        {
            // Header line: the label, health text and total levels, tinted by health; a flagged
            // player gets an extra line with Watchman's reason.
            Kit.Section(Label(p), Bits.HealthText(p) + "  ·  " + Tr.T("All Upgrades") + " " + Levels(p),
                Bits.HealthTint(p));
            if (Watchman.Offended(p)) Kit.Raw(Tr.T("CHEAT") + ": " + Watchman.Why(p), Kit.Bad, 11.5f, false);
        }

        private static void HostPerson(string at, PlayerAvatar p, List<PlayerAvatar> all)
        {
            // Crowd.Key identifies the player in widget ids, in Crowd.Folded and in _banAsk.
            string key = Crowd.Key(p);
            bool me = World.Mine(p);
            string name = World.Name(p);

            Head(p);

            Kit.Flow(false);
            // The open state is read before the +/− button, so a click only changes Crowd.Folded;
            // this frame still draws using the old state.
            bool wasOpen = !Crowd.Folded.Contains(key);
            if (Kit.Button(at + ".open." + key, wasOpen ? "−" : "+", Tone.Plain))
            {
                if (wasOpen) Crowd.Folded.Add(key); else Crowd.Folded.Remove(key);
            }
            bool chosen = Crowd.IsSelected(p);
            // Kit.Check returns the box's new state; a difference from the stored selection means
            // it was clicked.
            if (Kit.Check(at + ".tick." + key, "Selected", chosen) != chosen) Crowd.Select(p, !chosen);
            // Adds or removes Crowd.Step levels of each upgrade in Crowd.UpgradeSet for this one
            // player.
            if (Kit.Button(at + ".up." + key, "+" + Crowd.Step, Tone.Plain)) ChangeLevels(p, Crowd.Step);
            if (Kit.Button(at + ".down." + key, "−" + Crowd.Step, Tone.Warn)) ChangeLevels(p, -Crowd.Step);
            Kit.EndFlow();

            if (!wasOpen) return;

            // Start of the two-column body: buttons on the left, toggles on the right, both
            // starting at the same top.
            float left = Kit.X, whole = Kit.W, top = Kit.Y;
            float gap = Kit.U(14f);
            // The actions take the left share of the card, the toggles the rest beside them.
            float col = Mathf.Floor((whole - gap) * ButtonShare);

            // Kit.W is narrowed for the button grid and set back to the full width after both
            // columns are drawn.
            Kit.W = col;
            Kit.Even(2);
            if (Kit.Button(at + ".kill." + key, "Kill", Tone.Warn))
                Bits.Result(Logged(Deeds.Kill(p), me ? "killed themselves" : "killed " + name), "Killed", name);
            if (Kit.Button(at + ".rev." + key, "Revive", Tone.Plain))
                Bits.Result(Logged(Deeds.Revive(p), me ? "revived themselves" : "revived " + name), "Revived", name);
            if (Kit.Button(at + ".heal." + key, "Heal", Tone.Plain)) Bits.Result(Deeds.Heal(p), "Healed", name);
            if (Kit.Button(at + ".crown." + key, "Crown", Kit.GlassGold)) Bits.Result(Deeds.Crown(p), "Crowned", name);
            if (Kit.Careful(at + ".clear." + key, "Reset", Tone.Warn))
            {
                // Reset clears every upgrade for this player, whatever is chosen under Give
                // Upgrades.
                Upgrades.ClearAll(p, true);
                Bits.Tell("Upgrades reset:", name);
            }
            // A kick removes the player once; a ban sends them away every time they come back.
            if (!me)
            {
                if (Kit.Careful(at + ".kick." + key, "Kick", Tone.Warn))
                    Bits.Result(Logged(Features.Bans.Kick(p), "kicked " + name), "Kicked", name);
                // Only one player at a time can be asking for ban length, because _banAsk holds a
                // single key. While it matches, the Ban button is replaced by one button per
                // BanDays entry and a Cancel.
                if (_banAsk == key)
                {
                    foreach (int days in BanDays)
                    {
                        // 1 gives "1 day", 7 gives "7 days", 0 gives "Forever".
                        string text = days == 0 ? "Forever" : Tr.F(days == 1 ? "{0} day" : "{0} days", days);
                        if (Kit.Button(at + ".ban" + days + "." + key, text, Tone.Warn))
                        {
                            _banAsk = null;
                            // _banAsk is cleared before the ban, so the length buttons are gone
                            // from the next frame whatever the result.
                            Bits.Result(Logged(Features.Bans.Ban(p, days), "banned " + name + Lasting(days)), "Banned", name);
                        }
                    }
                    if (Kit.Button(at + ".bancancel." + key, "Cancel", Tone.Plain)) _banAsk = null;
                }
                else if (Kit.Button(at + ".ban." + key, "Ban", Tone.Warn))
                    _banAsk = key;
            }
            Kit.EndFlow();

            // Where the button column ended, so the row below can start under whichever column is
            // taller.
            float bottom = Kit.Y;

            // The cursor moves to the right column and back to the card's top to draw the toggles
            // beside the buttons.
            Kit.X = left + col + gap;
            Kit.W = whole - col - gap;
            Kit.Y = top;

            // Your own row changes your own switches directly; other players' toggles are held in
            // sets keyed by player through Mark.
            if (me)
            {
                // Your own toggles.
                Deeds.GodSelf = Kit.Option(at + ".god." + key, "God Mode", null, Deeds.GodSelf);
                bool unseen = Powers.MyUnseen;
                if (Kit.Option(at + ".calm." + key, "No Aggro Enemies", null, unseen) != unseen) Powers.MyUnseen = !unseen;
                bool steady = Powers.MySteady;
                if (Kit.Option(at + ".steady." + key, "No Knockdown", null, steady) != steady) Powers.MySteady = !steady;
            }
            else
            {
                Mark(at + ".god." + key, "God Mode", Deeds.Godly, p);
                Mark(at + ".calm." + key, "No Aggro Enemies", Powers.Unseen, p);
                Mark(at + ".steady." + key, "No Knockdown", Powers.Steady, p);
                Mark(at + ".loop." + key, "Kill Loop", Deeds.Looping, p, "set a kill loop on ", "took the kill loop off ");
            }

            // The wings the host has set for this player.
            int mode = TumbleWings.HostMode(p);
            if (Kit.Option(at + ".pink." + key, "Wings Pink", null, mode == 2, Hues.WingPink, "Pink") != (mode == 2))
                TumbleWings.Toggle(p, true);
            if (Kit.Option(at + ".blue." + key, "Wings Blue", null, mode == 1, Hues.WingBlue, "Blue") != (mode == 1))
                TumbleWings.Toggle(p, false);

            // God Mode needs the mod on the player's side, or God Mode Full Health.
            if (!me && !Deeds.RunsMod(p) && Deeds.In(Deeds.Godly, p) && !Opt.Team.GodTopUp.Value)
                Kit.Note("God Mode only works for players who run this mod.", Kit.Faint);

            float endHere = Kit.Y;
            Kit.X = left;
            Kit.W = whole;
            // Back to the full card width, 2 units below the taller of the two columns.
            Kit.Y = Mathf.Max(bottom, endHere) + Kit.U(2f);

            Kit.EvenFit(3, Teleports);
            if (Kit.Button(at + ".truck." + key, "Teleport To Truck", Tone.Plain))
                Bits.Result(Deeds.ToTruck(p, 0), "Teleported to the truck:", name);
            if (Kit.Button(at + ".pad." + key, "Teleport To Extraction", Kit.GlassCyan))
                Bits.Result(Deeds.ToExtraction(p, Bits.PickedPad, 0), "Teleported to", Bits.PadText);
            // Hidden on your own row; if World.Me is null the move is not tried and the result
            // reports failure.
            if (!me && Kit.Button(at + ".tome." + key, "Teleport To Me", Kit.GlassGrey))
            {
                PlayerAvatar mine = World.Me;
                Bits.Result(mine != null && Moves.Player(p, Moves.Beside(mine), mine.transform.rotation,
                    "to the host", true), "Teleported", name);
            }
            Kit.EndFlow();

            // Permissions draws nothing unless the player has an account id and either runs this
            // mod or shows other mods.
            if (!me) Permissions(at, p);

            // One player is not a destination: "To Me" already covers moving to the host.
            if (!me && all.Count > 2)
            {
                Kit.Heading("Teleport To Player");
                Kit.Flow(false);
                foreach (PlayerAvatar other in all)
                {
                    if (other == null || other == p) continue;
                    // Each button moves this player next to the named player, facing the same way.
                    if (Kit.Button(at + ".to." + key + "." + Crowd.Key(other), World.Name(other), Tone.Plain, "Me"))
                        Bits.Result(Moves.Player(p, Moves.Beside(other), other.transform.rotation,
                            "to player", true), "Teleported", name);
                }
                Kit.EndFlow();
            }
        }

        // A toggle held for another player, logged when log texts are given.
        private static void Mark(string key, string label, HashSet<string> set, PlayerAvatar p,
            string logOn = null, string logOff = null)
        {
            // on is the state before the click, so a click that turns it off logs logOff. For
            // example, with the loop set, unticking Kill Loop logs "took the kill loop off" plus
            // the name.
            bool on = Deeds.In(set, p);
            if (Kit.Option(key, label, null, on) == on) return;
            Deeds.Flip(set, p);
            if (logOn != null)
                Features.ActionLog.Add(Features.ActionLog.HostName + " " + (on ? logOff : logOn) + World.Name(p));
        }

        private static string Lasting(int days)
        {
            // 1 gives " for 1 day", 0 gives " forever" and 7 gives " for 7 days", appended to ban
            // log lines.
            return days == 1 ? " for 1 day" : days == 0 ? " forever" : " for " + days + " days";
        }

        private static bool Logged(bool ok, string what)
        {
            // Passes the result through unchanged, so it can wrap an action inside Bits.Result.
            if (ok) Features.ActionLog.Add(Features.ActionLog.HostName + " " + what);
            return ok;
        }

        // A negative amount takes levels off.
        private static void ChangeLevels(PlayerAvatar p, int amount)
        {
            // Every chosen upgrade is tried even after one fails; the result is true only if each
            // Give returned true, and stays true when no upgrade is chosen.
            bool all = true;
            foreach (string key in Crowd.UpgradeSet()) all &= Upgrades.Give(p, key, amount, true);
            Bits.Result(all, amount > 0 ? "Upgraded" : "Downgraded", World.Name(p));
        }

        // Rights for a player who runs this mod, and a way to allow a player's own mods. Off until the host turns one on.
        private static void Permissions(string at, PlayerAvatar p)
        {
            // Rights and mod permissions are stored by account id, so a player without one gets no
            // Permissions section.
            string account = World.Id(p);
            if (string.IsNullOrEmpty(account)) return;
            string key = Crowd.Key(p);
            bool ours = Deeds.RunsMod(p);
            List<string> others = ModList.OthersOf(p);
            if (!ours && others.Count == 0) return;

            Kit.Heading("Permissions");
            if (ours)
            {
                Right held = Rights.Of(account);
                // Full Access lights every bubble below, even where that bit is not set on its
                // own.
                bool full = (held & Right.Full) != 0;

                // A bubble lights while its right applies, also where Full Access gives it.
                Kit.Flow(false);
                Bubble(at + ".ful." + key, "Full Access", p, Right.Full, full, Kit.GlassGold);
                Bubble(at + ".pil." + key, "Ghost Pilot", p, Right.Pilot, full || (held & Right.Pilot) != 0, Kit.GlassViolet);
                Bubble(at + ".car." + key, "Carry", p, Right.Carry, full || (held & Right.Carry) != 0, Kit.GlassGreen);
                Kit.EndFlow();
                bool tele = full || (held & Right.Teleport) != 0;
                // Each sub-entry is lit by Full Access or by its own scope bit.
                for (int i = 0; i < TeleportScopes.Length; i++) TeleportShown[i] = full || (held & TeleportScopes[i]) != 0;
                int chosen;
                // chosen is the index of a clicked sub-entry, or negative when none was clicked;
                // on is the parent's new state.
                bool on = Kit.Unfold(at + ".tp." + key, "Teleport", tele, Kit.GlassCyan, TeleportSubs, TeleportShown, Kit.GlassCyan, out chosen);
                // The parent switches all of it, a sub the one scope.
                if (on != tele) Rights.Set(p, Right.Teleport, on);
                else if (chosen >= 0) Rights.Set(p, TeleportScopes[chosen], !TeleportShown[chosen]);
                Kit.Flow(false);
                Bubble(at + ".spn." + key, "Spawn", p, Right.Spawn, full || (held & Right.Spawn) != 0, Kit.GlassBlue);
                Bubble(at + ".grev." + key, "Revive", p, Right.Revive, full || (held & Right.Revive) != 0, Hues.Help);
                Bubble(at + ".win." + key, "Wings", p, Right.Wings, full || (held & Right.Wings) != 0, Hues.WingPink);
                Bubble(at + ".kil." + key, "Kill", p, Right.Kill, full || (held & Right.Kill) != 0, Kit.GlassRed);
                Bubble(at + ".gban." + key, "Ban (max 1 day)", p, Right.Ban, full || (held & Right.Ban) != 0, Kit.GlassOrange);
                Kit.EndFlow();
            }

            if (others.Count == 0) return;
            // Their own mods are allowed per account; the Allow Spawn, Teleport and Revive
            // switches only show once this is on.
            bool allowed = Rights.TheirMods.Contains(account);
            Kit.Flow(false);
            if (Kit.Check(at + ".mods." + key, "Allow Their Mods", allowed) != allowed)
                Rights.SetTheirs(p, Rights.TheirMods, "their own mods", !allowed);
            // Hover preview with every mod on its own line.
            Kit.NamesHint(at + ".modnames." + key, Tr.F("Mods: {0}", others.Count), others);
            Kit.EndFlow();
            if (!allowed) return;

            // Teleport is left out for a player who runs this mod: the Teleport bubble above covers it.
            Kit.Checks(3);
            Theirs(at + ".tsp." + key, "Allow Spawn", p, Rights.TheirSpawn, "to spawn with their own mods");
            if (!ours) Theirs(at + ".ttp." + key, "Allow Teleport", p, Rights.TheirTeleport, "to teleport themselves with their own mods");
            Theirs(at + ".trv." + key, "Allow Revive", p, Rights.TheirRevive, "to revive with their own mods");
            Kit.EndChecks();
        }

        // One right as a coloured bubble and its name. Turning it off always takes it back.
        private static void Bubble(string key, string label, PlayerAvatar p, Right right, bool shown, Color colour)
        {
            // The shown state may come from Full Access, so turning a lit bubble off asks
            // Rights.Set to clear that right.
            if (Kit.Swatch(key, label, shown, colour) != shown) Rights.Set(p, right, !shown);
        }

        // The same switch for one thing a player may do with their own mods.
        private static void Theirs(string key, string label, PlayerAvatar p, HashSet<string> set, string what)
        {
            // The set holds account ids, so the switch follows the account rather than the avatar.
            bool was = set.Contains(World.Id(p));
            if (Kit.Check(key, label, was) != was) Rights.SetTheirs(p, set, what, !was);
        }

        private static void GuestPerson(string at, PlayerAvatar p)
        {
            // The account id keys this row's widgets and names the target in every request sent to
            // the host.
            string account = World.Id(p);
            Head(p);
            // Your own row is only the header; there is nothing to do to yourself from here.
            if (World.Mine(p)) return;

            string name = World.Name(p);
            global::Photon.Realtime.Player wire = World.NetOf(p);
            // The host is never offered as a target for moving, kicking, banning or killing.
            bool host = wire != null && wire.IsMasterClient;
            bool dead = World.Dead(p);
            Kit.Even(2);
            if (Rights.HostRuns)
            {
                // Asked of the host, who does the move.
                if (Kit.Button(at + ".go." + account, "Teleport To Player", Tone.Plain))
                    MePage.Asked(Net.Asks.Send(Deed.MeFriend, account));
            }
            else if (Opt.Room.SelfTeleport.Value && Kit.Button(at + ".go." + account, "Teleport To Player", Tone.Plain))
                Bits.Result(Moves.MyselfTo(p), "Teleported to", name);
            // Moving someone else needs the host's allowance.
            if (Rights.IOthers && !host)
            {
                if (Kit.Button(at + ".fetch." + account, "Teleport To Me", Kit.GlassGrey))
                    MePage.Asked(Net.Asks.Send(Deed.Fetch, account));
                if (Kit.Button(at + ".truck." + account, "Teleport To Truck", Tone.Plain))
                    MePage.Asked(Net.Asks.Send(Deed.FriendTruck, account));
                if (Kit.Button(at + ".pad." + account, "Teleport To Extraction", Kit.GlassCyan))
                    MePage.Asked(Net.Asks.Send(Deed.FriendPad, account, Bits.PadPick));
            }
            // Revive shows only while the player is dead, and Kill only while they are alive and
            // the host runs this mod.
            if (Rights.IRevive && dead && Kit.Button(at + ".rev." + account, "Revive", Tone.Plain))
                MePage.Asked(Net.Asks.Send(Deed.RaiseFriend, account));
            // Kicking needs the Full right; banning needs the Ban right and is offered only for
            // one day.
            if (Rights.IFull && !host && Kit.Careful(at + ".kick." + account, "Kick", Tone.Warn))
                MePage.Asked(Net.Asks.Send(Deed.Boot, account));
            if (Rights.IBan && !host && Kit.Careful(at + ".ban." + account, "Ban (1 day)", Tone.Warn))
                MePage.Asked(Net.Asks.Send(Deed.Exile, account));
            if (Rights.HostRuns && Rights.IKill && !host && !dead && Kit.Button(at + ".kill." + account, "Kill", Tone.Warn))
                MePage.Asked(Net.Asks.Send(Deed.Slay, account));
            Kit.EndFlow();

            if (Rights.HostRuns && Rights.IWings)
            {
                // SentTo returns the colour this guest last sent, 2 pink and 1 blue, read the same
                // way as HostMode.
                int sent = TumbleWings.SentTo(p);
                if (Kit.Option(at + ".pink." + account, "Wings Pink", null, sent == 2, Hues.WingPink, "Pink") != (sent == 2))
                    TumbleWings.Send(p, true);
                if (Kit.Option(at + ".blue." + account, "Wings Blue", null, sent == 1, Hues.WingBlue, "Blue") != (sent == 1))
                    TumbleWings.Send(p, false);
            }
        }

        // ---- player actions ----

        // What was done to and by players, newest first, until the host clears it.
        internal static void PlayerActions(string at)
        {
            // Host only, even when called from outside this page.
            if (!Bits.Host) return;
            if (!Kit.Card(at + ".actlog", "Player Actions")) return;
            List<Features.ActionLog.Line> lines = Features.ActionLog.Lines;
            if (lines.Count == 0)
                Kit.Note("Nothing yet. Kills, throws, allowed requests, the truck start, bans, kicks and revives show up here.");
            // Read from the end of Lines so the newest entry is drawn first.
            for (int i = lines.Count - 1; i >= 0; i--)
                Kit.Raw(lines[i].Shown, Kit.Soft, 11.5f, false);
            if (lines.Count > 0)
            {
                Kit.Flow(false);
                if (Kit.Button(at + ".actclear", "Clear", Tone.Plain)) Features.ActionLog.Clear();
                Kit.EndFlow();
            }
            Kit.End();
        }

        // ---- everyone: helpers ----

        private static void Group(Haul.Send where)
        {
            // With the Selected scope and nobody ticked there is nothing to move, so it says so
            // instead of starting a Haul.
            if (Crowd.OnlySelected && Crowd.Targets().Count == 0)
            {
                Bits.Tell("Select at least one player first.");
                return;
            }
            if (Haul.Busy)
            {
                Bits.Tell("Another teleport is still running.");
                return;
            }
            Haul.Players(where, Bits.PickedPad, Crowd.OnlyList());
        }

        private static void ForEach(Func<PlayerAvatar, bool> act, string verb, string logged = null)
        {
            // Crowd.Targets follows the scope; with Selected and an empty selection it stops with
            // a hint.
            List<PlayerAvatar> all = Crowd.Targets();
            if (Crowd.OnlySelected && all.Count == 0)
            {
                Bits.Tell("Select at least one player first.");
                return;
            }
            int done = 0;
            // Logged by name only when the caller gives a log text.
            StringBuilder names = logged != null ? new StringBuilder() : null;
            foreach (PlayerAvatar p in all)
            {
                // Null players and failed actions are skipped, so done counts only successes.
                if (p == null || !act(p)) continue;
                done++;
                // Names are joined with commas, and your own avatar is logged as "themselves". For
                // example, if two of three revives succeed, the log reads HostName, " revived ",
                // then the two names.
                if (names != null) names.Append(names.Length > 0 ? ", " : "").Append(World.Mine(p) ? "themselves" : World.Name(p));
            }
            if (names != null && done > 0)
                Features.ActionLog.Add(Features.ActionLog.HostName + " " + logged + " " + names);
            // The count is reported even when it is 0, for example when every action failed.
            Bits.Tell(verb, Tr.F("{0} player(s)", done));
        }

        // ---- upgrades ----

        internal static void AmountRow(string at)
        {
            Kit.Flow(false);
            Kit.Words("Amount", Kit.Soft);
            // pick is −1 when Crowd.Step was typed and is not one of the five steps, for example
            // 37.
            int pick = Array.IndexOf(Steps, Crowd.Step);
            int chosen = Kit.Choice(at + ".step", StepNames, pick);
            if (chosen != pick && chosen >= 0)
            {
                Crowd.Step = Steps[chosen];
                // Bits.Retype gets the same id the number field below uses, before that field
                // reads the new step.
                Bits.Retype(at + ".step");
            }
            // A typed amount too, for amounts that are not one of the five steps.
            Crowd.Step = Bits.Number(at + ".step", Crowd.Step, 1, 999, 60f);
            Kit.EndFlow();
        }

        private static void ReviveAt()
        {
            // Only targets that are dead and whose revive succeeds are counted, logged and moved.
            List<PlayerAvatar> all = Crowd.Targets();
            PlayerAvatar me = World.Me;
            int done = 0;
            StringBuilder names = new StringBuilder();
            foreach (PlayerAvatar p in all)
            {
                if (p == null || !World.Dead(p) || !Deeds.Revive(p)) continue;
                done++;
                names.Append(names.Length > 0 ? ", " : "").Append(p == me ? "themselves" : World.Name(p));
                // The move waits a moment for the revive to land.
                Features.Flags.Excuse(p, 4f);
                // In place needs no move; any other place starts a coroutine that moves the player
                // after the revive.
                if (_reviveWhere != 0) Moves.Run(PlaceAfterRevive(p, _reviveWhere, Bits.PickedPad, me));
            }
            if (done > 0)
                Features.ActionLog.Add(Features.ActionLog.HostName + " revived " + names + RevivedWhere[Mathf.Clamp(_reviveWhere, 0, 3)]);
            Bits.Tell("Revived", Tr.F("{0} player(s)", done));
        }

        private static IEnumerator PlaceAfterRevive(PlayerAvatar p, int where, ExtractionPoint pad, PlayerAvatar me)
        {
            // Waits 0.4 seconds, then gives up if the player is gone or still dead.
            yield return new WaitForSeconds(0.4f);
            if (p == null || World.Dead(p)) yield break;
            if (where == 1) Deeds.ToTruck(p, 0);
            else if (where == 2) Deeds.ToExtraction(p, pad, 0);
            else if (where == 3 && me != null && p != me)
                Moves.Player(p, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "revive at the host", true);
        }

        // What Give Upgrades gives, or takes with Remove.
        private static void GiveBody(string at, bool withAmount)
        {
            Kit.Flow(false);
            // Turning Multi-Select off empties Crowd.Chosen, so the single pick alone decides what
            // is given.
            bool several = Kit.Check(at + ".several", "Multi-Select", Crowd.Several);
            if (several != Crowd.Several)
            {
                Crowd.Several = several;
                if (!several) Crowd.Chosen.Clear();
            }
            if (Crowd.Several)
            {
                if (Kit.Button(at + ".upall", "Select All", Tone.Plain))
                    foreach (string key in Upgrades.Names) Crowd.Chosen.Add(key);
                if (Kit.Button(at + ".upnone", "Clear", Tone.Plain)) Crowd.Chosen.Clear();
            }
            Kit.EndFlow();

            if (Crowd.Several)
            {
                Kit.Flow(false);
                foreach (string key in Upgrades.Names)
                {
                    // Each upgrade's swatch toggles its key in Crowd.Chosen.
                    bool was = Crowd.Chosen.Contains(key);
                    Color colour = Hues.Upgrade(key);
                    // Toggled, with its upgrade's colour and picture.
                    if (Kit.Swatch(at + ".up." + key, Upgrades.Title(key), was, colour, Upgrades.Picture(key, colour)) != was)
                    {
                        if (was) Crowd.Chosen.Remove(key); else Crowd.Chosen.Add(key);
                    }
                }
                Kit.EndFlow();
            }
            else
            {
                // Titles are rebuilt each frame in Upgrades.Names order, so Crowd.Pick is an index
                // into that list.
                string[] titles = new string[Upgrades.Names.Length];
                for (int i = 0; i < titles.Length; i++) titles[i] = Upgrades.Title(Upgrades.Names[i]);
                Crowd.Pick = Kit.Choice(at + ".pick", titles, Crowd.Pick);
            }

            if (withAmount) AmountRow(at);

            Kit.Flow(false);
            if (Kit.Button(at + ".give.yes", "Give", Tone.Main))
                ForEach(p => GiveSet(p, Crowd.Step), "Upgraded");
            if (Kit.Button(at + ".give.no", "Remove", Tone.Warn))
                ForEach(p => GiveSet(p, -Crowd.Step), "Downgraded");
            if (Kit.Careful(at + ".give.reset", "Reset Upgrades", Tone.Warn))
                ForEach(p => { Upgrades.ClearAll(p, true); return true; }, "Reset");
            Kit.EndFlow();
        }

        private static bool GiveSet(PlayerAvatar p, int amount)
        {
            bool all = true;
            List<string> keys = Crowd.UpgradeSet();
            // With no upgrade chosen this returns false, so ForEach counts no player as done.
            if (keys.Count == 0) return false;
            foreach (string key in keys) all &= Upgrades.Give(p, key, amount, true);
            return all;
        }

        // ---- bans ----

        // The live ban list, and banning by Steam ID.
        internal static void Bans(string at)
        {
            // The card's title carries the number of bans.
            if (!Kit.Card(at + ".bans", Tr.T("Bans") + " (" + Features.Bans.List.Count + ")", 1)) return;
            Kit.Note("A banned player is sent away every time they come back. The list is saved, so it lasts after a restart.");
            // Iterates a copy because Unban removes entries from Features.Bans.List during the
            // loop.
            foreach (Features.Bans.Entry e in new List<Features.Bans.Entry>(Features.Bans.List))
            {
                // A timed ban shows its Unix end time in local time as day, short month and
                // 24-hour time; a lasting one shows forever.
                string left = !e.Lasting ? Tr.T("until") + " " +
                    DateTimeOffset.FromUnixTimeSeconds(e.Until).ToLocalTime().ToString("d MMM, HH:mm", CultureInfo.InvariantCulture) : Tr.T("forever");
                Kit.Info(e.Name, left, "Bans");
                Kit.Flow(false);
                if (Kit.Button(at + ".unban." + e.Id, "Unban", Tone.Plain))
                {
                    Features.Bans.Lift(e.Id);
                    Bits.Tell("Unbanned", e.Name);
                }
                Kit.EndFlow();
            }
            Kit.Flow(false);
            if (Features.Bans.List.Count > 0 && Kit.Careful(at + ".unbanall", "Unban All", Tone.Warn))
            {
                Features.Bans.LiftAll();
                Bits.Tell("The ban list is empty.");
            }
            Kit.EndFlow();

            Kit.Heading("Ban By Steam ID");
            Kit.Flow(false);
            _banId = Kit.Field(at + ".banid", _banId, "Steam ID", 200f);
            _banDays = Kit.Choice(at + ".bandays", new[] { "1 day", "7 days", "31 days", "Forever" }, _banDays);
            if (Kit.Button(at + ".banid.go", "Ban", Tone.Warn))
            {
                // The trimmed text must be at least 5 characters and parse as an unsigned 64-bit
                // number.
                string raw = (_banId ?? "").Trim();
                ulong id;
                if (raw.Length < 5 || !ulong.TryParse(raw, out id))
                    Bits.Tell("Type a Steam ID (only digits).");
                else
                {
                    // The index is clamped, so an out-of-range choice still maps to one of the
                    // four lengths.
                    int days = BanDays[Mathf.Clamp(_banDays, 0, BanDays.Length - 1)];
                    // A player who is in the room is banned through their avatar; otherwise the id
                    // is banned, with the raw text used as both id and name.
                    PlayerAvatar here = World.ById(raw);
                    if (here != null) Features.Bans.Ban(here, days);
                    else Features.Bans.BanId(raw, raw, days);
                    Features.ActionLog.Add(Features.ActionLog.HostName + " banned " +
                        (here != null ? World.Name(here) + " (" + raw + ")" : raw) + Lasting(days));
                    Bits.Tell("Banned", raw);
                    // The field is emptied only after a ban; a rejected entry stays for
                    // correcting.
                    _banId = "";
                }
            }
            Kit.EndFlow();
            Kit.End();
        }

        // Upgrade sharing: the switch, the amount, give and take buttons and the upgrades that are never shared.
        private static void Sharing()
        {
            if (!Kit.Card("pl.sharing", "Sharing Upgrades")) return;
            // A guest gets a read-only list of each player's upgrades with level above 0.
            if (!Bits.Host)
            {
                // A guest sees what every player has, but cannot change it.
                Kit.Note("What every player has now. Only the host can change it.");
                foreach (PlayerAvatar p in World.Everyone())
                {
                    List<string> have = new List<string>();
                    foreach (string key in Upgrades.Names)
                    {
                        int lvl = Upgrades.Level(p, key);
                        if (lvl > 0) have.Add(Upgrades.Title(key) + " " + lvl);
                    }
                    Kit.Raw(World.Name(p), Kit.Body, 12.5f, true);
                    Kit.Raw(have.Count == 0 ? Tr.T("none") : string.Join(", ", have), Kit.Soft, 11.5f, false);
                }
                Kit.End();
                return;
            }
            Bits.Flag(Opt.Team.Sharing, "Enabled", "An upgrade one player gets is given to every other player too. Do not use it next to another upgrade sharing mod.");
            Bits.Slide(Opt.Team.UpgradeAmount, "Amount", 1, 1000);
            // The same upgrade set Give Upgrades uses; its count shows on Give To All.
            List<string> keys = Crowd.UpgradeSet();

            Kit.Flow(false);
            // Give To All ignores the scope and counts every player, whether each Give succeeded
            // or not.
            if (Kit.Button("pl.sh.all", Tr.F("Give To All ({0})", keys.Count), Tone.Plain))
            {
                int done = 0;
                foreach (PlayerAvatar p in World.Everyone())
                {
                    foreach (string key in keys) Upgrades.Give(p, key, Opt.Team.UpgradeAmount.Value, true);
                    done++;
                }
                Bits.Tell("Upgraded", Tr.F("{0} player(s)", done));
            }
            if (Kit.Button("pl.sh.give", "Give Selected", Tone.Plain))
                ForEach(p => GiveSet(p, Opt.Team.UpgradeAmount.Value), "Upgraded");
            if (Kit.Button("pl.sh.take", "Remove Selected", Tone.Warn))
                ForEach(p => GiveSet(p, -Opt.Team.UpgradeAmount.Value), "Downgraded");
            Kit.EndFlow();

            Kit.Flow(false);
            // All Upgrades gives every upgrade the slider amount, not just the chosen set.
            if (Kit.Button("pl.sh.max", Tr.T("All Upgrades") + " +" + Opt.Team.UpgradeAmount.Value, Tone.Plain))
                ForEach(p => Upgrades.GiveAll(p, Opt.Team.UpgradeAmount.Value, true), "Upgraded");
            if (Kit.Careful("pl.sh.reset", "Reset Upgrades", Tone.Warn))
                ForEach(p => { Upgrades.ClearAll(p, true); return true; }, "Reset");
            Kit.EndFlow();

            Kit.Note(Tr.T("The buttons use the upgrades chosen under Give Upgrades and act on ") + Tr.T(Crowd.Who) + ".");

            Kit.Heading("Individual Upgrades");
            Kit.Note("Ticked upgrades are never shared: every player keeps their own level.");
            Kit.Checks(2);
            foreach (string key in Upgrades.Names)
            {
                bool skip = Upgrades.Skipped(key);
                // A ticked upgrade is marked skipped, which the note above describes as never
                // shared.
                if (Kit.Check("pl.skip." + key, Upgrades.Title(key), skip) != skip) Upgrades.SetSkipped(key, !skip);
            }
            Kit.EndChecks();
            Kit.End();
        }

        // ---- cheat cap, host only ----

        // The general max level, and one slider per upgrade.
        private static void CapBody()
        {
            Bits.Flag(Opt.Team.CapOn, "Enabled", "The host holds every player at the limits below, with or without this mod.");
            // Slider value 0 is shown as no limit; any other value is the number itself.
            Bits.Slide(Opt.Team.CapLevel, "Max Level", 0, 100, n => n == 0 ? Tr.T("no limit") : n.ToString(CultureInfo.InvariantCulture));
            // The per-upgrade limits are only shown while the cap is on.
            if (!Opt.Team.CapOn.Value) return;
            Kit.Heading("Per Upgrade");
            foreach (string key in Upgrades.Names)
            {
                int value = Upgrades.Limit(key);
                // Each upgrade has its own limit, also 0 for no limit, written only when the
                // slider moves.
                int next = Kit.Slider("pl.cap." + key, Upgrades.Title(key), value, 0, 100, n => n == 0 ? Tr.T("no limit") : n.ToString(CultureInfo.InvariantCulture));
                if (next != value) Upgrades.SetLimit(key, next);
            }
        }

        // ---- rules and auto revive (host only) ----

        private static void Rules()
        {
            if (!Kit.Card("pl.rules", "Rules")) return;
            Bits.Flag(Opt.Team.LeaverLoot, "Leaver Loot To Truck", "What a player held when they dropped out is set down at the truck.");
            Kit.End();
        }

        // Carrying, which lifts a player onto someone's back. The host sets it up; a guest the host allowed gets the keys.
        private static void Carry()
        {
            // Draws nothing for a guest without the carry right.
            if (!Bits.Host && !Rights.ICarry) return;
            if (!Kit.Card("pl.carry", "Carry Player On Back")) return;
            // Only the host sets the switch, rider count and height; the hold time and keys below
            // are drawn for the allowed guest too.
            if (Bits.Host)
            {
                Bits.Flag(Opt.Team.Carry, "Enabled", "A player lifts another player, standing or lying, or a death head onto their back with the carry key.");
                Bits.Slide(Opt.Team.CarryMax, "Max Riders", 1, 20);
                Bits.Slide(Opt.Team.CarryHeight, "Height", 0.6f, 3f, 0.05f, "0.00");
                Kit.Raw(Features.CarryOnBack.Summary(), Kit.Soft, 11.5f, false);
            }
            else Kit.Note("The host allowed you to carry players.");
            Bits.Slide(Opt.Team.CarryHold, "Hold Time", 0f, 3f, 0.1f, "0.0");
            Bits.KeyRow(Opt.Team.CarryKey, "Carry Key");
            Bits.KeyRow(Opt.Team.CarryLockKey, "Lock Key");
            Bits.KeyRow(Opt.Team.RideKey, "Ride Key");
            // The note shows the keys currently bound, so it follows any change made in the key
            // rows above.
            Kit.Note(Tr.F("{0}: free lift, the rider may jump off.   {1}: locked lift, the rider stays on until set down.",
                Opt.Team.CarryKey.Value, Opt.Team.CarryLockKey.Value));
            Kit.End();
        }

        private static void Revive()
        {
            // Auto Revive settings in their own card; ReviveBody alone is for a tab with its own
            // card.
            if (!Kit.Card("pl.revive", "Auto Revive")) return;
            ReviveBody();
            Kit.End();
        }
        private static void ReviveHereCard()
        {
            if (!Kit.Card("pl.revivehere", "Revive Here")) return;
            ReviveHere("pl");
            Kit.Note(Tr.T("The extraction is the one picked under Level > Extraction > Points: ") + Bits.PadText + ".");
            Kit.End();
        }
        private static void ReviveHere(string at)
        {
            // The place is kept in a static field, so every Revive Here copy shows and uses the
            // same choice.
            _reviveWhere = Kit.Choice(at + ".where", RevivePlaces, _reviveWhere);
            Kit.EvenFit(2, HeadButtons);
            if (Kit.Button(at + ".revhere", "Revive Here", Tone.Plain)) ReviveAt();
            if (Kit.Button(at + ".heads", "Teleport Death Heads To Me", Tone.Plain))
            {
                PlayerAvatar me = World.Me;
                // Heads are gathered 2 units in front of the host, and the returned count is
                // reported.
                if (me != null) Bits.Tell("Heads teleported:", Deeds.GatherHeads(me.transform.position + me.transform.forward * 2f).ToString(CultureInfo.InvariantCulture));
            }
            Kit.EndFlow();
        }

        // Without the card, for a tab that opened its own.
        internal static void ReviveBody()
        {
            Bits.Flag(Opt.Team.Revive, "Enabled", "Dead players come back by themselves after the delay.");

            Kit.Note("Where a revived player comes back.");
            // pick is −1 when the stored place is not in Opt.Team.RevivePlaces; the choice then
            // shows the first entry, and if it returns that index, which differs from −1, the
            // first entry is written back.
            int pick = Array.IndexOf(Opt.Team.RevivePlaces, Opt.Team.RevivePlace.Value);
            int next = Kit.Choice("pl.rev.place", new[] { "In Place", "Truck", "Extraction", "Host" }, Mathf.Max(0, pick));

            if (next != pick && next >= 0) Opt.Team.RevivePlace.Value = Opt.Team.RevivePlaces[next];

            Bits.Slide(Opt.Team.ReviveDelay, "Delay", 1f, 60f, 1f, "0");

            // The flat amount of health only matters when percentages are off.
            if (!Opt.Team.ReviveByPercent.Value)
                Bits.Slide(Opt.Team.ReviveHealth, "Come Back With Health", 1, 500);

            Bits.Flag(Opt.Team.ReviveByPercent, "Use Percent", "A revived player gets a share of their own maximum health.");

            if (Opt.Team.ReviveByPercent.Value) Bits.Slide(Opt.Team.RevivePercent, "Percent", 1, 100, n => n + " %");

            Bits.Flag(Opt.Team.ReviveSpots, "Manual Revive Spots", "A death head that gets put on one of these places gets revived.");

            // The four spot switches show only while manual revive spots are on.
            if (Opt.Team.ReviveSpots.Value)
            {
                Kit.Flow(false);
                Bits.Tick(Opt.Team.SpotTruck, "Truck");
                Bits.Tick(Opt.Team.SpotExtraction, "Extraction");
                Bits.Tick(Opt.Team.SpotCart, "Cart");
                Bits.Tick(Opt.Team.SpotHost, "Host");
                Kit.EndFlow();
            }
        }

        // ---- moderation ----

        // Everyone's mod list, with the version for players who run this mod; then the host's anti-cheat, voice monitor and the per-player volume.
        internal static void Moderation(string at)
        {
            if (Kit.Card(at + ".mods", "Mod List"))
            {
                // Anyone may share their own mod list; only a player's name, version and mods are
                // drawn here.
                Bits.Flag(Opt.Team.ShareMods, "Share My Mod List", Tr.T("Other players with this mod see the names of your mods. They always see that you run ") + "All In One Host.");
                foreach (ModList.Person p in ModList.Everyone())
                {
                    // Players running this mod show its version and are drawn in the good colour.
                    Kit.Raw(p.Name + (p.RunsUs ? "  · All In One Host " + p.Version : ""), p.RunsUs ? Kit.Good : Kit.Body, 12.5f, true);
                    List<string> names = ModList.AllNames(p);
                    Kit.Raw(names.Count == 0 ? Tr.T("No mods seen.") : string.Join(", ", names.ToArray()), Kit.Soft, 11.5f, false);
                }
                Kit.End();
            }

            // Host only.
            if (Bits.Host && Kit.Card(at + ".cheat", "Anti-Cheat"))
            {
                Bits.Flag(Opt.Team.AntiCheat, "Enabled", "A player whose mod list holds one of the words below gets a mark. Only for you to see; nobody is kicked.");
                Bits.Flag(Opt.Team.AntiCheatNotify, "Notify", "A message when a player gets a mark.");
                // The words are written back only when the field's text changed.
                string words = Kit.Field(at + ".words", Opt.Team.MarkWords.Value, "words, comma separated");
                if (words != Opt.Team.MarkWords.Value) Opt.Team.MarkWords.Value = words;
                // One line per mark.
                foreach (Features.Flags.Line l in Features.Flags.Lines)
                    Kit.Raw(l.Name + ": " + l.What + (l.Times > 1 ? "  ×" + l.Times : ""), Kit.Amber, 11.5f, false);
                Kit.Flow(false);
                if (Kit.Button(at + ".flagclear", "Clear", Tone.Plain))
                {
                    Features.Flags.Wipe();
                    Bits.Tell("Marks cleared.");
                }
                Kit.EndFlow();
                // The kill loop interval sits in the host's anti-cheat card.
                Bits.Slide(Opt.Team.KillLoopStep, "Kill Loop Interval", 0.5f, 30f, 0.5f, "0.0");
                Kit.End();
            }

            if (Bits.Host && Kit.Card(at + ".voice", "Voice Monitor"))
            {
                Bits.Flag(Opt.Team.LoudnessWatch, "Enabled", "Measures how loud each player is, to spot soundboards and shouting.");
                if (Opt.Team.LoudnessWatch.Value)
                {
                    Bits.Slide(Opt.Team.VoiceLoud, "Loud Threshold", 0.05f, 1f, 0.01f, "0.00");
                    // Stamped with the current unscaled time every frame this list is drawn.
                    Voices.PanelOpenAt = Time.unscaledTime;
                    foreach (KeyValuePair<string, Voices.Loudness> entry in Voices.Loud)
                    {
                        Voices.Loudness loud = entry.Value;
                        // A player is hot when their peak reaches the threshold, which colours
                        // both the bar and the peak line.
                        bool hot = loud.Peak >= Opt.Team.VoiceLoud.Value;
                        // Level times four, so a level of 0.25 fills the bar.
                        Bits.Bar(loud.Name, loud.Level * 4f, hot ? Kit.Bad : Kit.Good);
                        Kit.Raw(Tr.T("Peak") + " " + loud.Peak.ToString("0.00", CultureInfo.InvariantCulture) +
                            (loud.LoudFor > 0f ? "   " + Tr.T("loud for") + " " + loud.LoudFor.ToString("0.0", CultureInfo.InvariantCulture) + " s" : ""),
                            hot ? Kit.Bad : Kit.Soft, 11f, false);
                    }
                    Kit.Flow(false);
                    if (Kit.Button(at + ".peaks", "Reset Peaks", Tone.Plain)) Voices.ClearPeaks();
                    Kit.EndFlow();
                }
                Kit.End();
            }

            if (!Kit.Card(at + ".volume", "Player Volume")) return;
            Kit.Note(Bits.Host ? "Volume, mute and noise filter per player, for everybody in the lobby." : "Volume, mute and noise filter per player, only on your own PC.");
            foreach (PlayerAvatar p in World.Everyone())
            {
                // Your own voice and players without an account id are skipped; choices are kept
                // per account.
                if (p == null || World.Mine(p)) continue;
                string account = World.Id(p);
                if (string.IsNullOrEmpty(account)) continue;
                // A player with no stored choice gets a new default Choice.
                Voices.Choice choice = Voices.Of(account) ?? new Voices.Choice();
                string name = World.Name(p);
                // While the slider is held the value is passed as a drag; once it is let go the last value is written once more.
                int percent = Kit.Slider(at + ".vol." + account, name, choice.Percent, 0, 200, n => n + " %");
                bool drag = Kit.Held(at + ".vol." + account);
                Kit.Flow(false);
                bool quiet = Kit.Check(at + ".mute." + account, "Mute", choice.Silenced);
                bool clean = Kit.Check(at + ".clean." + account, "Noise Filter", choice.Cleaned);
                bool reset = Kit.Button(at + ".volreset." + account, "Reset", Tone.Plain);
                Kit.EndFlow();
                // Reset writes 100 percent, unmuted and unfiltered.
                if (reset) Voices.Set(account, 100, false, false, name, false);
                else if (percent != choice.Percent || quiet != choice.Silenced || clean != choice.Cleaned || (!drag && Kit.LetGo(at + ".vol." + account)))
                    Voices.Set(account, percent, quiet, clean, name, drag);
            }
            Kit.End();
        }
    }
}
