/*
 * Binds the Ghost Pilot section: the main switch, which carts may be driven, the five trip keys,
 * and the speeds, waits and distances of the drive. Every entry is a plain bound value with a
 * range. No handler is attached here, so a change takes effect wherever the value is next read.
 */
using BepInEx.Configuration;

using UnityEngine;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>
        /// The ghost pilot: keys on the keyboard drive the carts by themselves, each key sends its
        /// cart its own way.
        /// </summary>
        internal static class Pilot
        {
            internal static ConfigEntry<bool> Enabled, PocketCarts, Farthest;
            /// <summary>
            /// Defaults are J, K, L, U and I; each can be set to any KeyCode, including
            /// KeyCode.None.
            /// </summary>
            internal static ConfigEntry<KeyCode> CallKey, ExtractionKey, TruckKey, EnterKey, NextKey;
            /// <summary>
            /// Speeds are in metres per second, waits and timeouts in seconds, and Lookahead and
            /// Clearance in metres. WeightAssist is a share from 0 to 1, and BlockedMemory is how
            /// long in seconds a blocked spot stays out of planning.
            /// </summary>
            internal static ConfigEntry<float> Speed, StuckTimeout, CornerSpeed, StairsSpeed, DoorSpeed, Lookahead, WallWait, BodyWait, ClearWait, BlockedMemory, Clearance, WeightAssist, PassengerSpeed;

            internal static void Bind()
            {
                Enabled = On("Ghost Pilot", "Enabled", false, "Ghost Pilot drives your cart by itself to where you send it with the keys below. Press a key again to stop.");
                PocketCarts = On("Ghost Pilot", "Pocket Carts Too", true, "Pocket carts can be chosen with the next-cart key and driven too. Off: only big carts.");
                Farthest = On("Ghost Pilot", "Farthest Extraction", false, "Off: the cart goes to the unfinished extraction nearest to it. On: to the unfinished one farthest from the truck.");
                CallKey = Button("Ghost Pilot", "Call Cart Key", KeyCode.J, "The cart drives to you.");
                ExtractionKey = Button("Ghost Pilot", "To Extraction Key", KeyCode.K, "The cart drives to four metres before the extraction, presses its button and waits outside.");
                TruckKey = Button("Ghost Pilot", "To Truck Key", KeyCode.L, "The cart drives back to the truck.");
                EnterKey = Button("Ghost Pilot", "Open And Enter Key", KeyCode.U, "The cart drives to the extraction, presses its button and rolls onto it.");
                NextKey = Button("Ghost Pilot", "Next Cart Key", KeyCode.I, "Switches which cart Ghost Pilot steers.");
                // The corner, stairs and door speeds start below the 2.7 m/s cruising speed, at
                // 2.2, 2.0 and 1.5. Each of their ranges runs to 10, though, so they can be set
                // above it.
                Speed = Real("Ghost Pilot", "Speed", 2.7f, 0.5f, 10f, "Driving speed in metres per second.");
                // The range keeps this between 2 and 30 seconds, so a value of 0 or 1 in the file
                // reads as 2.
                StuckTimeout = Real("Ghost Pilot", "Stuck Timeout", 3f, 2f, 30f, "Seconds without progress before Ghost Pilot gives up on a trip.");
                CornerSpeed = Real("Ghost Pilot", "Corner Speed", 2.2f, 0.5f, 10f, "Speed through a sharp bend. Gentle bends stay faster.");
                StairsSpeed = Real("Ghost Pilot", "Stairs Speed", 2f, 0.5f, 10f, "Speed on and just before stairs.");
                DoorSpeed = Real("Ghost Pilot", "Door Speed", 1.5f, 0.5f, 10f, "Speed close to doors. The cart pushes them open.");
                Lookahead = Real("Ghost Pilot", "Lookahead", 1.8f, 0.5f, 5f, "How far ahead on the route the cart aims at full speed. Lower hugs the line, higher cuts smoother.");
                WallWait = Real("Ghost Pilot", "Blocked Replan Time", 2.5f, 0.5f, 15f, "Seconds a wall or door may block the way before a new route is planned.");
                // Its floor of 0.3 s is below the 0.5 s floor of Blocked Replan Time, so a block
                // by a body can be set to trigger a new route sooner than a block by a wall.
                BodyWait = Real("Ghost Pilot", "Blocked By Body Replan Time", 2.5f, 0.3f, 10f, "When a cart, player or enemy is in the way the cart swerves at once; after this many seconds it plans anew.");
                ClearWait = Real("Ghost Pilot", "Clear Time", 0.8f, 0.2f, 5f, "Seconds the way must stay free before a waiting cart moves on.");
                BlockedMemory = Real("Ghost Pilot", "Blocked Area Memory", 30f, 5f, 120f, "Seconds a blocked spot is kept out of new routes.");
                Clearance = Real("Ghost Pilot", "Clearance", 0.35f, 0f, 1f, "Extra room from walls that the preferred route asks for, in metres.");
                // At 1 the whole weight is taken away, and at 0.5 half of it, so a cart and cargo
                // weighing 40 drive as if they weighed 20.
                WeightAssist = Real("Ghost Pilot", "Weight Assist", 1f, 0f, 1f, "Share of cart and cargo weight that is taken away while driving. 0 none, 1 weightless.");
                PassengerSpeed = Real("Ghost Pilot", "Passenger Speed", 1.6f, 0.5f, 5f, "Top speed while the cart flies with players inside it.");
            }
        }
    }
}
