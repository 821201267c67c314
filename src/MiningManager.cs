/*
 * Tracks the available mining locations and the single current mining session, kept in step with
 * the server through MiningAPI callbacks. Initialization requests locations and status, and Update
 * then polls the session status every updateInterval seconds. StartMining and CompleteMining send
 * requests and, on success, replace currentSession, raise static events and adjust SKAFF through
 * EconomyManager according to the session's skaff_reward. A session counts as running only while
 * its status is "active", which both the start guard and CanMineAtLocation check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manager voor Mining systeem (AFK SKAFF generation)
/// Handelt mining sessions, locations en status updates
/// </summary>
public class MiningManager : MonoBehaviour
{
    [Header("Mining UI")]
    public GameObject miningUI;
    public Transform locationListParent;
    public GameObject locationItemPrefab;
    
    [Header("Mining Settings")]
    [Tooltip("Tijd in seconden tussen mining updates")]
    public float updateInterval = 5f;
    
    public static MiningManager Instance { get; private set; }
    
    // Mining data
    private List<MiningAPI.MiningLocation> availableLocations = new List<MiningAPI.MiningLocation>();
    /// <summary>
    /// Null means no session is known. Every successful status poll overwrites it, including with
    /// null.
    /// </summary>
    private MiningAPI.MiningSession currentSession = null;
    /// <summary>
    /// Starting at 0 means the first poll comes once Time.time reaches updateInterval, 5 s by
    /// default.
    /// </summary>
    private float lastUpdate = 0f;
    private bool isInitialized = false;
    
    // Events
    public static event Action<List<MiningAPI.MiningLocation>> OnLocationsUpdated;
    public static event Action<MiningAPI.MiningSession> OnMiningStarted;
    public static event Action<MiningAPI.MiningSession> OnMiningCompleted;
    public static event Action<MiningAPI.MiningSession> OnMiningStatusUpdated;
    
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
        InitializeMining();
    }
    
    private void Update()
    {
        if (!isInitialized) return;
        
        // Auto-update mining status
        if (Time.time - lastUpdate >= updateInterval)
        {
            lastUpdate = Time.time;
            UpdateMiningStatus();
        }
    }
    
    /// <summary>
    /// Initialiseer mining systeem
    /// </summary>
    public void InitializeMining()
    {
        RefreshMiningLocations();
        UpdateMiningStatus();
        // Set without waiting for the callbacks, so polling may begin before locations or status
        // have arrived.
        isInitialized = true;
    }
    
    /// <summary>
    /// Refresh beschikbare mining locations
    /// </summary>
    public void RefreshMiningLocations()
    {
        MiningAPI.GetMiningLocations((success, locations) =>
        {
            if (success && locations != null)
            {
                availableLocations = locations;
                OnLocationsUpdated?.Invoke(locations);
                
                Debug.Log($"[MiningManager] Loaded {locations.Count} mining locations");
            }
            else
            {
                Debug.LogError("[MiningManager] Failed to load mining locations");
            }
        });
    }
    
    /// <summary>
    /// Start mining session op specifieke locatie
    /// </summary>
    public void StartMining(int locationId)
    {
        // A session whose status is anything other than "active" does not block a new start.
        if (currentSession != null && currentSession.status == "active")
        {
            Debug.LogWarning("[MiningManager] Already have active mining session");
            return;
        }
        
        MiningAPI.StartMining(locationId, (success, session) =>
        {
            if (success && session != null)
            {
                currentSession = session;
                OnMiningStarted?.Invoke(session);
                
                // A negative skaff_reward on a new session is treated as an entry fee: -20 leads
                // to subtracting 20. skaff_reward is nullable; when it is null the comparison is
                // false and nothing is deducted.
                Debug.Log($"[MiningManager] Started mining at location {locationId}");
                
                // Deduct entry fee if applicable
                if (session.skaff_reward < 0)
                {
                    EconomyManager.SubtractSKAFF(GetCurrentPlayerId(), Math.Abs(session.skaff_reward.GetValueOrDefault()));
                }
            }
            else
            {
                Debug.LogError("[MiningManager] Failed to start mining");
            }
        });
    }
    
    /// <summary>
    /// Complete huidige mining session
    /// </summary>
    public void CompleteMining()
    {
        if (currentSession == null)
        {
            Debug.LogWarning("[MiningManager] No active mining session to complete");
            return;
        }
        
        // The request uses the cached session id, so it needs a session learned from StartMining
        // or from a status poll.
        MiningAPI.CompleteMining(currentSession.id, (success, session) =>
        {
            if (success && session != null)
            {
                // The returned session is kept only long enough to raise the event and work out
                // rewards; it is cleared afterwards so the start guard and HasActiveSession see no
                // session.
                currentSession = session;
                OnMiningCompleted?.Invoke(session);
                
                // Add rewards
                if (session.skaff_reward > 0)
                {
                    // Only a positive reward is credited; a null or negative value adds nothing,
                    // and xp_reward is only logged here.
                    EconomyManager.AddSKAFF(GetCurrentPlayerId(), session.skaff_reward.GetValueOrDefault());
                }
                
                Debug.Log($"[MiningManager] Completed mining session. Rewards: {session.skaff_reward} SKAFF, {session.xp_reward} XP");
                
                // Clear session
                currentSession = null;
            }
            else
            {
                Debug.LogError("[MiningManager] Failed to complete mining");
            }
        });
    }
    
    /// <summary>
    /// Update mining status
    /// </summary>
    public void UpdateMiningStatus()
    {
        MiningAPI.GetMiningStatus((success, session) =>
        {
            if (success)
            {
                // A successful poll that returns null clears the cached session and raises no
                // event in that case.
                currentSession = session;
                
                if (session != null)
                {
                    OnMiningStatusUpdated?.Invoke(session);
                }
            }
        });
    }
    
    /// <summary>
    /// Check of player kan minen op locatie
    /// </summary>
    public bool CanMineAtLocation(int locationId)
    {
        // Returns false for an id that is not in the cached locations, for example before the
        // first location load has returned.
        var location = availableLocations.Find(l => l.id == locationId);
        if (location == null) return false;
        
        // Check level requirement
        var player = GetCurrentPlayerProfile();
        // The level check is skipped when no profile is available. With level 3 and
        // min_level_required 5 the result is false.
        if (player != null && player.level < location.min_level_required)
        {
            return false;
        }
        
        // Check if no active session
        return currentSession == null || currentSession.status != "active";
    }
    
    /// <summary>
    /// Show mining UI
    /// </summary>
    public void ShowMiningUI()
    {
        if (miningUI != null)
        {
            miningUI.SetActive(true);
            RefreshMiningLocations();
        }
    }
    
    /// <summary>
    /// Hide mining UI
    /// </summary>
    public void HideMiningUI()
    {
        if (miningUI != null)
        {
            miningUI.SetActive(false);
        }
    }
    
    private string GetCurrentPlayerId()
    {
        var player = FindObjectOfType<SkaffaTPSController>();
        return player?.GetPlayerId() ?? "unknown";
    }
    
    private PlayerProfile GetCurrentPlayerProfile()
    {
        return GameManager.GetCurrentPlayerProfile();
    }
    
    // Properties
    public List<MiningAPI.MiningLocation> AvailableLocations => availableLocations;
    public MiningAPI.MiningSession CurrentSession => currentSession;
    /// <summary>
    /// Uses the same "active" test as the guard in StartMining.
    /// </summary>
    public bool HasActiveSession => currentSession != null && currentSession.status == "active";
}
