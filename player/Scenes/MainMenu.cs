/*
 * Builds the main menu scene in code when the scene named MainMenu is loaded. It creates the
 * headless server launcher, a NetworkManager, and a menu manager whose login, register, main menu,
 * server settings and options panels all sit under one canvas. It also adds a second menu manager
 * with an overlay and texts, and the scene manager with its scene list and loading screen. Each UI
 * element comes from a SceneKit helper and is then assigned to the field of the component that
 * uses it. When a -masterurl start option is given, it overrides the master server settings in
 * both the NetworkManager and the scene configuration.
 */
using UnityEngine;
using static SceneKit;

/// <summary>
/// Scene 0, MainMenu: the menu panels, the server settings, the scene manager with its loading screen,
/// and the launcher that turns a batch-mode start into the dedicated server.
/// </summary>
public static class MainMenuScene
{
    /// <summary>
    /// This file's own path, which the scene configuration below uses as the MainMenu entry's
    /// scenePath.
    /// </summary>
    public const string Path = "player/Scenes/MainMenu.cs";

    public static void Build()
    {
        Add<HeadlessServerLauncher>("HeadlessServerLauncher");

        var network = Add<NetworkManager>("NetworkManager");
        if (StartOptions.MasterUrl != null)
        {
            (network.masterServerAddress, network.masterServerPort) = Split(StartOptions.MasterUrl);
        }

        var canvas = Obj("Canvas").transform;
        var menu = Obj("MainMenuManager").AddComponent<MainMenuManager>();
        // Must match a scene name registered in StartOptions.RegisterScenes, here the one built by
        // SkaffaCityScene.Build.
        menu.gameSceneName = "SkaffaCity";

        menu.loginPanel = Panel("LoginPanel", canvas);
        menu.loginUsernameField = Field("LoginUsername", menu.loginPanel.transform);
        menu.loginPasswordField = Field("LoginPassword", menu.loginPanel.transform);
        menu.loginButton = Button("LoginButton", menu.loginPanel.transform, "Login");
        menu.showRegisterButton = Button("ShowRegisterButton", menu.loginPanel.transform, "Create account");
        menu.loginStatusText = Text("LoginStatus", menu.loginPanel.transform);

        menu.registerPanel = Panel("RegisterPanel", canvas, false);
        menu.registerUsernameField = Field("RegisterUsername", menu.registerPanel.transform);
        menu.registerEmailField = Field("RegisterEmail", menu.registerPanel.transform);
        menu.registerPasswordField = Field("RegisterPassword", menu.registerPanel.transform);
        menu.registerConfirmPasswordField = Field("RegisterConfirmPassword", menu.registerPanel.transform);
        menu.registerButton = Button("RegisterButton", menu.registerPanel.transform, "Register");
        menu.showLoginButton = Button("ShowLoginButton", menu.registerPanel.transform, "Back to login");
        menu.registerStatusText = Text("RegisterStatus", menu.registerPanel.transform);

        menu.mainMenuPanel = Panel("MainMenuPanel", canvas, false);
        menu.welcomeText = Text("WelcomeText", menu.mainMenuPanel.transform);
        menu.playButton = Button("PlayButton", menu.mainMenuPanel.transform, "Play");
        menu.optionsButton = Button("OptionsButton", menu.mainMenuPanel.transform, "Options");
        menu.quitButton = Button("QuitButton", menu.mainMenuPanel.transform, "Quit");

        // The server settings panel is only a local parent: the menu receives its fields, button
        // and status text but not the panel itself.
        var server = Panel("ServerSettingsPanel", canvas);
        menu.backendServerAddressField = Field("BackendAddress", server.transform);
        menu.backendServerPortField = Field("BackendPort", server.transform);
        menu.gameServerAddressField = Field("GameServerAddress", server.transform);
        menu.gameServerPortField = Field("GameServerPort", server.transform);
        menu.testConnectionButton = Button("TestConnectionButton", server.transform, "Test Connection");
        menu.connectionStatusText = Text("ConnectionStatus", server.transform);

        menu.optionsPanel = Panel("OptionsPanel", canvas, false);
        menu.masterVolumeSlider = Slider("MasterVolume", menu.optionsPanel.transform, 0f, 1f, 1f);
        menu.musicVolumeSlider = Slider("MusicVolume", menu.optionsPanel.transform, 0f, 1f, 1f);
        menu.sfxVolumeSlider = Slider("SFXVolume", menu.optionsPanel.transform, 0f, 1f, 1f);
        menu.qualityDropdown = Dropdown("QualityDropdown", menu.optionsPanel.transform);
        menu.resolutionDropdown = Dropdown("ResolutionDropdown", menu.optionsPanel.transform);
        // No SceneKit helper builds a toggle, so the bare object gets the Toggle component added
        // directly.
        menu.fullscreenToggle = Obj("FullscreenToggle", menu.optionsPanel.transform).AddComponent<UnityEngine.UI.Toggle>();
        menu.applySettingsButton = Button("ApplySettingsButton", menu.optionsPanel.transform, "Apply");
        menu.backToMenuButton = Button("BackToMenuButton", menu.optionsPanel.transform, "Back");

        var enhanced = Obj("EnhancedMainMenuManager").AddComponent<EnhancedMainMenuManager>();
        enhanced.loadingOverlay = Panel("LoadingOverlay", canvas, false);
        enhanced.versionText = Text("VersionText", canvas);
        enhanced.statusText = Text("StatusText", canvas);

        var sceneManager = Obj("SceneManager").AddComponent<SkaffaCitySceneManager>();
        var config = ScriptableObject.CreateInstance<SceneConfiguration>();
        // Build indices 0 to 2 follow the order in which RegisterScenes registers the three
        // scenes. Each scenePath comes from the matching scene class's Path constant.
        config.buildScenes = new[]
        {
            new SceneReference { sceneName = "MainMenu", scenePath = Path, buildIndex = 0 },
            new SceneReference { sceneName = "SkaffaCity", scenePath = SkaffaCityScene.Path, buildIndex = 1 },
            new SceneReference { sceneName = "MultiplayerTest", scenePath = MultiplayerTestScene.Path, buildIndex = 2 }
        };
        // The configuration gets the whole URL as serverUrl but only the port half of Split. The
        // NetworkManager above gets both halves separately.
        if (StartOptions.MasterUrl != null)
        {
            config.serverUrl = StartOptions.MasterUrl;
            config.serverPort = Split(StartOptions.MasterUrl).port;
        }
        sceneManager.sceneConfiguration = config;
        // The loading screen is parented under the SceneManager object, not under the canvas.
        var loading = Panel("LoadingScreen", sceneManager.transform);
        var screen = loading.AddComponent<LoadingScreen>();
        // The background is the Image on the panel object itself; GetComponent returns null if
        // Panel did not add one.
        screen.backgroundImage = loading.GetComponent<UnityEngine.UI.Image>();
        screen.progressBar = Slider("LoadingProgress", loading.transform, 0f, 1f, 0f);
        screen.statusText = Text("LoadingStatus", loading.transform);
        screen.percentageText = Text("LoadingPercentage", loading.transform);
        screen.loadingIcon = Obj("LoadingIcon", loading.transform);
        sceneManager.loadingScreen = loading;
        // The scene manager receives the same slider and text objects as the LoadingScreen, so
        // both drive one progress bar and one status text.
        sceneManager.loadingProgressBar = screen.progressBar;
        sceneManager.loadingStatusText = screen.statusText;
    }
}
