/*
 * Host-side debug actions for the hot potato, plus the per-landing spawn weighting. Actions return
 * a status message, or null when they do nothing. NotInGame and NoneNear return null when an
 * action is usable and a reason when it isn't. ShortFuse, BlowNow and FlashNow act on whichever
 * potato Nearest picks. SpawnRatePatch runs ApplySpawnRate before each scrap spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace HotPotato;

// Host-side tools for testing: spawn one, arm one, blow one, without hunting for scrap.
internal static class DebugTools
{
    /// <summary>
    /// Returns the first failing reason: no local player, a dead player, or an unbuilt prefab.
    /// </summary>
    internal static string NotInGame()
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null) return "not in a game";
        if (me.isPlayerDead) return "you're dead";
        return Registry.Prefab != null ? null : "item not built";
    }

    internal static string Spawn()
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        // Only the host may spawn a NetworkObject, so clients get null.
        if (me == null || !Net.IsHost || Registry.Prefab == null) return null;

        // In front of us and on the floor, because levitating scrap looks like a bug.
        var fwd = me.transform.forward;
        fwd.y = 0f;
        // Looking straight up or down flattens the facing to almost nothing; below 0.01 squared
        // length, world forward is used instead.
        fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
        var at = me.transform.position + fwd * 2f;
        var pos = at + Vector3.up * 0.5f;
        // Casts 6 m down from 1.5 m above the spot, hitting only the mask's layers. On a hit, the
        // potato sits 0.15 m above the floor; otherwise it stays 0.5 m above the spot.
        if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var floor, 6f,
                1 << 8 | 1 << 11 | 1 << 28, QueryTriggerInteraction.Ignore))
            pos = floor.point + Vector3.up * 0.15f;

        var go = UnityEngine.Object.Instantiate(Registry.Prefab, pos, Quaternion.identity);
        go.GetComponent<NetworkObject>().Spawn();

        var potato = go.GetComponent<PotatoItem>();
        // Integer Random.Range excludes its max, hence the +1. For example, Min 0 and Max 30 rolls
        // 1 to 30, while Min 50 and Max 20 always gives 50.
        var value = Random.Range(Mathf.Max(1, Plugin.MinValue.Value), Mathf.Max(Plugin.MinValue.Value, Plugin.MaxValue.Value) + 1);
        potato.SetScrapValue(value);
        RoundManager.Instance?.SyncScrapValuesClientRpc(
            new NetworkObjectReference[] { potato.NetworkObject }, new[] { value });
        return $"spawned a hot potato (${value})";
    }

    private static PotatoItem Nearest()
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null) return null;
        // Skips gone or destroyed potatoes and returns null when none remain; squared distance
        // sorts the same as distance.
        return Net.Potatoes.Where(p => p != null && !p.Gone)
            .OrderBy(p => (p.transform.position - me.transform.position).sqrMagnitude)
            .FirstOrDefault();
    }

    internal static string NoneNear() => NotInGame() ?? (Nearest() == null ? "no hot potato around" : null);

    internal static string ShortFuse()
    {
        var potato = Nearest();
        if (potato == null) return null;
        potato.Armed = true;
        potato.Remaining = 5f;
        // A dropped potato has forgotten who had it; assign this one to its current holder.
        if (potato.LastHolder == ulong.MaxValue && potato.isHeld && potato.playerHeldBy != null)
            potato.LastHolder = potato.playerHeldBy.playerClientId;
        Net.SendState(potato, Net.EvArmed, null);
        return "nearest hot potato: 5 s left";
    }

    internal static string BlowNow()
    {
        var potato = Nearest();
        if (potato == null) return null;
        Net.HostExplode(potato);
        return "nearest hot potato blew";
    }

    internal static string FlashNow()
    {
        var potato = Nearest();
        if (potato == null) return null;
        // Fired at the local player, as though they'd thrown it.
        Net.HostFlash(potato, GameNetworkManager.Instance.localPlayerController.playerClientId);
        return "nearest hot potato flashed";
    }

    // Scrap weighting lives on the moon; applied before each scrap spawn.
    private static readonly Dictionary<SpawnableItemWithRarity, int> BaseRarity = new();

    internal static void ApplySpawnRate(SelectableLevel level)
    {
        if (level?.spawnableScrap == null || Registry.Item == null) return;
        foreach (var entry in level.spawnableScrap)
        {
            if (entry?.spawnableItem != Registry.Item) continue;
            // Remember vanilla's number, so the multiplier never compounds across landings.
            if (!BaseRarity.TryGetValue(entry, out var baseRarity)) BaseRarity[entry] = baseRarity = entry.rarity;
            entry.rarity = Mathf.RoundToInt(baseRarity * Mathf.Max(0f, Plugin.SpawnMultiplier.Value));
        }
    }
}

[HarmonyLib.HarmonyPatch]
internal static class SpawnRatePatch
{
    [HarmonyLib.HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(RoundManager __instance)
    {
        // Exceptions are logged and swallowed, so scrap spawning still goes ahead.
        try { DebugTools.ApplySpawnRate(__instance.currentLevel); }
        catch (Exception e) { Plugin.Log.LogWarning("HotPotato: spawn rate: " + e.Message); }
    }
}
