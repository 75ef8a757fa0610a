using System;
using AllInOneHost.Game;
using AllInOneHost.Net;
using UnityEngine;

namespace AllInOneHost.Features;

// Cosmetic boxes brought to the shop's extraction point are claimed there too.
// The host's setting is shared with the clients through a room property.
internal static class ShopClaim
{
    /// <summary>
    /// Half of int.MaxValue, so adding up to that much again stays clear of overflow.
    /// </summary>
    private const int NoLimit = int.MaxValue / 2;

    /// <summary>
    /// True only between the ExtractRPC prefix and its finalizer.
    /// </summary>
    private static bool _inExtract;
    /// <summary>
    /// Room name and value last shared; empty until a share succeeds.
    /// </summary>
    private static string _markSent = string.Empty;

    internal static void Attach()
    {
        Hooks.For("Claim Cosmetic Boxes In Shop", () => Opt.Run.ShopBoxes.Value);
        Hooks.On(typeof(ExtractionPoint), "ShopHasItems", typeof(ShopClaim), null, nameof(AfterShopCheck), null);
        Hooks.On(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInShopList", typeof(ShopClaim), nameof(BeforeShopTick), null, null);
        Hooks.On(typeof(ExtractionPoint), "DestroyAllPhysObjectsInShoppingList", typeof(ShopClaim), null, nameof(AfterShopEnd), null);
        // The finalizer runs even when ExtractRPC throws, so _inExtract never stays set.
        Hooks.On(typeof(CosmeticWorldObject), "ExtractRPC", typeof(ShopClaim), nameof(BeforeBoxCounted), nameof(AfterBoxCounted), nameof(BoxCountDone));
        Hooks.On(typeof(ValuableDirector), "CosmeticWorldObjectLevelLoopsClampedGet", typeof(ShopClaim), null, nameof(AfterBoxLimit), null);
        Hooks.On(typeof(ValuableDirector), "SetupHost", typeof(ShopClaim), nameof(BeforeSceneLoot), null, null);
        // A changed setting reaches the room at once.
        Opt.Run.ShopBoxes.SettingChanged += (sender, args) => ShareMark();
    }

    // Whether boxes count in this shop: the host reads its setting, a client
    // the host's shared mark.
    internal static bool CountsHere
    {
        get
        {
            try
            {
                if (!World.Shop) return false;
                if (World.Host) return Opt.Run.ShopBoxes.Value;
                // Only "1" counts; a missing or other value means boxes do not count.
                return Wire.Runs(Wire.Boss) && Wire.Text(Wire.Boss, "aio:shopbox") == "1";
            }
            catch (Exception) { return false; }
        }
    }

    private static bool HostClaims => World.Host && World.Shop && Opt.Run.ShopBoxes.Value;

    private static bool BoxInside()
    {
        RoundDirector rd = RoundDirector.instance;
        if (rd == null || rd.cosmeticWorldObjects == null) return false;
        foreach (CosmeticWorldObject box in rd.cosmeticWorldObjects)
        {
            if (box != null && box.inExtraction) return true;
        }
        return false;
    }

    // A box in the extraction counts as something to extract.
    private static void AfterShopCheck(ref bool __result)
    {
        // The game's own true is never overridden.
        if (__result) return;
        try
        {
            if (HostClaims && BoxInside()) __result = true;
        }
        catch (Exception) { }
    }

    // Boxes go first, one per tick, before the shop items.
    private static bool BeforeShopTick(ExtractionPoint __instance)
    {
        try
        {
            if (__instance == null || !HostClaims) return true;
            // A prefix returning false skips the original. A box extracted this tick holds the
            // shop items back; with no box the items go on.
            return !__instance.ExtractCosmeticWorldObject(false);
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[shop boxes] box tick: {e.Message}");
            return true;
        }
    }

    private static void AfterShopEnd(ExtractionPoint __instance)
    {
        try
        {
            // Boxes still inside after the last item are taken together.
            if (__instance != null && HostClaims) __instance.ExtractCosmeticWorldObject(true);
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[shop boxes] last boxes: {e.Message}");
        }
    }

    private static void BeforeBoxCounted(out int __state)
    {
        // -1 tells the postfix that nothing was counted.
        __state = -1;
        try
        {
            if (!CountsHere) return;
            RoundDirector rd = RoundDirector.instance;
            if (rd == null || rd.cosmeticWorldObjectsExtracted == null) return;
            // The postfix compares against this count to see whether the box was added.
            __state = rd.cosmeticWorldObjectsExtracted.Count;
            _inExtract = true;
        }
        catch (Exception) { }
    }

    // A box that was added to the extracted list earns its token.
    private static void AfterBoxCounted(CosmeticWorldObject __instance, int __state)
    {
        if (__state < 0 || __instance == null) return;
        try
        {
            RoundDirector rd = RoundDirector.instance;
            // No growth of the extracted list means no token.
            if (rd == null || rd.cosmeticWorldObjectsExtracted.Count <= __state) return;
            Tokens.Earned(__instance.rarity);
            HostPlugin.Journal.LogInfo($"[shop boxes] a {__instance.rarity} box was claimed in the shop; its token is yours now");
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[shop boxes] token: {e.Message}");
        }
    }

    private static Exception BoxCountDone(Exception __exception)
    {
        _inExtract = false;
        // The exception is returned unchanged, so it still propagates.
        return __exception;
    }

    // While a box is counted in the shop, the level's box limit does not apply.
    private static void AfterBoxLimit(ref int __result)
    {
        // The limit is only raised, never lowered.
        if (_inExtract && __result < NoLimit) __result = NoLimit;
    }

    private static void BeforeSceneLoot()
    {
        // Shared again at level setup, so a new room gets the mark.
        ShareMark();
    }

    // Shares the host's setting with the room, once per room and value.
    internal static void ShareMark()
    {
        try
        {
            if (!World.Host || !Wire.InRoom) return;
            string value = Opt.Run.ShopBoxes.Value ? "1" : "0";
            // The room name is part of the mark, so a new room gets the same value again.
            string mark = Wire.RoomName + "/" + value;
            if (mark == _markSent) return;
            // Recorded only when Put succeeds, so a failed share is retried next time.
            if (Wire.Put("aio:shopbox", value)) _markSent = mark;
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[shop boxes] mark: {e.Message}");
        }
    }
}
