/*
 * Keeps the local player's position, rotation and attributes on the server in step, and mirrors
 * every other player into the scene. Start caches the components, takes the device identifier as
 * the player id, and launches two coroutines: a one-time registration and an endless one-second
 * poll for the other players. Update drives the outgoing posts from two frame-time timers. Each
 * poll response goes to ProcessPlayerData, which spawns, updates or destroys NetworkPlayer objects
 * in the shared otherPlayers dictionary. The same id is used for registering, for the position and
 * attribute posts, and to exclude ourselves from the poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;

public class PlayerSyncManager : MonoBehaviour
{
    [Header("Synchronization Settings")]
    [Tooltip("Hoe vaak positie-updates naar de server worden gestuurd (in seconden)")]
    public float positionSyncInterval = 0.2f;
    
    [Tooltip("Hoe vaak attributen zoals health worden gesynchroniseerd (in seconden)")]
    public float attributeSyncInterval = 1.0f;
    
    [Tooltip("Minimale afstand die een speler moet bewegen om een update te sturen")]
    public float minPositionDelta = 0.1f;
    
    [Header("Interpolation")]
    [Tooltip("Hoe soepel andere spelers bewegen (0 = geen interpolatie, 1 = maximale smoothing)")]
    [Range(0f, 1f)]
    public float positionInterpolation = 0.8f;
    
    // Private variabelen
    private Vector3 lastSyncedPosition;
    private Quaternion lastSyncedRotation;
    private float positionSyncTimer = 0f;
    private float attributeSyncTimer = 0f;
    private string playerId;
    /// <summary>
    /// Keyed by the id the server returns; each value is the NetworkPlayer on a spawned model, and
    /// entries are added and removed only in ProcessPlayerData.
    /// </summary>
    private Dictionary<string, NetworkPlayer> otherPlayers = new Dictionary<string, NetworkPlayer>();
    private NetworkManager networkManager;
    private SkaffaTPSController playerController;
    private Health healthComponent;
    
    // Player Model voor andere spelers
    public GameObject playerModelPrefab;
    
    private void Start()
    {
        // Read once here; RegisterPlayer waits on this field, and every other method uses it as
        // is.
        networkManager = NetworkManager.Instance;
        
        // Verkrijg componenten
        playerController = GetComponent<SkaffaTPSController>();
        healthComponent = GetComponent<Health>();
        
        // Gebruik de apparaat-ID als ID voor de lokale speler
        if (playerController != null)
        {
            // The id is set only when a controller is found; otherwise it stays null and is still
            // sent in every payload and as the exclude parameter.
            playerId = SystemInfo.deviceUniqueIdentifier;
        }
        else
        {
            Debug.LogError("[PlayerSyncManager] Geen SkaffaTPSController gevonden!");
        }
        
        // Initialiseer laatste sync-waarden
        lastSyncedPosition = transform.position;
        lastSyncedRotation = transform.rotation;
        
        // Registreer speler bij server
        StartCoroutine(RegisterPlayer());
        
        // Start coroutine om andere spelers op te halen
        StartCoroutine(FetchOtherPlayers());
    }
    
    private void Update()
    {
        // Sync-timers bijwerken
        positionSyncTimer += Time.deltaTime;
        // Both timers keep growing between posts, so after a long pause they can be far past their
        // interval.
        attributeSyncTimer += Time.deltaTime;
        
        // Sync positie als de timer is verstreken EN we een minimale afstand hebben afgelegd of zijn gedraaid
        if (positionSyncTimer >= positionSyncInterval && 
            (Vector3.Distance(transform.position, lastSyncedPosition) > minPositionDelta || transform.rotation != lastSyncedRotation))
        {
            // The timer is only reset when a post goes out. Example: the player idles for 3 s
            // (timer 3.0), then moves 0.15 units, which is more than 0.1, so the post is sent on
            // that same frame rather than 0.2 s later.
            SyncPosition();
            positionSyncTimer = 0f;
        }
        
        // Sync attributen (health, etc.) op een lagere frequentie
        if (attributeSyncTimer >= attributeSyncInterval)
        {
            SyncAttributes();
            // Setting the timer to zero drops any overshoot, so over time posts come slightly less
            // often than once per attributeSyncInterval.
            attributeSyncTimer = 0f;
        }
    }
    
    /// <summary>
    /// Posts the full starting state once, using the same array shapes for position and Euler
    /// rotation that ProcessPlayerData reads back. It only goes on once the networkManager field
    /// set in Start is non-null.
    /// </summary>
    private IEnumerator RegisterPlayer()
    {
        // Wacht totdat NetworkManager is ingesteld
        yield return new WaitUntil(() => networkManager != null);
        
        // Bereid spelerdata voor registratie voor
        Dictionary<string, object> playerData = new Dictionary<string, object>
        {
            { "id", playerId },
            { "position", new float[] { transform.position.x, transform.position.y, transform.position.z } },
            { "rotation", new float[] { transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z } },
            { "health", healthComponent != null ? healthComponent.CurrentHealth : 100 },
            { "maxHealth", healthComponent != null ? healthComponent.MaxHealth : 100 },
            { "factionId", FactionManager.GetFaction(playerId) },
            { "username", PlayerPrefs.GetString("SavedUsername", "Unnamed Player") }
        };
        
        // With no Health component, 100 is sent for both health and maxHealth; the username comes
        // from PlayerPrefs with a fixed fallback. The result is only logged and is not retried.
        networkManager.Post<Dictionary<string, object>>("/players/register", playerData, (success, response) =>
        {
            if (success)
            {
                Debug.Log("[PlayerSyncManager] Speler geregistreerd bij server");
            }
            else
            {
                Debug.LogError($"[PlayerSyncManager] Fout bij registreren: {response}");
            }
        });
    }
    
    private void SyncPosition()
    {
        // Bereid positie-data voor om te synchroniseren
        Dictionary<string, object> positionData = new Dictionary<string, object>
        {
            { "id", playerId },
            { "position", new float[] { transform.position.x, transform.position.y, transform.position.z } },
            { "rotation", new float[] { transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z } }
        };
        
        // No callback is given, so the outcome is never checked, and the last synced values below
        // are updated whether or not the post succeeded.
        networkManager.Post<Dictionary<string, object>>("/players/position", positionData, null);
        
        // Update laatst gesynchroniseerde positie
        lastSyncedPosition = transform.position;
        lastSyncedRotation = transform.rotation;
    }
    
    private void SyncAttributes()
    {
        // Without a Health component nothing is sent, so the faction id is not resent on this path
        // either.
        if (healthComponent == null)
            return;
        
        // Bereid attribuut-data voor om te synchroniseren
        Dictionary<string, object> attributeData = new Dictionary<string, object>
        {
            { "id", playerId },
            { "health", healthComponent.CurrentHealth },
            { "maxHealth", healthComponent.MaxHealth },
            { "factionId", FactionManager.GetFaction(playerId) }
        };
        
        networkManager.Post<Dictionary<string, object>>("/players/attributes", attributeData, null);
    }
    
    /// <summary>
    /// Runs until the component or its GameObject stops it. Each request goes out after a
    /// one-second wait, whether or not the previous response has arrived.
    /// </summary>
    private IEnumerator FetchOtherPlayers()
    {
        while (true)
        {
            yield return new WaitForSeconds(1.0f);
            
            // Verkrijg spelers van de server
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "exclude", playerId } // Exclusief onszelf
            };
            
            // Failed responses are ignored, so remote players stay where they were until a later
            // poll succeeds.
            networkManager.Get("/players", parameters, (success, response) =>
            {
                if (success)
                {
                    ProcessPlayerData(response);
                }
            });
        }
    }
    
    /// <summary>
    /// Rebuilds the remote player set from one server response: each listed player is spawned or
    /// updated, and every known player missing from the response is destroyed. Newtonsoft turns
    /// nested JSON arrays into JArray and numbers into long or double, which is why the casts and
    /// Convert calls below are needed.
    /// </summary>
    private void ProcessPlayerData(string jsonData)
    {
        try
        {
            // Parse de ontvangen JSON data
            List<Dictionary<string, object>> playersData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonData);
            // Collects each id seen in this response; it is checked afterwards to find the players
            // that dropped out.
            HashSet<string> updatedPlayerIds = new HashSet<string>();
            
            // Verwerk elke speler in de lijst
            foreach (var playerData in playersData)
            {
                // A missing "id" key throws and jumps to the catch below. If an id appears twice,
                // the second entry takes the update branch because the first one was just added.
                string id = playerData["id"].ToString();
                updatedPlayerIds.Add(id);
                
                // Converteer positie van JSON array naar Vector3
                Vector3 position = DeserializeVector3((JArray)playerData["position"]);
                
                // Converteer rotatie van JSON array naar Quaternion
                Quaternion rotation = DeserializeQuaternion((JArray)playerData["rotation"]);
                
                // Controleer of we deze speler al kennen
                if (otherPlayers.ContainsKey(id))
                {
                    // Update bestaande speler
                    otherPlayers[id].UpdatePosition(position, rotation, positionInterpolation);
                    
                    // Update andere eigenschappen indien beschikbaar
                    if (playerData.ContainsKey("health") && playerData.ContainsKey("maxHealth"))
                    {
                        // Convert.ToInt32 rounds floating values to the nearest whole number, so a
                        // health of 87.6 becomes 88. Health is only updated when both keys are
                        // present.
                        int health = Convert.ToInt32(playerData["health"]);
                        int maxHealth = Convert.ToInt32(playerData["maxHealth"]);
                        otherPlayers[id].UpdateHealth(health, maxHealth);
                    }
                    
                    if (playerData.ContainsKey("factionId"))
                    {
                        int factionId = Convert.ToInt32(playerData["factionId"]);
                        otherPlayers[id].UpdateFaction(factionId);
                    }
                }
                else
                {
                    // Maak een nieuwe NetworkPlayer object
                    GameObject playerModel = Instantiate(playerModelPrefab, position, rotation);
                    NetworkPlayer networkPlayer = playerModel.GetComponent<NetworkPlayer>();
                    // The prefab may already carry a NetworkPlayer; the component is added only
                    // when it does not.
                    if (networkPlayer == null) networkPlayer = playerModel.AddComponent<NetworkPlayer>();
                    // Missing fields default to "Unnamed Player", 100 health, 100 max health and
                    // faction -1.
                    networkPlayer.Initialize(id, 
                        playerData.ContainsKey("username") ? playerData["username"].ToString() : "Unnamed Player",
                        position, rotation, 
                        playerData.ContainsKey("health") ? Convert.ToInt32(playerData["health"]) : 100,
                        playerData.ContainsKey("maxHealth") ? Convert.ToInt32(playerData["maxHealth"]) : 100,
                        playerData.ContainsKey("factionId") ? Convert.ToInt32(playerData["factionId"]) : -1);
                    
                    otherPlayers.Add(id, networkPlayer);
                }
            }
            
            // Verwijder spelers die niet meer bestaan
            List<string> playersToRemove = new List<string>();
            // Any id missing from this response is marked for removal, so an empty list removes
            // every remote player.
            foreach (string existingId in otherPlayers.Keys)
            {
                if (!updatedPlayerIds.Contains(existingId))
                {
                    playersToRemove.Add(existingId);
                }
            }
            
            // Verwijder spelers via de secundaire lijst, zodat de originele lijst niet tijdens het itereren wijzigt
            foreach (string id in playersToRemove)
            {
                // Unity's null check also counts an already destroyed component as null; in that
                // case Destroy is skipped, but the dictionary entry is still removed.
                if (otherPlayers[id] != null && otherPlayers[id].gameObject != null)
                {
                    Destroy(otherPlayers[id].gameObject);
                }
                otherPlayers.Remove(id);
            }
        }
        catch (Exception e)
        {
            // An exception anywhere stops the whole batch: players handled earlier in the loop
            // keep their changes, and the removal step does not run.
            Debug.LogError($"[PlayerSyncManager] Fout bij verwerken speler data: {e.Message}");
        }
    }
    
    /// <summary>
    /// Reads the first three elements as x, y and z; a shorter array throws, and the catch in
    /// ProcessPlayerData handles it.
    /// </summary>
    private Vector3 DeserializeVector3(JArray array)
    {
        return new Vector3(
            Convert.ToSingle(array[0]),
            Convert.ToSingle(array[1]),
            Convert.ToSingle(array[2])
        );
    }
    
    /// <summary>
    /// The three values are Euler angles in degrees, matching the eulerAngles that SyncPosition and
    /// RegisterPlayer send.
    /// </summary>
    private Quaternion DeserializeQuaternion(JArray array)
    {
        return Quaternion.Euler(
            Convert.ToSingle(array[0]),
            Convert.ToSingle(array[1]),
            Convert.ToSingle(array[2])
        );
    }
}
