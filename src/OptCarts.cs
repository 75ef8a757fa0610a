/*
 * Declares the cart and Hauler settings and binds them in the Carts section. Bind first checks the
 * file on disk for bare Cart Recovery and Pit Rescue lines. It then binds every entry and
 * afterwards turns those two switches on when such a line was found. Hauler Sizes is held to the
 * HaulerSizeModes list.
 */
using BepInEx.Configuration;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>Carts and the hauler.</summary>
        internal static class Carts
        {
            internal static ConfigEntry<bool> Storage, StoreCosmetics, CrushInside, CrushOnImpact, PocketKeeps;
            /// <summary>
            /// StoreDelay runs from 0 to 5 seconds, with 0 storing on first touch; PayoutRange runs
            /// from 1 to 25 metres around the active extraction.
            /// </summary>
            internal static ConfigEntry<float> StoreDelay, PayoutRange;
            /// <summary>Carts and vehicles about to be lost go back to the truck with their load.</summary>
            internal static ConfigEntry<bool> CartRecovery, PitRescue;
            internal static ConfigEntry<bool> HaulerNoLimit;
            /// <summary>All or SmallOnly: which loot the hauler limits still refuse while No Limit is on.</summary>
            internal static ConfigEntry<string> HaulerSizes;
            /// <summary>Hauler total value limit in thousands; 0 means no limit.</summary>
            internal static ConfigEntry<int> HaulerCapThousands;

            /// <summary>The hauler size modes the host may pick from.</summary>
            internal static readonly string[] HaulerSizeModes = ["All", "SmallOnly"];

            /// <summary>
            /// When the file already holds a written-out line for recovery or rescue, that switch is turned on.
            /// </summary>
            internal static void Bind()
            {
                Storage = On("Carts", "Infinite Cart Storage", false, "A cart swallows every valuable laid in it, with no limit, and its screen keeps the total. Drive it to the active extraction and all of it comes out there again.");
                StoreCosmetics = On("Carts", "Infinite Cart Storage Store Cosmetics", false, "Cosmetic boxes are stored out of sight too. They are hidden, never destroyed, so their reward stays.");
                StoreDelay = Real("Carts", "Infinite Cart Storage Store Delay", 0f, 0f, 5f, "Seconds loot must touch the cart before it vanishes into it. 0 is the moment it touches.");
                PayoutRange = Real("Carts", "Infinite Cart Storage Payout Range", 4f, 1f, 25f, "Metres a loaded cart must come to the active extraction before it pays out.");
                CrushInside = On("Carts", "Cart Crush Inside", false, "An enemy that lands inside a cart dies on the spot. Players are never hurt.");
                CrushOnImpact = On("Carts", "Cart Crush On Impact", false, "An enemy dies when a cart pushed by a player hits it hard enough, or as soon as a cart a player lifts or holds by its side touches it.");
                PocketKeeps = On("Carts", "Pocket Cart Keeps Loot", false, "The small pocket cart keeps what it holds while it sits in an inventory slot.");
                // Both checks read the file before the entries below are bound. Because Opt.Bind
                // saves only after every group, the disk still holds the text from before this
                // start, including any line that lacks the comments a save writes above it.
                bool cartFile = Opt.Bare("Carts", "Cart Recovery");
                bool pitFile = Opt.Bare("Carts", "Pit Rescue");
                CartRecovery = On("Carts", "Cart Recovery", true, "Host: a cart or vehicle about to be lost (extraction, pit, water, out of bounds) goes back to the truck with its load. Not in the shop.");
                PitRescue = On("Carts", "Pit Rescue", true, "Host: a cart or vehicle thrown or driven into a death pit comes back at the truck with its load. Not in the shop, not while held.");
                // A bare line turns the switch on whatever value it holds, so a bare Cart Recovery
                // = false still ends as true. After the save at the end of Opt.Bind every line has
                // its comments, so this happens only on the start that first finds such a line;
                // the forced value also stamps the file as changed.
                if (cartFile) CartRecovery.Value = true;
                if (pitFile) PitRescue.Value = true;
                HaulerNoLimit = On("Carts", "Hauler No Limit", false, "Hauler and Scout vehicles take loot of any size and value: no too big, no too full, no value limit.");
                // Pick holds the value to All or SmallOnly; any other text in the file, including
                // a different case such as "all", reads back as All, the first entry of
                // HaulerSizeModes.
                HaulerSizes = Pick("Carts", "Hauler Sizes", "All", "Which loot skips the Hauler limits while No Limit is on: All, or SmallOnly (bigger loot is refused).", HaulerSizeModes);
                // Counted in thousands of dollars, so 250 stands for 250,000. 0 lifts the limit
                // and 1000, meaning 1,000,000, is the top of the range.
                HaulerCapThousands = Whole("Carts", "Hauler Max Value", 0, 0, 1000, "Total value a Hauler may carry, in thousands of dollars. 0 means no limit.");
            }
        }
    }
}
