/*
 * Exercises scene loading with no master server. It covers a SceneReference loading by build
 * index, the loading screen's progress text and fades, and SkaffaCitySceneManager refusing unknown
 * scenes or the city while logged out. Each test starts MainMenu and advances the engine by frames
 * or seconds so that loads and fades can progress.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>Scene loading without a server: SceneReference, LoadingScreen and SkaffaCitySceneManager.</summary>
public class SceneLoadingTests
{
    [Fact]
    public void SceneReference_LoadsByBuildIndex_UnlessDisabled()
    {
        Game.Start("MainMenu");
        var reference = new SceneReference { sceneName = "MultiplayerTest", buildIndex = 2, isEnabled = false };
        reference.LoadScene();
        // The enabled load below takes effect within two frames, so an unchanged scene here shows
        // that the disabled reference did nothing.
        EngineHost.RunFrames(2);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);

        reference.isEnabled = true;
        reference.LoadScene();
        EngineHost.RunFrames(2);
        Assert.Equal("MultiplayerTest", SceneManager.GetActiveScene().name);
        Assert.Equal(2, SceneManager.GetActiveScene().buildIndex);
        Assert.NotNull(Object.FindObjectOfType<MultiplayerTestManager>());
        Assert.Null(Object.FindObjectOfType<MainMenuManager>());
    }

    [Fact]
    public void LoadingScreen_ShowsProgressAndFades()
    {
        Game.Start("MainMenu");
        var screen = Object.FindObjectsOfType<SkaffaCitySceneManager>()[0].loadingScreen.GetComponent<LoadingScreen>();
        var group = screen.GetComponent<CanvasGroup>();
        Assert.False(screen.gameObject.activeSelf); // woken in the scene, it starts hidden
        Assert.Equal(0f, group.alpha);
        screen.UpdateProgress(0.456f, "Stad laden...");
        // The progress is shown rounded to the nearest percent: 0.456 becomes 45.6, which becomes
        // "46%".
        Assert.Equal("46%", screen.percentageText.text);
        Assert.Equal(0.456f, screen.progressBar.value, 3);
        Assert.Equal("Stad laden...", screen.statusText.text);
        // A value above 1 is capped: 1.7 shows as 100%.
        screen.UpdateProgress(1.7f);
        Assert.Equal("100%", screen.percentageText.text);

        screen.SetVisibility(true, true);
        Assert.Equal(1f, group.alpha);
        screen.SetVisibility(false);
        EngineHost.RunFrames(3);
        // A few frames into the fade-out, the alpha lies partway between shown and hidden.
        Assert.InRange(group.alpha, 0.01f, 0.99f);
        EngineHost.RunFor(screen.fadeOutTime + 0.2f);
        Assert.Equal(0f, group.alpha);
        Assert.False(screen.gameObject.activeSelf);

        screen.SetVisibility(true); // shown again once hidden
        EngineHost.RunFor(screen.fadeInTime + 0.2f);
        Assert.True(screen.gameObject.activeSelf);
        screen.SetVisibility(false);
        EngineHost.RunFrames(3);
        screen.SetVisibility(true); // a show during a fade-out wins
        EngineHost.RunFor(screen.fadeOutTime + 0.2f);
        Assert.True(screen.gameObject.activeSelf);
        Assert.Equal(1f, group.alpha);
    }

    [Fact]
    public void SceneManager_LoadsByNameWithProgress_RefusesUnknownAndTheCityWhenLoggedOut()
    {
        Game.Start("MainMenu");
        var manager = SkaffaCitySceneManager.Instance;

        manager.LoadScene("Atlantis");
        Assert.True(Game.Logged("Scene 'Atlantis' not found in configuration!"));

        manager.LoadScene("SkaffaCity");
        Assert.True(Game.Logged("Cannot load game scene: Player not logged in!"));
        // The wait's result is not asserted; it only lets the refused load finish before the
        // active scene is checked.
        Game.Wait(() => !manager.IsLoading(), 5);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);

        System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetTempPath()); // a built player: no scene source files beside it
        manager.LoadScene("MultiplayerTest");
        Assert.True(manager.IsLoading());
        Assert.True(manager.loadingScreen.activeSelf);
        Assert.Equal(1f, manager.loadingScreen.GetComponent<CanvasGroup>().alpha);
        // The loading screen is fully visible while the load runs, and the wait allows up to 8
        // seconds for the load to end.
        Assert.True(Game.Wait(() => !manager.IsLoading(), 8));
        Assert.Equal("MultiplayerTest", manager.GetCurrentSceneName());
        // Progress is logged with a percentage, and 33 and 100 are two of the logged steps.
        Assert.True(EngineHost.OutputContains("Loading MultiplayerTest... (33"));
        Assert.True(EngineHost.OutputContains("Finalizing... (100"));
    }
}
