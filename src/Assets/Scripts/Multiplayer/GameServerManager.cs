/*
 * Fetches the game server list from a master server over HTTP, asks it to assign a server, and
 * passes the assigned address and port to a UDP client. Each network call runs as a coroutine that
 * needs a bearer token first. The token is taken from NetworkManager at Start and again whenever
 * its authentication success event fires. With autoConnectOnLogin set, that event refreshes the
 * list, waits a second and joins the server the master picks. Results reach other code through
 * static events, and failures go to OnError instead of being thrown. The refresh, join and leave
 * paths rewrite availableServers and currentServer.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System;

/// <summary>
/// Manages connections to game servers for the Skaffa multiplayer system
/// Handles server discovery, player assignment, and UDP game connections
/// </summary>
public class GameServerManager : MonoBehaviour
{
    [Header("Master Server Settings")]
    [SerializeField] private string masterServerUrl = "http://panel.gamehost.example:25566";
    [SerializeField] private string apiPrefix = "/api/v1";
    /// <summary>
    /// When true, every authentication success starts a refresh followed by a join of the master's
    /// chosen server.
    /// </summary>
    [SerializeField] private bool autoConnectOnLogin = true;
    
    /// <summary>
    /// If left empty, Start looks one up in the scene. A join only starts a UDP connection when a
    /// client was found.
    /// </summary>
    [Header("Game Server Connection")]
    [SerializeField] private UDPGameClient udpGameClient;
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    
    // Server info
    private List<GameServerInfo> availableServers = new List<GameServerInfo>();
    /// <summary>
    /// Set by a successful join and cleared at the end of a leave. IsConnectedToGameServer also
    /// requires it to be non-null.
    /// </summary>
    private GameServerInfo currentServer;
    /// <summary>
    /// If this is null or empty, refresh and join raise an error and return without contacting the
    /// master, and leave returns silently.
    /// </summary>
    private string authToken;
    
    // Events
    public static event System.Action<List<GameServerInfo>> OnServersUpdated;
    /// <summary>
    /// Raised right after ConnectToServer returns, and not at all when no UDP client was found.
    /// </summary>
    public static event System.Action<GameServerInfo> OnServerJoined;
    public static event System.Action OnServerLeft;
    /// <summary>
    /// Receives the failure messages of the refresh, join and auto-connect paths. The leave path
    /// only logs its failures.
    /// </summary>
    public static event System.Action<string> OnError;
    
    /// <summary>
    /// The subscription to a static event here is paired with the unsubscribe in OnDestroy. Without
    /// it the event would keep a reference to this component after destruction.
    /// </summary>
    void Start()
    {
        // Get auth token from network manager
        if (NetworkManager.Instance != null)
        {
            // Picks up a token from a login that finished before this component started. Later
            // logins update it through OnAuthenticationSuccess.
            authToken = NetworkManager.Instance.GetAuthToken();
        }
        
        // Find UDP client if not assigned
        if (udpGameClient == null)
        {
            udpGameClient = FindObjectOfType<UDPGameClient>();
        }
        
        // Subscribe to network manager events
        NetworkManager.OnAuthenticationSuccess += OnAuthenticationSuccess;
        
        LogMessage("Game Server Manager geïnitialiseerd");
    }
    
    /// <summary>
    /// Refreshes the token before the auto-connect coroutine starts, because the refresh and join
    /// coroutines both return early without one.
    /// </summary>
    void OnAuthenticationSuccess()
    {
        // Get auth token from network manager
        authToken = NetworkManager.Instance.GetAuthToken();
        
        if (autoConnectOnLogin)
        {
            StartCoroutine(RefreshServerListAndConnect());
        }
    }
    
    /// <summary>
    /// Refresh the list of available game servers
    /// </summary>
    public void RefreshServerList()
    {
        StartCoroutine(RefreshServerListCoroutine());
    }
    
    /// <summary>
    /// On success it replaces availableServers with the servers from the response. A request
    /// failure or a non-success status leaves the list as it was and only raises OnError.
    /// </summary>
    IEnumerator RefreshServerListCoroutine()
    {
        if (string.IsNullOrEmpty(authToken))
        {
            OnError?.Invoke("Geen authenticatie token beschikbaar");
            yield break;
        }
        
        LogMessage("Server lijst ophalen...");
        
        // Construct URL
        string url = masterServerUrl + apiPrefix + "/gameservers";
        
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            // Set headers
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            // UnityWebRequest.timeout is in seconds. A request running past 10 s ends with a
            // non-success result and takes the error branch.
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            // Handle response
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    GameServerListResponse response = JsonConvert.DeserializeObject<GameServerListResponse>(request.downloadHandler.text);
                    
                    // Newtonsoft maps the JSON keys onto the response fields. Only a status of
                    // exactly "success" is accepted. A null response or any other status goes to
                    // the else branch with whatever message was sent.
                    if (response != null && response.status == "success")
                    {
                        // The list is cleared before the copy. If data or servers is null, the
                        // foreach throws after this clear, so the list stays empty and the catch
                        // reports a JSON parse error.
                        availableServers.Clear();
                        
                        foreach (GameServerResponseInfo serverData in response.data.servers)
                        {
                            GameServerInfo serverInfo = new GameServerInfo
                            {
                                id = serverData.id,
                                name = serverData.name,
                                address = serverData.address,
                                port = serverData.port,
                                playerCount = serverData.playerCount,
                                maxPlayers = serverData.maxPlayers,
                                status = serverData.status
                            };
                            
                            availableServers.Add(serverInfo);
                        }
                        
                        // Subscribers get the internal list itself, so its contents change on the
                        // next refresh. GetAvailableServers hands out a copy instead.
                        OnServersUpdated?.Invoke(availableServers);
                        LogMessage($"✅ {availableServers.Count} game servers gevonden");
                    }
                    else
                    {
                        OnError?.Invoke($"Server response error: {response?.message}");
                    }
                }
                catch (Exception ex)
                {
                    OnError?.Invoke($"JSON parse error: {ex.Message}");
                    LogError($"Server list parse error: {ex.Message}");
                }
            }
            else
            {
                OnError?.Invoke($"Failed to get server list: {request.error}");
                LogError($"Server list request failed: {request.error}");
            }
        }
    }
    
    /// <summary>
    /// Join a specific game server by ID
    /// </summary>
    public void JoinServer(string serverId)
    {
        StartCoroutine(JoinServerCoroutine(serverId));
    }
    
    /// <summary>
    /// Join the best available game server (chosen by master server)
    /// </summary>
    public void JoinBestServer()
    {
        StartCoroutine(JoinServerCoroutine(null));
    }
    
    /// <summary>
    /// A null or empty preferredServerId leaves the body as {} so the master picks the server.
    /// JoinServer("a1") sends {"preferredServerId":"a1"}.
    /// </summary>
    IEnumerator JoinServerCoroutine(string preferredServerId)
    {
        if (string.IsNullOrEmpty(authToken))
        {
            OnError?.Invoke("Geen authenticatie token beschikbaar");
            yield break;
        }
        
        LogMessage($"Game server joinen... (Preferred: {preferredServerId ?? "auto"})");
        
        // Construct URL
        string url = masterServerUrl + apiPrefix + "/gameservers/join";
        
        // Prepare request data
        var requestData = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(preferredServerId))
        {
            requestData["preferredServerId"] = preferredServerId;
        }
        
        string jsonData = JsonConvert.SerializeObject(requestData);
        
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            // Set upload handler
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
            // The request is built by hand so the JSON goes out as raw UTF-8 with its own
            // Content-Type. The DownloadHandlerBuffer is what lets downloadHandler.text be read
            // after the response arrives.
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            // Handle response
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    JoinServerResponse response = JsonConvert.DeserializeObject<JoinServerResponse>(request.downloadHandler.text);
                    
                    if (response != null && response.status == "success")
                    {
                        // Only id, address, port and name come from the join response, so
                        // playerCount and maxPlayers stay 0 and status stays null. For
                        // currentServer, IsFull is therefore true (0 >= 0) and IsAvailable is
                        // false.
                        currentServer = new GameServerInfo
                        {
                            id = response.data.serverId,
                            address = response.data.serverAddress,
                            port = response.data.serverPort,
                            name = $"Game Server {response.data.serverId}"
                        };
                        
                        LogMessage($"✅ Server toegewezen: {currentServer.address}:{currentServer.port}");
                        
                        // Connect to UDP game server
                        if (udpGameClient != null)
                        {
                            // The connection uses the address and port from the join response, not
                            // any entry in availableServers.
                            udpGameClient.ConnectToServer(currentServer.address, currentServer.port);
                            OnServerJoined?.Invoke(currentServer);
                        }
                        else
                        {
                            // currentServer has already been set at this point. With no UDP
                            // client, GetCurrentServer returns the assignment while
                            // IsConnectedToGameServer stays false.
                            OnError?.Invoke("UDP Game Client niet gevonden");
                        }
                    }
                    else
                    {
                        OnError?.Invoke($"Join server error: {response?.message}");
                    }
                }
                catch (Exception ex)
                {
                    OnError?.Invoke($"JSON parse error: {ex.Message}");
                    LogError($"Join server parse error: {ex.Message}");
                }
            }
            else
            {
                OnError?.Invoke($"Failed to join server: {request.error}");
                LogError($"Join server request failed: {request.error}");
            }
        }
    }
    
    /// <summary>
    /// Leave the current game server
    /// </summary>
    public void LeaveServer()
    {
        StartCoroutine(LeaveServerCoroutine());
    }
    
    /// <summary>
    /// Without a token it ends at once, leaving currentServer set and raising no event.
    /// </summary>
    IEnumerator LeaveServerCoroutine()
    {
        if (string.IsNullOrEmpty(authToken))
        {
            yield break;
        }
        
        LogMessage("Game server verlaten...");
        
        if (udpGameClient != null)
        {
            // The UDP link is dropped before the master is contacted, so the local disconnect
            // happens even if the HTTP call later fails.
            udpGameClient.Disconnect();
        }
        
        // Construct URL
        string url = masterServerUrl + apiPrefix + "/gameservers/leave";
        
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            // The leave request carries an empty body and a shorter 5 s timeout, which bounds how
            // long the leave can take.
            request.uploadHandler = new UploadHandlerRaw(new byte[0]);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            request.timeout = 5;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage("✅ Server succesvol verlaten");
            }
            else
            {
                LogError($"Leave server request failed: {request.error}");
            }
        }
        
        // Reached whatever the HTTP result was, so currentServer is cleared and OnServerLeft is
        // raised even when the master did not confirm the leave.
        currentServer = null;
        OnServerLeft?.Invoke();
    }
    
    /// <summary>
    /// Yielding the nested IEnumerator makes Unity run the refresh to completion before this
    /// coroutine continues, so the count check sees that refresh's outcome.
    /// </summary>
    IEnumerator RefreshServerListAndConnect()
    {
        // Get server list
        yield return RefreshServerListCoroutine();
        
        // Wait a bit to ensure we have server data
        yield return new WaitForSeconds(1.0f);
        
        // Join best available server
        if (availableServers.Count > 0)
        {
            // JoinBestServer starts a separate coroutine, so this one ends without waiting for the
            // join result. After a failed request the count still reflects the earlier list,
            // because such a failure does not clear it.
            JoinBestServer();
        }
        else
        {
            OnError?.Invoke("Geen beschikbare game servers gevonden");
        }
    }
    
    /// <summary>
    /// Get list of available servers
    /// </summary>
    public List<GameServerInfo> GetAvailableServers()
    {
        // Returns a shallow copy. Callers may change the list without touching availableServers,
        // but the GameServerInfo objects are shared.
        return new List<GameServerInfo>(availableServers);
    }
    
    /// <summary>
    /// Get current connected server
    /// </summary>
    public GameServerInfo GetCurrentServer()
    {
        return currentServer;
    }
    
    /// <summary>
    /// Check if connected to game server
    /// </summary>
    public bool IsConnectedToGameServer()
    {
        // All three must hold: a server was assigned, a UDP client reference exists, and that
        // client reports itself connected.
        return currentServer != null && udpGameClient != null && udpGameClient.IsConnected();
    }
    
    void LogMessage(string message)
    {
        // Only informational messages depend on debugMode. LogError always writes.
        if (debugMode)
        {
            Debug.Log($"[GameServerManager] {message}");
        }
    }
    
    void LogError(string error)
    {
        Debug.LogError($"[GameServerManager] {error}");
    }
    
    void OnDestroy()
    {
        // Unsubscribe from events
        NetworkManager.OnAuthenticationSuccess -= OnAuthenticationSuccess;
        
        // Disconnect from server, to the end here: a coroutine does not outlive its destroyed object
        if (IsConnectedToGameServer())
        {
            // Runs only when IsConnectedToGameServer is true, so no leave request is sent for a
            // server that was assigned but never connected.
            UnityMainThreadDispatcher.RunToEnd(LeaveServerCoroutine());
        }
    }
}

/// <summary>
/// Game server information
/// </summary>
[System.Serializable]
public class GameServerInfo
{
    public string id;
    public string name;
    public string address;
    public int port;
    public int playerCount;
    /// <summary>
    /// Zero makes LoadPercentage return 0 instead of dividing. Otherwise it returns a fraction: 30
    /// of 120 players gives 0.25, not 25.
    /// </summary>
    public int maxPlayers;
    /// <summary>
    /// IsAvailable compares this with the literal "running", so any other value, including null,
    /// makes the server unavailable.
    /// </summary>
    public string status;
    
    /// <summary>
    /// Check if server is full
    /// </summary>
    public bool IsFull => playerCount >= maxPlayers;
    
    /// <summary>
    /// Check if server is available
    /// </summary>
    public bool IsAvailable => status == "running" && !IsFull;
    
    /// <summary>
    /// Get load percentage
    /// </summary>
    public float LoadPercentage => maxPlayers > 0 ? (float)playerCount / maxPlayers : 0f;
    
    /// <summary>
    /// Get server IP address
    /// </summary>
    public string ip => address;
}

/// <summary>
/// Game server list response from master server
/// </summary>
[System.Serializable]
public class GameServerListResponse
{
    public string status;
    public string message;
    /// <summary>
    /// Must be non-null when status is "success", because the refresh path reads data.servers
    /// without a check.
    /// </summary>
    public GameServerListData data;
}

/// <summary>
/// Game server list data
/// </summary>
[System.Serializable]
public class GameServerListData
{
    public GameServerResponseInfo[] servers;
    public int totalServers;
    public int availableSlots;
}

/// <summary>
/// Game server response info from master server
/// </summary>
[System.Serializable]
public class GameServerResponseInfo
{
    public string id;
    public string name;
    public string address;
    public int port;
    public int playerCount;
    public int maxPlayers;
    public string status;
}

/// <summary>
/// Join server response from master server
/// </summary>
[System.Serializable]
public class JoinServerResponse
{
    public string status;
    public string message;
    public JoinServerData data;
    
    /// <summary>
    /// Same test that GameServerManager performs inline on status.
    /// </summary>
    public bool success => status == "success";
}

/// <summary>
/// Join server data from master server
/// </summary>
[System.Serializable]
public class JoinServerData
{
    public string serverId;
    public string serverAddress;
    public int serverPort;
    public int queuePosition;
    public int estimatedWaitTime;
    /// <summary>
    /// The server property below builds a new GameServerInfo on every read, with playerCount 0,
    /// maxPlayers 100 and status "running", so its IsAvailable is true.
    /// </summary>
    public string connectionToken;
    
    /// <summary>
    /// Get server info for easy usage
    /// </summary>
    public GameServerInfo server => new GameServerInfo
    {
        id = serverId,
        address = serverAddress,
        port = serverPort,
        name = serverId,
        playerCount = 0,
        maxPlayers = 100,
        status = "running"
    };
}
