/*
 * Keeps a client-side cache of factions, active wars and claimed territories, loaded through
 * FactionWarAPI callbacks, and offers actions that send a request and then patch or reload that
 * cache. Each request passes a callback; on success the callback replaces or extends a cached list
 * and raises a static event so UI and other systems can react. currentFaction is the shared state
 * that gates most actions: a refresh sets it from the server's is_member flag, and create, join
 * and leave also set it directly. Territory queries run only against the cached map on the XZ
 * plane, and accepted kills and claims credit SKAFF through EconomyManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manager voor Faction War systeem en territory management
/// Handelt faction creation, wars, en territory claiming
/// </summary>
public class FactionWarManager : MonoBehaviour
{
    [Header("Faction UI")]
    public GameObject factionUI;
    public GameObject territoryMapUI;
    
    [Header("Faction Settings")]
    [Tooltip("Update interval voor faction data in seconden")]
    public float updateInterval = 15f;
    
    [Header("Territory Settings")]
    [Tooltip("Minimum afstand tussen territory claims")]
    public float minTerritoryDistance = 50f;
    [Tooltip("Default territory radius")]
    public float defaultTerritoryRadius = 25f;
    
    /// <summary>
    /// Set by the first instance to reach Awake; any later instance destroys its whole GameObject,
    /// so at most one manager answers through this property.
    /// </summary>
    public static FactionWarManager Instance { get; private set; }
    
    // Faction data
    private List<FactionWarAPI.Faction> allFactions = new List<FactionWarAPI.Faction>();
    private List<FactionWarAPI.FactionWar> activeWars = new List<FactionWarAPI.FactionWar>();
    private List<FactionWarAPI.Territory> territoryMap = new List<FactionWarAPI.Territory>();
    /// <summary>
    /// Null means the player is in no faction. CreateFaction and JoinFaction refuse to run while it
    /// is set, and DeclareWar, RegisterKill, ClaimTerritory and IsInEnemyTerritory require it to be
    /// set.
    /// </summary>
    private FactionWarAPI.Faction currentFaction = null;
    /// <summary>
    /// Starts at 0, so the first periodic refresh comes once Time.time reaches updateInterval, for
    /// example at 15 s with the default, and then every 15 s after that.
    /// </summary>
    private float lastUpdate = 0f;
    private bool isInitialized = false;
    
    // Events
    public static event Action<List<FactionWarAPI.Faction>> OnFactionsUpdated;
    public static event Action<FactionWarAPI.Faction> OnFactionJoined;
    public static event Action OnFactionLeft;
    public static event Action<List<FactionWarAPI.FactionWar>> OnWarsUpdated;
    public static event Action<List<FactionWarAPI.Territory>> OnTerritoryMapUpdated;
    public static event Action<FactionWarAPI.Territory> OnTerritoryClaimSuccessful;
    
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }
    
    private void Start()
    {
        InitializeFactionSystem();
    }
    
    private void Update()
    {
        // No polling happens until InitializeFactionSystem has run.
        if (!isInitialized) return;
        
        // Auto-update faction data
        if (Time.time - lastUpdate >= updateInterval)
        {
            lastUpdate = Time.time;
            // Only faction data is polled here; territories and wars reload only when
            // RefreshTerritoryMap or RefreshActiveWars is called, and otherwise change only
            // through local appends after a claim or a war declaration.
            RefreshFactionData();
        }
    }
    
    /// <summary>
    /// Initialiseer faction systeem
    /// </summary>
    public void InitializeFactionSystem()
    {
        RefreshFactionData();
        RefreshTerritoryMap();
        RefreshActiveWars();
        // The flag is set as soon as the three requests are issued, without waiting for their
        // callbacks, so the cached lists may still be empty when polling starts.
        isInitialized = true;
    }
    
    /// <summary>
    /// Refresh alle faction data van server
    /// </summary>
    public void RefreshFactionData()
    {
        FactionWarAPI.GetFactions((success, factions) => 
        {
            if (success && factions != null)
            {
                // The list reference is replaced, so a list taken earlier from AllFactions keeps
                // the old contents. currentFaction is then derived again from the entry marked
                // is_member and becomes null when none is marked, which is how a leave made
                // elsewhere reaches this client.
                allFactions = factions;
                
                // Find current player's faction
                currentFaction = factions.Find(f => f.is_member);
                
                OnFactionsUpdated?.Invoke(factions);
                Debug.Log($"[FactionWarManager] Loaded {factions.Count} factions");
            }
        });
    }
    
    /// <summary>
    /// Refresh territory map
    /// </summary>
    public void RefreshTerritoryMap()
    {
        FactionWarAPI.GetTerritoryMap((success, territories) =>
        {
            if (success && territories != null)
            {
                territoryMap = territories;
                OnTerritoryMapUpdated?.Invoke(territories);
                
                Debug.Log($"[FactionWarManager] Loaded {territories.Count} territories");
            }
        });
    }
    
    /// <summary>
    /// Refresh actieve wars
    /// </summary>
    public void RefreshActiveWars()
    {
        FactionWarAPI.GetActiveWars((success, wars) =>
        {
            if (success && wars != null)
            {
                activeWars = wars;
                OnWarsUpdated?.Invoke(wars);
                
                Debug.Log($"[FactionWarManager] Loaded {wars.Count} active wars");
            }
        });
    }
    
    /// <summary>
    /// Maak nieuwe faction
    /// </summary>
    public void CreateFaction(string name, string description)
    {
        // Creating is refused while any faction is known, so a player can hold only one membership
        // on this client.
        if (currentFaction != null)
        {
            Debug.LogWarning("[FactionWarManager] Already member of a faction");
            return;
        }
        
        FactionWarAPI.CreateFaction(name, description, (success, faction) =>
        {
            if (success && faction != null)
            {
                // Set from the returned faction straight away. The RefreshFactionData that follows
                // later replaces it with the is_member entry from the full list.
                currentFaction = faction;
                OnFactionJoined?.Invoke(faction);
                RefreshFactionData();
                
                Debug.Log($"[FactionWarManager] Created faction: {faction.name}");
            }
            else
            {
                Debug.LogError("[FactionWarManager] Failed to create faction");
            }
        });
    }
    
    /// <summary>
    /// Join faction
    /// </summary>
    public void JoinFaction(int factionId)
    {
        if (currentFaction != null)
        {
            Debug.LogWarning("[FactionWarManager] Already member of a faction");
            return;
        }
        
        FactionWarAPI.JoinFaction(factionId, (success, message) =>
        {
            if (success)
            {
                // Find joined faction and set as current
                var joinedFaction = allFactions.Find(f => f.id == factionId);
                // The lookup uses the cached allFactions. If that faction has not been loaded yet,
                // no OnFactionJoined fires, and currentFaction is only picked up from is_member
                // once the refresh below returns.
                if (joinedFaction != null)
                {
                    currentFaction = joinedFaction;
                    // Updates the cached entry in place so that is_member and IsInFaction agree
                    // before the refresh arrives.
                    currentFaction.is_member = true;
                    OnFactionJoined?.Invoke(joinedFaction);
                }
                
                RefreshFactionData();
                Debug.Log($"[FactionWarManager] Joined faction: {message}");
            }
            else
            {
                Debug.LogError($"[FactionWarManager] Failed to join faction: {message}");
            }
        });
    }
    
    /// <summary>
    /// Leave huidige faction
    /// </summary>
    public void LeaveFaction()
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Not member of any faction");
            return;
        }
        
        FactionWarAPI.LeaveFaction((success, message) =>
        {
            if (success)
            {
                // Cleared before the refresh so that every guard sees the player as factionless at
                // once.
                currentFaction = null;
                OnFactionLeft?.Invoke();
                RefreshFactionData();
                
                Debug.Log($"[FactionWarManager] Left faction: {message}");
            }
            else
            {
                Debug.LogError($"[FactionWarManager] Failed to leave faction: {message}");
            }
        });
    }
    
    /// <summary>
    /// Declareer oorlog aan vijandige faction
    /// </summary>
    public void DeclareWar(int targetFactionId)
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Must be member of faction to declare war");
            return;
        }
        
        FactionWarAPI.DeclareWar(targetFactionId, (success, war) =>
        {
            if (success && war != null)
            {
                // The new war is appended to the cached list rather than reloading it, and the
                // event receives that same list.
                activeWars.Add(war);
                OnWarsUpdated?.Invoke(activeWars);
                
                Debug.Log($"[FactionWarManager] War declared against faction {targetFactionId}");
            }
            else
            {
                Debug.LogError("[FactionWarManager] Failed to declare war");
            }
        });
    }
    
    /// <summary>
    /// Registreer kill in faction war
    /// </summary>
    public void RegisterKill(int victimPlayerId, string killMethod = "combat")
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Must be member of faction to register kills");
            return;
        }
        
        // The 50 SKAFF bonus is credited locally only after the server accepts the kill. The
        // player id comes from GetCurrentPlayerId and is "unknown" when no SkaffaTPSController is
        // found.
        FactionWarAPI.RegisterKill(victimPlayerId, killMethod, (success, message) =>
        {
            if (success)
            {
                Debug.Log($"[FactionWarManager] Kill registered: {message}");
                
                // Give bonus SKAFF voor faction kills
                EconomyManager.AddSKAFF(GetCurrentPlayerId(), 50);
            }
            else
            {
                Debug.LogError($"[FactionWarManager] Failed to register kill: {message}");
            }
        });
    }
    
    /// <summary>
    /// Claim territory op huidige positie
    /// </summary>
    public void ClaimTerritory(Vector3 position)
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Must be member of faction to claim territory");
            return;
        }
        
        // Check if too close to existing territory
        if (IsTooCloseToExistingTerritory(position))
        {
            // The distance check uses only the cached territoryMap, so it reflects territories as
            // of the last map load plus any claims this client made since.
            Debug.LogWarning("[FactionWarManager] Too close to existing territory");
            return;
        }
        
        // Only the X and Z coordinates are sent, and height is ignored here just as in the
        // distance checks.
        FactionWarAPI.ClaimTerritory(position.x, position.z, (success, territory) =>
        {
            if (success && territory != null)
            {
                // On success the territory is appended to the cache, both territory events fire,
                // and 100 SKAFF is credited to the current player.
                territoryMap.Add(territory);
                OnTerritoryClaimSuccessful?.Invoke(territory);
                OnTerritoryMapUpdated?.Invoke(territoryMap);
                
                // Reward voor territory claim
                EconomyManager.AddSKAFF(GetCurrentPlayerId(), 100);
                
                Debug.Log($"[FactionWarManager] Territory claimed at ({position.x:F1}, {position.z:F1})");
            }
            else
            {
                Debug.LogError("[FactionWarManager] Failed to claim territory");
            }
        });
    }
    
    /// <summary>
    /// Check if position is too close to existing territory
    /// </summary>
    private bool IsTooCloseToExistingTerritory(Vector3 position)
    {
        // Distance is measured on the XZ plane. A new claim must lie at least the existing
        // territory's radius plus minTerritoryDistance from its centre: with radius 25 and the
        // default 50, a point 70 units away is rejected and one 75 units away passes. An empty map
        // never blocks a claim, and territories of every faction, own ones included, count.
        foreach (var territory in territoryMap)
        {
            float distance = Vector2.Distance(
                new Vector2(position.x, position.z),
                new Vector2(territory.x_coordinate, territory.z_coordinate)
            );
            
            float minDistance = territory.radius + minTerritoryDistance;
            if (distance < minDistance)
            {
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Check of huidige positie in enemy territory is
    /// </summary>
    public bool IsInEnemyTerritory(Vector3 position)
    {
        // Without a faction, no territory counts as enemy.
        if (currentFaction == null) return false;
        
        // Any territory owned by a different faction counts, whether or not a war with that
        // faction is in activeWars. Unlike the claim check, a point exactly on the radius counts
        // as inside.
        foreach (var territory in territoryMap)
        {
            // Skip own territory
            if (territory.faction_id == currentFaction.id) continue;
            
            float distance = Vector2.Distance(
                new Vector2(position.x, position.z),
                new Vector2(territory.x_coordinate, territory.z_coordinate)
            );
            
            if (distance <= territory.radius)
            {
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Get territory op huidige positie
    /// </summary>
    public FactionWarAPI.Territory GetTerritoryAtPosition(Vector3 position)
    {
        // Returns the first territory in list order whose radius covers the point, whether own or
        // foreign. Where territories overlap, the one earlier in the cached list wins, and null
        // means unclaimed ground.
        foreach (var territory in territoryMap)
        {
            float distance = Vector2.Distance(
                new Vector2(position.x, position.z),
                new Vector2(territory.x_coordinate, territory.z_coordinate)
            );
            
            if (distance <= territory.radius)
            {
                return territory;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Show faction UI
    /// </summary>
    public void ShowFactionUI()
    {
        // Data is refreshed only when a UI object is assigned; with no factionUI this call does
        // nothing at all.
        if (factionUI != null)
        {
            factionUI.SetActive(true);
            RefreshFactionData();
        }
    }
    
    /// <summary>
    /// Hide faction UI
    /// </summary>
    public void HideFactionUI()
    {
        if (factionUI != null)
        {
            factionUI.SetActive(false);
        }
    }
    
    /// <summary>
    /// Show territory map
    /// </summary>
    public void ShowTerritoryMapUI()
    {
        // Showing the map is one of the few paths that reload the territory cache, because Update
        // does not poll it.
        if (territoryMapUI != null)
        {
            territoryMapUI.SetActive(true);
            RefreshTerritoryMap();
        }
    }
    
    /// <summary>
    /// Hide territory map
    /// </summary>
    public void HideTerritoryMapUI()
    {
        if (territoryMapUI != null)
        {
            territoryMapUI.SetActive(false);
        }
    }
    
    private string GetCurrentPlayerId()
    {
        // FindObjectOfType searches the scene on every call. When no controller exists, or its id
        // is null, the id falls back to the literal "unknown".
        var player = FindObjectOfType<SkaffaTPSController>();
        return player?.GetPlayerId() ?? "unknown";
    }
    
    // Properties
    public List<FactionWarAPI.Faction> AllFactions => allFactions;
    public FactionWarAPI.Faction CurrentFaction => currentFaction;
    /// <summary>
    /// List properties hand out the live cached lists, so callers that modify them change the
    /// manager's state. After a refresh they point to new list objects.
    /// </summary>
    public List<FactionWarAPI.FactionWar> ActiveWars => activeWars;
    public List<FactionWarAPI.Territory> TerritoryMap => territoryMap;
    /// <summary>
    /// Mirrors the null check that guards the action methods.
    /// </summary>
    public bool IsInFaction => currentFaction != null;
    
    /// <summary>
    /// Check of twee spelers vijanden zijn
    /// </summary>
    public bool AreEnemies(string playerIdA, string playerIdB)
    {
        // Delegates entirely to FactionManager; none of this manager's cached faction or war data
        // is consulted.
        return FactionManager.AreEnemies(playerIdA, playerIdB);
    }
}
