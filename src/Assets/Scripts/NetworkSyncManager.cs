/*
 * Keeps one persistent scene object that mirrors the other players reported by the server as
 * spawned GameObjects. A coroutine asks the network manager for all players every
 * playerSyncInterval seconds. HandlePlayersResponse parses each reply, creates or updates one
 * object per remote ID through ProcessPlayerData, and then destroys objects whose ID was missing
 * from the reply. The activePlayers dictionary is the shared state: the reply handler fills and
 * prunes it, Update hides or shows its entries by distance to the local player, and StopSyncing
 * empties it. The local player's own entry is recognised by its ID and never gets an object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Beheert synchronisatie van alle spelers via de Skaffa Network Manager
/// Zorgt voor het tonen van andere spelers en het synchroniseren van hun posities
/// </summary>
public class NetworkSyncManager : MonoBehaviour
{
    // Singleton deel
    private static NetworkSyncManager _instance;
    /// <summary>
    /// Returns the live instance, looking it up in the scene first and creating a new GameObject
    /// only when none exists. AddComponent runs Awake at once, so a created instance is registered
    /// and kept across scene loads before this returns.
    /// </summary>
    public static NetworkSyncManager Instance 
    {
        get 
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<NetworkSyncManager>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("NetworkSyncManager");
                    _instance = go.AddComponent<NetworkSyncManager>();
                }
            }
            return _instance;
        }
    }
    
    /// <summary>
    /// Read again on every pass of the sync loop, so a change made at runtime applies from the next
    /// wait.
    /// </summary>
    [Header("Sync Settings")]
    [Tooltip("Tijd tussen updates van alle spelerdata (in seconden)")]
    public float playerSyncInterval = 1.0f;
    
    /// <summary>
    /// Compared with &lt;=, so with a limit of 50 a player exactly 50 units away stays visible and
    /// one at 50.1 is deactivated.
    /// </summary>
    [Tooltip("Maximum afstand waarbij spelers worden getoond (0 = geen limiet)")]
    public float maxViewDistance = 0f;
    
    /// <summary>
    /// Cloned once per new remote ID. When it is unset, new players are only logged and not stored,
    /// so each later sync tries to create them again.
    /// </summary>
    [Tooltip("Prefab voor het aanmaken van andere spelers")]
    public GameObject playerPrefab;
    
    /// <summary>
    /// Set in Awake from the device's unique identifier. It is sent with each GetAllPlayers request
    /// and compared with every reply entry, so the local player gets no mirrored object.
    /// </summary>
    [Tooltip("Eigen speler ID")]
    [HideInInspector]
    public string localPlayerId;
    
    // Game objects
    private Dictionary<string, GameObject> activePlayers = new Dictionary<string, GameObject>();
    private SkaffaCityNetworkManager networkManager;
    private float lastSyncTime = 0f;
    /// <summary>
    /// Set in Start; while it is null, distance hiding is skipped entirely.
    /// </summary>
    private Transform localPlayerTransform;
    
    private void Awake()
    {
        // Singleton setup
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            // A second copy removes itself and returns, so the rest of Awake does not run on the
            // copy being removed.
            Destroy(gameObject);
            return;
        }
        
        // Initialiseer
        localPlayerId = SystemInfo.deviceUniqueIdentifier;
        // Cached once. If it is null here, the sync loop keeps running but sends no requests.
        networkManager = SkaffaCityNetworkManager.Instance;
    }
    
    private void Start()
    {
        // Vind de lokale speler
        var localPlayer = FindObjectOfType<SkaffaTPSController>();
        // Only a controller already in the scene at Start is found. If none exists, distance
        // hiding stays off, while syncing still starts.
        if (localPlayer != null)
        {
            localPlayerTransform = localPlayer.transform;
        }
        else
        {
            Debug.LogError("[NetworkSync] Lokale speler niet gevonden!");
        }
        
        // Start de sync coroutine
        StartCoroutine(SyncPlayersCoroutine());
    }
    
    /// <summary>
    /// Runs each frame only while the component is enabled, so StopSyncing also halts the distance
    /// checks.
    /// </summary>
    private void Update()
    {
        // Update zichtbaarheid op basis van afstand
        UpdatePlayersVisibility();
    }
    
    /// <summary>
    /// Coroutine die regelmatig alle spelerdata ophaalt
    /// </summary>
    private IEnumerator SyncPlayersCoroutine()
    {
        // Loops for the component's lifetime. The enabled check matters because Unity keeps a
        // coroutine running when its MonoBehaviour is disabled, so StopSyncing only pauses the
        // requests here.
        while (true)
        {
            // Haal alle spelers op van de server
            if (networkManager != null && enabled)
            {
                networkManager.GetAllPlayers(false, localPlayerId, HandlePlayersResponse);
            }
            
            yield return new WaitForSeconds(playerSyncInterval);
        }
    }
    
    /// <summary>
    /// Verwerkt de response van get_all_players
    /// </summary>
    private void HandlePlayersResponse(bool success, string response)
    {
        // On failure the existing objects are left as they are; nothing is removed until a reply
        // parses.
        if (!success)
        {
            Debug.LogError($"[NetworkSync] Fout bij ophalen spelers: {response}");
            return;
        }
        
        try
        {
            // Parse de JSON response
            var playersArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
            // The reply must be a JSON array of objects. The text null yields null here, while any
            // other shape throws and lands in the catch below.
            if (playersArray == null)
            {
                Debug.LogError("[NetworkSync] Ongeldige spelerdata ontvangen");
                return;
            }
            
            // Verzamel ID's van actieve spelers
            HashSet<string> activePlayerIds = new HashSet<string>();
            
            // Verwerk alle spelers
            foreach (var player in playersArray)
            {
                // A missing id key throws KeyNotFoundException, which aborts the whole batch.
                // Players handled before it keep their updates, CleanupInactivePlayers is not
                // reached, and nobody is removed that round.
                string playerId = player["id"].ToString();
                // The local ID is collected too, which is harmless because it never has an entry
                // in activePlayers. A duplicate ID is added once, and its second entry just
                // updates the same object again.
                activePlayerIds.Add(playerId);
                
                // Update of voeg speler toe
                ProcessPlayerData(playerId, player);
            }
            
            // Verwijder inactieve spelers
            CleanupInactivePlayers(activePlayerIds);
            
            // Update sync tijd
            lastSyncTime = Time.time;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[NetworkSync] Fout bij verwerken spelers: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Verwerkt een enkele speler's data
    /// </summary>
    private void ProcessPlayerData(string playerId, Dictionary<string, object> playerData)
    {
        // Sla onze eigen speler over
        if (playerId == localPlayerId)
            return;
            
        // Missing or malformed fields fall back to defaults instead of failing: the origin for
        // position and rotation, 100 health, faction 0 and the username Onbekend.
        Vector3 position = ParsePosition(playerData);
        // Only the yaw (y) of this rotation is used below; pitch and roll from the server are
        // dropped.
        Vector3 rotation = ParseRotation(playerData);
        // Health is parsed as a float and cast to int when applied, which truncates, so 99.7
        // becomes 99.
        float health = ParseFloat(playerData, "health", 100f);
        int factionId = ParseInt(playerData, "factionId", 0);
        string username = ParseString(playerData, "username", "Onbekend");
        
        // Bekijk of speler al bestaat
        if (!activePlayers.TryGetValue(playerId, out GameObject playerObj))
        {
            // Nieuwe speler - maak een prefab aan
            if (playerPrefab != null)
            {
                playerObj = Instantiate(playerPrefab, position, Quaternion.Euler(0, rotation.y, 0));
                playerObj.name = $"NetworkPlayer_{username}_{playerId}";
                
                // Voeg NetworkPlayer component toe
                NetworkPlayer netPlayer = playerObj.GetComponent<NetworkPlayer>();
                // NetworkPlayer is added when the prefab lacks it. maxHealth is read only here on
                // creation and defaults to 100.
                if (netPlayer == null) netPlayer = playerObj.AddComponent<NetworkPlayer>();
                netPlayer.Initialize(playerId, username, position, Quaternion.Euler(0, rotation.y, 0), (int)health, ParseInt(playerData, "maxHealth", 100), factionId);
                
                // Gezondheid instellen
                Health healthComponent = playerObj.GetComponent<Health>();
                if (healthComponent != null)
                {
                    healthComponent.SetHealthFromNetwork((int)health);
                }
                
                // Map toevoegen aan active players
                activePlayers.Add(playerId, playerObj);
                
                Debug.Log($"[NetworkSync] Nieuwe speler toegevoegd: {username} (ID: {playerId})");
            }
            else
            {
                Debug.LogError("[NetworkSync] Player prefab is niet ingesteld!");
            }
        }
        else
        {
            // Update bestaande speler
            playerObj.GetComponent<NetworkPlayer>().UpdatePosition(position, Quaternion.Euler(0, rotation.y, 0), 0.2f);
            // UpdatePlayersVisibility measures distance from this object's transform. Moving a
            // hidden object directly therefore lets it reappear once its server position comes
            // back in range.
            if (!playerObj.activeSelf) playerObj.transform.position = position; // verborgen spelers interpoleren niet
            
            // Update gezondheid
            Health healthComponent = playerObj.GetComponent<Health>();
            if (healthComponent != null)
            {
                healthComponent.SetHealthFromNetwork((int)health);
            }
            
            // Update factie informatie
            NetworkPlayer netPlayer = playerObj.GetComponent<NetworkPlayer>();
            if (netPlayer != null)
            {
                netPlayer.UpdateFaction(factionId);
                // Username and faction are reapplied on every sync, so changes from the server
                // show up without recreating the object.
                netPlayer.username = username;
                if (netPlayer.usernameText != null) netPlayer.usernameText.text = username;
            }
        }
    }
    
    /// <summary>
    /// Verwijdert spelers die niet meer actief zijn
    /// </summary>
    private void CleanupInactivePlayers(HashSet<string> activePlayerIds)
    {
        // Keys are collected first because removing from a Dictionary while enumerating it throws
        // InvalidOperationException. An empty reply therefore destroys every remote player.
        List<string> toRemove = new List<string>();
        
        // Vind inactieve spelers
        foreach (var player in activePlayers)
        {
            if (!activePlayerIds.Contains(player.Key))
            {
                toRemove.Add(player.Key);
            }
        }
        
        // Verwijder inactieve spelers
        foreach (var playerId in toRemove)
        {
            if (activePlayers.TryGetValue(playerId, out GameObject playerObj))
            {
                Debug.Log($"[NetworkSync] Speler verwijderd: {playerObj.name}");
                // Unity defers Destroy to the end of the frame, but the entry is removed now, so a
                // later reply with this ID creates a fresh object.
                Destroy(playerObj);
                activePlayers.Remove(playerId);
            }
        }
    }
    
    /// <summary>
    /// Update zichtbaarheid van spelers op basis van afstand
    /// </summary>
    private void UpdatePlayersVisibility()
    {
        // A limit of 0 or less means no limit, and objects keep whatever active state they last
        // had.
        if (localPlayerTransform == null || maxViewDistance <= 0)
            return;
            
        foreach (var player in activePlayers)
        {
            // Hidden players are measured too, which is why ProcessPlayerData moves their
            // transform directly.
            float distance = Vector3.Distance(player.Value.transform.position, localPlayerTransform.position);
            bool shouldBeVisible = distance <= maxViewDistance;
            
            if (player.Value.activeSelf != shouldBeVisible)
            {
                player.Value.SetActive(shouldBeVisible);
            }
        }
    }
    
    // Helper methods
    private Vector3 ParsePosition(Dictionary<string, object> data)
    {
        try
        {
            // The value is turned back into JSON text and reparsed, so both a nested array [x, y,
            // z] and a string holding that array are accepted. A missing key, fewer than three
            // numbers or unreadable text all return Vector3.zero.
            float[] posArray = JsonConvert.DeserializeObject<float[]>(data["position"].ToString());
            return new Vector3(posArray[0], posArray[1], posArray[2]);
        }
        catch
        {
            return Vector3.zero;
        }
    }
    
    private Vector3 ParseRotation(Dictionary<string, object> data)
    {
        try
        {
            float[] rotArray = JsonConvert.DeserializeObject<float[]>(data["rotation"].ToString());
            return new Vector3(rotArray[0], rotArray[1], rotArray[2]);
        }
        catch
        {
            return Vector3.zero;
        }
    }
    
    private float ParseFloat(Dictionary<string, object> data, string key, float defaultValue)
    {
        try
        {
            // Convert.ToSingle accepts the boxed long, double or numeric string that Newtonsoft
            // produces. A JSON null converts to 0 rather than the default, and non-numeric text
            // falls back to the default.
            return data.ContainsKey(key) ? Convert.ToSingle(data[key]) : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }
    
    private int ParseInt(Dictionary<string, object> data, string key, int defaultValue)
    {
        try
        {
            // Convert.ToInt32 rounds doubles to the nearest even integer, so 2.5 gives 2 and 3.5
            // gives 4. Values outside the int range throw OverflowException and return the
            // default, and a JSON null gives 0.
            return data.ContainsKey(key) ? Convert.ToInt32(data[key]) : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }
    
    private string ParseString(Dictionary<string, object> data, string key, string defaultValue)
    {
        // There is no catch here, so an exception, such as from ToString on a JSON null value,
        // propagates to HandlePlayersResponse and ends that batch.
        return data.ContainsKey(key) ? data[key].ToString() : defaultValue;
    }
    
    /// <summary>
    /// Get het aantal actieve spelers
    /// </summary>
    public int GetPlayerCount()
    {
        // Counts remote players only, hidden ones included, because the local player is never
        // stored.
        return activePlayers.Count;
    }
    
    /// <summary>
    /// Start of stop het synchroniseren van spelers
    /// </summary>
    public void StartSyncing()
    {
        // This also re-enables Update, and the coroutine, which kept running, resumes its requests
        // on its next tick.
        enabled = true;
        lastSyncTime = 0;
    }
    
    public void StopSyncing()
    {
        // Disabling stops Update and makes the sync loop skip its requests, while the coroutine
        // itself keeps waiting.
        enabled = false;
        
        // Ruim alle spelerobjecten op
        foreach (var player in activePlayers.Values)
        {
            // The null check covers objects Unity has already destroyed, which compare equal to
            // null.
            if (player != null)
            {
                Destroy(player);
            }
        }
        
        // Because the dictionary is emptied, the first reply after StartSyncing instantiates every
        // player again.
        activePlayers.Clear();
    }
}
