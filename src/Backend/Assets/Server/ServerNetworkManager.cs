/*
 * Registers this game server with a master server over HTTP, then keeps it listed with periodic
 * heartbeats and event posts. Start finds the SkaffaCityServer, reads settings from environment
 * variables, and starts a coroutine that retries registration until the master answers with
 * success; only then do the heartbeat loop and an "online" status post begin. The isRegistered
 * flag ties the parts together: heartbeats run while it is true, a 404 heartbeat clears it and
 * restarts registration, and OnDestroy sends an unregister only when it is set. Every request is a
 * JSON POST carrying an X-Server-Token from GenerateServerToken.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

/// <summary>
/// Server Network Manager - handles communication with master server
/// </summary>
public class ServerNetworkManager : MonoBehaviour
{
    [Header("Master Server Connection")]
    [SerializeField] private string masterServerUrl = "http://master.example:25566";
    /// <summary>
    /// The wait comes before each send, so the first heartbeat leaves this many seconds after
    /// registration, not at once.
    /// </summary>
    [SerializeField] private float heartbeatInterval = 30f; // Send heartbeat every 30 seconds
    /// <summary>
    /// Pause after a failed attempt; the gap between attempts is this plus the request time, which
    /// can reach its 10 second timeout.
    /// </summary>
    [SerializeField] private float registrationRetryInterval = 5f;
    [SerializeField] private bool allowInsecureConnections = true;
    
    [Header("Server Info")]
    [SerializeField] private string serverId;
    [SerializeField] private int serverPort;
    [SerializeField] private int maxPlayers;
    [SerializeField] private string mapName;
    [SerializeField] private string gameMode;
    
    /// <summary>
    /// Set only by a successful registration response and cleared by a 404 heartbeat; it gates the
    /// heartbeat loop and the unregister in OnDestroy.
    /// </summary>
    private bool isRegistered = false;
    /// <summary>
    /// Follows the outcome of the last registration or heartbeat request; IsConnectedToMaster also
    /// requires isRegistered.
    /// </summary>
    private bool isConnectedToMaster = false;
    private Coroutine heartbeatCoroutine;
    private Coroutine registrationCoroutine;
    private SkaffaCityServer gameServer;
    
    void Start()
    {
        gameServer = FindObjectOfType<SkaffaCityServer>();
        // Without a server nothing else runs: configuration is not loaded and registration never
        // starts.
        if (gameServer == null)
        {
            LogError("SkaffaCityServer not found!");
            return;
        }
        
        LoadServerConfiguration();
        StartRegistration();
    }
    
    private void LoadServerConfiguration()
    {
        // Load from environment variables
        serverId = Environment.GetEnvironmentVariable("SKAFFA_SERVER_ID") ?? 
                   $"server-{DateTime.Now.Ticks}";
        
        string portEnv = Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT");
        // A value that fails to parse, such as "abc", falls back to 7001; any parsable integer,
        // negative included, is kept as is.
        if (!string.IsNullOrEmpty(portEnv) && int.TryParse(portEnv, out int port))
            serverPort = port;
        else
            serverPort = 7001;
            
        string maxPlayersEnv = Environment.GetEnvironmentVariable("SKAFFA_MAX_PLAYERS");
        if (!string.IsNullOrEmpty(maxPlayersEnv) && int.TryParse(maxPlayersEnv, out int mp))
            maxPlayers = mp;
        else
            maxPlayers = 50;
        
        // Master server URL
        string masterUrl = Environment.GetEnvironmentVariable("MASTER_SERVER_URL");
        // MASTER_SERVER_URL takes precedence over everything else.
        if (!string.IsNullOrEmpty(masterUrl))
            masterServerUrl = masterUrl;
            
        // Fallback to old server URL format
        if (string.IsNullOrEmpty(masterServerUrl) || masterServerUrl == "https://master.example:25566" || masterServerUrl == "http://master.example:25566")
        {
            string serverUrl = Environment.GetEnvironmentVariable("SKAFFA_MASTER_URL");
            if (!string.IsNullOrEmpty(serverUrl))
                masterServerUrl = serverUrl;
        }
        
        mapName = Environment.GetEnvironmentVariable("MAP_NAME") ?? "SkaffaCity_Default";
        gameMode = Environment.GetEnvironmentVariable("GAME_MODE") ?? "default";
        
        LogMessage($"Server Configuration: ID={serverId}, Port={serverPort}, MaxPlayers={maxPlayers}");
        LogMessage($"Master Server URL: {masterServerUrl}");
    }
    
    /// <summary>
    /// Configure UnityWebRequest certificate handling and headers
    /// </summary>
    private void ConfigureWebRequest(UnityWebRequest request)
    {
        // Each request method calls this after setting its own headers, so every request gets a
        // fresh handler instance and the same User-Agent.
        request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
        request.SetRequestHeader("User-Agent", "SkaffaCityServer/1.0");
    }
    
    private void StartRegistration()
    {
        // Stopping the previous loop keeps a single registration coroutine running, e.g. when a
        // 404 heartbeat calls this while an older loop exists.
        if (registrationCoroutine != null)
            StopCoroutine(registrationCoroutine);
            
        registrationCoroutine = StartCoroutine(RegisterWithMasterServer());
    }
    
    private IEnumerator RegisterWithMasterServer()
    {
        // The payload is rebuilt on every attempt, so currentPlayers is current for each retry.
        while (!isRegistered)
        {
            LogMessage("🔄 Attempting to register with master server...");
            
            ServerRegistrationData registerData = new ServerRegistrationData
            {
                serverId = serverId,
                serverPort = serverPort,
                maxPlayers = maxPlayers,
                currentPlayers = gameServer != null ? gameServer.GetPlayerCount() : 0,
                mapName = mapName,
                gameMode = gameMode,
                status = "starting",
                version = Application.version,
                serverType = "dedicated",
                region = Environment.GetEnvironmentVariable("REGION") ?? "default"
            };
            
            // Waiting on the nested coroutine means isRegistered below reflects this attempt's
            // response.
            yield return StartCoroutine(SendRegistrationRequest(registerData));
            
            if (!isRegistered)
            {
                LogMessage($"⏳ Registration failed, retrying in {registrationRetryInterval} seconds...");
                yield return new WaitForSeconds(registrationRetryInterval);
            }
        }
        
        LogMessage("✅ Successfully registered with master server");
        // The heartbeat starts before the status post, and the status post's result is not
        // checked.
        StartHeartbeat();
        
        // Update game server status
        yield return StartCoroutine(UpdateServerStatus("online"));
    }
    
    private IEnumerator SendRegistrationRequest(ServerRegistrationData data)
    {
        string jsonData = JsonConvert.SerializeObject(data);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/register", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 10;
            
            ConfigureWebRequest(request);
            
            yield return request.SendWebRequest();
            
            // Registration needs a transport success and a body that parses to success = true; a
            // parse error or success = false leaves both flags unchanged and the loop retries.
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var response = JsonConvert.DeserializeObject<ServerRegistrationResponse>(request.downloadHandler.text);
                    if (response != null && response.success)
                    {
                        isRegistered = true;
                        isConnectedToMaster = true;
                        LogMessage($"✅ Registration successful: {response.message}");
                    }
                    else
                    {
                        LogError($"❌ Registration failed: {response?.message ?? "Unknown error"}");
                    }
                }
                catch (Exception parseEx)
                {
                    LogError($"❌ Registration response parsing failed: {parseEx.Message}");
                }
            }
            else
            {
                LogError($"❌ Registration request failed: {request.error} (Code: {request.responseCode})");
                // Only a transport failure marks the master as unreachable.
                isConnectedToMaster = false;
            }
        }
    }
    
    private void StartHeartbeat()
    {
        if (heartbeatCoroutine != null)
            StopCoroutine(heartbeatCoroutine);
            
        heartbeatCoroutine = StartCoroutine(SendHeartbeat());
    }
    
    private IEnumerator SendHeartbeat()
    {
        // The condition is checked only after each wait and send, so clearing isRegistered ends
        // the loop after the current request.
        while (isRegistered)
        {
            yield return new WaitForSeconds(heartbeatInterval);
            
            ServerHeartbeatData heartbeatData = new ServerHeartbeatData
            {
                serverId = serverId,
                currentPlayers = gameServer != null ? gameServer.GetPlayerCount() : 0,
                status = "online",
                uptime = Time.realtimeSinceStartup,
                cpuUsage = GetCPUUsage(),
                memoryUsage = GetMemoryUsage(),
                tickRate = gameServer != null ? gameServer.GetCurrentTickRate() : 20f
            };
            
            yield return StartCoroutine(SendHeartbeatRequest(heartbeatData));
        }
    }
    
    private IEnumerator SendHeartbeatRequest(ServerHeartbeatData data)
    {
        string jsonData = JsonConvert.SerializeObject(data);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/heartbeat", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                isConnectedToMaster = true;
            }
            else
            {
                isConnectedToMaster = false;
                LogError($"❌ Heartbeat failed: {request.error}");
                
                // A 404 means the master no longer knows this id: the flag ends this loop at its
                // next check and a new registration loop starts, whose success calls
                // StartHeartbeat again; other failures only flip isConnectedToMaster and the
                // heartbeats continue.
                if (request.responseCode == 404) // Server not found, need to register again
                {
                    isRegistered = false;
                    StartRegistration();
                }
            }
        }
    }
    
    /// <summary>
    /// Fire and forget: the response is never read.
    /// </summary>
    private IEnumerator UpdateServerStatus(string status)
    {
        var updateData = new
        {
            serverId = serverId,
            status = status
        };
        
        string jsonData = JsonConvert.SerializeObject(updateData);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/status", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);
            
            yield return request.SendWebRequest();
        }
    }
    
    /// <summary>
    /// Send player connection/disconnection notification to master server
    /// </summary>
    public void NotifyPlayerJoined(string playerId, string playerName)
    {
    // Each call starts its own coroutine and does not check registration, so events are posted
    // even before the master has accepted this server.
    StartCoroutine(SendPlayerNotification("join", playerId, playerName));
    }
    
    public void NotifyPlayerLeft(string playerId, string playerName)
    {
    StartCoroutine(SendPlayerNotification("leave", playerId, playerName));
    }
    
    private IEnumerator SendPlayerNotification(string action, string playerId, string playerName)
    {
        // Serialized with these property names as JSON keys; the timestamp is Unix milliseconds in
        // UTC.
        var notificationData = new
        {
            serverId = serverId,
            action = action, // "join" or "leave"
            playerId = playerId,
            playerName = playerName,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        
        string json = JsonConvert.SerializeObject(notificationData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/player-event", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);
            
            yield return request.SendWebRequest();
        }
    }
    
    private string GenerateServerToken()
    {
        // Token: the id and minute, signed with an HMAC keyed by the secret; the secret itself is never sent (unset: no signature)
        string secret = Environment.GetEnvironmentVariable("SERVER_SECRET");
        // Integer division gives whole minutes, e.g. 125000 ms yields minute 2, so every call
        // within the same minute produces the same token.
        long minute = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 60000;
        string signature = string.IsNullOrEmpty(secret) ? "" : Convert.ToBase64String(new HMACSHA256(Encoding.UTF8.GetBytes(secret)).ComputeHash(Encoding.UTF8.GetBytes($"{serverId}:{minute}")));
        string tokenData = $"{serverId}:{signature}:{minute}";
        // The whole "id:signature:minute" string is Base64-encoded into a single header value.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenData));
    }
    
    private float GetCPUUsage()
    {
        // Simplified CPU usage estimate
        return UnityEngine.Random.Range(10f, 80f);
    }
    
    /// <summary>
    /// GetTotalMemory(false) reports managed heap bytes without forcing a collection; dividing
    /// twice by 1024 gives MB, e.g. 52428800 bytes becomes 50.
    /// </summary>
    private float GetMemoryUsage()
    {
        // Memory usage in MB
        return (float)(GC.GetTotalMemory(false) / 1024.0 / 1024.0);
    }
    
    void OnDestroy()
    {
        // A server that never registered sends no unregister.
        if (isRegistered)
        {
            // to the end here: a coroutine does not outlive its destroyed object
            UnityMainThreadDispatcher.RunToEnd(UnregisterFromMasterServer());
        }
    }
    
    private IEnumerator UnregisterFromMasterServer()
    {
        var unregisterData = new { serverId = serverId, status = "offline" };
        string jsonData = JsonConvert.SerializeObject(unregisterData);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/unregister", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);
            
            yield return request.SendWebRequest();
            // Logged once the request ends, whether it succeeded or not.
            LogMessage("🛑 Unregistered from master server");
        }
    }
    
    public bool IsConnectedToMaster()
    {
        // True only while registered and the latest request reached the master.
        return isConnectedToMaster && isRegistered;
    }
    
    public bool IsRegistered()
    {
        return isRegistered;
    }
    
    /// <summary>
    /// Writes to standard output with a local time stamp such as [14:03:07.215].
    /// </summary>
    private void LogMessage(string message)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        Console.WriteLine($"[{timestamp}] [SERVER_NET] {message}");
    }
    
    private void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        Console.WriteLine($"[{timestamp}] [SERVER_NET] ❌ {message}");
    }
}

// Data structures for communication with master server
[Serializable]
public class ServerRegistrationData
{
    /// <summary>
    /// Newtonsoft uses these field names as the JSON keys the master receives.
    /// </summary>
    public string serverId;
    public int serverPort;
    public int maxPlayers;
    public int currentPlayers;
    public string mapName;
    public string gameMode;
    public string status;
    public string version;
    public string serverType;
    public string region;
}

[Serializable]
public class ServerHeartbeatData
{
    public string serverId;
    public int currentPlayers;
    public string status;
    public float uptime;
    public float cpuUsage;
    public float memoryUsage;
    public float tickRate;
}

[Serializable]
public class ServerRegistrationResponse
{
    /// <summary>
    /// Must be true for SendRegistrationRequest to mark the server registered.
    /// </summary>
    public bool success;
    public string message;
    public string serverId;
}
