/*
 * Keeps per-player SKAFF balances in step with the backend and tracks faction membership in
 * memory. EconomyManager changes a balance by fetching the profile through DatabaseManager on a
 * coroutine hosted by PelderaMonoBehaviour.Instance, adjusting it, refreshing a local cache, then
 * pushing the new total back with a second coroutine, so each change completes after the call has
 * returned. HasEnoughSKAFF answers synchronously from that cache and starts a refresh when the
 * entry is stale or absent. FactionManager keeps a player-to-faction map in this process only and
 * derives names and hostility from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using System.Threading;

// Economy Manager - Met backend API integratie
public static class EconomyManager
{
    /// <summary>
    /// Last balance seen per player id, written after every fetch or change; HasEnoughSKAFF reads
    /// it without a backend call.
    /// </summary>
    private static readonly Dictionary<string, int> skaffCache = new Dictionary<string, int>();
    /// <summary>
    /// Time.time at which each cache entry was written, so age is measured in game seconds since
    /// startup.
    /// </summary>
    private static readonly Dictionary<string, float> lastCacheUpdate = new Dictionary<string, float>();
    /// <summary>
    /// Cache age limit in seconds: an entry written at 100 is fresh at 109.9 but stale at 110,
    /// because the check is a strict less-than.
    /// </summary>
    private const float CACHE_TIMEOUT = 10f;

    public static void AddSKAFF(string playerId, int amount)
    {
        // Gebruik backend API in plaats van lokale database
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(playerId, profile => {
                // The cache takes the new total here, before UpdateSKAFF reports success or
                // failure.
                profile.skaff += amount;
                skaffCache[playerId] = (int)profile.skaff;
                lastCacheUpdate[playerId] = Time.time;

                PelderaMonoBehaviour.Instance.StartCoroutine(
                    DatabaseManager.Instance.UpdateSKAFF(playerId, profile.skaff,
                        () => Debug.Log($"[Economy] +{amount} SKAFF aan {playerId}"),
                        err => Debug.LogError($"[Economy] UpdateSKAFF error: {err}")
                    )
                );
            },
            err => Debug.LogError($"[Economy] GetProfile error: {err}"))
        );
    }

    public static void SubtractSKAFF(string playerId, int amount)
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(playerId, profile => {
                // Clamps at zero: subtracting 30 from a balance of 20 stores 0, not -10.
                profile.skaff = Math.Max(profile.skaff - amount, 0);
                skaffCache[playerId] = (int)profile.skaff;
                lastCacheUpdate[playerId] = Time.time;

                PelderaMonoBehaviour.Instance.StartCoroutine(
                    DatabaseManager.Instance.UpdateSKAFF(playerId, profile.skaff,
                        () => Debug.Log($"[Economy] -{amount} SKAFF van {playerId}"),
                        err => Debug.LogError($"[Economy] UpdateSKAFF error: {err}")
                    )
                );
            },
            err => Debug.LogError($"[Economy] GetProfile error: {err}"))
        );
    }

    public static bool HasEnoughSKAFF(string playerId, int amount)
    {
        // Cache check
        if (skaffCache.ContainsKey(playerId) && lastCacheUpdate.ContainsKey(playerId) && 
            Time.time - lastCacheUpdate[playerId] < CACHE_TIMEOUT)
        {
            // Fresh cache, so the answer needs no request.
            return skaffCache[playerId] >= amount;
        }

        // Coroutine voor asynchrone check: die vernieuwt de cache
        PelderaMonoBehaviour.Instance.StartCoroutine(CheckSkaffCoroutine(playerId, amount, result => { }));

        // Niet blokkerend wachten: tot de check klaar is geldt de laatst bekende stand (false zonder stand)
        return skaffCache.TryGetValue(playerId, out int lastKnown) && lastKnown >= amount;
    }

    /// <summary>
    /// Refreshes the cache from the backend and reports whether the fetched balance covers amount;
    /// a fetch error reports false and leaves the cache as it was.
    /// </summary>
    private static System.Collections.IEnumerator CheckSkaffCoroutine(string playerId, int amount, System.Action<bool> callback)
    {
        // Yielding on the nested coroutine keeps this routine running until the profile request
        // ends.
        yield return PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(playerId, profile => {
                skaffCache[playerId] = (int)profile.skaff;
                lastCacheUpdate[playerId] = Time.time;
                callback(profile.skaff >= amount);
            },
            err => {
                Debug.LogError($"[Economy] GetProfile error bij SKAFF check: {err}");
                callback(false);
            })
        );
    }
}

// Faction Manager
public static class FactionManager
{
    /// <summary>
    /// Index 0 is also the name shown for players without a valid faction id.
    /// </summary>
    private static readonly string[] factionNames = {
        "Naamloos", "Revolutionairen", "Stadsraad", "Bandieten", "Handelsgilde"
    };

    private static readonly Dictionary<string, int> playerFaction = new Dictionary<string, int>();

    public static void SetFaction(string playerId, int factionId)
        => playerFaction[playerId] = factionId;

    /// <summary>
    /// Returns -1 for a player who was never given a faction.
    /// </summary>
    public static int GetFaction(string playerId)
        => playerFaction.TryGetValue(playerId, out var id) ? id : -1;

    public static string GetPlayerFaction(string playerId)
    {
        int id = GetFaction(playerId);
        // Unknown players and ids outside 0 to 4 all get the first name.
        return (id >= 0 && id < factionNames.Length)
            ? factionNames[id]
            : factionNames[0];
    }

    public static bool AreEnemies(string idA, string idB)
    {
        int fA = GetFaction(idA), fB = GetFaction(idB);
        // Hostile only when both players have a faction and the ids differ; an unassigned player
        // is never anyone's enemy.
        return (fA != -1 && fB != -1 && fA != fB);
    }
}
