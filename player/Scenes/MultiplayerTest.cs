/*
 * Builds the MultiplayerTest scene: ground, profile backend and camera, a NetworkManager and
 * NetworkSyncManager, and a MultiplayerTestManager whose fields are wired to the canvas widgets,
 * both managers, a local-player prefab and two spawn points. When -masterurl is given, its scheme,
 * host and port become the NetworkManager's master server address and port.
 */
using UnityEngine;
using static SceneKit;

/// <summary>
/// Scene 2, MultiplayerTest: the connection test panel, the player sync with its remote-player prefab, spawn points.
/// </summary>
public static class MultiplayerTestScene
{
    public const string Path = "player/Scenes/MultiplayerTest.cs";

    public static void Build()
    {
        Box("Ground", new Vector3(0, -0.5f, 0), new Vector3(100, 1, 100));
        ProfileBackend();
        var camera = MainCamera();

        var network = Add<NetworkManager>("NetworkManager");
        if (StartOptions.MasterUrl != null) (network.masterServerAddress, network.masterServerPort) = Split(StartOptions.MasterUrl);
        var sync = Add<NetworkSyncManager>("NetworkSyncManager");
        sync.playerPrefab = SkaffaCityScene.RemotePlayerPrefab();

        var localPlayer = new GameObject("LocalPlayer");
        // Layer 2 is Unity's built-in Ignore Raycast layer, the same layer the SkaffaCity player
        // is put on.
        localPlayer.layer = 2;
        localPlayer.AddComponent<SkaffaTPSController>();
        // Marking it as a prefab means the scene load neither wakes it nor unloads it with the
        // scene; the manager receives it as playerPrefab.
        EngineHost.MakePrefab(localPlayer);

        var canvas = Obj("Canvas").transform;
        var test = Obj("MultiplayerTestManager").AddComponent<MultiplayerTestManager>();
        test.serverUrlInput = Field("ServerUrl", canvas);
        test.usernameInput = Field("Username", canvas);
        test.passwordInput = Field("Password", canvas);
        test.connectButton = Button("ConnectButton", canvas, "Connect");
        test.disconnectButton = Button("DisconnectButton", canvas, "Disconnect");
        test.spawnPlayerButton = Button("SpawnPlayerButton", canvas, "Spawn");
        test.statusText = Text("MultiplayerStatus", canvas);
        test.playerCountText = Text("PlayerCount", canvas);
        test.playerPrefab = localPlayer;
        // A null parent makes the spawn points root objects, named SpawnPoint0 and SpawnPoint1.
        test.spawnPoints = Points("SpawnPoint", null, new Vector3(0, 0, 0), new Vector3(5, 0, 5));
        test.networkManager = network;
        test.networkSyncManager = sync;
    }
}
