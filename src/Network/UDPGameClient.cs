/*
 * Keeps a real-time UDP session with a game server for the object this component sits on.
 * ConnectToServer starts a coroutine that resolves the address, starts a per-frame receive loop,
 * sends PLAYER_JOIN and waits for a WELCOME reply; that reply sets isConnected, and only then do
 * the ping and position coroutines start. Incoming JSON packets are dispatched by their type field
 * to handlers that maintain the remotePlayers table and raise the static events. Disconnect closes
 * the socket and clears the table. It also ends every loop, since the receive loop checks
 * udpClient and the ping and position loops check isConnected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// UDP Game Client voor real-time multiplayer connectie
/// </summary>
public class UDPGameClient : MonoBehaviour
{
    [Header("UDP Connection Settings")]
    [SerializeField] private string gameServerAddress = "panel.gameserver.example";
    /// <summary>
    /// Can be replaced at runtime by the port passed to ConnectToServer.
    /// </summary>
    [SerializeField] private int gameServerPort = 7001; // UDP port voor game server
    /// <summary>
    /// Seconds between PING packets while connected.
    /// </summary>
    [SerializeField] private float pingInterval = 5f;
    /// <summary>
    /// Seconds the connect coroutine waits for a WELCOME packet before giving up and disconnecting.
    /// </summary>
    [SerializeField] private float connectionTimeout = 10f;
    
    [Header("Player Settings")]
    [SerializeField] private string playerId;
    [SerializeField] private string playerUsername;
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    
    // UDP Client componenten
    private UdpClient udpClient;
    private IPEndPoint serverEndPoint;
    /// <summary>
    /// Set only by a WELCOME packet and cleared by Disconnect; the ping and position loops run
    /// while it is true.
    /// </summary>
    private bool isConnected = false;
    /// <summary>
    /// True from the start of the connect coroutine until it ends, so SendPacket can send
    /// PLAYER_JOIN before the session is confirmed.
    /// </summary>
    private bool isConnecting = false;
    
    // Game state
    private Dictionary<string, RemotePlayer> remotePlayers = new Dictionary<string, RemotePlayer>();
    private int packetsSent = 0;
    private int packetsReceived = 0;
    /// <summary>
    /// Unix milliseconds when the last PING was sent; HandlePong measures the round trip against
    /// it.
    /// </summary>
    private long lastPingTime = 0;
    /// <summary>
    /// Latest one-way latency estimate in milliseconds, as computed in HandlePong.
    /// </summary>
    private float currentPing = 0f;
    
    // Position tracking
    private Vector3 lastSentPosition;
    private Vector3 lastSentRotation;
    private float lastPositionUpdate = 0f;
    
    // UDP Events
    public static event Action OnConnected;
    public static event Action OnDisconnected;
    public static event Action<string, string> OnChatMessage; // username, message
    public static event Action<string, RemotePlayer> OnPlayerJoined;
    public static event Action<string> OnPlayerLeft;
    
    private void Start()
    {
        // Get player info
        playerId = GameManager.GetCurrentPlayerId();
        playerUsername = GameManager.GetPlayerUsername();
        
        LogMessage("UDP Game Client geïnitialiseerd");
    }
    
    /// <summary>
    /// Verbind met UDP game server
    /// </summary>
    public void ConnectToServer(string serverAddress, int serverPort)
    {
        // Blocks a second connect coroutine from running beside the first and opening another
        // socket.
        if (isConnecting || isConnected)
        {
            LogMessage("Al verbonden of bezig met verbinden");
            return;
        }
        
        gameServerAddress = serverAddress;
        gameServerPort = serverPort;
        
        StartCoroutine(ConnectToServerCoroutine());
    }
    
    /// <summary>
    /// UDP verbinding coroutine
    /// </summary>
    private IEnumerator ConnectToServerCoroutine()
    {
        isConnecting = true;
        LogMessage($"Verbinding maken met game server: {gameServerAddress}:{gameServerPort}");
        
        // Create UDP client
        udpClient = new UdpClient();
        // ResolveHostname returns a textual address, which TryParse turns back into an IPAddress.
        // A name that could not be resolved is returned unchanged and fails here unless it is
        // already an IP literal.
        if (!IPAddress.TryParse(ResolveHostname(gameServerAddress), out IPAddress serverAddress))
        {
            LogError($"❌ Onbekend server adres: {gameServerAddress}");
            // isConnecting is cleared before Disconnect, so SendPacket drops the PLAYER_LEAVE
            // packet, because no join was ever sent.
            isConnecting = false;
            Disconnect();
            yield break;
        }
        serverEndPoint = new IPEndPoint(serverAddress, gameServerPort);
        
        // Start listening for responses
        StartCoroutine(ReceivePackets());
        
        // Send join packet
        var joinPacket = new GamePacket
        {
            type = "PLAYER_JOIN",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["username"] = playerUsername,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }
        };
        
        SendPacket(joinPacket);
        
        // Wait for connection confirmation or timeout
        float timeout = connectionTimeout;
        // Counts down with frame time and polls once per frame. For example, with a 10 second
        // timeout at 60 fps, this is about 600 checks for isConnected, which HandleWelcomePacket
        // sets.
        while (timeout > 0 && !isConnected)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }
        
        if (isConnected)
        {
            LogMessage("✅ Succesvol verbonden met game server!");
            OnConnected?.Invoke();
            
            // Start ping coroutine
            StartCoroutine(PingServer());
            
            // Start position updates
            StartCoroutine(SendPositionUpdates());
        }
        else
        {
            LogError("❌ Verbinding timeout!");
            // isConnecting is still true here, so Disconnect still sends PLAYER_LEAVE to undo the
            // join packet sent earlier.
            Disconnect();
        }
        
        isConnecting = false;
    }
    
    /// <summary>
    /// Resolve hostname naar IP
    /// </summary>
    private string ResolveHostname(string hostname)
    {
        // Maps "localhost" straight to the loopback address without a DNS lookup.
        if (hostname == "localhost") return "127.0.0.1";
        
        try
        {
            var addresses = Dns.GetHostAddresses(hostname);
            // When the lookup returns both IPv6 and IPv4 entries, the first IPv4 address is
            // chosen. The first entry of any family is used only when no IPv4 address is present.
            if (addresses.Length > 0)
            {
                // De UdpClient is IPv4: een IPv4 adres gaat voor
                return (Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0]).ToString();
            }
        }
        catch (Exception e)
        {
            LogError($"Hostname resolve fout: {e.Message}");
        }
        
        // Returned unchanged when the lookup throws or returns no addresses.
        return hostname; // Fallback
    }
    
    /// <summary>
    /// UDP packet ontvangen loop
    /// </summary>
    private IEnumerator ReceivePackets()
    {
        // Runs until Disconnect sets udpClient to null, then the coroutine ends on its next frame.
        while (udpClient != null)
        {
            try
            {
                // Receive is called only when bytes are waiting, so the blocking call cannot stall
                // the main thread.
                if (udpClient.Available > 0)
                {
                    // Receive overwrites serverEndPoint with the sender's address, and later sends
                    // use that value.
                    byte[] receivedData = udpClient.Receive(ref serverEndPoint);
                    
                    if (receivedData != null && receivedData.Length > 0)
                    {
                        ProcessIncomingPacket(receivedData);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop keeps polling on the next frame.
                LogError($"Receive error: {ex.Message}");
            }
            
            yield return null; // Check every frame
        }
    }
    
    /// <summary>
    /// Verwerk inkomende UDP packets
    /// </summary>
    private void ProcessIncomingPacket(byte[] data)
    {
        try
        {
            // Counted before parsing, so malformed packets are included in the received total.
            packetsReceived++;
            string jsonString = Encoding.UTF8.GetString(data);
            // Nested objects inside data come back from Newtonsoft as JObject or JArray, not as
            // dictionaries. This is why the handlers below try both forms.
            var packet = JsonConvert.DeserializeObject<GamePacket>(jsonString);
            
            if (packet == null) return;
            
            switch (packet.type)
            {
                case "WELCOME":
                    HandleWelcomePacket(packet);
                    break;
                    
                case "PLAYER_JOINED":
                    HandlePlayerJoined(packet);
                    break;
                    
                case "PLAYER_LEFT":
                    HandlePlayerLeft(packet);
                    break;
                    
                case "PLAYER_MOVED":
                    HandlePlayerMoved(packet);
                    break;
                    
                case "WORLD_UPDATE":
                    // Each entry in the players array is reshaped into a PLAYER_MOVED packet.
                    // HandlePlayerJoined runs first so that unknown players are registered before
                    // HandlePlayerMoved looks them up; without that order, new players' positions
                    // would be skipped. The entry's own fields, including playerId, become the
                    // packet data.
                    foreach (var worldPlayer in (JArray)packet.data["players"])
                    {
                        var moved = new GamePacket { type = "PLAYER_MOVED", playerId = (string)worldPlayer["playerId"], data = worldPlayer.ToObject<Dictionary<string, object>>() };
                        HandlePlayerJoined(moved);
                        HandlePlayerMoved(moved);
                    }
                    break;
                    
                case "CHAT_MESSAGE":
                    HandleChatMessage(packet);
                    break;
                    
                case "PONG":
                    HandlePong(packet);
                    break;
                    
                default:
                    LogMessage($"Unknown packet type: {packet.type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            // A missing key, bad cast or invalid JSON lands here, so one bad packet does not stop
            // the receive loop.
            LogError($"Packet processing error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Handle welcome packet
    /// </summary>
    private void HandleWelcomePacket(GamePacket packet)
    {
        LogMessage("Welcome packet ontvangen van server");
        // Ends the waiting loop in the connect coroutine on its next frame.
        isConnected = true;
        
        // Eventueel spawn positie instellen
        if (packet.data != null && packet.data.ContainsKey("spawnPosition"))
        {
            // Accepts a plain dictionary or a JObject, converting the JObject so both paths read
            // x, y and z the same way.
            var spawnData = packet.data["spawnPosition"] as Dictionary<string, object>
                ?? (packet.data["spawnPosition"] as JObject)?.ToObject<Dictionary<string, object>>();
            if (spawnData != null)
            {
                Vector3 spawnPos = new Vector3(
                    Convert.ToSingle(spawnData["x"]),
                    Convert.ToSingle(spawnData["y"]),
                    Convert.ToSingle(spawnData["z"])
                );
                
                // Moves this component's own GameObject to the server-given spawn point.
                transform.position = spawnPos;
                LogMessage($"Spawn positie ingesteld: {spawnPos}");
            }
        }
    }
    
    /// <summary>
    /// Handle player joined packet
    /// </summary>
    private void HandlePlayerJoined(GamePacket packet)
    {
        if (packet.data == null) return;
        
        // A missing id becomes an empty string, so a null key never reaches the dictionary.
        string playerId = packet.playerId ?? "";
        string username = packet.data.ContainsKey("username") ? packet.data["username"].ToString() : "Unknown";
        
        // Ignores the local player and players already known, so repeated joins and world updates
        // do not raise OnPlayerJoined twice.
        if (playerId != this.playerId && !remotePlayers.ContainsKey(playerId))
        {
            var remotePlayer = new RemotePlayer
            {
                playerId = playerId,
                username = username,
                position = Vector3.zero,
                rotation = Vector3.zero,
                lastUpdate = Time.time
            };
            
            remotePlayers[playerId] = remotePlayer;
            OnPlayerJoined?.Invoke(playerId, remotePlayer);
            LogMessage($"Speler joined: {username} ({playerId})");
        }
    }
    
    /// <summary>
    /// Handle player left packet
    /// </summary>
    private void HandlePlayerLeft(GamePacket packet)
    {
        // Requires a data section even though the id is read from packet.playerId, so a
        // PLAYER_LEAVE with no data is ignored.
        if (packet.data == null) return;
        
        string playerId = packet.playerId ?? "";
        
        if (remotePlayers.ContainsKey(playerId))
        {
            remotePlayers.Remove(playerId);
            OnPlayerLeft?.Invoke(playerId);
            LogMessage($"Speler left: {playerId}");
        }
    }
    
    /// <summary>
    /// Handle player moved packet
    /// </summary>
    private void HandlePlayerMoved(GamePacket packet)
    {
        if (packet.data == null) return;
        
        // The id is read from data, not packet.playerId. For WORLD_UPDATE entries this is the
        // entry's own playerId field.
        string playerId = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        
        // Unknown ids are ignored, so a move only takes effect after that player has been
        // registered.
        if (playerId != this.playerId && remotePlayers.ContainsKey(playerId))
        {
            var remotePlayer = remotePlayers[playerId];
            
            // Update position
            if (packet.data.ContainsKey("position"))
            {
                // Each of position and rotation is optional; a missing one keeps the player's last
                // value.
                var posData = packet.data["position"] as Dictionary<string, object>
                    ?? (packet.data["position"] as JObject)?.ToObject<Dictionary<string, object>>();
                if (posData != null)
                {
                    remotePlayer.position = new Vector3(
                        Convert.ToSingle(posData["x"]),
                        Convert.ToSingle(posData["y"]),
                        Convert.ToSingle(posData["z"])
                    );
                }
            }
            
            // Update rotation
            if (packet.data.ContainsKey("rotation"))
            {
                var rotData = packet.data["rotation"] as Dictionary<string, object>
                    ?? (packet.data["rotation"] as JObject)?.ToObject<Dictionary<string, object>>();
                if (rotData != null)
                {
                    remotePlayer.rotation = new Vector3(
                        Convert.ToSingle(rotData["x"]),
                        Convert.ToSingle(rotData["y"]),
                        Convert.ToSingle(rotData["z"])
                    );
                }
            }
            
            // Stamped whenever the id matches, even when neither position nor rotation was
            // present.
            remotePlayer.lastUpdate = Time.time;
        }
    }
    
    /// <summary>
    /// Handle chat message packet
    /// </summary>
    private void HandleChatMessage(GamePacket packet)
    {
        if (packet.data == null) return;
        
        string playerId = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        string username = packet.data.ContainsKey("username") ? packet.data["username"].ToString() : "Unknown";
        string message = packet.data.ContainsKey("message") ? packet.data["message"].ToString() : "";
        
        // Missing username or message fields fall back to "Unknown" and an empty string rather
        // than being dropped.
        OnChatMessage?.Invoke(username, message);
        LogMessage($"[CHAT] {username}: {message}");
    }
    
    /// <summary>
    /// Handle pong packet (ping response)
    /// </summary>
    private void HandlePong(GamePacket packet)
    {
        if (packet.data != null && packet.data.ContainsKey("timestamp"))
        {
            // The server timestamp is parsed, but the estimate uses only the local send and
            // receive times.
            long serverTime = Convert.ToInt64(packet.data["timestamp"]);
            long clientTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Half the local round trip. For example, a PING sent at 1000 ms with the PONG
            // arriving at 1080 ms gives 40 ms.
            currentPing = (clientTime - lastPingTime) / 2f; // One-way ping estimate
        }
    }
    
    /// <summary>
    /// Stuur UDP packet naar server
    /// </summary>
    public void SendPacket(GamePacket packet)
    {
        // Sending is allowed while connecting, so PLAYER_JOIN goes out before WELCOME arrives.
        // Once both flags are false, every packet, including PLAYER_LEAVE, is silently dropped.
        if (udpClient == null || (!isConnected && !isConnecting)) return;
        
        try
        {
            string jsonString = JsonConvert.SerializeObject(packet);
            byte[] data = Encoding.UTF8.GetBytes(jsonString);
            
            // Sent in one datagram as UTF-8 JSON, with no framing, ordering or delivery guarantee.
            udpClient.Send(data, data.Length, serverEndPoint);
            packetsSent++;
            
            // PING and PLAYER_MOVE are left out of the log because they are sent every few seconds
            // and up to 20 times a second.
            if (debugMode && packet.type != "PING" && packet.type != "PLAYER_MOVE")
            {
                LogMessage($"Packet verzonden: {packet.type}");
            }
        }
        catch (Exception ex)
        {
            LogError($"Send packet error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Ping server periodiek
    /// </summary>
    private IEnumerator PingServer()
    {
        while (isConnected)
        {
            lastPingTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            
            var pingPacket = new GamePacket
            {
                type = "PING",
                playerId = playerId,
                data = new Dictionary<string, object>
                {
                    ["timestamp"] = lastPingTime
                }
            };
            
            SendPacket(pingPacket);
            
            // The loop condition is checked only after the wait, so one more PING can be attempted
            // after a disconnect, and SendPacket then drops it.
            yield return new WaitForSeconds(pingInterval);
        }
    }
    
    /// <summary>
    /// Stuur positie updates naar server
    /// </summary>
    private IEnumerator SendPositionUpdates()
    {
        while (isConnected)
        {
            // Alleen verzenden als positie veranderd is
            if (Vector3.Distance(transform.position, lastSentPosition) > 0.1f || 
                Vector3.Distance(transform.eulerAngles, lastSentRotation) > 1f)
            {
                var movePacket = new GamePacket
                {
                    type = "PLAYER_MOVE",
                    playerId = playerId,
                    data = new Dictionary<string, object>
                    {
                        ["position"] = new Dictionary<string, object>
                        {
                            ["x"] = transform.position.x,
                            ["y"] = transform.position.y,
                            ["z"] = transform.position.z
                        },
                        ["rotation"] = new Dictionary<string, object>
                        {
                            ["x"] = transform.eulerAngles.x,
                            ["y"] = transform.eulerAngles.y,
                            ["z"] = transform.eulerAngles.z
                        }
                    }
                };
                
                SendPacket(movePacket);
                
                // Updated only after a send, so small moves build up until their total passes the
                // threshold.
                lastSentPosition = transform.position;
                lastSentRotation = transform.eulerAngles;
            }
            
            // At most one move packet every 0.05 seconds, which is 20 per second.
            yield return new WaitForSeconds(0.05f); // 20 FPS updates
        }
    }
    
    /// <summary>
    /// Stuur chat bericht
    /// </summary>
    public void SendChatMessage(string message)
    {
        // Empty messages and messages sent before WELCOME are dropped before a packet is built.
        if (!isConnected || string.IsNullOrEmpty(message)) return;
        
        var chatPacket = new GamePacket
        {
            type = "CHAT_MESSAGE",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["message"] = message
            }
        };
        
        SendPacket(chatPacket);
    }
    
    /// <summary>
    /// Disconnect van server
    /// </summary>
    public void Disconnect()
    {
        LogMessage("Disconnecting van game server...");
        // Sent before isConnected is cleared, because SendPacket drops packets once both state
        // flags are false.
        SendPacket(new GamePacket { type = "PLAYER_LEAVE", playerId = playerId });
        isConnected = false;
        
        if (udpClient != null)
        {
            // Closing the socket also ends the receive loop, which exits once udpClient is null.
            udpClient.Close();
            udpClient = null;
        }
        
        // Clear remote players
        remotePlayers.Clear();
        
        OnDisconnected?.Invoke();
        LogMessage("✅ Disconnected van game server");
    }
    
    /// <summary>
    /// Get alle remote spelers
    /// </summary>
    public Dictionary<string, RemotePlayer> GetRemotePlayers()
    {
        // Returns the live table rather than a copy, so caller edits change the client's own
        // state.
        return remotePlayers;
    }
    
    /// <summary>
    /// Get connection status
    /// </summary>
    public bool IsConnected()
    {
        return isConnected;
    }
    
    /// <summary>
    /// Get current ping
    /// </summary>
    public float GetPing()
    {
        return currentPing;
    }
    
    /// <summary>
    /// Get network statistics
    /// </summary>
    public string GetNetworkStats()
    {
        // The ping is rounded to whole milliseconds by the F0 format.
        return $"Ping: {currentPing:F0}ms | Sent: {packetsSent} | Received: {packetsReceived} | Players: {remotePlayers.Count}";
    }
    
    // Logging helpers
    private void LogMessage(string message)
    {
        // Only informational logs obey debugMode; LogError always writes.
        if (debugMode)
        {
            Debug.Log($"[UDPGameClient] {message}");
        }
    }
    
    private void LogError(string error)
    {
        Debug.LogError($"[UDPGameClient] {error}");
    }
    
    private void OnDestroy()
    {
        // Runs even if no connection was made, so OnDisconnected is raised on destroy in every
        // case.
        Disconnect();
    }
    
    private void OnApplicationPause(bool pauseStatus)
    {
        // Disconnects only when pausing while connected.
        if (pauseStatus && isConnected)
        {
            Disconnect();
        }
    }
}

/// <summary>
/// UDP Game packet structuur
/// </summary>
[System.Serializable]
public class GamePacket
{
    /// <summary>
    /// Packet kind string that ProcessIncomingPacket switches on, such as WELCOME or PLAYER_MOVED.
    /// </summary>
    public string type;
    public string playerId;
    /// <summary>
    /// Free-form payload; locally built packets hold dictionaries, while received ones hold
    /// Newtonsoft JToken values for nested objects.
    /// </summary>
    public Dictionary<string, object> data;
}

/// <summary>
/// Remote speler data
/// </summary>
[System.Serializable]
public class RemotePlayer
{
    public string playerId;
    public string username;
    public Vector3 position;
    public Vector3 rotation;
    /// <summary>
    /// Time.time in seconds of the last join or move applied to this player.
    /// </summary>
    public float lastUpdate;
}
