/*
 * Client-side bridge between the game and a JSON REST backend, reached through NetworkManager,
 * covering accounts, player presence, factions and the SKAFF currency. Each public call builds a
 * serializable request object, sends it with NetworkManager.Post or Get, parses the reply with
 * Newtonsoft and then updates shared state (currentUser, currentPlayerId, otherPlayers, factions),
 * raises events and invokes the caller's callback. The order of use matters: Login or RegisterUser
 * fills currentUser, and RegisterPlayer needs it. RegisterPlayer then sets currentPlayerId, which
 * starts the position push and lets the other-players poll started in Start begin fetching. Logout
 * clears all of this again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System;

public class SkaffaNetworkManager : MonoBehaviour 
{
    // Singleton
    private static SkaffaNetworkManager _instance;
    public static SkaffaNetworkManager Instance 
    { 
        get 
        { 
            if(_instance == null)
            {
                _instance = FindObjectOfType<SkaffaNetworkManager>();
                if(_instance == null)
                {
                    GameObject go = new GameObject("SkaffaNetworkManager");
                    _instance = go.AddComponent<SkaffaNetworkManager>();
                    DontDestroyOnLoad(go);
                }
            }
            return _instance; 
        } 
    }
    
    // API-gebaseerde spelerssynchronisatie
    private string currentPlayerId = "";
    /// <summary>
    /// Handle to the running position loop, kept so Logout can stop it.
    /// </summary>
    private Coroutine playerPositionSync;
    [Header("Player Sync Settings")]
    [Tooltip("Hoe vaak de speler positie wordt gesynchroniseerd (in seconden)")]
    public float playerSyncInterval = 1f;
    [Tooltip("Hoe vaak andere spelers worden opgevraagd (in seconden)")]
    public float otherPlayersSyncInterval = 2f;
    
    // Gebruiker
    private UserData currentUser = null;
    
    // Events
    public event System.Action<bool> OnLoginStatusChanged;
    /// <summary>
    /// Listeners receive the live otherPlayers dictionary itself, so later Clear and refill calls
    /// change what a stored reference sees.
    /// </summary>
    public event System.Action<Dictionary<string, PlayerData>> OnPlayersUpdated;
    public event System.Action<UserData> OnUserDataUpdated;
    
    // Spelerdata
    private Dictionary<string, PlayerData> otherPlayers = new Dictionary<string, PlayerData>();
    
    // Factie data cache
    private Dictionary<int, FactionData> factions = new Dictionary<int, FactionData>();
    /// <summary>
    /// Time.time of the last successful faction load. It starts at 0, and together with the empty
    /// dictionary this forces the first GetFactions call to fetch.
    /// </summary>
    private float lastFactionCacheTime = 0;
    
    [Header("Cache Settings")]
    [Tooltip("Hoe lang factie data wordt gecached (in seconden)")]
    public float factionCacheTime = 60f;
    
    // Referentie naar NetworkManager
    private NetworkManager networkManager;
    
    /// <summary>
    /// The first instance claims the singleton and persists across scenes. A later duplicate
    /// destroys its own GameObject and returns before it takes the NetworkManager reference.
    /// </summary>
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
            // Destroy is deferred to the end of the frame, which is why the explicit return is
            // needed to stop this duplicate from running the rest of Awake.
            Destroy(gameObject);
            return;
        }
        
        // Haal NetworkManager referentie op
        networkManager = NetworkManager.Instance;
    }
    
    /// <summary>
    /// The other-players poll is started once for the component's lifetime. It stays idle until a
    /// player id exists, so it needs no restart after a later login.
    /// </summary>
    private void Start()
    {
        // Start met periodieke synchronisatie in plaats van direct verbinden
        StartCoroutine(SyncOtherPlayersRoutine());
    }
    
    // ----- USER AUTHENTICATION -----
    
    // Class definities voor API requests
    [Serializable]
    public class RegisterRequest
    {
        public string username;
        public string email;
        public string password;
    }
    
    [Serializable]
    public class LoginRequest
    {
        public string username;
        public string password;
    }
    
    [Serializable]
    public class AuthResponse
    {
        public string status;
        public string message;
        public AuthData data;
    }
    
    [Serializable]
    public class AuthData
    {
        public UserData user;
        public string token;
    }
    
    [Serializable]
    public class UserData
    {
        public string id;
        public string username;
        public string email;
        public string displayName;
        public string role;
        public int skaff;
        public int ovenSpins;
    }
    
    /// <summary>
    /// Registreer een nieuwe gebruiker
    /// </summary>
    /// <param name="username">Gebruikersnaam</param>
    /// <param name="email">Email adres</param>
    /// <param name="password">Wachtwoord</param>
    /// <param name="callback">Callback functie</param>
    public void RegisterUser(string username, string email, string password, Action<bool, UserData> callback)
    {
        RegisterRequest registerData = new RegisterRequest
        {
            username = username,
            email = email,
            password = password
        };
        
        // Every failure gives the callback (false, null): a transport failure, a status other than
        // "success" (logged with the server message), or any exception while handling the reply,
        // such as malformed JSON or a missing data object. Because the events and the callback run
        // inside the try, an exception thrown by a listener is caught as well, and the callback is
        // then invoked a second time with false.
        networkManager.Post<RegisterRequest>("/auth/register", registerData, (success, response) =>
        {
            if (success)
            {
                try
                {
                    AuthResponse data = JsonConvert.DeserializeObject<AuthResponse>(response);
                    if (data.status == "success")
                    {
                        // On success the user is stored before anything is raised. The order is
                        // OnUserDataUpdated, then OnLoginStatusChanged, then the callback, so
                        // listeners can already read the stored user.
                        currentUser = data.data.user;
                        OnUserDataUpdated?.Invoke(currentUser);
                        OnLoginStatusChanged?.Invoke(true);
                        callback?.Invoke(true, data.data.user);
                    }
                    else
                    {
                        Debug.LogError("Registratie mislukt: " + data.message);
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken registratie response: " + e.Message);
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                callback?.Invoke(false, null);
            }
        });
    }
    
    /// <summary>
    /// Login met gebruikersnaam en wachtwoord
    /// </summary>
    /// <param name="username">Gebruikersnaam</param>
    /// <param name="password">Wachtwoord</param>
    /// <param name="callback">Callback functie</param>
    public void Login(string username, string password, Action<bool, UserData> callback)
    {
        LoginRequest loginData = new LoginRequest
        {
            username = username,
            password = password
        };
        
        // Follows the same parse-and-notify path as RegisterUser, including the same failure cases
        // and the same double-callback effect when a listener throws.
        networkManager.Post<LoginRequest>("/auth/login", loginData, (success, response) =>
        {
            if (success)
            {
                try
                {
                    AuthResponse data = JsonConvert.DeserializeObject<AuthResponse>(response);
                    if (data.status == "success")
                    {
                        currentUser = data.data.user;
                        OnUserDataUpdated?.Invoke(currentUser);
                        OnLoginStatusChanged?.Invoke(true);
                        callback?.Invoke(true, data.data.user);
                        
                        // Vernieuw de factieinformatie als het beschikbaar is
                        RefreshFactionData();
                    }
                    else
                    {
                        Debug.LogError("Login mislukt: " + data.message);
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken login response: " + e.Message);
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                callback?.Invoke(false, null);
            }
        });
    }
    
    [Serializable]
    public class UserProfileResponse
    {
        public string status;
        public UserProfileData data;
    }
    
    [Serializable]
    public class UserProfileData
    {
        public UserData user;
    }
    
    /// <summary>
    /// Haal het profiel van de ingelogde gebruiker op
    /// </summary>
    /// <param name="callback">Callback functie</param>
    public void GetUserProfile(Action<bool, UserData> callback)
    {
        // Sends no query parameters. Success replaces currentUser and raises OnUserDataUpdated
        // only, not OnLoginStatusChanged. A status other than "success" fails without logging.
        networkManager.Get("/auth/me", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    UserProfileResponse data = JsonConvert.DeserializeObject<UserProfileResponse>(response);
                    if (data.status == "success")
                    {
                        currentUser = data.data.user;
                        OnUserDataUpdated?.Invoke(currentUser);
                        callback?.Invoke(true, currentUser);
                    }
                    else
                    {
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken profiel response: " + e.Message);
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                callback?.Invoke(false, null);
            }
        });
    }
    
    /// <summary>
    /// Uitloggen van de huidige gebruiker
    /// </summary>
    public void Logout()
    {
        // Clears the user and the token, then announces the logout. OnLoginStatusChanged listeners
        // run while currentPlayerId still holds the old id.
        currentUser = null;
        networkManager.SetAuthToken("");
        OnLoginStatusChanged?.Invoke(false);
        
        // Stop player sync; a new login registers a new player
        currentPlayerId = "";
        // The handle is not reset after stopping, so a later Logout without a new registration
        // calls StopCoroutine on a coroutine that has already ended.
        if (playerPositionSync != null) StopCoroutine(playerPositionSync);
        
        // Clear player list
        otherPlayers.Clear();
        // Broadcasts the now-empty dictionary, so listeners can remove any remote players they are
        // showing.
        OnPlayersUpdated?.Invoke(otherPlayers);
    }
    
    // ----- SPELER ENDPOINTS -----
    [Serializable]
    public class RegisterPlayerRequest
    {
        /// <summary>
        /// Player registration payload. factionId is nullable so that a player without a numeric
        /// faction can be sent with no value.
        /// </summary>
        public string id;
        public float[] position;
        public float[] rotation;
        public float health;
        public float maxHealth;
        public int? factionId;
        public string username;
    }
    
    /// <summary>
    /// Registreer een speler met het scriptobject SkaffaTPSController
    /// </summary>
    /// <param name="player">SkaffaTPSController instance van de speler</param>
    /// <param name="callback">Callback functie</param>
    public void RegisterPlayer(SkaffaTPSController player, Action<bool, string> callback)
    {
        // Precondition: a user must be logged in, because the generated id and the username field
        // both come from currentUser.
        if (currentUser == null)
        {
            Debug.LogError("Kan speler niet registreren: niet ingelogd");
            callback?.Invoke(false, "Niet ingelogd");
            return;
        }
        
        // Genereer een unieke speler-ID als deze nog niet bestaat
        if (string.IsNullOrEmpty(currentPlayerId))
        {
            // The id is the username plus the first 8 hex characters of a new GUID, for example
            // "alice_3f2a9c1b". An id that already exists, from an earlier registration without
            // logout, is reused as it is.
            currentPlayerId = currentUser.username + "_" + Guid.NewGuid().ToString().Substring(0, 8);
        }
        
        // Haal positie en rotatie op
        Vector3 position = player.transform.position;
        // eulerAngles gives degrees in the range 0 to 360 per axis, and these are sent as they
        // are.
        Vector3 rotation = player.transform.eulerAngles;
        // Without a Health component, both health and maxHealth fall back to 100.
        Health playerHealth = player.GetComponent<Health>();
        
        // Maak request data
        RegisterPlayerRequest playerData = new RegisterPlayerRequest
        {
            id = currentPlayerId,
            username = currentUser.username,
            position = new float[] { position.x, position.y, position.z },
            rotation = new float[] { rotation.x, rotation.y, rotation.z },
            health = playerHealth != null ? playerHealth.CurrentHealth : 100,
            maxHealth = playerHealth != null ? playerHealth.MaxHealth : 100,
            factionId = int.TryParse(player.FactionId, out int factionIdInt) ? factionIdInt : (int?)null
        };
        
        networkManager.Post<RegisterPlayerRequest>("/players/register", playerData, (success, response) =>
        {
            if (success)
            {
                try
                {
                    PlayerResponse data = JsonConvert.DeserializeObject<PlayerResponse>(response);
                    if (data.status == "success")
                        {
                            // The id returned by the server replaces the locally generated one and
                            // is copied to the controller, so all later position and faction calls
                            // use the server's id.
                            currentPlayerId = data.data.player.id;
                        
                            // Update spelerID in het SkaffaTPSController object
                            player.PlayerId = currentPlayerId;
                        
                            // Start periodieke updates van positieinformatie
                            playerPositionSync = StartCoroutine(SyncPlayerPositionRoutine(player));
                        
                            callback?.Invoke(true, data.data.player.id);
                        }
                    else
                    {
                        Debug.LogError("Speler registratie mislukt: " + data.message);
                        callback?.Invoke(false, data.message);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken speler registratie: " + e.Message);
                    callback?.Invoke(false, e.Message);
                }
            }
            else
            {
                // On transport failure, the raw response string is passed on as the error message.
                callback?.Invoke(false, response);
            }
        });
    }
    
    [Serializable]
    public class UpdatePositionRequest
    {
        public string id;
        public float[] position;
        public float[] rotation;
    }
    
    [Serializable]
    public class UpdateAttributesRequest
    {
        public string id;
        public float health;
        public float? maxHealth;
        public int? factionId;
    }
    
    /// <summary>
    /// Update de attributen van een speler
    /// </summary>
    /// <param name="playerId">ID van de speler</param>
    /// <param name="health">Huidige gezondheid</param>
    /// <param name="maxHealth">Maximale gezondheid (optioneel)</param>
    /// <param name="factionId">Factie ID (optioneel)</param>
    /// <param name="callback">Callback functie</param>
    public void UpdatePlayerAttributes(string playerId, float health, float? maxHealth = null, int? factionId = null, Action<bool> callback = null)
    {
        // Needs no login check and no registered id. maxHealth and factionId stay null when they
        // are omitted.
        UpdateAttributesRequest attributesData = new UpdateAttributesRequest
        {
            id = playerId,
            health = health,
            maxHealth = maxHealth,
            factionId = factionId
        };
        
        networkManager.Post<UpdateAttributesRequest>("/players/attributes", attributesData, (success, response) =>
        {
            // The callback reports only transport success. The reply body and its status field are
            // ignored.
            callback?.Invoke(success);
        });
    }
    
    // Coroutine om periodiek de positie van de speler te synchroniseren
    private IEnumerator SyncPlayerPositionRoutine(SkaffaTPSController player)
    {
        // Runs until Logout stops it or this component is disabled or destroyed. player != null
        // uses Unity's overloaded comparison, so a destroyed controller counts as null, and the
        // send is skipped while the loop keeps waiting.
        while (true)
        {
            if (player != null && player.gameObject.activeInHierarchy)
            {
                Vector3 position = player.transform.position;
                Vector3 rotation = player.transform.eulerAngles;
                
                // Maak request data
                UpdatePositionRequest positionData = new UpdatePositionRequest
                {
                    id = currentPlayerId,
                    position = new float[] { position.x, position.y, position.z },
                    rotation = new float[] { rotation.x, rotation.y, rotation.z }
                };
                
                // Fire-and-forget with a null callback: results are not checked, and a slow server
                // can have several position posts in flight at once.
                networkManager.Post<UpdatePositionRequest>("/players/position", positionData, null);
            }
            
            // The wait comes after the send, so the first position goes out immediately after
            // registration. Later sends follow every playerSyncInterval seconds, each one as long
            // as the loop runs.
            yield return new WaitForSeconds(playerSyncInterval);
        }
    }
    
    [Serializable]
    public class PlayerResponse
    {
        public string status;
        public string message;
        public PlayerResponseData data;
    }
    
    [Serializable]
    public class PlayerResponseData
    {
        public PlayerData player;
    }
    
    [Serializable]
    public class PlayerData
    {
        public string id;
        public string username;
        public float[] position;
        public float[] rotation;
        public float health;
        public float maxHealth;
        public int factionId;
        public bool isAlive;
        
        /// <summary>
        /// Haal de positie als Vector3 op
        /// </summary>
        public Vector3 GetPosition()
        {
            // A null array or one with fewer than three values yields Vector3.zero. Any values
            // beyond the third are ignored.
            if (position == null || position.Length < 3)
                return Vector3.zero;
                
            return new Vector3(position[0], position[1], position[2]);
        }
        
        /// <summary>
        /// Haal de rotatie als Vector3 op
        /// </summary>
        public Vector3 GetRotation()
        {
            // Same fallback rule as GetPosition, applied to the rotation array.
            if (rotation == null || rotation.Length < 3)
                return Vector3.zero;
                
            return new Vector3(rotation[0], rotation[1], rotation[2]);
        }
    }
    
    // Coroutine om periodiek andere spelers op te halen
    private IEnumerator SyncOtherPlayersRoutine()
    {
        // Waits first on every pass. With the default of 2 s, a newly registered player sees the
        // first list up to 2 s later.
        while (true)
        {
            // Wacht eerst om de initiële spelersynchronisatie te laten slagen
            yield return new WaitForSeconds(otherPlayersSyncInterval);
            
            // HAAL ALLEEN OP ALS SPELER EERST IS GEREGISTREERD
            if (string.IsNullOrEmpty(currentPlayerId))
            {
                // Niet doorgaan met ophalen als de speler nog niet is geregistreerd
                continue;
            }
            
            // Alleen andere spelers ophalen, niet de huidige speler
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "exclude", currentPlayerId }
            };
            
            // The exclude parameter asks the server to leave the local player out of the list.
            networkManager.Get("/players", parameters, (success, response) =>
            {
                // The id is checked again because a logout can happen between sending the request
                // and receiving the reply, and a stale list must not refill the cleared
                // dictionary.
                if (success && !string.IsNullOrEmpty(currentPlayerId)) // niet na uitloggen
                {
                    try
                    {
                        // Unlike the other endpoints, this reply is parsed as a bare JSON array
                        // with no status envelope.
                        List<PlayerData> playersList = JsonConvert.DeserializeObject<List<PlayerData>>(response);
                        
                        // De dictionary leegmaken en opnieuw invullen
                        otherPlayers.Clear();
                        foreach (var player in playersList)
                        {
                            otherPlayers[player.id] = player;
                        }
                        
                        // Broadcast bijgewerkte lijst
                        OnPlayersUpdated?.Invoke(otherPlayers);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("Fout bij verwerken speler data: " + e.Message);
                    }
                }
            });
        }
    }
    
    /// <summary>
    /// Haal alle bekende andere spelers op
    /// </summary>
    /// <returns>Dictionary met alle spelers</returns>
    public Dictionary<string, PlayerData> GetAllPlayers()
    {
        // Returns the live dictionary, which the poll and Logout clear and refill. Callers that
        // keep it or iterate it across frames should copy it.
        return otherPlayers;
    }
    
    // Class definities voor factieresponses
    [Serializable]
    public class FactionsResponse
    {
        public string status;
        public List<FactionData> data;
    }
    
    [Serializable]
    public class FactionsData
    {
        public List<FactionData> data;
    }
    
    [Serializable]
    public class FactionData
    {
        /// <summary>
        /// Used as the key of the faction cache, so two factions with the same id leave only the
        /// later one.
        /// </summary>
        public int factionId;
        public string name;
        public string description;
        public string color;
        public int memberCount;
        public float[] baseLocation;
        public float safeZoneRadius;
        
        /// <summary>
        /// Haal de basislocatie als Vector3 op
        /// </summary>
        public Vector3 GetBaseLocation()
        {
            // Same fallback rule as PlayerData.GetPosition: missing or short data gives
            // Vector3.zero.
            if (baseLocation == null || baseLocation.Length < 3)
                return Vector3.zero;
                
            return new Vector3(baseLocation[0], baseLocation[1], baseLocation[2]);
        }
        
        /// <summary>
        /// Haal de factiekleur als Color op
        /// </summary>
        public Color GetFactionColor()
        {
            // Empty or unparsable text gives white. TryParseHtmlString accepts forms such as
            // "#FF0000" (red) or a known color name.
            if (string.IsNullOrEmpty(color))
                return Color.white;
                
            Color factionColor;
            if (ColorUtility.TryParseHtmlString(color, out factionColor))
            {
                return factionColor;
            }
            
            return Color.white;
        }
    }
    
    // Class definities voor factieverzoeken
    [Serializable]
    public class JoinFactionRequest
    {
        public string playerId;
        public int factionId;
    }
    
    [Serializable]
    public class FactionRelationsResponse
    {
        public string status;
        public FactionRelationsData data;
    }
    
    [Serializable]
    public class FactionRelationsData
    {
        public List<FactionRelation> data;
    }
    
    [Serializable]
    public class FactionRelation
    {
        public int factionId;
        public string status;
    }
    
    /// <summary>
    /// Ververs factie data van de server
    /// </summary>
    public void RefreshFactionData()
    {
        // Fills the same cache as GetFactions but has no callback. A non-success status is ignored
        // silently, and the old cache stays in place.
        networkManager.Get("/factions", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    FactionsResponse data = JsonConvert.DeserializeObject<FactionsResponse>(response);
                    if (data.status == "success")
                    {
                        factions.Clear();
                        foreach (var faction in data.data)
                        {
                            // Rebuilding the dictionary under a fresh timestamp restarts the cache
                            // lifetime used by GetFactions.
                            factions[faction.factionId] = faction;
                        }
                        lastFactionCacheTime = Time.time;
                        Debug.Log($"Factie data bijgewerkt, {factions.Count} facties gevonden");
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken factie data: " + e.Message);
                }
            }
        });
    }
    
    /// <summary>
    /// Haal alle beschikbare facties op, met cache
    /// </summary>
    /// <param name="callback">Callback met dictionary van facties</param>
    public void GetFactions(Action<Dictionary<int, FactionData>> callback)
    {
        // Voer nieuwe aanroep uit als cache is verlopen of leeg
        if (Time.time - lastFactionCacheTime > factionCacheTime || factions.Count == 0)
        {
            // Reached when the cache is empty or older than factionCacheTime. Example with 60 s: a
            // load at t=10 followed by a call at t=75 refetches (65 > 60), while a call at t=70
            // uses the cache because the comparison is strict. A server that returns no factions
            // leaves Count at 0, so every call refetches.
            networkManager.Get("/factions", null, (success, response) =>
            {
                if (success)
                {
                    try
                    {
                        FactionsResponse data = JsonConvert.DeserializeObject<FactionsResponse>(response);
                        if (data.status == "success")
                        {
                            factions.Clear();
                            foreach (var faction in data.data)
                            {
                                factions[faction.factionId] = faction;
                            }
                            lastFactionCacheTime = Time.time;
                            callback?.Invoke(factions);
                        }
                        else
                        {
                            // On a non-success status, a transport failure or a parse error, the
                            // callback still receives the existing dictionary, which may be stale
                            // or empty. Callers cannot tell a failure apart from a cache hit.
                            callback?.Invoke(factions);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("Fout bij verwerken factie data: " + e.Message);
                        callback?.Invoke(factions);
                    }
                }
                else
                {
                    callback?.Invoke(factions);
                }
            });
        }
        else
        {
            // Gebruik cache
            callback?.Invoke(factions);
        }
    }
    
    /// <summary>
    /// Sluit een speler aan bij een factie
    /// </summary>
    /// <param name="factionId">ID van de factie</param>
    /// <param name="callback">Callback met succes/mislukking</param>
    public void JoinFaction(int factionId, Action<bool> callback)
    {
        // Requires a registered player, because the join request is keyed by currentPlayerId and
        // not by the user.
        if (string.IsNullOrEmpty(currentPlayerId))
        {
            Debug.LogError("Kan niet bij factie aansluiten: speler niet geregistreerd");
            callback?.Invoke(false);
            return;
        }
        
        JoinFactionRequest joinData = new JoinFactionRequest
        {
            playerId = currentPlayerId,
            factionId = factionId
        };
        
        networkManager.Post<JoinFactionRequest>("/factions/join", joinData, (success, response) =>
        {
            if (success)
            {
                try
                {
                    ApiResponse data = JsonConvert.DeserializeObject<ApiResponse>(response);
                    // Success is decided only by the server's status. The local faction cache and
                    // the controller's FactionId are not updated here.
                    callback?.Invoke(data.status == "success");
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken factie join response: " + e.Message);
                    callback?.Invoke(false);
                }
            }
            else
            {
                callback?.Invoke(false);
            }
        });
    }
    
    [Serializable]
    public class ApiResponse
    {
        public string status;
        public string message;
    }

    // ----- SKAFFA VALUTA ENDPOINTS -----
    [Serializable]
    public class BalanceResponse
    {
        public string status;
        public BalanceData data;
    }
    
    [Serializable]
    public class BalanceData
    {
        public BalanceInfo data;
    }
    
    [Serializable]
    public class BalanceInfo
    {
        public string username;
        public int skaff;
    }
    
    [Serializable]
    public class TransferRequest
    {
        public string toUsername;
        public int amount;
        public string description;
    }
    
    /// <summary>
    /// Haal het SKAFF-saldo op
    /// </summary>
    /// <param name="callback">Callback met succes en SKAFF-hoeveelheid</param>
    public void GetSkaffBalance(Action<bool, int> callback)
    {
        networkManager.Get("/economy/balance", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    // The balance is nested two levels deep. For example,
                    // {"status":"success","data":{"data":{"skaff":50}}} gives 50.
                    BalanceResponse data = JsonConvert.DeserializeObject<BalanceResponse>(response);
                    if (data.status == "success")
                    {
                        int skaff = data.data.data.skaff;
                        // The caller's callback runs before currentUser is updated and
                        // OnUserDataUpdated fires, so inside the callback currentUser.skaff still
                        // holds the old value.
                        callback?.Invoke(true, skaff);
                        
                        // Update huidige gebruikersdata
                        if (currentUser != null)
                        {
                            currentUser.skaff = skaff;
                            OnUserDataUpdated?.Invoke(currentUser);
                        }
                    }
                    else
                    {
                        callback?.Invoke(false, 0);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken SKAFF balans: " + e.Message);
                    callback?.Invoke(false, 0);
                }
            }
            else
            {
                callback?.Invoke(false, 0);
            }
        });
    }
    
    /// <summary>
    /// Draag SKAFF over naar een andere gebruiker
    /// </summary>
    /// <param name="toUsername">Gebruikersnaam van ontvanger</param>
    /// <param name="amount">Hoeveelheid die moet worden overgedragen</param>
    /// <param name="description">Transactiebeschrijving</param>
    /// <param name="callback">Callback met succes/mislukking</param>
    public void TransferSkaff(string toUsername, int amount, string description, Action<bool> callback)
    {
        TransferRequest transferData = new TransferRequest
        {
            toUsername = toUsername,
            amount = amount,
            description = description
        };
        
        // No client-side checks are made on amount or recipient. The server's reply alone decides
        // the result.
        networkManager.Post<TransferRequest>("/economy/transfer", transferData, (success, response) =>
        {
            if (success)
            {
                try
                {
                    ApiResponse data = JsonConvert.DeserializeObject<ApiResponse>(response);
                    callback?.Invoke(data.status == "success");
                    
                    // Ververs balans
                    GetSkaffBalance((balanceSuccess, _) => {});
                }
                catch (Exception e)
                {
                    Debug.LogError("Fout bij verwerken SKAFF transfer: " + e.Message);
                    callback?.Invoke(false);
                }
            }
            else
            {
                callback?.Invoke(false);
            }
        });
    }
}
