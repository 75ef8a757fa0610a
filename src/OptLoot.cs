/*
 * Declares the orb, teleport and indestructibility settings and binds them all in the Valuables
 * section. Bind links Enemy Orbs Merge to Enemy Orbs Unlimited through a change handler. It also
 * carries the Pull Size and Pull Amount values of earlier files over into the renamed Teleport
 * keys.
 */
using BepInEx.Configuration;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>Orbs, and what cannot break.</summary>
        internal static class Loot
        {
            internal static ConfigEntry<bool> OrbsUnbreakable, OrbsUnlimited, OrbsNoExplosion, OrbsMerge;
            /// <summary>Upper limits for merged orbs; 0 means none.</summary>
            internal static ConfigEntry<int> OrbsMergeLimit, OrbsMergeValue;
            /// <summary>Which valuables the teleport takes, how many (0 takes all of them), and how many per step.</summary>
            internal static ConfigEntry<int> PullSize, PullAmount, BatchSize;
            /// <summary>Pause between sending one batch and the next; keeps a big teleport from freezing the game.</summary>
            internal static ConfigEntry<float> StepPause;
            /// <summary>Things that were teleported cannot break while in the air, and turn normal again after this time.</summary>
            internal static ConfigEntry<bool> Shield;
            /// <summary>
            /// From 1 to 30 seconds, 6 by default; read together with Shield.
            /// </summary>
            internal static ConfigEntry<float> ShieldSeconds;
            /// <summary>Indestructible, split into valuables, weapons and the rest, plus the cash bags, cosmetics and carts.</summary>
            internal static ConfigEntry<bool> SafeValuables, SafeWeapons, SafeItems, SafeCash, SafeCosmetics, SafeCarts;

            internal static void Bind()
            {
                OrbsUnbreakable = On("Valuables", "Enemy Orbs Unbreakable", false, "Enemy orbs cannot break.");
                OrbsUnlimited = On("Valuables", "Enemy Orbs Unlimited", true, "Host: enemies have no limit on how many orbs they drop.");
                OrbsNoExplosion = On("Valuables", "Enemy Orbs No Explosion", false, "Enemy orbs never explode. Deeper levels normally give every orb a blast.");
                OrbsMerge = On("Valuables", "Enemy Orbs Merge", true, "Host: orbs that touch become one orb with both values. Also turns Unlimited on.");
                OrbsMergeLimit = Whole("Valuables", "Enemy Orbs Merge Limit", 0, 0, 1000, "How many times one orb may merge. 0 means no limit.");
                OrbsMergeValue = Whole("Valuables", "Enemy Orbs Merge Value Limit", 0, 0, 1000000, "Highest value a merged orb may get. 0 means no limit.");
                // Turning Merge on also turns Unlimited on, but not the other way round: turning
                // Merge off leaves Unlimited as it is. The handler fires only on changes made
                // after it is attached, not for the values read from the file at startup.
                OrbsMerge.SettingChanged += (_, _) =>
                {
                    if (OrbsMerge.Value && !OrbsUnlimited.Value)
                    {
                        // Skipped when Unlimited is already on; otherwise the assignment raises
                        // its own change and stamps the file for Flush.
                        OrbsUnlimited.Value = true;
                    }
                };
                // Size is a code, not a list: 0 takes every valuable, 1 only small ones and 2 only
                // big ones. The range keeps file values inside 0 to 2.
                PullSize = Whole("Valuables", "Teleport Size", 0, 0, 2, "Which valuables Teleport To Me takes: 0 all, 1 small only, 2 big only.");
                PullAmount = Whole("Valuables", "Teleport Amount", 10, 0, 500, "How many valuables one teleport takes. 0 takes all of them.");
                // The Teleport entries must be bound first, because TakeOver uses their values as
                // defaults for the old keys. An old Pull Size = 1 in the file replaces the new
                // entry's value with 1, and the old keys then drop out of the entry list.
                TakeOver("Valuables", "Pull Size", PullSize);
                TakeOver("Valuables", "Pull Amount", PullAmount);
                // Both have floors, 1 item and 0.02 seconds. With the defaults of 5 per step and
                // 0.1 seconds, a teleport of 20 valuables goes out in four steps with three
                // pauses, about 0.3 seconds in all.
                BatchSize = Whole("Valuables", "Batch Size", 5, 1, 100, "Things teleported per step. Lower is smoother.");
                StepPause = Real("Valuables", "Batch Delay", 0.1f, 0.02f, 2f, "Seconds between the steps of a teleport.");
                Shield = On("Valuables", "Teleport Shield", true, "Things this mod teleports cannot break while moving, and turn normal again after the duration.");
                ShieldSeconds = Real("Valuables", "Teleport Shield Duration", 6f, 1f, 30f, "Seconds that teleported things stay unbreakable.");
                SafeValuables = On("Valuables", "Indestructible Valuables", false, "Map loot cannot break. Enemy orbs have their own switch.");
                SafeWeapons = On("Valuables", "Indestructible Weapons", false, "Weapons cannot break.");
                SafeItems = On("Valuables", "Indestructible Items", false, "Items that are not weapons or carts cannot break: shop orbs, drones, staffs and the rest.");
                SafeCash = On("Valuables", "Indestructible Cash Bags", false, "The cash bags an extraction pays out cannot break. Other loot still can.");
                SafeCosmetics = On("Valuables", "Indestructible Cosmetics", false, "Cosmetic boxes cannot break.");
                SafeCarts = On("Valuables", "Indestructible Carts", false, "Carts cannot break.");
            }
        }
    }
}
