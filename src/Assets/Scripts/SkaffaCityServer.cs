/*
 * Runs a UDP game server inside a Unity scene: a background thread receives datagrams into a
 * locked queue, and a repeating tick on the main thread drains that queue, dispatches each JSON
 * packet by its type, broadcasts a full player snapshot and drops players who have been silent for
 * 30 seconds. Startup is ordered: arguments and environment are parsed in Awake, then a
 * configuration request goes to the master server, and its coroutine calls StartServer only after
 * the request ends. StartServer binds the socket, registers and schedules the ticks and stats. A
 * player id is tied to the sender's endpoint string at join, and moves, actions, chat and leaves
 * are ignored unless they come from that endpoint. StopServer runs once; it notifies players,
 * closes the socket and unregisters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// SkaffaCity Dedicated Server - Runs headless without GUI for multiplayer games
/// Handles player connections, game state synchronization, and real-time communication
/// </summary>
public class SkaffaCityServer : MonoBehaviour
{
    [Header("Server Configuration")]
    [SerializeField] private int maxPlayers = 50;
    /// <summary>
    /// The default 7001 also serves as the 'not set' marker that lets SERVER_PORT override it in
    /// ParseCommandLineArguments.
    /// </summary>
    [SerializeField] private int serverPort = 7001;
    /// <summary>
    /// Empty until ParseCommandLineArguments fills it from -serverid, SERVER_PORT or the clock; it
    /// is used in the config and unregister paths and in every registration and heartbeat.
    /// </summary>
    [SerializeField] private string serverId = "";
    [SerializeField] private string masterServerUrl = "http://panel.zentenex.example:25566";
    /// <summary>
    /// Sets the frame rate in ConfigureUnityForServer and the tick interval (1 / tickRate seconds)
    /// in StartServer; the API can replace it between those two reads.
    /// </summary>
    [SerializeField] private float tickRate = 30f; // 30 Hz default
    /// <summary>
    /// Only read by OnApplicationFocus, where true stops focus loss from shutting the server down.
    /// </summary>
    [SerializeField] private bool headlessMode = true;
    [SerializeField] private bool allowInsecureConnections = true; // Allow self-signed certificates
    
    [Header("Game Configuration")]
    [SerializeField] private string mapName = "SkaffaCity_Default";
    /// <summary>
    /// Sent in the registration body; the API configuration can replace it.
    /// </summary>
    [SerializeField] private string gameMode = "default";
    /// <summary>
    /// Only sent to clients inside the WELCOME packet; the server itself does not clamp positions
    /// to it.
    /// </summary>
    [SerializeField] private Vector3 worldSize = new Vector3(2000, 2000, 2000);
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    /// <summary>
    /// When true, every received and sent packet is logged with its type and endpoint.
    /// </summary>
    [SerializeField] private bool logPackets = false;
    
    // Server state
    private Dictionary<string, ServerPlayer> connectedPlayers = new Dictionary<string, ServerPlayer>();
    /// <summary>
    /// Iterated by UpdateGameState on each tick.
    /// </summary>
    private Dictionary<int, ServerGameObject> gameObjects = new Dictionary<int, ServerGameObject>();
    /// <summary>
    /// Written on the main thread and read by the receive thread, the tick and the heartbeat loop
    /// as their stop signal.
    /// </summary>
    private bool isRunning = false;
    /// <summary>
    /// Incremented once per tick and sent as 'tick' in every WORLD_UPDATE.
    /// </summary>
    private int tickCount = 0;
    /// <summary>
    /// Time of the previous tick, from realtimeSinceStartup.
    /// </summary>
    private float lastTick = 0f;
    
    // Networking
    private UdpClient udpServer;
    /// <summary>
    /// Runs ReceivePackets; joined for up to one second in StopServer.
    /// </summary>
    private Thread receiveThread;
    /// <summary>
    /// Hand-off from the receive thread to the main thread; every access goes through
    /// packetQueueLock.
    /// </summary>
    private Queue<ReceivedPacket> packetQueue = new Queue<ReceivedPacket>();
    private readonly object packetQueueLock = new object();
    
    // Performance tracking
    private float lastStatsUpdate = 0f;
    /// <summary>
    /// Packets handled since the last stats report; reset by LogServerStats.
    /// </summary>
    private int packetsReceived = 0;
    /// <summary>
    /// Datagrams sent without error since the last stats report; reset by LogServerStats.
    /// </summary>
    private int packetsSent = 0;
    
    /// <summary>
    /// Parsing runs before any log line so the logged id and port already reflect arguments and
    /// environment. ConfigureUnityForServer reads tickRate here, before the API can change it, so
    /// the frame rate keeps the pre-config value while the tick interval later uses the updated
    /// one.
    /// </summary>
    void Awake()
    {
        // Parse command line arguments FIRST before any logging
        ParseCommandLineArguments();
        
        // Configure Unity for dedicated server
        ConfigureUnityForServer();
        
        // Initialize server
        LogMessage("SkaffaCity Dedicated Server initializing...");
        LogMessage($"Server ID: {serverId}");
        LogMessage($"Port: {serverPort}");
        LogMessage($"Max Players: {maxPlayers}");
        LogMessage($"Tick Rate: {tickRate} Hz");
        LogMessage($"Map: {mapName}");
    }
    
    /// <summary>
    /// The second parse rarely changes anything: serverId is already set, so it is not regenerated,
    /// and the SERVER_PORT check only runs while the port is still 7001. Nothing listens until the
    /// config coroutine ends, which can take up to its 10-second timeout.
    /// </summary>
    void Start()
    {
        // Re-parse command line arguments in Start() as a backup
        // In case Awake() didn't have access to command line args
        ParseCommandLineArguments();
        
        // FIRST: Load configuration from API
        LoadConfigurationFromAPI();
        
        // THEN: Start the server (once the configuration has loaded, see LoadConfigFromAPI)
    }
    
    /// <summary>
    /// Parse command line arguments for server configuration
    /// Supports: -port XXXX, -serverid XXXX, -masterurl XXXX, -masterServer XXXX
    /// Also checks environment variables as fallback for Docker deployment
    /// </summary>
    private void ParseCommandLineArguments()
    {
        // The returned array includes the executable path at index 0.
        var args = Environment.GetCommandLineArgs();
        
        // Stopping one short of the end guarantees that args[i + 1] exists, so a flag given as the
        // last argument is ignored. A later copy of the same flag wins. Example: '-port 7005
        // -serverid alpha' gives port 7005 and id 'alpha'.
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "-port":
                    // A non-numeric port value is skipped and the previous port stays.
                    if (int.TryParse(args[i + 1], out int port))
                    {
                        serverPort = port;
                    }
                    break;
                case "-serverid":
                    serverId = args[i + 1];
                    break;
                case "-masterurl":
                case "-masterServer":
                    masterServerUrl = args[i + 1];
                    break;
            }
        }
        
        // Generate server ID if not provided
        if (string.IsNullOrEmpty(serverId))
        {
            // With SERVER_PORT=7002 the id becomes 'server-7002'. Without that variable, the
            // current local time in ticks is used as the suffix.
            serverId = Environment.GetEnvironmentVariable("SERVER_PORT") != null 
                ? $"server-{Environment.GetEnvironmentVariable("SERVER_PORT")}"
                : $"server-{DateTime.Now.Ticks}";
        }
        
        // If no port specified in args, check Docker environment variable
        if (serverPort == 7001) // Default port not changed by args
        {
            // Because 7001 means 'not set', an explicit '-port 7001' is still overridden by
            // SERVER_PORT, and an unparseable variable leaves the port as it is.
            string envPort = Environment.GetEnvironmentVariable("SERVER_PORT");
            if (!string.IsNullOrEmpty(envPort) && int.TryParse(envPort, out int port))
            {
                serverPort = port;
            }
        }
        
        // Use environment variable if masterServerUrl is empty
        if (string.IsNullOrEmpty(masterServerUrl))
        {
            // Only reached when the URL was emptied, since the field has a default;
            // MASTER_SERVER_URL is used if present, otherwise the built-in URL.
            masterServerUrl = Environment.GetEnvironmentVariable("MASTER_SERVER_URL") ?? "http://panel.zentenex.example:25566";
        }
        
        LogMessage($"� Basic configuration: Port={serverPort}, ServerID={serverId}");
        LogMessage($"🌐 Master Server: {masterServerUrl}");
    }
    
    /// <summary>
    /// Configure Unity engine settings for optimal dedicated server performance
    /// </summary>
    private void ConfigureUnityForServer()
    {
        // Configure Unity engine settings for optimal dedicated server performance
        Application.targetFrameRate = Mathf.RoundToInt(tickRate);
        // With vSync off, targetFrameRate alone paces the frame loop; tickRate 30 gives 30 frames
        // per second.
        QualitySettings.vSyncCount = 0;
        QualitySettings.SetQualityLevel(0, true);
        
        // Mutes all audio output.
        AudioListener.volume = 0;
        
        // Keep running when not focused
        Application.runInBackground = true;
        
        LogMessage("Unity configured for dedicated server mode");
    }
    
    /// <summary>
    /// Load server configuration from the master server API
    /// </summary>
    private void LoadConfigurationFromAPI()
    {
        LogMessage("🌐 Loading configuration from API...");
        // The coroutine owns the rest of startup and ends by calling StartServer.
        StartCoroutine(LoadConfigFromAPI());
    }
    
    /// <summary>
    /// Coroutine to fetch server configuration from API
    /// </summary>
    private IEnumerator LoadConfigFromAPI()
    {
        // The server id is part of the path, so the id from arguments or environment selects which
        // configuration is returned.
        string configUrl = $"{masterServerUrl}/api/v1/servers/config/{serverId}";
        LogMessage($"📡 Fetching configuration from: {configUrl}");
        
        using (var request = UnityEngine.Networking.UnityWebRequest.Get(configUrl))
        {
            // For HTTPS requests, allow certificate bypass for development
            if (masterServerUrl.StartsWith("https://"))
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            // The timeout is in seconds; a timed-out request does not return Success, so the
            // current values are kept.
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                try
                {
                    var responseText = request.downloadHandler.text;
                    
                    // Parse the JSON using Newtonsoft.Json
                    var configResponse = JsonConvert.DeserializeObject<ServerConfigResponse>(responseText);
                    
                    // success and config must both be set; a null result or a false success leaves
                    // every setting unchanged.
                    if (configResponse != null && configResponse.success && configResponse.config != null)
                    {
                        var config = configResponse.config;
                        
                        // Update server settings from API
                        if (config.network != null)
                        {
                            // Order matters: network values are applied first, then overridden by
                            // game and performance values. Example: network.maxConnections 64 with
                            // game.maxPlayers 40 gives maxPlayers 40, and network.tickRate 20 with
                            // performance.targetFrameRate 60 gives tickRate 60.
                            if (config.network.tickRate.HasValue) tickRate = config.network.tickRate.Value;
                            if (config.network.maxConnections.HasValue) maxPlayers = config.network.maxConnections.Value;
                        }
                        
                        if (config.game != null)
                        {
                            if (config.game.maxPlayers.HasValue) maxPlayers = config.game.maxPlayers.Value;
                            // Empty strings count as absent, so the current names stay.
                            if (!string.IsNullOrEmpty(config.game.gameMode)) gameMode = config.game.gameMode;
                            if (!string.IsNullOrEmpty(config.game.mapName)) mapName = config.game.mapName;
                        }
                        
                        // Handle performance configuration if available
                        if (config.performance != null)
                        {
                            if (config.performance.targetFrameRate.HasValue) 
                            {
                                tickRate = config.performance.targetFrameRate.Value;
                            }
                        }
                        
                        LogMessage("✅ Configuration loaded from API:");
                        LogMessage($"   Max Players: {maxPlayers}");
                        LogMessage($"   Tick Rate: {tickRate} Hz");
                        LogMessage($"   Game Mode: {gameMode}");
                        LogMessage($"   Map: {mapName}");
                    }
                    else
                    {
                        LogMessage("⚠️ API returned unsuccessful response, using defaults");
                    }
                }
                catch (Exception e)
                {
                    // A deserialization error is caught here, so startup continues with the values
                    // already in the fields.
                    LogMessage($"⚠️ Failed to parse configuration from API: {e.Message}");
                    LogMessage("🔧 Using default configuration values");
                }
            }
            else
            {
                // Every branch, success or failure, falls through to StartServer after the request
                // is disposed, so the server always tries to start.
                LogMessage($"⚠️ Failed to load configuration from API: {request.error}");
                LogMessage("🔧 Using default configuration values");
            }
        }
        
        // Start the server (it registers with the master server) using the updated config
        StartServer();
    }
    
    /// <summary>
    /// Register this server instance with the master server
    /// </summary>
    private IEnumerator RegisterWithMasterServer()
    {
        // The registration body is JSON built from an anonymous object; region and version are
        // fixed strings.
        string registerUrl = $"{masterServerUrl}/api/v1/servers/register";
        
        // Get server IP (in production, you'd get the actual public IP)
        string serverIP = Environment.GetEnvironmentVariable("GAME_SERVER_IP") ?? 
                         Environment.GetEnvironmentVariable("PUBLIC_IP") ?? 
                         "127.0.0.1";
        
        // The advertised address comes from GAME_SERVER_IP, then PUBLIC_IP, then loopback, so
        // without either variable the master server receives 127.0.0.1.
        var registrationData = new
        {
            serverId = serverId,
            serverName = $"SkaffaCity Server #{serverPort}",
            ipAddress = serverIP,
            port = serverPort,
            maxPlayers = maxPlayers,
            gameMode = gameMode,
            region = "EU-West",
            version = "1.0.0"
        };
        
        string jsonData = JsonConvert.SerializeObject(registrationData);
        
        // PostWwwForm only sets up a POST; its form upload is replaced by a raw UTF-8 JSON body
        // with a matching Content-Type, and a buffer handler keeps the response readable.
        using (var request = UnityEngine.Networking.UnityWebRequest.PostWwwForm(registerUrl, ""))
        {
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
            request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            
            // For HTTPS requests, allow certificate bypass for development
            if (masterServerUrl.StartsWith("https://"))
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                // Heartbeats start only after a successful registration; a failed registration is
                // not retried, so the server then runs without heartbeats.
                LogMessage("✅ Successfully registered with master server");
                // Start sending heartbeats
                StartCoroutine(SendHeartbeat());
            }
            else
            {
                LogMessage($"⚠️ Failed to register with master server: {request.error}");
                // Continue without registration - server can still work standalone
            }
        }
    }
    
    /// <summary>
    /// Send periodic heartbeat to master server
    /// </summary>
    private IEnumerator SendHeartbeat()
    {
        // Each pass waits 30 seconds before sending, so the first heartbeat goes out 30 seconds
        // after registration. A stop during the wait still lets that one heartbeat go out, unless
        // the coroutine ends with its object.
        while (isRunning)
        {
            yield return new WaitForSeconds(30f); // Send heartbeat every 30 seconds
            
            string heartbeatUrl = $"{masterServerUrl}/api/v1/servers/heartbeat";
            
            // playerCount is read at send time; uptime is seconds since the application started,
            // not since the server started.
            var heartbeatData = new
            {
                serverId = serverId,
                playerCount = connectedPlayers.Count,
                status = "online",
                performance = new
                {
                    tickRate = tickRate,
                    uptime = Time.realtimeSinceStartup
                }
            };
            
            string jsonData = JsonConvert.SerializeObject(heartbeatData);
            
            using (var request = UnityEngine.Networking.UnityWebRequest.PostWwwForm(heartbeatUrl, ""))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
                request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                
                // For HTTPS requests, allow certificate bypass for development
                if (masterServerUrl.StartsWith("https://"))
                {
                    request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
                }
                
                // Heartbeats use a shorter 5-second timeout; a failure is only logged, and the
                // next heartbeat is still sent 30 seconds later.
                request.timeout = 5;
                
                yield return request.SendWebRequest();
                
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    LogMessage($"⚠️ Heartbeat failed: {request.error}");
                }
            }
        }
    }
    
    /// <summary>
    /// Start the dedicated server
    /// </summary>
    private void StartServer()
    {
        // If binding the port throws, isRunning is still false, so the StopServer call in the
        // catch returns at once and nothing else is started.
        try
        {
            // Create UDP server
            udpServer = new UdpClient(serverPort);
            // Set before the thread starts, because ReceivePackets leaves its loop as soon as it
            // sees false.
            isRunning = true;
            
            // Start network thread
            receiveThread = new Thread(ReceivePackets);
            // A background thread does not keep the process alive on exit.
            receiveThread.IsBackground = true;
            receiveThread.Start();
            
            // The tick interval uses tickRate after the API configuration has been applied: 30 Hz
            // gives about 33 ms. The stats log first runs after 5 seconds, then every 30.
            LogMessage($"✅ UDP Server started on port {serverPort}");
            
            // Start master server communication
            StartCoroutine(RegisterWithMasterServer());
            
            // Start the game loop at the tick rate
            InvokeRepeating("ServerTick", 0f, 1f / tickRate);
            
            // Start periodic stats logging
            InvokeRepeating("LogServerStats", 5f, 30f);
        }
        catch (Exception e)
        {
            LogError($"Failed to start server: {e.Message}");
            StopServer();
        }
    }
    
    /// <summary>
    /// Main server update loop
    /// </summary>
    private void ServerTick()
    {
        // InvokeRepeating keeps calling after StopServer, so this guard turns those calls into
        // no-ops.
        if (!isRunning) return;
        
        // realtimeSinceStartup ignores timeScale. On the first tick lastTick is 0, so deltaTime
        // equals the whole time since startup.
        float currentTime = Time.realtimeSinceStartup;
        float deltaTime = currentTime - lastTick;
        lastTick = currentTime;
        
        // Order within a tick: inputs are applied first, so the snapshot sent below holds this
        // tick's positions. Timeouts are checked last, so a player removed now still appears in
        // this tick's update.
        tickCount++;
        
        // Process incoming packets
        ProcessPacketQueue();
        
        // Update game state
        UpdateGameState(deltaTime);
        
        // Send world updates to all players
        SendWorldUpdates();
        
        // Cleanup disconnected players
        CleanupDisconnectedPlayers();
    }
    
    /// <summary>
    /// Process received packets from the queue
    /// </summary>
    private void ProcessPacketQueue()
    {
        // The lock is held while every packet is handled, sends included, so the receive thread
        // cannot enqueue during the drain; datagrams arriving meanwhile wait and are handled on
        // the next tick.
        lock (packetQueueLock)
        {
            while (packetQueue.Count > 0)
            {
                var packet = packetQueue.Dequeue();
                ProcessIncomingPacket(packet.data, packet.endPoint);
                // Counts handled packets for LogServerStats, including packets whose handling
                // threw.
                packetsReceived++;
            }
        }
    }
    
    /// <summary>
    /// Background thread to receive UDP packets
    /// </summary>
    private void ReceivePackets()
    {
        // Only the queue is touched on this thread, under packetQueueLock; all parsing and player
        // state changes happen later on the main thread.
        while (isRunning)
        {
            try
            {
                // Receive fills in the sender's address, which becomes both the reply target and,
                // as text, the client key.
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Any, 0);
                // Blocks until a datagram arrives; once StopServer closes the socket this call
                // throws, and the catch stays silent because isRunning is already false.
                byte[] data = udpServer.Receive(ref clientEndPoint);
                
                lock (packetQueueLock)
                {
                    packetQueue.Enqueue(new ReceivedPacket
                    {
                        data = data,
                        endPoint = clientEndPoint
                    });
                }
            }
            catch (Exception e)
            {
                // Errors while running are logged and the loop keeps receiving.
                if (isRunning)
                {
                    LogError($"Receive thread error: {e.Message}");
                }
            }
        }
    }
    
    /// <summary>
    /// Process an incoming packet from a client
    /// </summary>
    private void ProcessIncomingPacket(byte[] data, IPEndPoint clientEndPoint)
    {
        try
        {
            // Each datagram must hold one complete UTF-8 JSON packet. Malformed JSON, a null
            // packet or a missing key in a handler throws and is caught below, so one bad packet
            // does not end the drain loop.
            string jsonData = Encoding.UTF8.GetString(data);
            var packet = JsonConvert.DeserializeObject<GamePacket>(jsonData);
            
            if (logPackets) LogMessage($"📦 Received: {packet.type} from {clientEndPoint}");
            
            // clientKey is the endpoint's 'address:port' text, so a client that changes its source
            // port counts as a different sender.
            string clientKey = clientEndPoint.ToString();
            
            // Dispatch is by exact, case-sensitive type string.
            switch (packet.type)
            {
                case "PLAYER_JOIN":
                    HandlePlayerJoin(packet, clientEndPoint, clientKey);
                    break;
                    
                case "PLAYER_MOVE":
                    HandlePlayerMove(packet, clientKey);
                    break;
                    
                case "PLAYER_ACTION":
                    HandlePlayerAction(packet, clientKey);
                    break;
                    
                case "PING":
                    HandlePing(packet, clientEndPoint);
                    break;
                    
                case "PLAYER_LEAVE":
                    HandlePlayerLeave(packet, clientKey);
                    break;
                    
                case "CHAT_MESSAGE":
                    HandleChatMessage(packet, clientKey);
                    break;
                    
                default:
                    LogMessage($"Unknown packet type: {packet.type}");
                    break;
            }
        }
        catch (Exception e)
        {
            LogError($"Error processing packet: {e.Message}");
        }
    }
    
    /// <summary>
    /// Handle player joining the server
    /// </summary>
    private void HandlePlayerJoin(GamePacket packet, IPEndPoint clientEndPoint, string clientKey)
    {
        // The capacity check runs before the rejoin check, so at capacity even the client already
        // holding this id is rejected. Example: with maxPlayers 50 and 50 players connected, every
        // join is rejected.
        if (connectedPlayers.Count >= maxPlayers)
        {
            // Send server full message
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object> { 
                    ["reason"] = "Server is full"
                }
            });
            return;
        }
        
        string playerId = packet.playerId;
        // A missing or null data object gives the name 'Unknown'.
        string username = packet.data?["username"]?.ToString() ?? "Unknown";
        
        // An id that another client holds stays with that client
        if (connectedPlayers.ContainsKey(playerId) && !IsSentByPlayer(playerId, clientKey))
        {
            // Reached only when the id is held by a different endpoint. The same endpoint falls
            // through and rejoins: its entry is replaced, its position is reset to zero and it is
            // announced to the others again. A null playerId makes ContainsKey throw, which
            // ProcessIncomingPacket catches.
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object> { 
                    ["reason"] = "Player is already connected"
                }
            });
            return;
        }
        
        // Create server-side player
        var serverPlayer = new ServerPlayer
        {
            playerId = playerId,
            username = username,
            endPoint = clientEndPoint,
            clientKey = clientKey,
            position = Vector3.zero,
            rotation = Vector3.zero,
            lastSeen = Time.realtimeSinceStartup,
            isConnected = true
        };
        
        // The indexer adds or replaces the entry; it runs before the welcome, so currentPlayers
        // already counts the new player.
        connectedPlayers[playerId] = serverPlayer;
        
        // The new player receives WELCOME with the server settings, including worldSize. The other
        // players receive PLAYER_JOINED with the starting position, which is always zero at this
        // point.
        LogMessage($"✅ Player joined: {username} ({playerId}) from {clientEndPoint}");
        GetComponent<ServerNetworkManager>()?.NotifyPlayerJoined(playerId, username);
        
        // Send welcome packet to new player
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "WELCOME",
            playerId = playerId,
            data = new Dictionary<string, object> { 
                ["serverId"] = serverId,
                ["tickRate"] = tickRate,
                ["maxPlayers"] = maxPlayers,
                ["currentPlayers"] = connectedPlayers.Count,
                ["mapName"] = mapName,
                ["worldSize"] = new { x = worldSize.x, y = worldSize.y, z = worldSize.z }
            }
        });
        
        // Broadcast new player to all other players
        BroadcastToOthers(playerId, new GamePacket
        {
            type = "PLAYER_JOINED",
            playerId = playerId,
            data = new Dictionary<string, object> { 
                ["username"] = username,
                ["position"] = new { x = serverPlayer.position.x, y = serverPlayer.position.y, z = serverPlayer.position.z }
            }
        });
    }
    
    /// <summary>
    /// Handle player movement updates
    /// </summary>
    private void HandlePlayerMove(GamePacket packet, string clientKey)
    {
        // Only the endpoint that joined as this id may move it; anything else is dropped without a
        // reply.
        if (!IsSentByPlayer(packet.playerId, clientKey)) return;
        
        // The indexer cannot miss here because IsSentByPlayer has just confirmed the key.
        var player = connectedPlayers[packet.playerId];
        player.lastSeen = Time.realtimeSinceStartup;
        
        if (packet.data != null)
        {
            // Update player position
            if (packet.data.ContainsKey("position"))
            {
                // Nested objects may arrive as a JObject from deserialization or as a dictionary;
                // both are turned into a dictionary. Each value is converted to float, so a
                // missing or non-numeric x, y or z throws and the rest of the packet is skipped.
                var posData = packet.data["position"] as Dictionary<string, object>
                    ?? (packet.data["position"] as JObject)?.ToObject<Dictionary<string, object>>();
                if (posData != null)
                {
                    player.position = new Vector3(
                        Convert.ToSingle(posData["x"]),
                        Convert.ToSingle(posData["y"]),
                        Convert.ToSingle(posData["z"])
                    );
                }
            }
            
            // Update player rotation
            if (packet.data.ContainsKey("rotation"))
            {
                // Same handling as position; a rotation is applied even when position is absent.
                var rotData = packet.data["rotation"] as Dictionary<string, object>
                    ?? (packet.data["rotation"] as JObject)?.ToObject<Dictionary<string, object>>();
                if (rotData != null)
                {
                    player.rotation = new Vector3(
                        Convert.ToSingle(rotData["x"]),
                        Convert.ToSingle(rotData["y"]),
                        Convert.ToSingle(rotData["z"])
                    );
                }
            }
        }
    }
    
    /// <summary>
    /// Handle player actions (shooting, interacting, etc.)
    /// </summary>
    private void HandlePlayerAction(GamePacket packet, string clientKey)
    {
        // Same sender check as movement. Apart from lastSeen, the server keeps nothing from an
        // action; the packet is relayed as received to everyone but the sender.
        if (!IsSentByPlayer(packet.playerId, clientKey)) return;
        
        var player = connectedPlayers[packet.playerId];
        player.lastSeen = Time.realtimeSinceStartup;
        
        // Broadcast action to all other players
        BroadcastToOthers(packet.playerId, packet);
    }
    
    /// <summary>
    /// Pass chat messages on to all players, with the sender's name
    /// </summary>
    private void HandleChatMessage(GamePacket packet, string clientKey)
    {
        // A chat without data is dropped, since the sender's name is written into that data.
        if (!IsSentByPlayer(packet.playerId, clientKey) || packet.data == null) return;
        
        var player = connectedPlayers[packet.playerId];
        player.lastSeen = Time.realtimeSinceStartup;
        // These lines overwrite any playerId or username the client put in data, so receivers see
        // the server's name for the sender; the sender also gets its own message back.
        packet.data["playerId"] = packet.playerId;
        packet.data["username"] = player.username;
        
        BroadcastToAll(packet);
    }
    
    /// <summary>
    /// Handle ping requests
    /// </summary>
    private void HandlePing(GamePacket packet, IPEndPoint clientEndPoint)
    {
        // PONG is sent to any endpoint, joined or not, and echoes the request's data. lastSeen is
        // refreshed only when the endpoint matches the one the id joined with.
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "PONG",
            data = packet.data
        });
        
        // A ping from a connected player keeps it alive
        if (IsSentByPlayer(packet.playerId, clientEndPoint.ToString()))
            connectedPlayers[packet.playerId].lastSeen = Time.realtimeSinceStartup;
    }
    
    /// <summary>
    /// Handle player leaving
    /// </summary>
    private void HandlePlayerLeave(GamePacket packet, string clientKey)
    {
        // A leave from a different endpoint is ignored without a reply.
        if (IsSentByPlayer(packet.playerId, clientKey))
        {
            var player = connectedPlayers[packet.playerId];
            // The player is removed before the broadcast, so PLAYER_LEFT goes only to the
            // remaining players.
            connectedPlayers.Remove(packet.playerId);
            
            LogMessage($"👋 Player left: {player.username} ({packet.playerId})");
            GetComponent<ServerNetworkManager>()?.NotifyPlayerLeft(packet.playerId, player.username);
            
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = packet.playerId,
                data = new Dictionary<string, object> { 
                    ["username"] = player.username
                }
            });
        }
    }
    
    /// <summary>
    /// Update game state (server-authoritative)
    /// </summary>
    private void UpdateGameState(float deltaTime)
    {
        foreach (var serverObject in gameObjects.Values)
        {
        }
    }
    
    /// <summary>
    /// Send world updates to all connected players
    /// </summary>
    private void SendWorldUpdates()
    {
        // No snapshot is built when nobody is connected. Otherwise each player receives the full
        // list of all players, itself included, on every tick, so outgoing datagrams scale with
        // players times tick rate: 10 players at 30 Hz make 300 per second. timestamp is Unix
        // milliseconds in UTC.
        if (connectedPlayers.Count == 0) return;
        
        // Create world state packet
        var worldUpdate = new GamePacket
        {
            type = "WORLD_UPDATE",
            data = new Dictionary<string, object> { 
                ["tick"] = tickCount,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["players"] = connectedPlayers.Values.Select(p => new {
                    playerId = p.playerId,
                    username = p.username,
                    position = new { x = p.position.x, y = p.position.y, z = p.position.z },
                    rotation = new { x = p.rotation.x, y = p.rotation.y, z = p.rotation.z }
                }).ToArray()
            }
        };
        
        // Send to all players
        BroadcastToAll(worldUpdate);
    }
    
    /// <summary>
    /// Remove players who haven't sent updates recently
    /// </summary>
    private void CleanupDisconnectedPlayers()
    {
        // A player whose lastSeen is more than 30 seconds old is removed. lastSeen is refreshed by
        // join, move, action, chat and a ping from the matching endpoint.
        float currentTime = Time.realtimeSinceStartup;
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var toRemove = new List<string>();
        
        foreach (var kvp in connectedPlayers)
        {
            if (currentTime - kvp.Value.lastSeen > 30f) // 30 second timeout
            {
                toRemove.Add(kvp.Key);
            }
        }
        
        foreach (string playerId in toRemove)
        {
            var player = connectedPlayers[playerId];
            // Each removal is announced with reason 'timeout' to the players still connected.
            connectedPlayers.Remove(playerId);
            
            LogMessage($"⏰ Player timed out: {player.username} ({playerId})");
            GetComponent<ServerNetworkManager>()?.NotifyPlayerLeft(playerId, player.username);
            
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = playerId,
                data = new Dictionary<string, object> { 
                    ["username"] = player.username,
                    ["reason"] = "timeout"
                }
            });
        }
    }
    
    /// <summary>
    /// Send packet to specific endpoint
    /// </summary>
    private void SendPacket(IPEndPoint endPoint, GamePacket packet)
    {
        try
        {
            // Serialization happens per call, so a broadcast serializes the same packet once for
            // each recipient.
            string jsonData = JsonConvert.SerializeObject(packet);
            byte[] data = Encoding.UTF8.GetBytes(jsonData);
            
            // A send that throws is logged and does not stop a surrounding broadcast.
            udpServer.Send(data, data.Length, endPoint);
            // Only sends that did not throw are counted.
            packetsSent++;
            
            if (logPackets) LogMessage($"📤 Sent: {packet.type} to {endPoint}");
        }
        catch (Exception e)
        {
            LogError($"Error sending packet: {e.Message}");
        }
    }
    
    /// <summary>
    /// Whether a packet comes from the client that joined as this player
    /// </summary>
    private bool IsSentByPlayer(string playerId, string clientKey)
    {
        // The id must be connected and its stored endpoint text must equal the sender's. A null
        // playerId makes TryGetValue throw.
        return connectedPlayers.TryGetValue(playerId, out var player) && player.clientKey == clientKey;
    }
    
    /// <summary>
    /// Broadcast packet to all connected players
    /// </summary>
    private void BroadcastToAll(GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            SendPacket(player.endPoint, packet);
        }
    }
    
    /// <summary>
    /// Broadcast packet to all players except one
    /// </summary>
    private void BroadcastToOthers(string excludePlayerId, GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            // Exclusion is by player id, not by endpoint.
            if (player.playerId != excludePlayerId)
            {
                SendPacket(player.endPoint, packet);
            }
        }
    }
    
    /// <summary>
    /// Log server statistics
    /// </summary>
    private void LogServerStats()
    {
        // lastStatsUpdate starts at 0, so the first report, at about 5 seconds, averages over the
        // whole time since startup; later reports average over about 30 seconds. Example: 900
        // packets received over 30 seconds prints 30.0/s.
        float currentTime = Time.realtimeSinceStartup;
        float timeSinceLastUpdate = currentTime - lastStatsUpdate;
        
        float packetsPerSecondIn = packetsReceived / timeSinceLastUpdate;
        float packetsPerSecondOut = packetsSent / timeSinceLastUpdate;
        
        // Uptime is formatted from the hours component, which restarts at 00 after 24 hours.
        LogMessage($"📊 Server Stats - Players: {connectedPlayers.Count}/{maxPlayers} | " +
                  $"Packets In: {packetsPerSecondIn:F1}/s | Packets Out: {packetsPerSecondOut:F1}/s | " +
                  $"Tick: {tickCount} | Uptime: {TimeSpan.FromSeconds(currentTime):hh\\:mm\\:ss}");
        
        // The counters are reset so each report covers only its own interval.
        packetsReceived = 0;
        packetsSent = 0;
        lastStatsUpdate = currentTime;
    }
    
    /// <summary>
    /// Stop the server
    /// </summary>
    private void StopServer()
    {
        // The isRunning guard makes the shutdown run once, even though destroy, quit, pause and
        // focus loss can all call it.
        if (!isRunning) return;
        
        LogMessage("🛑 Shutting down server...");
        
        // Cleared first so the tick, the heartbeat loop and the receive thread stop at their next
        // check; the shutdown broadcast still goes out because the socket is closed only below.
        isRunning = false;
        
        // Notify all players server is shutting down
        BroadcastToAll(new GamePacket
        {
            type = "SERVER_SHUTDOWN",
            data = new Dictionary<string, object> { 
                ["reason"] = "Server is shutting down"
            }
        });
        
        // Stop networking
        if (receiveThread != null && receiveThread.IsAlive)
        {
            // If no datagram arrives, the thread stays blocked in Receive and the join returns
            // after one second; closing the socket then ends that Receive.
            receiveThread.Join(1000);
        }
        
        udpServer?.Close();
        udpServer?.Dispose();
        
        // Unregister from master server, to the end here: the server stops as its object quits or is destroyed
        UnityMainThreadDispatcher.RunToEnd(UnregisterFromMasterServer());
        
        LogMessage("✅ Server stopped gracefully");
    }
    
    /// <summary>
    /// Unregister from master server on shutdown
    /// </summary>
    private IEnumerator UnregisterFromMasterServer()
    {
        // A DELETE request to a path that holds serverId.
        string unregisterUrl = $"{masterServerUrl}/api/v1/servers/unregister/{serverId}";
        
        using (var request = UnityEngine.Networking.UnityWebRequest.Delete(unregisterUrl))
        {
            // For HTTPS requests, allow certificate bypass for development
            if (masterServerUrl.StartsWith("https://"))
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            // 5-second timeout; a failure is only logged.
            request.timeout = 5;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                LogMessage("✅ Successfully unregistered from master server");
            }
            else
            {
                LogMessage($"⚠️ Unregister failed: {request.error}");
            }
        }
    }
    
    void OnDestroy()
    {
        StopServer();
    }
    
    void OnApplicationQuit()
    {
        StopServer();
    }
    
    void OnApplicationPause(bool pauseStatus)
    {
        // A pause stops the server; resuming does not call StartServer again.
        if (pauseStatus)
        {
            StopServer();
        }
    }
    
    void OnApplicationFocus(bool hasFocus)
    {
        // Focus loss stops the server only when headlessMode is false; with the default true,
        // focus changes are ignored.
        if (!hasFocus && !headlessMode)
        {
            StopServer();
        }
    }
    
    private void LogMessage(string message)
    {
        // Local time with milliseconds, for example [14:03:07.125] [SERVER] message, written to
        // standard output.
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        string logEntry = $"[{timestamp}] [SERVER] {message}";
        
        // Always log to console (visible in Docker logs)
        Console.WriteLine(logEntry);
    }
    
    private void LogError(string message)
    {
        // Same format with a [SERVER ERROR] tag, also written to standard output rather than
        // standard error.
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        string logEntry = $"[{timestamp}] [SERVER ERROR] {message}";
        
        // Always log to console (visible in Docker logs)
        Console.WriteLine(logEntry);
    }
    
    // Public methods for server statistics
    public int GetPlayerCount() => connectedPlayers.Count;
    public float GetCurrentTickRate() => tickRate;
    public ServerStatus GetServerStatus()
    {
        // A new snapshot is built on each call; uptime is time since application start.
        return new ServerStatus
        {
            serverId = serverId,
            isRunning = isRunning,
            playerCount = connectedPlayers.Count,
            maxPlayers = maxPlayers,
            uptime = Time.realtimeSinceStartup,
            tickCount = tickCount,
            tickRate = tickRate,
            port = serverPort
        };
    }
}

/// <summary>
/// Server-side player representation
/// </summary>
[System.Serializable]
public class ServerPlayer
{
    /// <summary>
    /// Same value as the player's key in connectedPlayers; used to skip the sender in
    /// BroadcastToOthers and sent in snapshots.
    /// </summary>
    public string playerId;
    public string username;
    /// <summary>
    /// Reply target for every packet sent to this player.
    /// </summary>
    public IPEndPoint endPoint;
    /// <summary>
    /// Endpoint text captured at join; IsSentByPlayer compares each sender against it.
    /// </summary>
    public string clientKey;
    /// <summary>
    /// Last reported position; zero until the first accepted move.
    /// </summary>
    public Vector3 position;
    public Vector3 rotation;
    /// <summary>
    /// realtimeSinceStartup of the latest accepted packet; drives the 30-second timeout.
    /// </summary>
    public float lastSeen;
    public bool isConnected;
    public Dictionary<string, object> customData = new Dictionary<string, object>();
}

/// <summary>
/// Server-side game object representation
/// </summary>
[System.Serializable]
public class ServerGameObject
{
    public int objectId;
    public string objectType;
    public Vector3 position;
    public Vector3 rotation;
    public Dictionary<string, object> properties = new Dictionary<string, object>();
}

/// <summary>
/// Received packet with endpoint info
/// </summary>
public class ReceivedPacket
{
    /// <summary>
    /// Raw datagram bytes as received, decoded later on the main thread.
    /// </summary>
    public byte[] data;
    /// <summary>
    /// Sender address filled in by Receive.
    /// </summary>
    public IPEndPoint endPoint;
}

/// <summary>
/// Server status information
/// </summary>
[System.Serializable]
public class ServerStatus
{
    public string serverId;
    public bool isRunning;
    public int playerCount;
    public int maxPlayers;
    /// <summary>
    /// Seconds since application start, not since the server started.
    /// </summary>
    public float uptime;
    public int tickCount;
    public float tickRate;
    public int port;
}

/// <summary>
/// Response wrapper for server configuration from API
/// </summary>
[Serializable]
public class ServerConfigResponse
{
    /// <summary>
    /// Must be true, with config non-null, for LoadConfigFromAPI to apply anything.
    /// </summary>
    public bool success;
    public string message;
    public ServerConfig config;
}

/// <summary>
/// Performance configuration settings
/// </summary>
[Serializable]
public class PerformanceConfig
{
    /// <summary>
    /// Nullable, so a field absent from the JSON stays null and the current tickRate is kept; when
    /// present it replaces tickRate and overrides network.tickRate.
    /// </summary>
    public int? targetFrameRate;
    public bool? enablePerformanceLogging;
}
