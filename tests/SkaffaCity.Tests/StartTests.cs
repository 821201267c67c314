/*
 * Starts the MainMenu and SkaffaCity scenes and checks what their scripts set up. It covers the
 * city's player placement, its closed panels and linked managers, the hotkey for each panel,
 * options kept in PlayerPrefs across restarts, and the menu's status, play and quit paths. Keys
 * and clicks go through Game.Do, which runs two frames after each so the scripts can react. The
 * options test reuses one device id so that its PlayerPrefs survive between Game.Start calls.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The start's scenes as their scripts set them going: city start-up, panels, options, the menu's status line.</summary>
public class StartTests
{
    [Fact]
    public void CityStartUp_PlacesThePlayer_HidesAndLinksPanels_EnablesManagers()
    {
        // frames: 0 runs no frames yet, so the spawn point moved below is already in place when
        // the scene's start-up places the player.
        Game.Start("SkaffaCity", frames: 0);
        var scene = Game.Find<GameScenePrefab>();
        scene.playerSpawnPoint.position = new Vector3(5, 0, 5);
        Assert.True(Game.Logged("[GameScenePrefab] Game ready to play!"));
        Assert.True(scene.IsInitialized());
        // Only x and z are compared with the spawn point, not the height.
        Assert.Equal(scene.playerSpawnPoint.position.x, scene.playerController.transform.position.x);
        Assert.Equal(scene.playerSpawnPoint.position.z, scene.playerController.transform.position.z);
        Assert.All(new[] { scene.miningUI, scene.shopUI, scene.factionUI, scene.inventoryUI, scene.settingsUI }, p => Assert.False(p.activeSelf));
        Assert.True(scene.gameManagerObject.activeSelf);
        Assert.NotNull(GameManager.Instance);
        Assert.True(EngineHost.OutputContains("[MiningUIController] Mining manager linked"));
        Assert.True(EngineHost.OutputContains("[ShopUIController] Shop manager linked"));
        Assert.True(EngineHost.OutputContains("[FactionUIController] Faction war manager linked"));
        Assert.Same(scene.playerController.transform, scene.mainCamera.GetComponent<CameraFollow>().target);
        Assert.True(scene.backgroundMusicSource.isPlaying);

        scene.ShowUIPanel(UIPanel.Shop);
        Assert.True(scene.shopUI.activeSelf);
        scene.ShowUIPanel(UIPanel.Inventory);
        Assert.True(scene.inventoryUI.activeSelf);
        Assert.False(scene.shopUI.activeSelf);
        // Showing a panel closes the others, so exactly one of the five is open.
        Assert.Single(new[] { scene.miningUI, scene.shopUI, scene.factionUI, scene.inventoryUI, scene.settingsUI }, p => p.activeSelf);
    }

    [Fact]
    public void Keys_OpenTheMiningShopFactionAndTerritoryPanels()
    {
        Game.Start("SkaffaCity");
        // The result is not asserted; the call only runs the engine until the city reports it is
        // ready.
        Game.Logged("Game ready to play!");
        var wars = Game.Find<FactionWarManager>();
        Game.Do("press M", "press B", "press F", "press T");
        Assert.True(MiningManager.Instance.miningUI.activeSelf);
        Assert.True(ShopManager.Instance.shopUI.activeSelf);
        Assert.True(wars.factionUI.activeSelf);
        Assert.True(wars.territoryMapUI.activeSelf);
        Game.Do("press Escape");
        Assert.False(MiningManager.Instance.miningUI.activeSelf);
        Assert.False(wars.territoryMapUI.activeSelf);

        // back to the menu and Play again: the second visit's keys open its own panels
        GameManager.SetPlayerInfo("1", "terug");
        // Player info is set first, so the Play click after returning passes the login check that,
        // without it, keeps the menu on the login panel.
        Game.Do("call GameScene ReturnToMainMenu");
        Game.Do("click PlayButton");
        // The wait accepts any initialized GameScenePrefab rather than only the first one found.
        Assert.True(Game.Wait(() => Object.FindObjectsOfType<GameScenePrefab>().Any(s => s.IsInitialized())));
        var scene = Game.Find<GameScenePrefab>();
        Game.Do("press M", "press F");
        Assert.True(scene.miningUI.activeSelf);
        Assert.True(scene.factionUI.activeSelf);
    }

    [Fact]
    public void Options_AreAppliedAndKeptInPlayerPrefs()
    {
        // The first start on this device only provides a place to save a username and player id,
        // which the second start finds, as a returning player would.
        Game.Start("MainMenu", device: "options-device");
        PlayerPrefs.SetString("SavedUsername", "opt");
        PlayerPrefs.SetString("SavedPlayerId", "7");
        PlayerPrefs.Save();
        Game.Start("MainMenu", device: "options-device");
        // Resolution option 4 gives a width of 1280, and the fullscreen toggle is switched off, as
        // asserted after Apply.
        Game.Do("click OptionsButton", "slide MasterVolume 0.3", "slide MusicVolume 0.4", "pick QualityDropdown 1",
            "pick ResolutionDropdown 4", "toggle FullscreenToggle off");
        var applyLabel = Game.Find<MainMenuManager>().applySettingsButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        string label = applyLabel.text;
        Game.Do("click ApplySettingsButton");
        Assert.Equal(0.3f, AudioListener.volume, 3);
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        Assert.Equal(1280, Screen.width);
        Assert.False(Screen.fullScreen);
        Assert.Equal("Applied!", applyLabel.text);
        Game.Do("click ApplySettingsButton"); // twice within the second: the label still comes back
        // After 1.5 seconds the "Applied!" label must be back to the text it had before the first
        // click.
        EngineHost.RunFor(1.5f);
        Assert.Equal(label, applyLabel.text);

        // A third start on the same device has to read every option back from PlayerPrefs and
        // apply it again without any click.
        Game.Start("MainMenu", device: "options-device");
        Assert.Equal(0.4f, PlayerPrefs.GetFloat("MusicVolume"), 3);
        Assert.Equal(0.3f, AudioListener.volume, 3);
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        Game.Do("click OptionsButton");
        var menu = Game.Find<MainMenuManager>();
        Assert.Equal(0.3f, menu.masterVolumeSlider.value, 3);
        Assert.Equal(1, menu.qualityDropdown.value);
        Assert.Equal(4, menu.resolutionDropdown.value);
        Assert.False(menu.fullscreenToggle.isOn);
        // Applying again keeps quality level 1 and the 1280 width.
        Game.Do("click ApplySettingsButton");
        Assert.Equal(1, PlayerPrefs.GetInt("QualityLevel"));
        Assert.Equal(1280, Screen.width);
    }

    [Fact]
    public void EnhancedMainMenu_ShowsVersionAndStatus_AndTheLoadingOverlay()
    {
        Game.Start("MainMenu");
        var enhanced = Game.Find<EnhancedMainMenuManager>();
        Assert.Equal("Version 1.0.0", enhanced.versionText.text);
        Assert.Equal("Ready", enhanced.statusText.text);
        enhanced.ShowLoadingOverlay(true);
        Assert.True(enhanced.loadingOverlay.activeSelf);
        enhanced.UpdateStatus("Verbinden...");
        Assert.Equal("Verbinden...", enhanced.statusText.text);
        enhanced.ShowLoadingOverlay(false);
        Assert.False(enhanced.loadingOverlay.activeSelf);
    }

    [Fact]
    public void PlayAndQuit_WithoutLoginShowTheLoginPanel_QuitEndsThePlayer()
    {
        Game.Start("MainMenu");
        var menu = Game.Find<MainMenuManager>();
        // Without a login the menu opens on the login panel, so the main panel is switched on by
        // hand to reach its buttons.
        Assert.True(menu.loginPanel.activeSelf);
        Assert.False(menu.mainMenuPanel.activeSelf);
        menu.mainMenuPanel.SetActive(true);
        Game.Do("click PlayButton");
        // Play without a login returns to the login panel and leaves the active scene at MainMenu.
        Assert.True(menu.loginPanel.activeSelf);
        Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

        menu.mainMenuPanel.SetActive(true);
        Game.Do("click QuitButton");
        Assert.True(EngineHost.QuitRequested);
    }
}
