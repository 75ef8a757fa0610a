using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using AllInOneHost.Features;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Ui;

namespace AllInOneHost.Pages
{
    /// <summary>
    /// Host page for the run, extraction points, enemies, map and shop settings. Guests get
    /// placeholder cards or request buttons, depending on their rights.
    /// </summary>
    sealed class LevelPage : Page
    {
        /// <summary>
        /// This is static, so the cached row labels survive between frames and page draws.
        /// </summary>
        static readonly List<PointRow> PointRows = new List<PointRow>();
        static readonly Color InProgressHue = new Color(1f, 0.62f, 0.28f, 1f);

        /// <summary>
        /// Cached label strings for one extraction point. Each string is rebuilt only when the
        /// values it was made from change. The Stop fields serve the finish/cancel button.
        /// </summary>
        sealed class PointRow
        {
            internal string OpenKey;
            internal string FinishKey;
            internal string MeKey;
            internal string Said;
            internal string Name;
            internal string State;
            internal string Figure;
            internal string Stop;
            /// <summary>
            /// These start values differ from anything the first frame is likely to read, together
            /// with the null Said and Stop, so the first pass builds the labels.
            /// </summary>
            internal int Left = -1;
            internal int Goal = int.MinValue;
            internal int Language = -1;
            internal int StopHaul = int.MinValue;
            internal int StopGoal = int.MinValue;
            internal int StopLeft = -1;
            internal int StopLanguage = -1;
        }

        internal override string Name => "Level";
        internal override string[] Subs => new string[] { "Run", "Extraction", "Enemies", "Map", "Shop/Truck" };

        /// <summary>
        /// Sub indexes follow the Subs order. Any index of 4 or more opens Shop.
        /// </summary>
        internal override void Body(int sub)
        {
            switch (sub)
            {
                case 0: Run(); break;
                case 1: Extraction(); break;
                case 2: Enemies(); break;
                case 3: Map(); break;
                default: Shop(); break;
            }
        }

        static void Run()
        {
            if (!Bits.Host)
            {
                if (Kit.Card("lv.run.guest", "Run"))
                {
                    Bits.HostOnly();
                    Kit.End();
                }
                return;
            }

            if (Kit.Card("lv.quick", "Quick Actions", 2))
            {
                QuickButtons("lv");
                Kit.End();
            }

            if (Kit.Card("lv.run", "Run"))
            {
                // This is read once before the buttons, so the note below matches the state that
                // was drawn.
                float next = Guards.Liftoff.SecondsToWait();
                Kit.Flow(false);
                if (Kit.Button("lv.next", "Launch Next Level", Tone.Main)) Bits.Line(Tr.T(Guards.Liftoff.NextLevel()));
                if (Kit.Button("lv.save", "Save Run", Tone.Plain)) Bits.Line(Tr.T(Features.RunTools.SaveNow()));
                if (Kit.Careful("lv.lobby", "Return To Lobby", Tone.Warn)) Bits.Line(Tr.T(Features.LobbyReturn.Go()));
                if (Kit.Careful("lv.truck", "Truck Lobby", Tone.Warn)) Bits.Line(Tr.T(Features.RunTools.ToTruck()));
                if (Kit.Careful("lv.reload", "Reload Level", Tone.Warn)) Bits.Result(Places.Again(), "Loading the level again.");
                if (Kit.Careful("lv.doors", "Break All Doors", Tone.Warn))
                    Moves.Run(Features.RunTools.BreakDoors(t => Bits.Line(Tr.T(t))));
                Kit.EndFlow();
                if (next > 0f)
                    Kit.Raw(Tr.F("Next Level waits {0} s, so no guest is thrown out for a claimed cosmetic box.", Mathf.CeilToInt(next)), Kit.Amber, 11.5f);

                Bits.Flag(Opt.Run.LoadingLobby, "Lobby Button While Loading", "On the loading screen the host gets a Lobby button. If loading is really stuck, it turns into Force.");

                Kit.Heading("Cash");
                // Invariant culture keeps comma grouping whatever the player's locale is. Amounts
                // are in thousands, hence the K.
                Kit.Raw("$" + Features.RunTools.CashNow().ToString("N0", CultureInfo.InvariantCulture) + "K", Kit.Good, 13f, true);
                Kit.Flow(false);
                Opt.Run.CashK.Value = Bits.Number("lv.cash", Opt.Run.CashK.Value, 0, 2000000, 110f);
                if (Kit.Button("lv.cash.set", "Set", Tone.Plain)) Bits.Line(Tr.T(Features.RunTools.SetCash(Opt.Run.CashK.Value)));
                // These steps start from the live cash, not the typed field.
                if (Kit.Button("lv.cash.m10", "−10K", Tone.Plain)) Bits.Line(Tr.T(Features.RunTools.SetCash(Features.RunTools.CashNow() - 10)));
                if (Kit.Button("lv.cash.p10", "+10K", Tone.Plain)) Bits.Line(Tr.T(Features.RunTools.SetCash(Features.RunTools.CashNow() + 10)));
                if (Kit.Button("lv.cash.p100", "+100K", Tone.Plain)) Bits.Line(Tr.T(Features.RunTools.SetCash(Features.RunTools.CashNow() + 100)));
                Kit.EndFlow();

                Kit.Heading("Level Number");
                Kit.Raw(Tr.T("Now") + ": " + Game.World.LevelNumber, Kit.Body, 12.5f);
                Kit.Flow(false);
                Opt.Run.LevelTarget.Value = Bits.Number("lv.level", Opt.Run.LevelTarget.Value, 1, 999, 90f);
                if (Kit.Careful("lv.level.set", "Set", Tone.Main)) Bits.Line(Tr.T(Features.RunTools.SetLevel(Opt.Run.LevelTarget.Value)));
                Kit.EndFlow();
                Kit.End();
            }

            if (Kit.Card("lv.weapons", "Weapons"))
            {
                Bits.Flag(Opt.Run.GrenadeChain, "Grenade Chain", "A grenade blast sets off other grenades close by.");
                if (Opt.Run.GrenadeChain.Value)
                {
                    Bits.Slide(Opt.Run.GrenadeRadius, "Radius", 1f, 30f, 0.5f, "0.0");
                    Bits.Slide(Opt.Run.GrenadeMost, "Max", 1, 100, null);
                }
                Bits.Flag(Opt.Run.ShotgunOneShot, "Shotgun One-Shot", "The shotgun kills any enemy with one shot.");
                Bits.Flag(Opt.Run.ShotgunNoBattery, "Shotgun No Battery", "The shotgun never uses battery.");
                Kit.End();
            }
        }

        // Heal, revive and the three teleports.
        internal static void QuickButtons(string at)
        {
            Kit.Even(3);
            PlayerButtons(at);
            Kit.EndFlow();
            BusyLine();
        }

        // Just the player buttons, so a card can carry other rows too.
        internal static void PlayerButtons(string at)
        {
            if (Kit.Button(at + ".healall", "Heal All", Tone.Plain)) Every(Game.Deeds.Heal, "Healed");
            if (Kit.Button(at + ".reviveall", "Revive All", Tone.Plain)) Every(Game.Deeds.Revive, "Revived");
            if (Kit.Button(at + ".allme", "Teleport All To Me", Tone.Plain)) AllTo(Haul.Send.ToMe);
            if (Kit.Button(at + ".alltruck", "Teleport All To Truck", Tone.Plain)) AllTo(Haul.Send.ToTruck);
            if (Kit.Button(at + ".allpad", "Teleport All To Extraction", Tone.Plain)) AllTo(Haul.Send.ToExtraction);
        }

        // Shows the progress of a running teleport.
        internal static void BusyLine()
        {
            if (Game.Haul.Busy)
                Kit.Raw(Tr.T(Game.Haul.Label) + "  " + Game.Haul.Done + " / " + Game.Haul.Total,
                        Kit.Amber, 12f);
        }

        static void Every(Func<PlayerAvatar, bool> act, string verb)
        {
            int done = 0;
            foreach (PlayerAvatar p in World.Everyone())
                if (p != null && act(p)) done++;
            Bits.Tell(verb, Tr.F("{0} player(s)", done));
        }

        static void AllTo(Game.Haul.Send where)
        {
            // Only one teleport runs at a time. A second press only reports and does not queue.
            if (Game.Haul.Busy) { Bits.Tell("Another teleport is still running."); return; }
            Game.Haul.Players(where, Bits.PickedPad, null);
        }

        static PointRow RowOf(int number)
        {
            // Rows are created on demand and never removed, so each point number keeps the same
            // widget keys. Point numbers start at 1. Asking for 3 with an empty list adds rows
            // with keys lv.pt1, lv.pt2 and lv.pt3. A number of 0 would index -1 and throw.
            while (PointRows.Count < number)
            {
                string k = "lv.pt" + (PointRows.Count + 1);
                PointRows.Add(new PointRow { OpenKey = k + ".open", FinishKey = k + ".finish", MeKey = k + ".me" });
            }
            return PointRows[number - 1];
        }

        static Color HueOf(string said)
        {
            switch (said)
            {
                case "Locked": return Kit.Bad;
                case "In Progress": return InProgressHue;
                case "Done": return Kit.Good;
                default: return Kit.Body;
            }
        }

        static Icon MarkOf(string said)
        {
            switch (said)
            {
                case "Locked": return Icons.Tinted("lock", Kit.Bad);
                case "Done": return Icons.Tinted("tick", Kit.Good);
                default: return new Icon();
            }
        }

        static void FinishOrCancel(Pads.Point p, PointRow row)
        {
            // A point that cannot be cancelled gets a plain Complete button in the same slot,
            // keyed with the same FinishKey.
            if (!Pads.CanCancel(p.Ep))
            {
                if (Kit.Button(row.FinishKey, "Complete Extraction", Tone.Plain))
                    Moves.Run(Pads.Finish(p.Ep, Bits.Line));
                return;
            }

            int haul = 0, goal = 0, left = 0;
            try
            {
                haul = Mathf.Max(0, p.Ep.haulCurrent);
                goal = p.Ep.haulGoal;
                if (p.State == (ExtractionPoint.State)4)
                    left = Mathf.Max(1, Mathf.CeilToInt(p.Ep.stateTimer));
            }
            catch (Exception) { }
            // The button text is rebuilt only when the haul, the goal, the countdown or the
            // language changes.
            if (row.Stop == null || haul != row.StopHaul || goal != row.StopGoal || left != row.StopLeft
                || Tr.Language != row.StopLanguage)
            {
                row.StopHaul = haul;
                row.StopGoal = goal;
                row.StopLeft = left;
                row.StopLanguage = Tr.Language;
                // During the countdown the label reads like "Cancel  (3)". Otherwise it shows the
                // haul, e.g. "$12,500 / $20,000". A goal of 0 or less drops the " / $goal" part.
                row.Stop = left > 0
                    ? Tr.T("Cancel") + "  (" + left + ")"
                    : "$" + haul.ToString("N0", CultureInfo.InvariantCulture) +
                      (goal > 0 ? " / $" + goal.ToString("N0", CultureInfo.InvariantCulture) : "");
            }
            if (Kit.ButtonAs(row.FinishKey, row.Stop, Tone.Warn, "Cancel"))
                Bits.Line(Tr.T(Pads.Cancel(p.Ep)));
        }

        static void Extraction()
        {
            if (Bits.Host && Kit.Card("lv.control", "Extraction Control"))
            {
                Bits.Flag(Opt.Run.PadControl, "Enabled", "An extraction waits for a press on its hand button. Off: it extracts as soon as the goal is met.");
                if (Opt.Run.PadControl.Value)
                {
                    Bits.Flag(Opt.Run.PadHostOnly, "Host Only", "Only you can send or call off a haul. Lifted while you are dead, so nothing gets stuck.");
                    Bits.Flag(Opt.Run.PadPressCancel, "Press To Cancel", "A second press before the haul leaves calls it off. Nothing on the plate goes.");
                    Bits.Flag(Opt.Run.PadEarly, "Early Send", "A press may send the haul before the goal. What is missing moves to the next point, or is lost on the last one.");
                    Bits.Slide(Opt.Run.PadAutoAfter, "Auto Extract", 0, 300, n => n == 0 ? Tr.T("off") : n + " s");
                    Bits.Flag(Opt.Run.PadBar, "Progress Bar", "A bar on the button fills up toward the moment it can be pressed. Only on your screen.");
                }
                Kit.End();
            }

            // The Points card is shown to the host or to guests holding either the pads or the
            // access right.
            if (Bits.Host || Rights.IPads || Rights.IAccess)
            if (Kit.Card("lv.points", "Points"))
            {
                Kit.Note("The point picked here is used by every To Extraction button.");
                Bits.PadChips("lv.padpick");

                if (Bits.Host)
                {
                    Kit.Flow(false);
                    if (Kit.Button("lv.opennext", "Open Next Extraction", Tone.Plain))
                    {
                        if (Pads.Open(null, out string why)) Bits.Tell("Opened the next extraction.");
                        else Kit.SayRaw(Tr.T("Failed:") + " " + why);
                    }
                    Kit.EndFlow();
                }

                // The labels of a row are rebuilt only when its state, countdown,
                // goal or the language changes.
                foreach (Pads.Point p in Pads.List())
                {
                    PointRow row = RowOf(p.Number);
                    string said = Pads.Describe(p);
                    int left = Pads.Countdown(p);
                    // Said is compared by reference, which is cheap. This relies on Describe
                    // returning the same string instance for the same state. If it built a new
                    // string each time, the labels would be rebuilt every frame; the text would
                    // still be right.
                    if (!ReferenceEquals(said, row.Said) || left != row.Left || p.Goal != row.Goal
                        || Tr.Language != row.Language)
                    {
                        row.Said = said;
                        row.Left = left;
                        row.Goal = p.Goal;
                        row.Language = Tr.Language;
                        row.Name = Tr.T("Point") + " " + p.Number;
                        row.State = Tr.T(said) + (left > 0 ? "  " + left : "");
                        row.Figure = "   $" + p.Goal.ToString("N0", CultureInfo.InvariantCulture);
                    }
                    Kit.Status(row.Name, row.State, HueOf(said), MarkOf(said), row.Figure);

                    Kit.Flow(false);
                    // The host acts directly. Guests only send a request carrying the point
                    // number, and each button is gated by its own right.
                    if (Bits.Host)
                    {
                        if (Kit.Button(row.OpenKey, "Open", Tone.Plain))
                        {
                            if (Pads.Open(p.Ep, out string why)) Bits.Tell("Opened", Tr.T("Point") + " " + p.Number);
                            else Kit.SayRaw(Tr.T("Failed:") + " " + why);
                        }
                        FinishOrCancel(p, row);
                        if (Kit.Button(row.MeKey, "Teleport Me There", Tone.Plain))
                        {
                            PlayerAvatar me = Game.World.Me;
                            Bits.Result(me != null && Deeds.ToExtraction(me, p.Ep, 0), "Teleported to", Tr.T("Point") + " " + p.Number);
                        }
                    }
                    else
                    {
                        if (Rights.IPads && Kit.Button(row.OpenKey, "Open", Tone.Plain))
                            MePage.Asked(Asks.Send(Net.Deed.PadOpen, "", p.Number));
                        if (Rights.IPads && Kit.Button(row.FinishKey, "Complete Extraction", Tone.Plain))
                            MePage.Asked(Asks.Send(Net.Deed.PadFinish, "", p.Number));
                        if (Rights.IAccess && Kit.Button(row.MeKey, "Teleport Me There", Tone.Plain))
                            MePage.Asked(Asks.Send(Net.Deed.MePad, "", p.Number));
                    }
                    Kit.EndFlow();
                }

                if (Pads.List().Count == 0) Kit.Note("No extraction points here.");
                Kit.End();
            }

            if (Bits.Host && Kit.Card("lv.topup", "Haul Top-Up"))
            {
                Kit.Raw(Tr.T("In the extraction now") + ": $" + Pads.Surplus().ToString("N0", CultureInfo.InvariantCulture), Kit.Good, 12.5f, true);

                Kit.Heading("Cash");
                Kit.Flow(false);
                Opt.Run.FillCash.Value = Bits.Number("lv.fillcash", Opt.Run.FillCash.Value, 0, 2000000000, 140f);
                if (Kit.Button("lv.fill", "Fill", Tone.Main)) Bits.Line(Tr.T(Pads.Fill(Opt.Run.FillCash.Value, FillKinds())));
                // The option is zeroed before the field is retyped, so the field shows 0 on the
                // next draw.
                if (Kit.Button("lv.fillclear", "Clear", Tone.Plain))
                {
                    Opt.Run.FillCash.Value = 0;
                    Bits.Retype("lv.fillcash");
                    Bits.Result(Pads.SetSurplus(0), "The extra money is taken out.");
                }
                Kit.EndFlow();

                Bits.Slide(Opt.Run.FillPerRarity, "Cosmetics Per Rarity", 0, 100, null);
                Kit.Flow(false);
                // Swatch returns the drawn state. The stored list is written only when it differs
                // from the current one.
                foreach (string name in Enum.GetNames(typeof(SemiFunc.Rarity)))
                {
                    bool has = HasKind(name);
                    SemiFunc.Rarity r = (SemiFunc.Rarity)Enum.Parse(typeof(SemiFunc.Rarity), name);
                    // Only UltraRare gets a spaced label. Other enum names are shown as they are.
                    if (Kit.Swatch("lv.fillr." + name, name == "UltraRare" ? "Ultra Rare" : name, has, Hues.Rarity(r)) != has)
                        SetKind(name, !has);
                }
                if (Kit.Button("lv.fillnocrate", "Clear Cosmetics", Tone.Plain))
                    Opt.Run.FillPerRarity.Value = 0;
                Kit.EndFlow();
                Bits.Slide(Opt.Run.FillHeight, "Height", 0.5f, 30f, 0.5f, "0.0");
                Bits.Slide(Opt.Run.FillSpacing, "Spacing", 0f, 0.5f, 0.01f, "0.00");
                Bits.Slide(Opt.Run.FillMost, "Max Objects", 1, 2000, null);
                Kit.End();
            }

            if (Kit.Card("lv.crush", "Crush List"))
            {
                Bits.Flag(Opt.Run.Crush, "Enabled", "A list on screen of everything the active extraction would crush. It only shows; it changes nothing.");
                if (Opt.Run.Crush.Value)
                {
                    Kit.Flow(false);
                    Bits.Tick(Opt.Run.CrushPlayers, "Players");
                    Bits.Tick(Opt.Run.CrushEnemies, "Enemies");
                    Kit.EndFlow();
                    Bits.Slide(Opt.Run.CrushRange, "Range", 0, 100, n => n == 0 ? Tr.T("anywhere") : n + " m");
                    Bits.Slide(Opt.Run.CrushText, "Text Size", 0.7f, 2.5f, 0.1f, "0.0");
                    Bits.Slide(Opt.Run.CrushPosition, "Position", 50, 300, null);
                    int fontAt = Array.IndexOf(Opt.Run.CrushFonts, Opt.Run.CrushFont.Value);
                    int fontPick = Kit.Choice("lv.crushfont", Opt.Run.CrushFonts, Mathf.Max(0, fontAt));
                    // A stored font missing from the list gives fontAt = -1, so whatever Choice
                    // returns differs and is written back as a real entry.
                    if (fontPick != fontAt) Opt.Run.CrushFont.Value = Opt.Run.CrushFonts[fontPick];
                    Kit.Flow(false);
                    if (Kit.Button("lv.crushhome", "Reset Position", Tone.Plain)) Features.CrushList.PlaceByItself();
                    Kit.EndFlow();
                }
                Kit.End();
            }
        }

        // Rarity is stored by its names.
        static List<string> KindList()
        {
            var have = new List<string>();
            // A null option counts as empty. Blanks and duplicates are dropped, so "Rare,
            // ,Rare,Common" gives Rare and Common.
            foreach (string part in (Opt.Run.FillRarities.Value ?? "").Split(','))
            {
                string k = part.Trim();
                if (k.Length > 0 && !have.Contains(k)) have.Add(k);
            }
            return have;
        }

        static bool HasKind(string r) { return KindList().Contains(r); }

        static void SetKind(string r, bool on)
        {
            var have = KindList();
            have.Remove(r);
            if (on) have.Add(r);
            // Written back from the enum, so the stored line reads the same each time.
            var ordered = new List<string>();
            foreach (string name in Enum.GetNames(typeof(SemiFunc.Rarity)))
                if (have.Contains(name)) ordered.Add(name);
            Opt.Run.FillRarities.Value = string.Join(",", ordered.ToArray());
        }

        static List<SemiFunc.Rarity> FillKinds()
        {
            var result = new List<SemiFunc.Rarity>();
            foreach (string k in KindList())
            {
                SemiFunc.Rarity r;
                // Entries that do not parse are skipped instead of throwing.
                if (Enum.TryParse<SemiFunc.Rarity>(k, out r)) result.Add(r);
            }
            return result;
        }

        static void Enemies()
        {
            if (Bits.Host && Kit.Card("lv.director", "Enemy Director"))
            {
                Bits.Slide(Opt.Run.EnemyReturnRate, "Respawn Speed", 1f, 10f, 0.5f, "0.0");
                Kit.Flow(false);
                if (Kit.Button("lv.dirreset", "Reset", Tone.Plain)) Bits.Line(Tr.T(Features.RunTools.ResetDirector()));
                if (Kit.Careful("lv.killall", "Kill All Enemies", Tone.Warn)) Bits.Tell("Killed", Tr.F("{0} enemy(ies)", Game.Beasts.KillAll()));
                if (Kit.Button("lv.pullall", "Teleport Enemies To Me", Tone.Plain)) Bits.Tell("Teleported", Tr.F("{0} enemy(ies)", Game.Beasts.PullAllToMe()));
                Kit.EndFlow();
                Kit.End();
            }

            // Guests without full rights see only a host-only card. The director card above never
            // shows for guests.
            if (!Bits.Host && !Rights.IFull)
            {
                if (Kit.Card("lv.enemies.guest", "Active Enemies"))
                {
                    Bits.HostOnly();
                    Kit.End();
                }
                return;
            }

            List<EnemyParent> active = Game.Beasts.Active();
            if (!Kit.Card("lv.active", Tr.T("Active Enemies") + " (" + active.Count + ")")) return;
            if (active.Count == 0) Kit.Note("No enemies in the level right now.");
            PlayerAvatar me = World.Me;
            foreach (EnemyParent enemy in active)
            {
                if (enemy == null) continue;
                // An enemy without a tag is keyed on its instance id.
                int tag = Game.Beasts.Tag(enemy);
                // Tag 0 means untagged. The two prefixes keep tagged and instance-id keys from
                // colliding.
                string rowKey = tag != 0 ? "lv.en" + tag : "lv.eo" + enemy.GetInstanceID();
                Kit.Raw(Game.Beasts.Label(enemy), Kit.Body, 12.5f, true);
                string about = Game.Beasts.About(enemy.name);
                if (!string.IsNullOrEmpty(about)) Kit.Raw(about, Kit.Faint, 11f, false);
                Kit.Flow(false);
                if (Bits.Host)
                {
                    if (Kit.Button(rowKey + ".kill", "Kill", Tone.Warn)) Bits.Result(Game.Beasts.Kill(enemy), "Killed", Game.Beasts.Label(enemy));
                    // The button is drawn and read first, so a press with no local avatar is
                    // consumed and does nothing. The target is 3 m in front of the host.
                    if (Kit.Button(rowKey + ".pull", "Teleport To Me", Tone.Plain) && me != null)
                        Bits.Result(Game.Beasts.Pull(enemy, me.transform.position + me.transform.forward * 3f), "Teleported", Game.Beasts.Label(enemy));
                    if (Kit.Button(rowKey + ".gone", "Despawn", Tone.Plain)) Bits.Result(Game.Beasts.SendAway(enemy), "Despawned", Game.Beasts.Label(enemy));
                    if (Kit.Careful(rowKey + ".delete", "Delete", Tone.Warn)) Bits.Result(Game.Beasts.Delete(enemy), "Removed", Game.Beasts.Label(enemy));
                }
                else
                {
                    // Guests send the tag as text in invariant culture, so the host parses the
                    // same digits.
                    string id = tag.ToString(CultureInfo.InvariantCulture);
                    if (Kit.Button(rowKey + ".kill", "Kill", Tone.Warn)) MePage.Asked(Asks.Send(Net.Deed.BeastSlay, id));
                    if (Kit.Button(rowKey + ".pull", "Teleport To Me", Tone.Plain)) MePage.Asked(Asks.Send(Net.Deed.BeastFetch, id));
                    if (Kit.Button(rowKey + ".gone", "Despawn", Tone.Plain)) MePage.Asked(Asks.Send(Net.Deed.BeastGone, id));
                }
                Kit.EndFlow();
            }
            Kit.End();
        }

        static void Map()
        {
            if (Kit.Card("lv.reveal", "Reveal Valuables"))
            {
                Bits.Flag(Opt.Run.RevealValuables, "Enabled", "Every valuable counts as found and shows on your map from the start of a level. Only your map.");
                Kit.End();
            }

            // Reveal Valuables is shown to everyone because it only affects the local map.
            // Everything below is host only.
            if (!Bits.Host) return;

            if (Kit.Card("lv.nextmap", "Next Map"))
            {
                List<Places.Stop> maps = Features.RunTools.Maps();
                string[] names = new string[maps.Count + 1];
                names[0] = "Random";
                for (int i = 0; i < maps.Count; i++) names[i + 1] = maps[i].Label;
                // An empty MapPick means Random at index 0. A stored label that is no longer in
                // the list gives FindIndex -1, plus 1 is 0, so it also shows Random. With maps [A,
                // B] and pick "B", the index is 2.
                int at = Features.RunTools.MapPick.Length == 0 ? 0
                    : Mathf.Max(0, maps.FindIndex(s => s.Label == Features.RunTools.MapPick) + 1);
                int pick = Kit.Choice("lv.mappick", names, at);
                // Index 0 stores an empty string, which stands for Random.
                if (pick != at) Features.RunTools.MapPick = pick == 0 ? "" : maps[pick - 1].Label;

                bool keep = Kit.Choice("lv.mapmode", new[] { "Next Level Only", "Keep Choice" }, Opt.Run.KeepMapChoice.Value ? 1 : 0) == 1;
                if (keep != Opt.Run.KeepMapChoice.Value) Opt.Run.KeepMapChoice.Value = keep;
                // This is set every frame from the mode choice, so it follows the saved option
                // even if nothing is pressed.
                Features.RunTools.PickOnce = !keep;

                Kit.Flow(false);
                if (Kit.Careful("lv.mapnow", "Change Now", Tone.Main)) Bits.Line(Tr.T(Features.RunTools.ChangeNow()));
                Kit.EndFlow();
                Kit.End();
            }

            if (Kit.Card("lv.select", "Level Select"))
            {
                LevelButtons();
                Kit.End();
            }

            if (Kit.Card("lv.mapupgrades", "Upgrades On Map"))
            {
                Bits.Flag(Opt.Run.MapUpgrades, "Enabled", "Some upgrade pickups lie hidden around each level.");
                Bits.Slide(Opt.Run.MapUpgradesCount, "Per Level", 1, 40, null);
                Bits.Flag(Opt.Run.MapUpgradesRandom, "Random Amount", "Each level rolls a random number up to the one above.");
                Kit.Flow(false);
                if (Kit.Button("lv.scatter", "Scatter Now", Tone.Plain))
                {
                    string why;
                    int done = Features.Maker.ScatterUpgrades(Opt.Run.MapUpgradesCount.Value, out why);
                    if (done > 0) Bits.Tell("Placed", Tr.F("{0} upgrade(s)", done));
                    else Bits.Line(Tr.T(why));
                }
                Kit.EndFlow();
                Kit.End();
            }

            if (Kit.Card("lv.boxes", "Cosmetics On Map"))
            {
                Bits.Flag(Opt.Run.MapBoxes, "Enabled", "Each level gets between Min and Max cosmetic boxes. Off leaves it to the game. Used from the next level.");
                Bits.Slide(Opt.Run.MapBoxMin, "Min", 0, 10, null);
                Bits.Slide(Opt.Run.MapBoxMax, "Max", 0, 10, null);
                // Max is raised to meet Min, never Min lowered. Min 5 with Max 3 becomes Max 5.
                if (Opt.Run.MapBoxMax.Value < Opt.Run.MapBoxMin.Value) Opt.Run.MapBoxMax.Value = Opt.Run.MapBoxMin.Value;
                Bits.Flag(Opt.Run.MapBoxWeights, "Rarity Weights", "The rarity of each box comes from the weights below instead of the game's own roll.");
                if (Opt.Run.MapBoxWeights.Value)
                {
                    Kit.NextTint = Hues.Rarity((SemiFunc.Rarity)0);
                    Bits.Slide(Opt.Run.WeightCommon, "Common", 0, 100, null);
                    Kit.NextTint = Hues.Rarity((SemiFunc.Rarity)1);
                    Bits.Slide(Opt.Run.WeightUncommon, "Uncommon", 0, 100, null);
                    Kit.NextTint = Hues.Rarity((SemiFunc.Rarity)2);
                    Bits.Slide(Opt.Run.WeightRare, "Rare", 0, 100, null);
                    Kit.NextTint = Hues.Rarity((SemiFunc.Rarity)3);
                    Bits.Slide(Opt.Run.WeightLegendary, "Legendary", 0, 100, null);
                }
                Kit.Flow(false);
                if (Kit.Button("lv.boxesnow", "Apply Now", Tone.Plain)) Bits.Line(Tr.T(Features.BoxScatter.PlaceAgain()));
                Kit.EndFlow();
                Kit.End();
            }
        }

        // Every level the game knows, grouped: the maps, then the shops, then the arenas.
        internal static void LevelButtons()
        {
            List<Places.Stop> all = Places.Levels();
            string[] kinds = { "Maps", "Shops", "Arena" };

            // Kinds are drawn in this fixed order. A kind with no levels gets no heading.
            for (int k = 0; k < kinds.Length; k++)
            {
                string kind = kinds[k];
                List<Places.Stop> rows = all.FindAll(s => s.Kind == kind);
                if (rows.Count == 0) continue;

                Kit.Heading(kind);
                Kit.Flow(false);
                Color tint = kind == "Shops" ? Hues.Help : kind == "Arena" ? Hues.Care : Hues.Move;
                string mark = kind == "Shops" ? "Shop" : kind == "Arena" ? "Arena" : "Map";
                string help = kind == "Shops" ? "This launches this shop for everyone right away."
                            : kind == "Arena" ? "This launches this arena for everyone right away."
                            : "This launches this map for everyone right away.";
                foreach (Places.Stop s in rows)
                {
                    Kit.TipNext(help);
                    if (Kit.Button(Kit.Named("lv.go.", s.Label), s.Label, tint, true, mark))
                        Launch(s);
                }
                if (kind == "Shops")
                {
                    Kit.TipNext("This launches a random shop for everyone right away.");
                    if (Kit.Button("lv.go.randomshop", "Random Shop", Tone.Main))
                        Launch(rows[UnityEngine.Random.Range(0, rows.Count)]);
                }
                Kit.EndFlow();
            }

            if (all.Count == 0) Kit.Note("The level list is empty until a run has started.");
        }

        static void Launch(Places.Stop stop)
        {
            // A null stop short-circuits before Travel and reports a failure with an empty label.
            Bits.Result(stop != null && Places.Travel(stop.Level), "Loading", stop != null ? stop.Label : "");
        }

        static void Shop()
        {
            if (!Bits.Host)
            {
                if (Kit.Card("lv.shop.guest", "Shop/Truck"))
                {
                    Bits.HostOnly();
                    Kit.End();
                }
                return;
            }

            if (Kit.Card("lv.station", "Charging Station"))
            {
                Bits.Flag(Opt.Run.StationInfinite, "Infinite Charge", "The charging station never runs empty.");
                Bits.Flag(Opt.Run.InfiniteBattery, "Infinite Battery", "Every battery item of every player stays full all the time.");
                Bits.Flag(Opt.Run.StationHeals, "Station Heals", "Players close to the charging station get health back every second.");
                if (Opt.Run.StationHeals.Value)
                {
                    Bits.Slide(Opt.Run.HealRate, "Heal Rate", 1, 100, n => n + " /s");
                    Bits.Slide(Opt.Run.HealRange, "Heal Range", 0.5f, 15f, 0.5f, "0.0");
                }
                Kit.End();
            }

            if (Kit.Card("lv.recharge", "Auto Recharge"))
            {
                Bits.Flag(Opt.Run.Recharge, "Enabled", "Battery items in the truck, also in a player's slots, are charged by the station by themselves.");
                if (Opt.Run.Recharge.Value)
                {
                    Bits.Flag(Opt.Run.RechargeInLevels, "In Levels", "Also charges in the truck inside a level, not only between levels.");
                    Bits.Flag(Opt.Run.RechargeTruckOnly, "Truck Only", "Inside a level only items in the truck, or held by someone in the truck, are charged.");
                    Bits.Flag(Opt.Run.RechargeOnce, "Once Per Visit", "An item charged to full waits until it has left the truck or the level changes.");
                    Kit.Heading("Items");
                    var items = Features.Recharge.ChargeableItems();
                    Kit.Flow(false);
                    if (Kit.Button("lv.rc.allon", "All On", Tone.Plain))
                        foreach (var row in items) Features.Recharge.SetSkipped(row.Key, false);
                    if (Kit.Button("lv.rc.alloff", "All Off", Tone.Plain))
                        foreach (var row in items) Features.Recharge.SetSkipped(row.Key, true);
                    Kit.EndFlow();
                    if (items.Count == 0) Kit.Note("The item list fills once a run has started.");
                    Kit.Checks(2);
                    foreach (var row in items)
                    {
                        // The check shows "treated", the opposite of skipped. When it changes, the
                        // old treated value becomes the new skip flag. Unticking a treated item
                        // calls SetSkipped(key, true).
                        bool treated = !Features.Recharge.IsSkipped(row.Key);
                        if (Kit.Check("lv.rc." + row.Key, row.Value, treated, "Recharge") != treated)
                            Features.Recharge.SetSkipped(row.Key, treated);
                    }
                    Kit.EndChecks();
                }
                Kit.End();
            }

            if (Kit.Card("lv.machine", "Cosmetic Shop Machine"))
            {
                Bits.Slide(Opt.Run.MachineSpeed, "Speed", 1f, 25f, 0.5f, "0.0");
                Kit.Flow(false);
                if (Kit.Button("lv.machinereset", "Reset", Tone.Plain)) Opt.Run.MachineSpeed.Value = 1f;
                Kit.EndFlow();
                Bits.Flag(Opt.Run.ShopBoxes, "Claim Cosmetic Boxes In Shop", "Cosmetic boxes put in the shop's extraction are claimed as in a level. Gets the token at once: the host and players with this mod. Gets none: players without this mod (their game pays box tokens only at the end of a level).");
                Kit.End();
            }

            if (Kit.Card("lv.shoprevive", "Shop Revive"))
            {
                Bits.Flag(Opt.Run.ShopRevive, "Enabled", "A player who dies in the shop comes back by themselves after the delay.");
                Bits.Slide(Opt.Run.ShopReviveDelay, "Delay", 1f, 60f, 1f, "0");
                Kit.End();
            }

            if (Kit.Card("lv.purchases", "Purchases"))
            {
                Bits.Flag(Opt.Run.KeepPurchases, "Keep One-Time-Use Purchases (Defib, Mines & Others)", "The truck gets every bought item back at the next level unless it was really used (a thrown grenade, a used health pack). Only matters when something other than using lowers the bought count; in the normal game that does not happen.");
                Kit.End();
            }
        }
    }
}
