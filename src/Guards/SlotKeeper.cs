using UnityEngine;
using Photon.Pun;
using System;
using System.Collections.Generic;

namespace AllInOneHost.Guards
{
    // Keeps this player's own items in this player's inventory slots in a multiplayer game.
    //
    // Each equip request this player makes is followed, and so is each answer that equips an item
    // for this player. An item the answer left equipped but not linked to its slot is linked to that
    // slot when it is free, and otherwise put down in front of the player instead of vanishing. An
    // item left parked under the map while the player holds it is put down the same way.
    internal static class SlotKeeper
    {
        // One item being followed: the slot it was meant for and since when.
        private sealed class Watch
        {
            internal ItemEquippable Item;
            internal int Spot;
            internal float Since;
            // When this item was first seen equipped but unlinked, or parked; -1 while it is neither.
            internal float OddSince = -1.0f;
        }

        private const float Step = 0.2f;
        // How long a request is followed while nothing about the item is odd.
        private const float Window = 6.0f;
        // How long an item may be equipped but unlinked before it is linked here.
        private const float LinkGrace = 0.5f;
        // How long before one that cannot be linked is put down.
        private const float DropAfter = 2.5f;
        // How long an item may stay parked before it is put down.
        private const float ParkGrace = 1.0f;

        private static readonly List<Watch> Watched = new List<Watch>(4);
        private static float _lookAt;
        private static int _noted;

        internal static void Attach()
        {
            Features.Hooks.For("Slot keeper");
            // Harmony binds the hook methods' parameters by name, so AfterAsked and AfterAnswer
            // must keep the names the game's methods use, with __instance for the item.
            Features.Hooks.On(typeof(ItemEquippable), "RequestEquip", typeof(SlotKeeper), null, "AfterAsked");
            Features.Hooks.On(typeof(ItemEquippable), "RPC_UpdateItemState", typeof(SlotKeeper), null, "AfterAnswer");
            Features.Hub.Join("Slot keeper", Look, null, null);
        }

        /// <summary>
        /// This player's PhysGrabber view ID, or -1 with no grabber or view; items' ownerPlayerId
        /// is compared to it.
        /// </summary>
        private static int Me { get { return PhysGrabber.instance != null && PhysGrabber.instance.photonView != null ? PhysGrabber.instance.photonView.ViewID : -1; } }

        private static void Follow(ItemEquippable item, int spot)
        {
            if (item == null) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < Watched.Count; i++)
            {
                // An item asked for again keeps one entry, reset to the new slot.
                if (Watched[i].Item != item) continue;
                Watched[i].Spot = spot;    // The spot the game has just been told to use
                Watched[i].Since = now;    // and a fresh promise, not the one the last spot set
                Watched[i].OddSince = -1;  // nothing about the last spot still counts
                return;
            }
            // With 16 followed, the new item goes unfollowed.
            if (Watched.Count < 16) Watched.Add(new Watch { Item = item, Spot = spot, Since = now });
        }

        // This player has just asked to equip an item.
        private static void AfterAsked(ItemEquippable __instance, int spot, int requestingPlayerId)
        {
            try
            {
                // The -1 test matters when Me is -1 too: a request carrying -1 would otherwise
                // match with no local player.
                if (!SemiFunc.IsMultiplayer() || requestingPlayerId != Me || requestingPlayerId == -1) return;
                Follow(__instance, spot);
            }
            catch (Exception) { }
        }

        // An answer has just equipped an item for this player. One already linked to its slot needs
        // nothing.
        private static void AfterAnswer(ItemEquippable __instance, int state, int spotIndex, int ownerId)
        {
            try
            {
                // The same -1 reason as in AfterAsked.
                if (state != (int)ItemEquippable.ItemState.Equipped || !SemiFunc.IsMultiplayer() || ownerId != Me || ownerId == -1 || __instance == null) return;
                if (Inventory.instance != null && Inventory.instance.IsItemEquipped(__instance)) return;
                Follow(__instance, spotIndex);
            }
            catch (System.Exception) { }
        }

        // A few times a second, only while something is being followed.
        private static void Look()
        {
            // Returns before the clock check, so _lookAt is not advanced while idle and the first
            // look after a follow is not delayed.
            if (Watched.Count == 0) return;
            float now = Time.unscaledTime;
            if (now < _lookAt) return;
            _lookAt = now + Step;

            try
            {
                Inventory inventory = Inventory.instance;
                int me = Me;
                // Without an inventory, a local player or a multiplayer game nothing can be
                // checked, so everything is let go.
                if (inventory == null || me == -1 || !SemiFunc.IsMultiplayer())
                {
                    Watched.Clear();
                    return;
                }

                // Backwards, so RemoveAt does not skip the next entry.
                for (int i = Watched.Count - 1; i >= 0; i--)
                {
                    if (Check(Watched[i], inventory, me, now)) Watched.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                // A failure lets go of every item, not just the one that threw.
                Watched.Clear();
                HostPlugin.Journal.LogWarning("[slots] keeper: " + ex.Message);
            }
        }

        // One followed item, looked at once. True when there is nothing left to follow.
        private static bool Check(Watch watch, Inventory inventory, int me, float now)
        {
            ItemEquippable item = watch.Item;
            if (item == null) return true;          // Gone

            // Linked to its slot: done.
            if (inventory.IsItemEquipped(item)) return true;

            // Equipped for this player yet, as the test above showed, not linked to its slot.
            bool equipped = item.currentState == ItemEquippable.ItemState.Equipped && item.ownerPlayerId == me;
            // Parked under the map while idle, on a client that is not the master.
            bool parked = !PhotonNetwork.IsMasterClient && item.currentState == ItemEquippable.ItemState.Idle && Parked(item);
            if (!equipped && !parked)
            {
                watch.OddSince = -1; // Nothing about it is odd right now
                // With nothing odd, a request is followed for Window seconds from Since: asked at
                // 10 s, let go after 16 s.
                return now - watch.Since > Window;
            }

            // Times are taken at looks, so each grace can run up to one Step late.
            if (watch.OddSince < 0) watch.OddSince = now; // When this item was first seen odd

            // First seen odd at 10.0 s with looks 0.2 s apart: linking is tried from about 10.6 s
            // and, failing that, the item is put down at about 12.6 s.
            float odd = now - watch.OddSince;
            if (equipped)
            {
                if (odd < LinkGrace) return false;           // The game may still link it itself
                if (LinkEquipped(item, inventory)) return true;
                if (odd < DropAfter) return false;
                // The reason uses the slot the item itself names, not watch.Spot.
                DropOff(item, me, FailReason(item.inventorySpotIndex, inventory));
                return true;
            }
            if (odd < ParkGrace) return false;
            DropOff(item, me, "the host put it away for slot " + (watch.Spot + 1) + ", but its answer never reached this game");
            return true;
        }

        // Near the place under the map where the game keeps disabled physics objects.
        private static bool Parked(ItemEquippable item)
        {
            AssetManager assets = AssetManager.instance;
            return assets != null && (item.transform.position - assets.physDisabledPosition).sqrMagnitude < 2500.0f; // within 50 units
        }

        // The spot at that index if it exists and is free, null otherwise.
        private static InventorySpot FreeSpot(int index, Inventory inventory)
        {
            List<InventorySpot> spots = inventory.GetAllSpots();
            if (spots == null || index < 0 || index >= spots.Count) return null;
            InventorySpot spot = spots[index];
            // A null spot is treated like an occupied one.
            return spot != null && !spot.IsOccupied() ? spot : null;
        }

        // Links an equipped item to the slot it was equipped for, if that slot is free.
        private static bool LinkEquipped(ItemEquippable item, Inventory inventory)
        {
            InventorySpot spot = FreeSpot(item.inventorySpotIndex, inventory);
            if (spot == null) return false;
            item.equippedSpot = spot;
            spot.EquipItem(item);
            // Success is judged by the inventory afterwards, not by the call itself.
            if (!inventory.IsItemEquipped(item)) return false;
            Say("'" + Label(item) + "' was not linked to slot " + (item.inventorySpotIndex + 1) + " when the host's answer came; linked now");
            return true;
        }

        // Why the item could not be linked to its slot, for the log.
        private static string FailReason(int index, Inventory inventory)
        {
            List<InventorySpot> spots = inventory.GetAllSpots();
            if (spots == null || index < 0 || index >= spots.Count) return "slot " + (index + 1) + " does not exist in this game";
            if (spots[index] == null) return "slot " + (index + 1) + " was not ready";
            if (spots[index].IsOccupied()) return "slot " + (index + 1) + " already held '" + Label(spots[index].CurrentItem) + "'";
            return "slot " + (index + 1) + " did not take it";
        }

        // Unlinks the item, marks it as this player's equipped item and has the game unequip it,
        // which puts it down in front of the player.
        private static void DropOff(ItemEquippable item, int me, string why)
        {
            // Made this player's equipped item first, so the unequip starts from that state
            // whatever the item was in.
            item.equippedSpot = null;
            item.ownerPlayerId = me;
            item.currentState = ItemEquippable.ItemState.Equipped;
            item.RequestUnequip();
            Say("'" + Label(item) + "' would have disappeared (" + why + "); put down in front of you");
        }

        // The item's name for the log. Never null.
        private static string Label(ItemEquippable item)
        {
            if (item == null) return "?";
            ItemAttributes attributes = item.GetComponent<ItemAttributes>();
            return attributes != null && !string.IsNullOrEmpty(attributes.itemName) ? attributes.itemName : item.name;
        }

        private static void Say(string line)
        {
            // Only the first 60 lines are written; the count is never reset.
            if (_noted++ < 60) HostPlugin.Journal.LogInfo("[slots] " + line);
        }
    }
}
