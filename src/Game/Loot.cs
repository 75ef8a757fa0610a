using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Game
{
    // What is lying about, and of which kind.
    //
    // This is all live objects already in the scene; nothing here creates
    // anything.
    internal static class Loot
    {
        internal static string KindName(string kind)
        {
            // Display names for the kinds in Kinds; the others are shown as they are.
            switch (kind)
            {
                case "Orbs": return "Monster soul orbs";
                case "Crates": return "Cosmetic boxes";
                default: return kind;
            }
        }

        // The physics body of something, whether the component is on the
        // body or on a child of it.
        private static PhysGrabObject BodyOf(Component c)
        {
            if (c == null)
            {
                return null;
            }

            PhysGrabObject body = c.GetComponent<PhysGrabObject>();
            // Checks the component's own object first, then its parents.
            return body != null ? body : c.GetComponentInParent<PhysGrabObject>();
        }

        private static void AddOnce(List<PhysGrabObject> list, PhysGrabObject body)
        {
            // Several components can lead to one body; a body is listed once. The Contains check
            // is linear per add.
            if (body != null && !list.Contains(body))
            {
                list.Add(body);
            }
        }

        // The monster orbs: EnemyValuable driving a ValuableObject, so
        // they appear in Valuables too and have to be asked about separately.
        internal static bool SoulOrb(Component c)
        {
            try
            {
                // Checks the object and its parents, since the EnemyValuable need not sit on the
                // same object.
                return c != null && (c.GetComponent<EnemyValuable>() != null || c.GetComponentInParent<EnemyValuable>() != null);
            }
            catch
            {
                return false;
            }
        }

        internal static List<PhysGrabObject> SoulOrbs()
        {
            List<PhysGrabObject> list = new List<PhysGrabObject>();

            foreach (EnemyValuable orb in Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None))
            {
                AddOnce(list, BodyOf(orb));
            }

            return list;
        }

        // Size: 0 all, 1 only the smaller volume types, 2 only the bigger ones.
        // The monster orbs are left out unless asked for; they have their own
        // kind, Orbs.
        internal static List<PhysGrabObject> Valuables(int size, bool withOrbs = false)
        {
            List<PhysGrabObject> list = new List<PhysGrabObject>();

            foreach (ValuableObject valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (valuable == null || (!withOrbs && SoulOrb(valuable)))
                {
                    continue;
                }

                // Volume types 0 to 2 are small, the rest big. A size other than 1 or 2 keeps all.
                bool small = (int)valuable.volumeType <= 2;

                if (size == 1 && !small)
                {
                    continue;
                }

                if (size == 2 && small)
                {
                    continue;
                }

                // Only a body on the same object counts here, and no duplicate check is made.
                PhysGrabObject body = valuable.GetComponent<PhysGrabObject>();
                if (body != null)
                {
                    list.Add(body);
                }
            }

            return list;
        }

        internal static List<PhysGrabObject> Crates()
        {
            // The cosmetics boxes.
            List<PhysGrabObject> list = new List<PhysGrabObject>();

            try
            {
                foreach (CosmeticWorldObject box in Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
                {
                    AddOnce(list, BodyOf(box));
                }
            }
            catch (System.Exception e)
            {
                HostPlugin.Journal.LogWarning("[loot] boxes: " + e.Message);
            }

            return list;
        }

        // The cash bags and the surplus valuables.
        internal static List<PhysGrabObject> CashBags()
        {
            List<PhysGrabObject> list = new List<PhysGrabObject>();

            try
            {
                foreach (MoneyValuable bag in Object.FindObjectsByType<MoneyValuable>(FindObjectsSortMode.None))
                {
                    AddOnce(list, BodyOf(bag));
                }

                foreach (SurplusValuable surplus in Object.FindObjectsByType<SurplusValuable>(FindObjectsSortMode.None))
                {
                    AddOnce(list, BodyOf(surplus));
                }
            }
            catch (System.Exception e)
            {
                HostPlugin.Journal.LogWarning("[loot] cash: " + e.Message);
            }

            return list;
        }

        // What kind a shop item is, going by its item type.
        internal static string KindOf(SemiFunc.itemType type)
        {
            if (type == SemiFunc.itemType.orb)
            {
                return "ShopOrbs";
            }

            if (type == SemiFunc.itemType.cart || type == SemiFunc.itemType.pocket_cart)
            {
                return "Carts";
            }

            if (type == SemiFunc.itemType.gun
                || type == SemiFunc.itemType.melee
                || type == SemiFunc.itemType.grenade
                || type == SemiFunc.itemType.mine
                || type == SemiFunc.itemType.cart_laser)
            {
                return "Weapons";
            }

            return "Other";
        }

        // The shop's wares, sorted by what they are for.
        internal static List<PhysGrabObject> Items(string kind)
        {
            List<PhysGrabObject> list = new List<PhysGrabObject>();

            try
            {
                foreach (ItemAttributes attrs in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                {
                    // Items without an item entry are skipped. KindOf only ever returns ShopOrbs,
                    // Carts, Weapons or Other.
                    if (attrs == null || attrs.item == null || KindOf(attrs.item.itemType) != kind)
                    {
                        continue;
                    }

                    PhysGrabObject body = attrs.GetComponent<PhysGrabObject>();
                    if (body != null)
                    {
                        list.Add(body);
                    }
                }
            }
            catch (System.Exception e)
            {
                HostPlugin.Journal.LogWarning("[loot] items: " + e.Message);
            }

            return list;
        }

        /// <summary>
        /// Every name here needs a case in OfKind or a matching KindOf result; an unmatched name
        /// yields an empty list.
        /// </summary>
        internal static readonly string[] Kinds =
        {
            "Valuables", "Cash bags", "Orbs", "Weapons", "Carts", "Crates", "Other",
        };

        internal static List<PhysGrabObject> OfKind(string kind, bool sized = true)
        {
            switch (kind)
            {
                case "Valuables":
                    // With sized false, the PullSize setting is ignored and every size is
                    // returned.
                    return Valuables(sized ? Opt.Loot.PullSize.Value : 0);
                case "Crates":
                    return Crates();
                case "Cash bags":
                    return CashBags();
                case "Orbs":
                    return SoulOrbs();
                case "Other":
                    // Everything else, the shop's orbs included.
                    {
                        List<PhysGrabObject> list = Items("Other");
                        list.AddRange(Items("ShopOrbs"));
                        return list;
                    }
                default:
                    // Weapons and Carts go straight to Items by name.
                    return Items(kind);
            }
        }
    }
}
