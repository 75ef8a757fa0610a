/*
 * Builds the "Me" settings page, which covers the local player's powers, upgrade caps, looks,
 * inventory, camera, microphone, cosmetic tokens and overlay. It works as an immediate-mode draw
 * pass: each section opens a card, reads the current value from options or feature state, draws a
 * control, and writes back only when the returned value differs. Host-only actions either call
 * game deeds directly or, on a client, send requests to a host running the mod. Page-local state
 * (typed upgrade levels and the own-token selection) lives in instance fields and persists between
 * draws.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using AllInOneHost.Ui;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Features;

namespace AllInOneHost.Pages
{
    internal sealed class MePage : Page
    {
        /// <summary>
        /// Values passed as the last argument of Kit.Card; the other cards pass the literals 1, 2
        /// or -1 there.
        /// </summary>
        const int PowersLane = 0;
        const int CapLane = 1;
        const int LookLane = 2;

        internal override string Name => "Me";
        internal override string Title => "Me";

        /// <summary>
        /// Draws every section in this fixed order on each call. Each section returns early when
        /// its Kit.Card call returns false, and skips its matching Kit.End.
        /// </summary>
        internal override void Body(int sub)
        {
            Powers();
            PersonalCap();
            Appearance();
            Inventory();
            AllUpgrades();
            ThirdPerson();
            Noise();
            CosmeticTokens();
            Overlay();
        }

        // -- Powers ------------------------------------------------------------

        void Powers()
        {
            // Skipping here also skips the Kit.End at the bottom, so Card and End stay paired only
            // when the card is drawn.
            if (!Kit.Card("powers", "Powers", 1, PowersLane)) return;

            Deeds.GodSelf = Kit.Toggle("me.god", "God Mode", "Nothing hurts you and you cannot die. Only you.", Deeds.GodSelf);
            Features.Powers.Tireless = Kit.Option("me.energy", "Infinite Energy", "Your energy bar never runs out.", Features.Powers.Tireless);

            // Enemy targeting is decided on the host, so this toggle only appears for the host or
            // when the host runs the mod; everyone else gets the explanatory note.
            if (Bits.Host || Rights.HostRuns)
            {
                bool unseen = Kit.Option("me.unseen", "No Aggro Enemies", "Enemies never pick you as a target. Only you.", Features.Powers.MyUnseen);
                // The setter runs only on an actual change, not on every redraw. The same
                // read-compare-write pattern repeats for Steady, Flying and Ghosting.
                if (unseen != Features.Powers.MyUnseen) Features.Powers.MyUnseen = unseen;
            }
            else Kit.Note("No Aggro Enemies needs this mod on the host: only the host's game decides who the enemies see.", Kit.Faint);

            Features.Powers.CalmBeam = Kit.Option("me.beam", "No Overcharge", "Holding an enemy never charges up your grab beam. Only your own beam.", Features.Powers.CalmBeam);
            bool steady = Features.Powers.MySteady;
            bool steadyNew = Kit.Option("me.steady", "No Knockdown", "Carts, hits and throws never knock you over. Tumbling on purpose still works.", steady);
            if (steadyNew != steady) Features.Powers.MySteady = steadyNew;
            Features.Powers.Lethal = Kit.Option("me.oneshot", "One-Shot Enemies", "Any hit of yours kills an enemy. Only your own hits.", Features.Powers.Lethal);

            // The fly toggle carries a speed slider bound by ref, with a range of 1 to 40 and a
            // step of 0.5, shown with one decimal (for example 12.5 shows as "12.5").
            float fly = Opt.Me.FlySpeed.Value;
            bool flying = Kit.Option("me.fly", "Fly", "Space goes up, Ctrl goes down, Shift is faster.",
                Features.Powers.Flying, Bits.KeyOf(Opt.Me.FlySpeed), ref fly, 1f, 40f, 0.5f, v => v.ToString("0.0", CultureInfo.InvariantCulture));
            // Approximately avoids rewriting the stored option over float rounding noise when the
            // slider was not moved.
            if (!Mathf.Approximately(fly, Opt.Me.FlySpeed.Value)) Opt.Me.FlySpeed.Value = fly;
            // Flying and noclip go through SetFlying/SetGhosting instead of plain assignment, and
            // only on a change.
            if (flying != Features.Powers.Flying) Features.Powers.SetFlying(flying);

            bool ghost = Kit.Option("me.noclip", "Noclip", "Fly through walls and floors.", Features.Powers.Ghosting);
            if (ghost != Features.Powers.Ghosting) Features.Powers.SetGhosting(ghost);

            Bits.Option(Opt.Me.InfiniteBattery, "Infinite Battery (Mine)",
                "Weapons, drones and other battery items you hold never run dry. Only your own items.");

            // Can be null, for example when no avatar exists. Every action below checks for null
            // so a missing avatar reports failure instead of calling a deed.
            PlayerAvatar me = World.Me;
            Kit.Gap(4f);
            Kit.Even(2);
            // The host runs deeds locally. A client can only ask the host, and sees each button
            // only if the matching right is granted.
            if (Bits.Host)
            {
                if (Kit.Button("me.heal", "Heal", Tone.Plain)) Bits.Result(me != null && Deeds.Heal(me), "Healed");
                if (Kit.Button("me.revive", "Revive", Tone.Plain))
                {
                    bool brought = me != null && Deeds.Revive(me);
                    // The log entry is written only when the revive succeeded.
                    if (brought) ActionLog.Add(ActionLog.HostName + " revived themselves");
                    Bits.Result(brought, "Revived");
                }
                if (Kit.Button("me.truck", "Teleport To Truck", Tone.Plain))
                    Bits.Result(me != null && Deeds.ToTruck(me, 0), "Teleported to the truck");
                if (Kit.Button("me.pad", "Teleport To Extraction", Tone.Plain))
                    Bits.Result(me != null && Deeds.ToExtraction(me, Bits.PickedPad, 0), "Teleported to", Bits.PadText);
            }
            else
            {
                if (Rights.IRevive && Kit.Button("me.revive", "Revive", Tone.Plain)) Asked(Asks.Send(Deed.RaiseMe));
                // Moving yourself locally is allowed only when the host does not run the mod and
                // the room option SelfTeleport is on.
                bool selfMove = !Rights.HostRuns && Opt.Room.SelfTeleport.Value;
                if ((Rights.IAccess || selfMove) && Kit.Button("me.truck", "Teleport To Truck", Tone.Plain))
                {
                    // If the client has access rights, the request goes to the host even when a
                    // local move would also be allowed.
                    if (Rights.IAccess) Asked(Asks.Send(Deed.MeTruck));
                    else Bits.Result(Moves.MyselfToTruck(), "Teleported to the truck");
                }
                if (Rights.IAccess && Kit.Button("me.pad", "Teleport To Extraction", Tone.Plain)) Asked(Asks.Send(Deed.MePad, "", Bits.PadPick));
            }
            Kit.EndFlow();
            Kit.End();
        }

        /// <summary>
        /// Turns the bool from Asks.Send into user feedback. False covers both a refused request
        /// and a host without the mod, because the two are not told apart here.
        /// </summary>
        internal static void Asked(bool sent) => Bits.Tell(sent ? "Asked the host." : "The host has not allowed this, or does not run this mod.");

        // -- Personal cap ------------------------------------------------------

        void PersonalCap()
        {
            if (!Kit.Card("personalcap", "Personal Upgrades Cap", 1, CapLane)) return;
            // The max-level slider runs from 0 to 100, where 0 is shown as "no limit".
            Bits.Option(Opt.Me.PersonalCap, "Enabled", "Your own upgrades never go above the limits below, in any lobby. Nobody else is touched.");
            Bits.SlideRow(Opt.Me.PersonalMax, "Max Level", 0, 100, NoLimit);
            // The per-upgrade sliders are drawn only while the cap is enabled. Their values are
            // read from and written to Upgrades, not to Opt.
            if (Opt.Me.PersonalCap.Value)
            {
                Kit.Heading("Per upgrade");
                foreach (string name in Upgrades.Names)
                {
                    int current = Upgrades.OwnLimit(name);
                    int next = Kit.SlideRow("me.cap." + name, Upgrades.Title(name), current, 0, 100, NoLimit);
                    // SetOwnLimit is called only when the slider moved, once per changed upgrade
                    // name.
                    if (next != current) Upgrades.SetOwnLimit(name, next);
                }
            }
            Kit.End();
        }

        /// <summary>
        /// Label formatter for the cap sliders: 0 gives the translated "no limit", and 12 gives
        /// "12" in invariant culture.
        /// </summary>
        static string NoLimit(int n) => n == 0 ? Tr.T("no limit") : n.ToString(CultureInfo.InvariantCulture);

        // -- Inventory ---------------------------------------------------------

        void Inventory()
        {
            if (!Kit.Card("inventory", "Inventory", 1, 1)) return;
            // While extra slots are on, the toggle and its count slider share one row. While off,
            // only a plain toggle is shown.
            if (Opt.Me.ExtraSlots.Value)
            {
                float extra = Opt.Me.SlotCount.Value;
                // The slider stores the count of extra slots (1 to MostExtraSlots), but the label
                // shows the total including the game's three: a slider value of 2.4 rounds to 2
                // and displays "5".
                bool on = Kit.Option(Bits.KeyOf(Opt.Me.ExtraSlots), "Extra Slots", "More inventory slots after the game's three. Used from the next level or a level reload.",
                    true, Bits.KeyOf(Opt.Me.SlotCount), ref extra, 1f, Opt.Me.MostExtraSlots, 1f, v => (3 + Mathf.RoundToInt(v)).ToString(CultureInfo.InvariantCulture));
                // Rounds and clamps the slider's float before storing it as an int, so a value
                // outside the range cannot reach the option.
                int chosen = Mathf.Clamp(Mathf.RoundToInt(extra), 1, Opt.Me.MostExtraSlots);
                if (chosen != Opt.Me.SlotCount.Value) Opt.Me.SlotCount.Value = chosen;
                // Unticking the combined control switches the feature off; the next draw then
                // falls back to the plain toggle.
                if (!on) Opt.Me.ExtraSlots.Value = false;
            }
            else Bits.Option(Opt.Me.ExtraSlots, "Extra Slots", "More inventory slots after the game's three. Used from the next level or a level reload.");
            Bits.Option(Opt.Me.KeepInventory, "Keep Inventory", "What sits in your slots stays when you die, in the truck, the shop and the next level. Things in your hands still fall.");
            // The slot viewer option and its open/close button exist only for the host.
            if (Bits.Host)
            {
                Bits.Option(Opt.Me.SlotViewer, "Slot Viewer", "Shows what every player carries in their slots.");
                if (Opt.Me.SlotViewer.Value)
                {
                    Kit.Even(1);
                    // The button label follows the current viewer state, and each press flips it.
                    if (Kit.Button("me.viewer", Pockets.ViewerOpen ? "Close Slot Viewer" : "Open Slot Viewer", Tone.Plain)) Pockets.ViewerOpen = !Pockets.ViewerOpen;
                    Kit.EndFlow();
                }
            }
            Kit.End();
        }

        // -- Eyes and wings ----------------------------------------------------

        static readonly Color[] EyeTints = new Color[]
        {
            new Color(0.86f, 0.90f, 0.96f), new Color(0.95f, 0.30f, 0.32f), new Color(0.30f, 0.88f, 0.40f),
            new Color(1.00f, 0.42f, 0.72f), new Color(1.00f, 0.58f, 0.20f), new Color(0.50f, 0.52f, 0.62f),
            new Color(0.72f, 0.95f, 0.25f),
        };

        /// <summary>
        /// Colours for the eye-colour choice buttons, handed to Kit.Choice together with
        /// Opt.Me.EyeLooks.
        /// </summary>
        void Appearance()
        {
            if (!Kit.Card("appearance", "Appearance", 1, LookLane)) return;

            Kit.Heading("Eye Color");
            string[] eyes = Opt.Me.EyeLooks;
            int shown = -1;
            // The last look that Eyes reports as shown wins. If none matches, shown stays -1 and
            // no button starts selected.
            for (int i = 0; i < eyes.Length; i++) if (Eyes.ColorShown(eyes[i])) shown = i;
            int chosen = Kit.Choice("me.eye", eyes, shown, EyeTints);
            // The bounds check keeps a -1 or out-of-range result from indexing the array.
            if (chosen != shown && chosen >= 0 && chosen < eyes.Length) Eyes.PickColor(eyes[chosen]);

            Kit.Heading("Eye Cycle");
            Kit.Flow(false);
            // The keys go to Eyes and the parallel names are the visible labels; both arrays must
            // keep the same length and order.
            string[] cycleKeys = { "RedGreen", "LoveCeiling", "AllFour" };
            string[] cycleNames = { "Red/Green", "Love/Ceiling", "All Four" };
            for (int i = 0; i < cycleKeys.Length; i++)
            {
                bool on = Eyes.CycleShown(cycleKeys[i]);
                bool next = Kit.Check("me.cycle." + cycleKeys[i], cycleNames[i], on);
                // PressCycle is a press rather than a set, so it is called only when the checkbox
                // changed.
                if (next != on) Eyes.PressCycle(cycleKeys[i]);
            }
            Kit.EndFlow();

            Kit.Heading("Tumble Wings");
            // OwnMode uses 2 for pink and 1 for blue; any other value leaves both unticked.
            int wings = TumbleWings.OwnMode();
            // Any change, ticking or unticking, calls ChooseOwn with the colour. Per the note
            // below, choosing the current colour again removes the wings.
            if (Kit.Option("me.wings.pink", "Wings Pink", null, wings == 2, Hues.WingPink, "Pink") != (wings == 2)) TumbleWings.ChooseOwn(true);
            if (Kit.Option("me.wings.blue", "Wings Blue", null, wings == 1, Hues.WingBlue, "Blue") != (wings == 1)) TumbleWings.ChooseOwn(false);
            Kit.Note("Players running this mod see your wings. Tick the same colour again to take them off.");
            Kit.End();
        }

        // -- All upgrades ------------------------------------------------------

        int _typedLevels = 5;

        /// <summary>
        /// Kept across draws so the typed level count survives between frames; starts at 5.
        /// </summary>
        void AllUpgrades()
        {
            // The host check comes first, so a client never opens this card at all.
            if (!Bits.Host || !Kit.Card("upgrades", "All Upgrades", 1, 2)) return;
            PlayerAvatar me = World.Me;
            Kit.Note("Upgrades you give yourself here stay yours: Sharing Upgrades never passes them on.");
            Kit.Even(2);
            // Each quick button passes its own step (1, 5, 10 or 20) to GiveAll with the same
            // third argument as the typed Add.
            foreach (int n in new[] { 1, 5, 10, 20 })
                if (Kit.Button("me.all" + n, Tr.T("All Upgrades") + " +" + n, Tone.Plain)) Bits.Result(me != null && Upgrades.GiveAll(me, n, true), "Upgraded");
            Kit.EndFlow();
            Kit.Flow(false);
            // The typed amount is limited by Bits.Number to the range 1 to 1000, in an 80-wide
            // field.
            _typedLevels = Bits.Number("me.levels", _typedLevels, 1, 1000, 80f);
            if (Kit.Button("me.add", "Add", Tone.Plain)) Bits.Result(me != null && Upgrades.GiveAll(me, _typedLevels, true), "Upgraded");
            // Careful is evaluated before the null check, so the button is drawn even when there
            // is no avatar; only the reset is skipped.
            if (Kit.Careful("me.reset", "Reset", Tone.Warn) && me != null)
            {
                Upgrades.ClearMine(me);
                Bits.Tell("Your upgrades are reset.");
            }
            Kit.EndFlow();
            Kit.End();
        }

        // -- Third person ------------------------------------------------------

        void ThirdPerson()
        {
            if (!Kit.Card("thirdperson", "Third Person", 1, -1)) return;
            Bits.Option(Opt.Me.ThirdPerson, "Enabled", "See yourself from behind. Only on your own screen.");
            // Distance, height and offset sliders all step by 0.1 and show one decimal; height and
            // offset can go negative.
            Bits.SlideRow(Opt.Me.ThirdDistance, "Distance", 1f, 8f, 0.1f, "0.0");
            Bits.SlideRow(Opt.Me.ThirdHeight, "Height", -1f, 3f, 0.1f, "0.0");
            Bits.SlideRow(Opt.Me.ThirdOffset, "Offset", -2f, 2f, 0.1f, "0.0");
            Bits.KeyRow(Opt.Keys.ThirdPerson, "Third Person");
            Kit.End();
        }

        // -- Noise suppression -------------------------------------------------

        void Noise()
        {
            if (!Kit.Card("noise", "Noise Suppression", 1, -1)) return;
            Bits.Option(Opt.Me.Hush, "Enabled", "Keyboard clicks, fans and other noise are filtered out of your own microphone. Only your voice goes out.");
            // A one-line status from Hush, drawn as soft text above the controls.
            Kit.Raw(Hush.StatusLine(), Kit.Soft, 11.5f);
            Bits.SlideRow(Opt.Me.HushStrength, "Strength", 0, 100, null);
            Bits.Option(Opt.Me.HushNatural, "Natural Voice", "Soft words and the ends of sentences are never cut off.");
            Bits.Option(Opt.Me.HushMicTest, "Mic Test", "You hear your own filtered microphone. Use headphones and switch it off after testing.");
            // The meters are drawn only when Hush.Meter returns true.
            if (Hush.Meter(out float inLoud, out float outLoud, out float speech, out float cut))
            {
                // Input and output loudness are multiplied by 6 before drawing, while the speech
                // value is passed to the bar unscaled.
                Bits.Bar("In", inLoud * 6f, new Color(0.6f, 0.6f, 0.72f));
                Bits.Bar("Out", outLoud * 6f, Kit.Good);
                Bits.Bar("Speech", speech, Kit.Amber);
                // Shows the magnitude of the cut with no decimals: a cut of -12.4 is shown as "12
                // dB".
                Kit.Raw(Tr.T("Noise taken out:") + " " + Mathf.Abs(cut).ToString("0", CultureInfo.InvariantCulture) + " dB", Kit.Soft, 11.5f);
            }
            Kit.End();
        }

        // -- Cosmetic tokens ---------------------------------------------------

        int _ownTokenAmount = 1;
        /// <summary>
        /// Selected rarity indices for adding or removing own tokens. Index 0 (Common) starts
        /// selected; the indices match the names array below.
        /// </summary>
        readonly HashSet<int> _ownTokens = new HashSet<int> { 0 };
        bool _ownTokensSeveral;

        void CosmeticTokens()
        {
            if (!Kit.Card("tokens", "Cosmetic Tokens", 1, -1)) return;
            Bits.Option(Opt.Me.TokensAll, "Claim All", "One token at the cosmetic machine spends the chosen colours in one go. Money-only tokens pay out together.");

            HashSet<int> chosen = Tokens.Chosen();
            Kit.Flow(false);
            foreach (int colour in Tokens.ButtonOrder())
            {
                bool on = chosen.Contains(colour);
                // Selection rules for the machine colours are left to Tokens.Choose, which is
                // called once per changed swatch.
                if (Kit.Swatch("me.tok." + colour, Tokens.NameOf(colour), on, Tokens.ColourOf(colour)) != on) Tokens.Choose(colour);
            }
            Kit.EndFlow();
            Kit.Flow(false);
            bool several = Opt.Me.TokensSeveral.Value;
            if (Kit.Check("me.tok.several", "Multi-Select", several) != several) Tokens.SetSeveral(!several);
            bool whole = Opt.Me.TokensWholeStack.Value;
            if (Kit.Check("me.tok.whole", "Whole Stack", whole) != whole) Tokens.SetWholeStack(!whole);
            Kit.EndFlow();
            // The per-colour amount applies only when whole stacks are not claimed, so its slider
            // is hidden otherwise.
            if (!Opt.Me.TokensWholeStack.Value) Bits.SlideRow(Opt.Me.TokenAmount, "Amount per colour", 1, 999, null);
            // AllGiven takes precedence over Busy when deciding which note to show.
            if (Tokens.AllGiven) Kit.Note(Tr.F("Everything is yours already: the machine is showing the new cosmetics ({0} left). You can walk away.", Tokens.StillToShow));
            else if (Tokens.Busy) Kit.Note("Claiming now: stay at the machine. Switch it off to stop.");

            Kit.Heading("Add / Remove");
            Kit.Raw(Tr.T("Token Abuse Limit is being applied"), Kit.Bad, 13f, true);
            Kit.Raw(Tr.F("This week: {0} tokens ({1} tokens left to use).", Tokens.Allowance, Tokens.StillFree), Kit.Body, 12f);
            Kit.Note(Tr.F("Every week {0} tokens. For every 2 left over you get 1 more next week (at most {1} more). Each new month starts again at {0}.", Tokens.WeekStart, Tokens.MostBonus));
            Kit.Note("Given tokens you remove come back to this week's tokens. Given tokens used at the cosmetic machine do not.");
            Kit.Flow(false);
            string[] names = { "Common", "Uncommon", "Rare", "Ultra Rare" };
            for (int i = 0; i < names.Length; i++)
            {
                bool on = _ownTokens.Contains(i);
                if (Kit.Swatch("me.own." + i, names[i], on, Hues.Rarity(i)) != on)
                {
                    // In multi-select mode a click toggles that rarity; otherwise the set is
                    // replaced so it holds exactly the clicked one.
                    if (_ownTokensSeveral)
                    {
                        if (on) _ownTokens.Remove(i); else _ownTokens.Add(i);
                    }
                    else
                    {
                        _ownTokens.Clear();
                        _ownTokens.Add(i);
                    }
                }
            }
            Kit.EndFlow();
            Kit.Flow(false);
            bool ownSeveral = Kit.Check("me.own.several", "Multi-Select", _ownTokensSeveral);
            if (ownSeveral != _ownTokensSeveral)
            {
                _ownTokensSeveral = ownSeveral;
                // Leaving multi-select keeps only the lowest selected index. keep starts at 3, the
                // highest index, so {1, 3} becomes {1}.
                if (!ownSeveral && _ownTokens.Count > 1)
                {
                    int keep = 3;
                    foreach (int colour in _ownTokens) keep = Mathf.Min(keep, colour);
                    _ownTokens.Clear();
                    _ownTokens.Add(keep);
                }
            }
            // The amount is applied to each selected rarity by GiveSelf and TakeSelf; Bits.Number
            // keeps it between 1 and 999.
            _ownTokenAmount = Bits.Number("me.own.amount", _ownTokenAmount, 1, 999, 70f);
            // The messages returned by GiveSelf and TakeSelf are shown through Bits.Line.
            if (Kit.Button("me.own.add", "Add", Tone.Main)) Bits.Line(Tokens.GiveSelf(_ownTokens, _ownTokenAmount));
            if (Kit.Button("me.own.remove", "Remove", Tone.Warn)) Bits.Line(Tokens.TakeSelf(_ownTokens, _ownTokenAmount));
            Kit.EndFlow();
            Kit.Note("The tokens are only yours and are kept in your own save.");
            Kit.End();
        }

        // -- Overlay -----------------------------------------------------------

        void Overlay()
        {
            if (!Kit.Card("overlay", "FPS Overlay", 1, -1)) return;
            Bits.Option(Opt.Me.Overlay, "Performance Overlay", "A small box at the left edge with your fps, frame time and ping.");
            // The overlay scale runs from 0.7 to 3 in 0.1 steps.
            Bits.SlideRow(Opt.Me.OverlaySize, "Size", 0.7f, 3f, 0.1f, "0.0");
            Kit.Note("While this window is open the box can be dragged anywhere with the mouse.");
            Bits.KeyRow(Opt.Keys.Overlay, "FPS Overlay");
            Kit.Flow(false);
            if (Kit.Button("me.overlay.home", "Reset Position", Tone.Plain))
            {
                // Both axes are set to -1 together.
                Opt.Me.OverlayX.Value = -1f;
                Opt.Me.OverlayY.Value = -1f;
            }
            Kit.EndFlow();
            Kit.End();
        }
    }
}
