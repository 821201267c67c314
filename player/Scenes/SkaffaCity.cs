/*
 * Builds the SkaffaCity scene in dependency order: geometry and spawn points first, then the
 * backend, the dispatcher, the camera and the player. The player's controller is then handed to
 * the crosshair, the camera settings menu and GameScenePrefab. All panels hang under one Canvas.
 * Each manager gets its panel and a list parent inside it, and GameScenePrefab receives the
 * managers, panels, audio sources, first spawn point, camera and sun. When -masterurl is given, it
 * overrides the URLs of the backend, GameManager, GameServerManager and GameScenePrefab; otherwise
 * their own defaults stay.
 */
using UnityEngine;
using static SceneKit;

/// <summary>
/// Scene 1, SkaffaCity: ground, spawn points, a safe zone, pick-ups, the player, the camera, the game managers
/// with their panels, and the network panels.
/// </summary>
public static class SkaffaCityScene
{
    public const string Path = "player/Scenes/SkaffaCity.cs";
    /// <summary>
    /// The safe-zone box sits on this layer, and the player's safeZoneMask is built from it as 1
    /// &lt;&lt; 8 = 256, so both follow this one constant.
    /// </summary>
    public const int SafeZoneLayer = 8;

    public static void Build()
    {
        Box("Ground", new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        // A trigger collider, so bodies pass through it and only overlap checks such as the
        // player's safe-zone mask see it.
        Box("SafeZone", new Vector3(30, 1, 30), new Vector3(10, 4, 10), true, SafeZoneLayer);
        // Index 0, the origin, is both the player's start position and GameScenePrefab's
        // playerSpawnPoint.
        var points = Points("SpawnPoint", null, new Vector3(0, 0, 0), new Vector3(10, 0, -10), new Vector3(-10, 0, -10));
        for (int i = 0; i < 3; i++)
        {
            // The three trigger items line up in front of the origin at z = 2, 3.5 and 5, each
            // half a unit up.
            var item = Box("Item" + i, new Vector3(0, 0.5f, 2 + 1.5f * i), new Vector3(0.5f, 0.5f, 0.5f), true);
            item.gameObject.AddComponent<Item>();
        }
        var sun = Add<Light>("Sun");
        ProfileBackend();
        Add<UnityMainThreadDispatcher>("UnityMainThreadDispatcher");

        var camera = MainCamera();
        var follow = camera.gameObject.AddComponent<CameraFollow>();
        follow.enabled = false; // the third-person controller drives this camera

        // The player is built before the crosshair, camera settings and GameScenePrefab, because
        // each of them takes its controller.
        var player = BuildPlayer(points);
        var canvas = Obj("Canvas").transform;
        var hud = Panel("HUD", canvas);

        var crosshair = Obj("Crosshair", hud.transform).AddComponent<CrosshairUI>();
        crosshair.crosshairImage = Obj("CrosshairImage", crosshair.transform).AddComponent<UnityEngine.UI.Image>();
        crosshair.tpsController = player;

        var miningPanel = Panel("MiningPanel", canvas);
        miningPanel.AddComponent<MiningUIController>();
        var shopPanel = Panel("ShopPanel", canvas);
        shopPanel.AddComponent<ShopUIController>();
        var factionPanel = Panel("FactionPanel", canvas);
        factionPanel.AddComponent<FactionUIController>();
        // Only the territory map panel starts inactive; every other panel is created active.
        var territoryPanel = Panel("TerritoryMapPanel", canvas, false);
        var inventoryPanel = Panel("InventoryPanel", canvas);
        var settingsPanel = Panel("SettingsPanel", canvas);
        BuildFactionSelection(factionPanel.transform);
        BuildCameraSettings(canvas, player);

        var mining = Add<MiningManager>("MiningManager");
        mining.miningUI = miningPanel;
        // The list parents are children of their panels, so deactivating a panel also hides its
        // list.
        mining.locationListParent = Obj("MiningLocations", miningPanel.transform).transform;
        var shop = Add<ShopManager>("ShopManager");
        shop.shopUI = shopPanel;
        shop.itemListParent = Obj("ShopItems", shopPanel.transform).transform;
        var wars = Add<FactionWarManager>("FactionWarManager");
        wars.factionUI = factionPanel;
        wars.territoryMapUI = territoryPanel;

        var gameManager = Obj("GameManager");
        var gm = gameManager.AddComponent<GameManager>();
        if (StartOptions.MasterUrl != null) gm.backendServerURL = StartOptions.MasterUrl;
        // The game server address is loopback whether or not -masterurl is given.
        gm.gameServerAddress = "127.0.0.1";
        // The object is deactivated after wiring, so its GameManager gets no Awake at scene load;
        // GameScenePrefab holds the object as gameManagerObject.
        gameManager.SetActive(false);

        var gameServers = Add<GameServerManager>("GameServerManager");
        // SetField reaches fields that have no public setter. This passes the UDPGameClient that
        // BuildPlayer put on the player object, so both share one client.
        EngineHost.SetField(gameServers, "udpGameClient", player.GetComponent<UDPGameClient>());
        // Here the bare master URL is used, unlike the DatabaseManager, which gets the
        // /skaffacity/api/ path appended.
        if (StartOptions.MasterUrl != null) EngineHost.SetField(gameServers, "masterServerUrl", StartOptions.MasterUrl);

        var scene = Add<GameScenePrefab>("GameScene");
        if (StartOptions.MasterUrl != null) scene.serverUrl = StartOptions.MasterUrl;
        scene.gameManagerObject = gameManager;
        scene.miningManager = mining;
        scene.shopManager = shop;
        scene.factionWarManager = wars;
        scene.playerController = player;
        scene.gameHUD = hud;
        scene.miningUI = miningPanel;
        scene.shopUI = shopPanel;
        scene.factionUI = factionPanel;
        scene.inventoryUI = inventoryPanel;
        scene.settingsUI = settingsPanel;
        scene.backgroundMusicSource = Add<AudioSource>("Music");
        scene.sfxAudioSource = Add<AudioSource>("SFX");
        scene.playerSpawnPoint = points[0];
        scene.mainCamera = camera;
        scene.mainDirectionalLight = sun;

        // The network demo panels are built last, so they come after the game panels under the
        // Canvas.
        BuildNetworkPanels(canvas);
    }

    private static SkaffaTPSController BuildPlayer(Transform[] points)
    {
        // The player starts at the first spawn point's position.
        var go = Obj("Player", null, points[0].position);
        go.tag = "Player";
        go.layer = 2; // Ignore Raycast: the player's own shots pass through its body
        var tps = go.AddComponent<SkaffaTPSController>();
        // Only layer 8, the safe-zone layer, is in this mask.
        tps.safeZoneMask = 1 << SafeZoneLayer;
        tps.spawnPoints = points;
        var weapon = go.AddComponent<PlayerWeapon>();
        weapon.tpsController = tps;
        // Obj places the muzzle after parenting, so it sits at the player's position plus (0.3,
        // 1.4, 0.6), which is (0.3, 1.4, 0.6) when the player is at the origin.
        weapon.muzzlePoint = Obj("Muzzle", go.transform, go.transform.position + new Vector3(0.3f, 1.4f, 0.6f)).transform;
        // The flash and impact objects are unwoken prefab templates; the ParticleSystem is added
        // after marking, so the template carries it.
        weapon.muzzleFlashPrefab = EngineHost.MakePrefab(new GameObject("MuzzleFlash"));
        weapon.bulletImpactPrefab = EngineHost.MakePrefab(new GameObject("BulletImpact"));
        weapon.bulletImpactPrefab.AddComponent<ParticleSystem>();
        go.AddComponent<Inventory>();
        go.AddComponent<UDPGameClient>();
        var sync = go.AddComponent<PlayerSyncManager>();
        // Each RemotePlayerPrefab call builds a separate template, so this sync manager does not
        // share one with any other caller.
        sync.playerModelPrefab = RemotePlayerPrefab();
        return tps;
    }

    /// <summary>
    /// Builds a remote-player template: a FactionColored model with a MeshRenderer, a TextMesh
    /// username, a health bar with a Fill renderer, and a capsule collider. The whole tree is
    /// marked as a prefab, so it is never woken in place.
    /// </summary>
    public static GameObject RemotePlayerPrefab()
    {
        var prefab = new GameObject("RemotePlayer");
        var model = Obj("Model", prefab.transform);
        model.tag = "FactionColored";
        model.AddComponent<MeshRenderer>();
        var avatar = prefab.AddComponent<NetworkPlayer>();
        avatar.playerModel = model;
        avatar.usernameText = Obj("Username", prefab.transform).AddComponent<TextMesh>();
        avatar.healthBar = Obj("HealthBar", prefab.transform);
        Obj("Fill", avatar.healthBar.transform).AddComponent<MeshRenderer>();
        // The capsule is centred one unit up, so it covers a body standing on the object's origin.
        prefab.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);
        return EngineHost.MakePrefab(prefab);
    }

    private static void BuildFactionSelection(Transform parent)
    {
        var ui = Obj("FactionSelection", parent).AddComponent<FactionSelectionUI>();
        // Five buttons are made, labelled from factionNames as the component holds it right after
        // AddComponent, so that array needs at least five entries or indexing throws.
        ui.factionButtons = new UnityEngine.UI.Button[5];
        for (int i = 0; i < 5; i++)
        {
            ui.factionButtons[i] = Button("FactionButton" + i, ui.transform, ui.factionNames[i]);
            // Every button gets a child with the same name, SelectionIndicator, holding an Image.
            Obj("SelectionIndicator", ui.factionButtons[i].transform).AddComponent<UnityEngine.UI.Image>();
        }
        ui.currentFactionText = Text("CurrentFaction", ui.transform);
        ui.statusText = Text("FactionStatus", ui.transform);
    }

    private static void BuildCameraSettings(Transform canvas, SkaffaTPSController player)
    {
        var menu = Obj("CameraSettings", canvas).AddComponent<CameraSettingsMenu>();
        menu.tpsController = player;
        // The panel is a child of the canvas, not of the CameraSettings object, and all sliders
        // and texts go under the panel.
        menu.menuPanel = Panel("CameraSettingsPanel", canvas);
        var p = menu.menuPanel.transform;
        // Sensitivities range over 0.1 to 5, starting at 1; smoothing and recoil over 0 to 1,
        // starting at 0.5; spring force over 0 to 50; lean angle over -30 to 30.
        menu.sensitivitySlider = Slider("SensitivitySlider", p, 0.1f, 5f, 1f);
        menu.aimSensitivitySlider = Slider("AimSensitivitySlider", p, 0.1f, 5f, 1f);
        menu.smoothingSlider = Slider("SmoothingSlider", p, 0f, 1f, 0.5f);
        menu.aimSmoothingSlider = Slider("AimSmoothingSlider", p, 0f, 1f, 0.5f);
        menu.springForceSlider = Slider("SpringForceSlider", p, 0f, 50f, 1f);
        menu.recoilAmountSlider = Slider("RecoilAmountSlider", p, 0f, 1f, 0.5f);
        menu.leanAngleSlider = Slider("LeanAngleSlider", p, -30f, 30f, 1f);
        menu.sensitivityText = Text("SensitivityText", p);
        menu.aimSensitivityText = Text("AimSensitivityText", p);
        menu.smoothingText = Text("SmoothingText", p);
        menu.aimSmoothingText = Text("AimSmoothingText", p);
        menu.springForceText = Text("SpringForceText", p);
        menu.recoilAmountText = Text("RecoilAmountText", p);
        menu.leanAngleText = Text("LeanAngleText", p);
        // the listeners the editor wires to each slider
        menu.sensitivitySlider.onValueChanged.AddListener(menu.OnSensitivityChanged);
        menu.aimSensitivitySlider.onValueChanged.AddListener(menu.OnAimSensitivityChanged);
        menu.smoothingSlider.onValueChanged.AddListener(menu.OnSmoothingChanged);
        menu.aimSmoothingSlider.onValueChanged.AddListener(menu.OnAimSmoothingChanged);
        menu.springForceSlider.onValueChanged.AddListener(menu.OnSpringForceChanged);
        menu.recoilAmountSlider.onValueChanged.AddListener(menu.OnRecoilAmountChanged);
        menu.leanAngleSlider.onValueChanged.AddListener(menu.OnLeanAngleChanged);
    }

    private static void BuildNetworkPanels(Transform canvas)
    {
        var examplePanel = Panel("NetworkExamplePanel", canvas);
        var example = Obj("NetworkExample", examplePanel.transform).AddComponent<NetworkExampleScript>();
        example.statusText = Text("ExampleStatus", examplePanel.transform);
        example.balanceText = Text("ExampleBalance", examplePanel.transform);
        example.refreshButton = Button("RefreshBalanceButton", examplePanel.transform, "Refresh");
        example.rewardButton = Button("RewardButton", examplePanel.transform, "Reward");

        var demo = Obj("NetworkUIDemo", canvas).AddComponent<NetworkUIDemo>();
        var login = Panel("DemoLoginPanel", canvas);
        // The login panel starts shown and the game panel starts hidden.
        var game = Panel("DemoGamePanel", canvas, false);
        // These fields are set by name, and a misspelt name makes SetField throw
        // MissingFieldException, which stops the scene build.
        EngineHost.SetField(demo, "loginPanel", login);
        EngineHost.SetField(demo, "usernameField", Field("DemoUsername", login.transform));
        EngineHost.SetField(demo, "passwordField", Field("DemoPassword", login.transform));
        EngineHost.SetField(demo, "loginButton", Button("DemoLoginButton", login.transform, "Inloggen"));
        EngineHost.SetField(demo, "registerButton", Button("DemoRegisterButton", login.transform, "Registreren"));
        EngineHost.SetField(demo, "gamePanel", game);
        EngineHost.SetField(demo, "userInfoText", Text("DemoUserInfo", game.transform));
        EngineHost.SetField(demo, "balanceText", Text("DemoBalance", game.transform));
        EngineHost.SetField(demo, "playersText", Text("DemoPlayers", game.transform));
        EngineHost.SetField(demo, "logoutButton", Button("DemoLogoutButton", game.transform, "Uitloggen"));
        EngineHost.SetField(demo, "refreshButton", Button("DemoRefreshButton", game.transform, "Verversen"));
        EngineHost.SetField(demo, "factionDropdown", Dropdown("DemoFactionDropdown", game.transform));
        EngineHost.SetField(demo, "joinFactionButton", Button("DemoJoinFactionButton", game.transform, "Aansluiten"));
    }
}
