/*
 * Runs the dedicated server headless in the test engine and checks four things: its launcher, its
 * registration, heartbeat and unregistration with a Master instance, its UDP join, move, chat,
 * ping and leave protocol against UDPGameClient, and the client-side GameServerManager that picks
 * and joins a server. StartServer fills the environment and the prefab's private fields before any
 * frame runs, so the server takes its port, id and master URL from them. Client makes a
 * UDPGameClient, runs one frame, then sets its identity before it connects. Tests use real sockets
 * on free loopback ports and wait on log lines or the master's listing, because registration,
 * heartbeats and packets are handled asynchronously.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

/// <summary>The batch-mode dedicated server, its UDP protocol with UDPGameClient, and its link to the master.</summary>
public class DedicatedServerTests
{
    /// <summary>The main menu in batch mode, its launcher given a server prefab set up as an operator would.</summary>
    private static SkaffaCityServer StartServer(Master master, int port, float heartbeat = 30f)
    {
        // With frames: 0 no frame runs yet, so the launcher has not acted when the prefab is wired
        // up below.
        Game.Start("MainMenu", master.Url, frames: 0, batch: true);
        // The same settings also go into the environment, where the server and its network link
        // can read them.
        Environment.SetEnvironmentVariable("MASTER_SERVER_URL", master.Url);
        Environment.SetEnvironmentVariable("SKAFFA_SERVER_ID", "city-t");
        Environment.SetEnvironmentVariable("SKAFFA_SERVER_PORT", port.ToString());
        var prefab = new GameObject("SkaffaCityServerPrefab");
        var server = prefab.AddComponent<SkaffaCityServer>();
        // Private serialized fields are set by reflection, as an operator would set them on the
        // prefab.
        EngineHost.SetField(server, "serverPort", port);
        EngineHost.SetField(server, "serverId", "city-t");
        EngineHost.SetField(server, "masterServerUrl", master.Url);
        var link = prefab.AddComponent<ServerNetworkManager>();
        // A short heartbeat interval lets heartbeat-driven checks finish quickly.
        EngineHost.SetField(link, "heartbeatInterval", heartbeat);
        // The launcher instantiates a copy of this prefab, so the server returned is looked up in
        // the scene rather than taken from the prefab.
        EngineHost.MakePrefab(prefab);
        // The launcher gets the prefab before its first frame, so its start uses it.
        EngineHost.SetField(Game.Find<HeadlessServerLauncher>(), "serverPrefab", server);
        Assert.True(Game.Logged("✅ SkaffaCity Server initialized successfully"));
        return UnityEngine.Object.FindObjectOfType<SkaffaCityServer>();
    }

    private static UDPGameClient Client(string id, string name)
    {
        var client = new GameObject("Client-" + name).AddComponent<UDPGameClient>();
        // One frame runs the client's own startup first, so that startup does not overwrite the id
        // and username set next.
        EngineHost.RunFrames(1);
        EngineHost.SetField(client, "playerId", id);
        EngineHost.SetField(client, "playerUsername", name);
        return client;
    }

    [Fact]
    public void Launcher_StartsTheServerInBatchMode_AndTurnsItselfOffOtherwise()
    {
        using var master = new Master();
        int port = Game.FreeUdpPort();
        Game.Start("MainMenu", master.Url, frames: 0, batch: true);
        // SERVER_PORT is set before the server initialises, and the status below shows that the
        // server bound it.
        Environment.SetEnvironmentVariable("SERVER_PORT", port.ToString());
        Assert.True(Game.Logged("✅ SkaffaCity Server initialized successfully"));
        var server = UnityEngine.Object.FindObjectOfType<SkaffaCityServer>();
        Assert.NotNull(server.GetComponent<ServerNetworkManager>());
        Assert.True(Game.Wait(() => server.GetServerStatus().isRunning));
        Assert.Equal(port, server.GetServerStatus().port);
        // Binding the same port fails, which shows the server holds a real UDP socket there.
        Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Any, port)));
        // A focus loss sent to every object must not stop a server in batch mode.
        EngineHost.Broadcast("OnApplicationFocus", false);
        Assert.True(server.GetServerStatus().isRunning); // a headless server keeps running without focus

        // A non-batch start: the launcher reports client mode and removes itself, and no server is
        // made.
        Game.Start("MainMenu", master.Url);
        Assert.True(EngineHost.OutputContains("🎮 Client mode - server launcher disabled"));
        Assert.Null(UnityEngine.Object.FindObjectOfType<HeadlessServerLauncher>());
        Assert.Null(UnityEngine.Object.FindObjectOfType<SkaffaCityServer>());

        // headless again: a launcher with auto start off starts nothing; of two launchers in one scene, one starts the server
        Application.isBatchMode = true;
        Environment.SetEnvironmentVariable("SERVER_PORT", Game.FreeUdpPort().ToString());
        // autoStartOnHeadless is set off inside the build, before the launcher's start can run.
        EngineHost.Build(() => EngineHost.SetField(new GameObject("ManualLauncher").AddComponent<HeadlessServerLauncher>(), "autoStartOnHeadless", false));
        // Half a second gives a server time to appear if one had started.
        EngineHost.RunFor(0.5f);
        Assert.Null(UnityEngine.Object.FindObjectOfType<SkaffaCityServer>());
        EngineHost.Build(() =>
        {
            new GameObject("LauncherA").AddComponent<HeadlessServerLauncher>();
            new GameObject("LauncherB").AddComponent<HeadlessServerLauncher>();
        });
        Assert.True(Game.Logged("✅ SkaffaCity Server initialized successfully"));
        // A single launcher remaining shows that the second one removed itself.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<HeadlessServerLauncher>());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<SkaffaCityServer>());
    }

    [Fact]
    public void Server_TakesItsConfig_RegistersOnBothApis_ReRegistersAfterA404_ReportsPlayers_Unregisters()
    {
        using var master = new Master();
        int port = Game.FreeUdpPort();
        // A 0.5 s heartbeat makes the 404 and the player-count checks arrive quickly.
        var server = StartServer(master, port, heartbeat: 0.5f);
        // The config is loaded from the master's API and the network link registers too. Both
        // steps must log.
        Assert.True(Game.Logged("✅ Configuration loaded from API:"));
        Assert.True(Game.Logged("[SERVER_NET] ✅ Registration successful: Server registered"));
        // The master's client listing must show the id and port set in StartServer.
        Assert.True(Game.Wait(() => master.Call("POST", "/client/connectmaster")["data"]["availableServers"].Any(s => (string)s["id"] == "city-t" && (int)s["port"] == port)));
        int ticks = server.GetServerStatus().tickCount;
        EngineHost.RunFor(2f);
        // 2 s at the configured 20 Hz is 40 ticks. The range 34 to 46 allows for frame timing.
        Assert.InRange(server.GetServerStatus().tickCount - ticks, 34, 46); // the config's 20 Hz
        // SkaffaCityServer registers once. The heartbeats do not repeat that registration.
        lock (EngineHost.Output) Assert.Single(EngineHost.Output, l => l.EndsWith("[SERVER] ✅ Successfully registered with master server"));
        var generateToken = typeof(ServerNetworkManager).GetMethod("GenerateServerToken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // GenerateServerToken is private, so it is invoked by reflection and its base64 result
        // decoded to text.
        Func<string> token = () => Encoding.UTF8.GetString(Convert.FromBase64String((string)generateToken.Invoke(server.GetComponent<ServerNetworkManager>(), null)));
        // With SERVER_SECRET set, the token has three colon-separated parts: the server id, a
        // non-empty middle, and digits. The variable is cleared at once so the next token sees no
        // secret.
        Environment.SetEnvironmentVariable("SERVER_SECRET", "stadsgeheim");
        string signed = token();
        Environment.SetEnvironmentVariable("SERVER_SECRET", null);
        Assert.Matches("^city-t:[^:]+:[0-9]+$", signed);
        Assert.DoesNotContain("stadsgeheim", signed); // the secret itself is not sent
        Assert.Matches("^city-t::[0-9]+$", token()); // no built-in secret

        Assert.True(Game.Logged("📊 Server Stats - Players: 0/50", 8));
        // Removing the server on the master makes the next heartbeat fail with 404. The listing
        // filling again shows that the server re-registers.
        master.Call("POST", "/internal/servers/unregister", new { serverId = "city-t" });
        Assert.True(Game.Logged("❌ Heartbeat failed: HTTP/1.1 404 Not Found"));
        Assert.True(Game.Wait(() => master.Call("POST", "/client/connectmaster")["data"]["availableServers"].Any()));

        var client = Client("p1", "Anna");
        client.ConnectToServer("127.0.0.1", port);
        Assert.True(Game.Wait(() => client.IsConnected()));
        // The player count reaches the master through heartbeats, so both the join and the leave
        // are awaited there.
        Assert.True(Game.Wait(() => (int)master.Call("POST", "/client/connectmaster")["data"]["availableServers"][0]["playerCount"] == 1));
        client.Disconnect();
        Assert.True(Game.Wait(() => server.GetPlayerCount() == 0));
        Assert.True(Game.Wait(() => (int)master.Call("POST", "/client/connectmaster")["data"]["availableServers"][0]["playerCount"] == 0));

        // Shutdown runs teardown. Both the server and its network link must finish unregistering,
        // leaving the listing empty.
        EngineHost.Shutdown();
        Assert.Empty(master.Call("POST", "/client/connectmaster")["data"]["availableServers"]);
        Assert.True(EngineHost.OutputContains("[SERVER] ✅ Successfully unregistered from master server")); // both unregisters ran to their end
        Assert.True(EngineHost.OutputContains("[SERVER_NET] 🛑 Unregistered from master server"));
    }

    [Fact]
    public void Udp_JoinMoveChatPingAndLeave_BetweenTwoClients()
    {
        using var master = new Master();
        int port = Game.FreeUdpPort();
        StartServer(master, port);
        var anna = Client("pA", "Anna");
        var bram = Client("pB", "Bram");
        var chat = new List<string>();
        // OnChatMessage is static, so the handler is removed in finally and does not outlive this
        // test.
        Action<string, string> onChat = (user, message) => chat.Add(user + ": " + message);
        UDPGameClient.OnChatMessage += onChat;
        try
        {
            // A host that cannot be resolved is refused with a log line.
            anna.ConnectToServer("onbekend.invalid", port);
            Assert.True(Game.Logged("[UDPGameClient] ❌ Onbekend server adres: onbekend.invalid") && Game.Logged("✅ UDP Server started"));
            anna.ConnectToServer("127.0.0.1", port); // a typo does not block the next try
            Assert.True(Game.Wait(() => anna.IsConnected()));
            bram.ConnectToServer("127.0.0.1", port);
            Assert.True(Game.Wait(() => bram.IsConnected()));
            // Each client learns of the other from the server, with the username it joined with.
            Assert.True(Game.Wait(() => anna.GetRemotePlayers().ContainsKey("pB")));
            Assert.Equal("Bram", anna.GetRemotePlayers()["pB"].username);
            Assert.True(Game.Wait(() => bram.GetRemotePlayers().ContainsKey("pA")));

            bram.transform.position = new Vector3(12, 0, -3);
            // Moving the transform is enough: the client sends its position and the other client
            // receives it.
            Assert.True(Game.Wait(() => anna.GetRemotePlayers()["pB"].position == new Vector3(12, 0, -3)));

            // another host that sends with their ids can neither take over, move, speak for nor remove them
            using (var other = new UdpClient(0))
            {
                // Four forged packets sent from a different endpoint under the connected players'
                // ids: join, move, chat and leave.
                foreach (var packet in new[]
                {
                    new GamePacket { type = "PLAYER_JOIN", playerId = "pA", data = new Dictionary<string, object> { ["username"] = "Spook" } },
                    new GamePacket { type = "PLAYER_MOVE", playerId = "pB", data = new Dictionary<string, object> { ["position"] = new { x = 50, y = 0, z = 50 } } },
                    new GamePacket { type = "CHAT_MESSAGE", playerId = "pB", data = new Dictionary<string, object> { ["message"] = "nep" } },
                    new GamePacket { type = "PLAYER_LEAVE", playerId = "pB" }
                })
                {
                    // Packets are GamePacket serialized as UTF-8 JSON.
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packet));
                    other.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
                }
                EngineHost.RunFor(0.5f);
                var reply = new IPEndPoint(IPAddress.Any, 0);
                // The 1000 ms ReceiveTimeout makes Receive throw rather than hang if the server
                // never replies. The expected reply is JOIN_REJECTED for the forged join.
                other.Client.ReceiveTimeout = 1000;
                Assert.Contains("JOIN_REJECTED", Encoding.UTF8.GetString(other.Receive(ref reply)));
            }
            // Position, membership and chat are all unchanged by the forged packets.
            Assert.Equal(new Vector3(12, 0, -3), anna.GetRemotePlayers()["pB"].position);
            Assert.True(bram.GetRemotePlayers().ContainsKey("pA") && anna.IsConnected());
            Assert.DoesNotContain("Bram: nep", chat);

            // The server relays a packet type it does not handle itself to the other client, which
            // logs it as unknown.
            bram.SendPacket(new GamePacket { type = "PLAYER_ACTION", playerId = "pB", data = new Dictionary<string, object> { ["action"] = "wave" } });
            Assert.True(Game.Logged("[UDPGameClient] Unknown packet type: PLAYER_ACTION")); // passed on to the others

            bram.SendChatMessage("hallo stad");
            // The chat reaches both clients, the sender included, so the same line is counted
            // twice.
            Assert.True(Game.Wait(() => chat.Count(c => c == "Bram: hallo stad") == 2));

            Assert.True(Game.Wait(() => anna.GetNetworkStats().Contains("Received") && anna.GetPing() >= 0f));
            // On loopback the measured ping must be under 100 ms.
            Assert.InRange(anna.GetPing(), 0f, 100f);

            bram.Disconnect();
            // The server's leave broadcast removes the player from the other client.
            Assert.True(Game.Wait(() => !anna.GetRemotePlayers().ContainsKey("pB")));
            Assert.True(EngineHost.OutputContains("[UDPGameClient] Speler left: pB"));
        }
        finally
        {
            UDPGameClient.OnChatMessage -= onChat;
        }
    }

    [Fact]
    public void Udp_AFullServerRefuses_AndASilentPlayerTimesOut()
    {
        using var master = new Master();
        int port = Game.FreeUdpPort();
        var server = StartServer(master, port);
        Assert.True(Game.Logged("✅ Configuration loaded from API:"));
        // maxPlayers is lowered only after the config has loaded, so loading cannot overwrite it.
        EngineHost.SetField(server, "maxPlayers", 1);

        using var ghost = new UdpClient(0);
        var join = new GamePacket { type = "PLAYER_JOIN", playerId = "ghost", data = new Dictionary<string, object> { ["username"] = "Spook" } };
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(join));
        // A raw socket joins as ghost and takes the only slot.
        ghost.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
        Assert.True(Game.Wait(() => server.GetPlayerCount() == 1));

        var late = Client("pL", "Laat");
        // A 1 s connection timeout makes the refused client give up quickly.
        EngineHost.SetField(late, "connectionTimeout", 1f);
        late.ConnectToServer("127.0.0.1", port);
        // The client logs JOIN_REJECTED as an unknown type and then times out.
        Assert.True(Game.Logged("Unknown packet type: JOIN_REJECTED"));
        Assert.True(Game.Logged("❌ Verbinding timeout!"));
        Assert.False(late.IsConnected());

        // connectedPlayers is private. It is read by reflection so that lastSeen can be aged.
        var players = (IDictionary)typeof(SkaffaCityServer).GetField("connectedPlayers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(server);
        var ping = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new GamePacket { type = "PING", playerId = "ghost" }));
        ghost.Send(ping, ping.Length, new IPEndPoint(IPAddress.Loopback, port));
        System.Threading.Thread.Sleep(300); // the ping waits in the server's queue
        ((ServerPlayer)players["ghost"]).lastSeen = Time.realtimeSinceStartup - 31f;
        // The queued ping is handled after the aging and renews lastSeen, so the 31 s age does not
        // drop the player.
        EngineHost.RunFor(0.5f);
        Assert.Equal(1, server.GetPlayerCount()); // a pinging player stays
        ((ServerPlayer)players["ghost"]).lastSeen = Time.realtimeSinceStartup - 31f;
        // With no ping after the second aging, the player is dropped as timed out.
        Assert.True(Game.Wait(() => server.GetPlayerCount() == 0));
        Assert.True(EngineHost.OutputContains("Player timed out: Spook (ghost)"));
    }

    [Fact]
    public void GameServerManager_ListsServers_JoinsTheLeastLoadedOverUdp_AndLeaves()
    {
        using var master = new Master();
        Game.City(master, "reiziger");
        int port = Game.FreeUdpPort();
        Environment.SetEnvironmentVariable("SERVER_PORT", port.ToString());
        // A server built directly in the city on SERVER_PORT. Its listed id becomes server- plus
        // the port.
        var server = new GameObject("SkaffaCityServer").AddComponent<SkaffaCityServer>();
        EngineHost.SetField(server, "masterServerUrl", master.Url);
        // A busier server is registered straight on the master with 8 of 10 players, so the local
        // server is the least loaded.
        master.Call("POST", "/servers/register", new { serverId = "busy", serverName = "Druk", ipAddress = "127.0.0.1", port = 7999, maxPlayers = 10 });
        master.Call("POST", "/servers/heartbeat", new { serverId = "busy", playerCount = 8 });
        var manager = Game.Find<GameServerManager>();
        Assert.True(Game.Wait(() => master.Call("POST", "/client/connectmaster")["data"]["availableServers"].Count() == 2));

        manager.RefreshServerList();
        Assert.True(Game.Wait(() => manager.GetAvailableServers().Count == 2));
        Assert.Equal(8, manager.GetAvailableServers().First(s => s.id == "busy").playerCount);

        // Picks the server with fewer players, the local one with 0 rather than the one with 8.
        manager.JoinBestServer();
        Assert.True(Game.Wait(() => manager.IsConnectedToGameServer()));
        Assert.Equal("server-" + port, manager.GetCurrentServer().id);
        Assert.Equal(1, server.GetPlayerCount());
        Assert.True(Game.Logged("✅ Succesvol verbonden met game server!"));

        // Leaving clears the current server, and the server's count returns to 0.
        manager.LeaveServer();
        Assert.True(Game.Logged("[GameServerManager] ✅ Server succesvol verlaten"));
        Assert.Null(manager.GetCurrentServer());
        Assert.True(Game.Wait(() => server.GetPlayerCount() == 0));

        // the manager goes while joined (a scene change): it still leaves to the end
        manager.JoinBestServer();
        Assert.True(Game.Wait(() => manager.IsConnectedToGameServer()));
        int left = 0;
        Action onLeft = () => left++;
        GameServerManager.OnServerLeft += onLeft;
        try
        {
            // DestroyImmediate runs the manager's teardown at once. That teardown must leave the
            // server and raise OnServerLeft exactly once before the call returns.
            UnityEngine.Object.DestroyImmediate(manager.gameObject);
            Assert.Equal(1, left);
        }
        finally
        {
            // OnServerLeft is static, so the handler is removed in finally.
            GameServerManager.OnServerLeft -= onLeft;
        }
        Assert.True(Game.Wait(() => server.GetPlayerCount() == 0));
    }
}
