/*
 * Draws the Carts page of the panel: the host gets four cards of cart options bound to config
 * values, and every viewer then reaches the Ghost Pilot card. Each card follows one pattern:
 * Kit.Card opens it and returns false when it is not drawn, and the method then returns before
 * Kit.End, so End is only called for a card that opened. Settings are written through the Bits
 * helpers, which store a config value only when the row changed it. Guests never see the option
 * cards, and a guest's pilot buttons send requests to the host rather than calling Ghost directly.
 */
using System;
using AllInOneHost.Features;
using AllInOneHost.Net;
using AllInOneHost.Pilot;
using AllInOneHost.Ui;
using Object = UnityEngine.Object;

// Carts: what they do and how they are driven.
namespace AllInOneHost.Pages
{
    internal sealed class CartsPage : Page
    {
        internal override string Name => "Carts";

        internal override void Body(int sub)
        {
            // Only the host may change cart behaviour, so the four option cards are skipped for
            // guests; Driver decides for itself what a guest sees.
            if (Bits.Host)
            {
                Storage();
                Crush();
                Protection();
                Hauler();
            }
            Driver();
        }

        private static void Storage()
        {
            // A false return means the card is not drawn, so the method leaves without calling
            // Kit.End; every card on this page keeps that pairing.
            if (!Kit.Card("cart.storage", "Infinite Cart Storage", 1)) return;
            Bits.Flag(Opt.Carts.Storage, "Enabled",
                "A cart takes in every valuable laid in it, with no limit. " +
                "Drive it to the active extraction and all of it comes out there again.");
            Bits.Flag(Opt.Carts.StoreCosmetics, "Store Cosmetics",
                "Cosmetic boxes are stored out of sight too. They are hidden, never destroyed, so their reward stays.");
            Bits.Slide(Opt.Carts.StoreDelay, "Store Delay", 0f, 5f, 0.1f, "0.0");
            // N0 formats the banked total as a whole number with group separators, so 12345 shows
            // as $12,345 where the current culture uses commas.
            Kit.Info("Stored Value", "$" + CartBank.Banked.ToString("N0"));
            Kit.End();
        }

        private static void Crush()
        {
            if (!Kit.Card("cart.crush", "Cart Crush", 1)) return;
            Bits.Flag(Opt.Carts.CrushInside, "Crush Inside",
                "An enemy that lands inside a cart dies on the spot. Players are never hurt.");
            Bits.Flag(Opt.Carts.CrushOnImpact, "Crush On Impact",
                "An enemy dies when a cart pushed by a player hits it hard enough, or as soon as a cart a player lifts or holds by its side touches it.");
            Kit.End();
        }

        private static void Protection()
        {
            if (!Kit.Card("cart.protect", "Protection", 1)) return;
            Bits.Flag(Opt.Carts.PitRescue, "Pit Rescue",
                "A cart or vehicle thrown or driven into a death pit comes back at the truck with its load. Not in the shop, not while held.");
            Bits.Flag(Opt.Carts.CartRecovery, "Cart Recovery",
                "A cart or vehicle about to be lost (extraction, pit, water, out of bounds) goes back to the truck with its load. Not in the shop.");
            Bits.Flag(Opt.Carts.PocketKeeps, "Pocket Cart Keeps Loot",
                "The small pocket cart keeps what it holds while it sits in an inventory slot.");
            Kit.End();
        }

        private static void Hauler()
        {
            if (!Kit.Card("cart.hauler", "Hauler Limits", 1)) return;
            Bits.Flag(Opt.Carts.HaulerNoLimit, "No Limit",
                "Hauler and Scout vehicles take loot of any size and value.");
            // The size choice only shows while the limit is lifted, so the stored size mode can
            // only be changed with No Limit on.
            if (Opt.Carts.HaulerNoLimit.Value)
            {
                // The stored mode is found by its place in HaulerSizeModes; a value not in that
                // list gives -1 and the choice shows the first entry. The returned 0 then differs
                // from -1, so the first mode is written back over the unknown value.
                var slot = Array.IndexOf(Opt.Carts.HaulerSizeModes, Opt.Carts.HaulerSizes.Value);
                var picked = Kit.Choice("cart.sizes", new[] { "All Sizes", "Small Only" }, slot < 0 ? 0 : slot);
                if (picked != slot) Opt.Carts.HaulerSizes.Value = Opt.Carts.HaulerSizeModes[picked];
            }
            // The cap is counted in thousands: 250 shows as $250K, and 0 shows as no limit.
            Bits.Slide(Opt.Carts.HaulerCapThousands, "Max Value", 0, 1000,
                n => n == 0 ? Tr.T("no limit") : "$" + n + "K");
            Kit.End();
        }

        // The host sets Ghost Pilot up and drives it directly. A guest the
        // host allows (Rights.IPilot) gets buttons that ask the host to drive
        // the host's picked cart; anyone else only sees a note.
        private static void Driver()
        {
            // A guest without the pilot right gets only this note card and nothing else from the
            // method, not even the key rows.
            if (!Bits.Host && !Rights.IPilot)
            {
                if (Kit.Card("cart.pilot.guest", "Ghost Pilot", 1))
                {
                    Kit.Note("The host has not allowed you to use Ghost Pilot.");
                    Kit.End();
                }
                return;
            }
            if (!Kit.Card("cart.pilot", "Ghost Pilot", 1)) return;
            if (Bits.Host)
            {
                Bits.Flag(Opt.Pilot.Enabled, "Enabled",
                    "Ghost Pilot drives your cart by itself to where you send it with the keys below. Press a key again to stop.");
                Bits.Flag(Opt.Pilot.PocketCarts, "Pocket Carts Too",
                    "Pocket carts can be picked with the next cart key and driven too.");
                Bits.Flag(Opt.Pilot.Farthest, "Farthest Extraction",
                    "Off: the nearest unfinished extraction. On: the unfinished one farthest from the truck.");
                // Status and the list of other drives are read fresh from Ghost on every draw, so
                // they follow the pilot as it works.
                Kit.Raw(Tr.T("Now") + ": " + Ghost.Status, Kit.Soft, 11.5f);
                var others = Ghost.OthersDriving();
                if (others.Length > 0) Kit.Raw(Tr.T("Also driving") + ": " + others, Kit.Soft, 11.5f);
                // Which cart the buttons drive is the one the host picks here.
                var carts = Ghost.CartList();
                if (carts.Count > 0)
                {
                    var labels = new string[carts.Count];
                    for (var i = 0; i < carts.Count; i++) labels[i] = Ghost.ShownLabel(carts[i]);
                    // Pick places are 1-based while the choice is 0-based, hence the minus one
                    // here and the plus one when picking; the picked >= 0 check keeps a negative
                    // choice from being passed to Ghost.Pick.
                    var slot = Ghost.PickedPlace() - 1;
                    var picked = Kit.Choice("cart.pick", labels, slot);
                    // Ghost.Pick, like the button actions below, returns a message that Bits.Line
                    // shows only when it is not empty.
                    if (picked != slot && picked >= 0) Bits.Line(Ghost.Pick(picked + 1));
                }
                Kit.Flow(false);
                if (Kit.Button("cart.call", "Call Cart")) Bits.Line(Ghost.PressNow(Errand.Call));
                if (Kit.Button("cart.pad", "To Extraction")) Bits.Line(Ghost.PressNow(Errand.Pad));
                if (Kit.Button("cart.truck", "To Truck")) Bits.Line(Ghost.PressNow(Errand.Truck));
                if (Kit.Button("cart.enter", "Open & Enter")) Bits.Line(Ghost.PressNow(Errand.Enter));
                if (Kit.Button("cart.next", "Next Cart")) Bits.Line(Ghost.NextCart());
                if (Kit.Button("cart.stop", "Stop", Tone.Warn)) Ghost.Halt("stopped from the window");
                // Stop All halts the host's own drive first and then every other one, with the
                // same reason text.
                if (Kit.Button("cart.stopall", "Stop All", Tone.Warn))
                {
                    Ghost.Halt("stopped from the window");
                    Ghost.HaltOthers("stopped from the window");
                }
                Kit.EndFlow();
                Bits.Slide(Opt.Pilot.Speed, "Speed", 0.5f, 10f, 0.1f, "0.0");
                Bits.Slide(Opt.Pilot.StuckTimeout, "Stuck Timeout", 2f, 30f, 0.5f, "0.0");
            }
            else
            {
                Kit.Note("The host allowed you to use Ghost Pilot. The keys below send the host's picked cart.");
                if (!string.IsNullOrEmpty(Rights.PilotText))
                    Kit.Raw(Rights.PilotText, Kit.Soft, 11.5f);
                Kit.Flow(false);
                // A guest's button sends its matching pilot deed through Asks.Send, and
                // MePage.Asked is handed what that call returns.
                if (Kit.Button("cart.call", "Call Cart")) MePage.Asked(Asks.Send(Deed.PilotCall));
                if (Kit.Button("cart.pad", "To Extraction")) MePage.Asked(Asks.Send(Deed.PilotPad));
                if (Kit.Button("cart.truck", "To Truck")) MePage.Asked(Asks.Send(Deed.PilotTruck));
                if (Kit.Button("cart.enter", "Open & Enter")) MePage.Asked(Asks.Send(Deed.PilotEnter));
                if (Kit.Button("cart.next", "Next Cart")) MePage.Asked(Asks.Send(Deed.PilotNext));
                if (Kit.Button("cart.stop", "Stop", Tone.Warn)) MePage.Asked(Asks.Send(Deed.PilotHalt));
                Kit.EndFlow();
            }
            // The key rows are drawn for both the host and an allowed guest, and each one writes
            // its config value on the machine showing the page.
            Kit.Heading("Keys");
            Bits.KeyRow(Opt.Pilot.CallKey, "Call Cart");
            Bits.KeyRow(Opt.Pilot.ExtractionKey, "To Extraction");
            Bits.KeyRow(Opt.Pilot.TruckKey, "To Truck");
            Bits.KeyRow(Opt.Pilot.EnterKey, "Open & Enter");
            Bits.KeyRow(Opt.Pilot.NextKey, "Next Cart");
            // This End closes the Ghost Pilot card; Advanced is a separate card with its own Card
            // and End.
            Kit.End();
            // For a guest the || short-circuits, so the Advanced card is never opened and no End
            // is owed.
            if (!Bits.Host || !Kit.Card("cart.advanced", "Advanced", 1)) return;
            Bits.Slide(Opt.Pilot.CornerSpeed, "Corner Speed", 0.5f, 10f, 0.1f, "0.0");
            Bits.Slide(Opt.Pilot.DoorSpeed, "Door Speed", 0.5f, 10f, 0.1f, "0.0");
            Bits.Slide(Opt.Pilot.StairsSpeed, "Stairs Speed", 0.5f, 10f, 0.1f, "0.0");
            Bits.Slide(Opt.Pilot.Lookahead, "Lookahead", 0.5f, 5f, 0.1f, "0.0");
            // Clearance is a fraction from 0 to 1 in steps of 0.05, so it is shown with two
            // decimals where the speed sliders use one.
            Bits.Slide(Opt.Pilot.Clearance, "Clearance", 0f, 1f, 0.05f, "0.00");
            Bits.Slide(Opt.Pilot.WallWait, "Blocked Replan Time", 0.5f, 15f, 0.5f, "0.0");
            Bits.Slide(Opt.Pilot.BodyWait, "Blocked By Body Replan Time", 0.3f, 10f, 0.1f, "0.0");
            Bits.Slide(Opt.Pilot.ClearWait, "Clear Time", 0.2f, 5f, 0.1f, "0.0");
            Bits.Slide(Opt.Pilot.BlockedMemory, "Blocked Area Memory", 5f, 120f, 5f, "0");
            Bits.Slide(Opt.Pilot.WeightAssist, "Weight Assist", 0f, 1f, 0.05f, "0.00");
            Bits.Slide(Opt.Pilot.PassengerSpeed, "Passenger Speed", 0.5f, 5f, 0.1f, "0.0");
            Kit.End();
        }
    }
}
