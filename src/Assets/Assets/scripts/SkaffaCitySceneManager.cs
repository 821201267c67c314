using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Centralized scene management system for SkaffaCity
/// Handles scene transitions and loading validation
/// </summary>
public class SkaffaCitySceneManager : MonoBehaviour
{
    [Header("Scene Configuration")]
    public SceneConfiguration sceneConfiguration;

    [Header("Loading UI")]
    public GameObject loadingScreen;
    public Slider loadingProgressBar;
    public TextMeshProUGUI loadingStatusText;

    [Header("Transition Settings")]
    public float minLoadingTime = 1f;
    public bool showLoadingProgress = true;

    // Singleton pattern
    public static SkaffaCitySceneManager Instance { get; private set; }

    // Current scene tracking
    private string currentSceneName;
    private bool isLoading = false;

    void Awake()
    {
        // Singleton setup
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            
            // Track initial scene
            currentSceneName = SceneManager.GetActiveScene().name;
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        // Subscribe to scene events
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }
    }

    /// <summary>
    /// Load a scene by name with validation
    /// </summary>
    public void LoadScene(string sceneName)
    {
        if (isLoading)
        {
            Debug.LogWarning($"[SkaffaCitySceneManager] Already loading a scene, ignoring request for {sceneName}");
            return;
        }

        SceneReference sceneRef = sceneConfiguration?.GetScene(sceneName);
        if (sceneRef == null)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene '{sceneName}' not found in configuration!");
            return;
        }

        StartCoroutine(LoadSceneCoroutine(sceneRef));
    }

    /// <summary>
    /// Load a scene by build index
    /// </summary>
    public void LoadScene(int buildIndex)
    {
        if (isLoading)
        {
            Debug.LogWarning($"[SkaffaCitySceneManager] Already loading a scene, ignoring request for index {buildIndex}");
            return;
        }

        SceneReference sceneRef = sceneConfiguration?.GetScene(buildIndex);
        if (sceneRef == null)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene with build index {buildIndex} not found in configuration!");
            return;
        }

        StartCoroutine(LoadSceneCoroutine(sceneRef));
    }

    /// <summary>
    /// Load MainMenu scene
    /// </summary>
    public void LoadMainMenu()
    {
        if (sceneConfiguration != null)
        {
            LoadScene(sceneConfiguration.defaultStartScene);
        }
        else
        {
            // Fallback
            SceneManager.LoadScene("MainMenu");
        }
    }

    /// <summary>
    /// Load main game scene
    /// </summary>
    public void LoadGameScene()
    {
        if (sceneConfiguration != null)
        {
            LoadScene(sceneConfiguration.defaultGameScene);
        }
        else
        {
            // Fallback
            SceneManager.LoadScene("SkaffaCity");
        }
    }

    /// <summary>
    /// Quick load without async loading (for instant transitions)
    /// </summary>
    public void QuickLoadScene(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }

    /// <summary>
    /// Reload current scene
    /// </summary>
    public void ReloadCurrentScene()
    {
        LoadScene(currentSceneName);
    }

    /// <summary>
    /// Get current scene name
    /// </summary>
    public string GetCurrentSceneName()
    {
        return currentSceneName;
    }

    /// <summary>
    /// Check if currently loading
    /// </summary>
    public bool IsLoading()
    {
        return isLoading;
    }

    private IEnumerator LoadSceneCoroutine(SceneReference sceneRef)
    {
        isLoading = true;
        
        Debug.Log($"[SkaffaCitySceneManager] Starting to load scene: {sceneRef.sceneName}");

        // Show loading screen
        ShowLoadingScreen(true);
        UpdateLoadingStatus($"Loading {sceneRef.sceneName}...", 0f);

        // Wait briefly for UI to update
        yield return new WaitForSeconds(0.1f);

        // Validate scene before loading
        if (!ValidateSceneLoad(sceneRef))
        {
            UpdateLoadingStatus("Scene validation failed!", 0f);
            yield return new WaitForSeconds(2f);
            ShowLoadingScreen(false);
            isLoading = false;
            yield break;
        }

        // Pre-load preparation
        UpdateLoadingStatus("Preparing scene...", 0.1f);
        yield return new WaitForSeconds(0.2f);

        // Start async loading
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(sceneRef.buildIndex);
        asyncLoad.allowSceneActivation = false;

        float startTime = Time.time;

        // Monitor loading progress
        while (!asyncLoad.isDone)
        {
            float progress = Mathf.Clamp01(asyncLoad.progress / 0.9f);
            UpdateLoadingStatus($"Loading {sceneRef.sceneName}...", progress);

            // Check if loading is complete but wait for minimum loading time
            if (asyncLoad.progress >= 0.9f)
            {
                float elapsedTime = Time.time - startTime;
                if (elapsedTime >= minLoadingTime)
                {
                    UpdateLoadingStatus("Finalizing...", 1f);
                    yield return new WaitForSeconds(0.5f);
                    asyncLoad.allowSceneActivation = true;
                }
            }

            yield return null;
        }

        // Scene loaded successfully
        UpdateLoadingStatus("Loading complete!", 1f);
        yield return new WaitForSeconds(0.5f);

        // Hide loading screen
        ShowLoadingScreen(false);
        isLoading = false;

        Debug.Log($"[SkaffaCitySceneManager] Successfully loaded scene: {sceneRef.sceneName}");
    }

    private bool ValidateSceneLoad(SceneReference sceneRef)
    {
        // Check if scene is enabled
        if (!sceneRef.isEnabled)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene '{sceneRef.sceneName}' is disabled!");
            return false;
        }

#if UNITY_EDITOR
        // Check if scene file exists (only the editor has the scene files)
        if (!System.IO.File.Exists(sceneRef.scenePath))
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene file not found: {sceneRef.scenePath}");
            return false;
        }
#endif

        // Check build index
        if (sceneRef.buildIndex < 0 || sceneRef.buildIndex >= SceneManager.sceneCountInBuildSettings)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Invalid build index {sceneRef.buildIndex} for scene '{sceneRef.sceneName}'");
            return false;
        }

        // Additional validation for specific scenes
        return ValidateSceneSpecific(sceneRef);
    }

    private bool ValidateSceneSpecific(SceneReference sceneRef)
    {
        switch (sceneRef.sceneName)
        {
            case "MainMenu":
                return ValidateMainMenuRequirements();
                
            case "SkaffaCity":
                return ValidateGameSceneRequirements();
                
            default:
                return true;
        }
    }

    private bool ValidateMainMenuRequirements()
    {
        // Check if NetworkManager exists for multiplayer
        if (NetworkManager.Instance == null)
        {
            Debug.LogWarning("[SkaffaCitySceneManager] NetworkManager not found, will be created in MainMenu scene");
        }

        return true;
    }

    private bool ValidateGameSceneRequirements()
    {
        // Check if player is logged in
        string playerId = GameManager.GetCurrentPlayerId();
        if (string.IsNullOrEmpty(playerId))
        {
            Debug.LogError("[SkaffaCitySceneManager] Cannot load game scene: Player not logged in!");
            return false;
        }

        // Check if player data is available
        PlayerProfile profile = GameManager.GetCurrentPlayerProfile();
        if (profile == null)
        {
            Debug.LogWarning("[SkaffaCitySceneManager] No player profile found, using defaults");
        }

        // Check if NetworkManager is available for multiplayer
        if (NetworkManager.Instance == null)
        {
            Debug.LogError("[SkaffaCitySceneManager] NetworkManager required for game scene!");
            return false;
        }

        return true;
    }

    private void ShowLoadingScreen(bool show)
    {
        if (loadingScreen != null)
        {
            LoadingScreen screen = loadingScreen.GetComponent<LoadingScreen>();
            if (screen != null) screen.SetVisibility(show, true); // shows its hidden canvas too, not only the object
            else loadingScreen.SetActive(show);
        }
    }

    private void UpdateLoadingStatus(string status, float progress)
    {
        if (loadingStatusText != null)
        {
            loadingStatusText.text = status;
        }

        if (loadingProgressBar != null && showLoadingProgress)
        {
            loadingProgressBar.value = progress;
        }

        Debug.Log($"[SkaffaCitySceneManager] {status} ({progress:P0})");
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        currentSceneName = scene.name;
        Debug.Log($"[SkaffaCitySceneManager] Scene loaded: {scene.name}");

        // Initialize scene-specific systems
        InitializeLoadedScene(scene);
    }

    private void OnSceneUnloaded(Scene scene)
    {
        Debug.Log($"[SkaffaCitySceneManager] Scene unloaded: {scene.name}");

        // Cleanup scene-specific systems
        CleanupUnloadedScene(scene);
    }

    private void InitializeLoadedScene(Scene scene)
    {
        switch (scene.name)
        {
            case "MainMenu":
                InitializeMainMenuScene();
                break;
                
            case "SkaffaCity":
                InitializeGameScene();
                break;
        }
    }

    private void InitializeMainMenuScene()
    {
        Debug.Log("[SkaffaCitySceneManager] Initializing MainMenu scene");
        
        // Ensure NetworkManager exists for multiplayer
        if (NetworkManager.Instance == null)
        {
            if (sceneConfiguration != null && sceneConfiguration.networkManagerPrefab != null)
            {
                // Instantiate from configuration
                Instantiate(sceneConfiguration.networkManagerPrefab);
            }
        }
    }

    private void InitializeGameScene()
    {
        Debug.Log("[SkaffaCitySceneManager] Initializing SkaffaCity scene");
        
        // Check whether a GameScenePrefab is present
        GameScenePrefab gameScene = FindObjectOfType<GameScenePrefab>();
        if (gameScene != null)
        {
            // GameScenePrefab will handle its own initialization
            Debug.Log("[SkaffaCitySceneManager] GameScenePrefab found and will initialize systems");
        }
    }

    private void CleanupUnloadedScene(Scene scene)
    {
        switch (scene.name)
        {
            case "SkaffaCity":
                // Clean up game-specific resources
                Resources.UnloadUnusedAssets();
                System.GC.Collect();
                break;
        }
    }
}
