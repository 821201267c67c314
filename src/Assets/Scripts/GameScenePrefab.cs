/*
 * Sets up a game scene in a fixed order. During Awake it creates a NetworkManager from a prefab if
 * none exists, points it at serverUrl and activates the GameManager object. From Start, a
 * coroutine places the player, sets the camera target, shows the HUD and hides the five panels,
 * links the panel controllers to their managers, enables the managers, applies saved audio,
 * quality and fullscreen settings, and finally marks the scene initialized. A one-frame yield
 * between stages gives objects enabled earlier a frame to run their Start before the next stage.
 * Afterwards the class offers manager lookups and switches panels so at most one shows at a time,
 * and it defines CameraFollow, which trails a target.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Main game scene initialization script that coordinates all game systems
/// Handles player spawning, UI management, and system integration
/// </summary>
public class GameScenePrefab : MonoBehaviour
{
    [Header("Core Managers")]
    public GameObject networkManagerPrefab;
    public GameObject gameManagerObject;
    public GameObject uiManagerObject;
    
    [Header("Game System Managers")]
    public MiningManager miningManager;
    public ShopManager shopManager;
    public FactionWarManager factionWarManager;
    
    [Header("Player Controllers")]
    public SkaffaTPSController playerController;
    public GameObject playerCharacterPrefab;
    
    [Header("UI Systems")]
    public GameObject gameHUD;
    public GameObject miningUI;
    public GameObject shopUI;
    public GameObject factionUI;
    public GameObject inventoryUI;
    public GameObject settingsUI;
    
    [Header("Audio Systems")]
    public AudioSource backgroundMusicSource;
    public AudioSource sfxAudioSource;
    
    [Header("Network Settings")]
    public string serverUrl = "http://server.example:25566";
    
    [Header("Scene Settings")]
    public Transform playerSpawnPoint;
    public Camera mainCamera;
    public Light mainDirectionalLight;
    
    /// <summary>
    /// Stays false until FinalizeInitialization runs. That happens five yielded frames after Start
    /// begins the coroutine, and IsInitialized reports this flag.
    /// </summary>
    private bool isInitialized = false;
    
    void Awake()
    {
        InitializeCoreManagers();
    }
    
    void Start()
    {
        StartCoroutine(InitializeGameSystems());
    }
    
    /// <summary>
    /// Runs in Awake, so the network and game managers are prepared before the coroutine stages
    /// that follow from Start.
    /// </summary>
    private void InitializeCoreManagers()
    {
        // Ensure NetworkManager exists
        if (NetworkManager.Instance == null && networkManagerPrefab != null)
        {
            // NetworkManager.Instance is read again right after this call, which relies on
            // Instantiate having run the new object's Awake.
            var networkObj = Instantiate(networkManagerPrefab);
            // Keeps the created manager across scene loads. A later scene running this code then
            // finds Instance set and skips the prefab.
            DontDestroyOnLoad(networkObj);
        }
        
        // Configure NetworkManager
        if (NetworkManager.Instance != null)
        {
            // Passes the whole URL string. GameManager.ConfigureNetworkManager sets the backend
            // and game-server values separately through other setters.
            NetworkManager.Instance.SetServerUrl(serverUrl);
        }
        
        // Ensure GameManager exists
        if (gameManagerObject != null && !gameManagerObject.activeInHierarchy)
        {
            // Activating the object runs GameManager.Awake, which destroys this object if another
            // GameManager instance already exists.
            gameManagerObject.SetActive(true);
        }
    }
    
    private IEnumerator InitializeGameSystems()
    {
        Debug.Log("[GameScenePrefab] Starting game systems initialization...");
        
        // Wait a frame for all managers to initialize
        yield return null;
        
        // Initialize player systems
        InitializePlayer();
        yield return null;
        
        // Initialize UI systems
        InitializeUI();
        yield return null;
        
        // Initialize game managers
        InitializeGameManagers();
        yield return null;
        
        // Initialize audio systems
        InitializeAudio();
        yield return null;
        
        // Final setup
        FinalizeInitialization();
        
        Debug.Log("[GameScenePrefab] Game systems initialization complete!");
    }
    
    private void InitializePlayer()
    {
        Debug.Log("[GameScenePrefab] Initializing player systems...");
        
        // Set player spawn position
        if (playerController != null && playerSpawnPoint != null)
        {
            // Position and rotation are copied only when both the controller and the spawn point
            // are assigned.
            playerController.transform.position = playerSpawnPoint.position;
            playerController.transform.rotation = playerSpawnPoint.rotation;
        }
        
        // Initialize camera
        if (mainCamera != null && playerController != null)
        {
            // The target is set only when a CameraFollow sits on the same object as mainCamera.
            // Otherwise the camera is left as placed.
            var cameraFollow = mainCamera.GetComponent<CameraFollow>();
            if (cameraFollow != null)
            {
                cameraFollow.target = playerController.transform;
            }
        }
        
        // Set player info from GameManager
        if (playerController != null)
        {
            // The id is read only for the log message. The controller receives nothing from
            // GameManager here.
            string playerId = GameManager.GetCurrentPlayerId();
            if (!string.IsNullOrEmpty(playerId))
            {
                Debug.Log($"[GameScenePrefab] Player controller initialized for player: {playerId}");
            }
        }
    }
    
    private void InitializeUI()
    {
        Debug.Log("[GameScenePrefab] Initializing UI systems...");
        
        // Enable main HUD
        if (gameHUD != null)
        {
            // The HUD is switched on before the panels are hidden. LinkUIToManagers then runs on
            // inactive panels, which works because GetComponent also finds components on inactive
            // objects.
            gameHUD.SetActive(true);
        }
        
        // Setup UI panels (disabled by default)
        SetUIPanelActive(miningUI, false);
        SetUIPanelActive(shopUI, false);
        SetUIPanelActive(factionUI, false);
        SetUIPanelActive(inventoryUI, false);
        SetUIPanelActive(settingsUI, false);
        
        // Link UI controllers to managers
        LinkUIToManagers();
    }
    
    private void InitializeGameManagers()
    {
        Debug.Log("[GameScenePrefab] Initializing game managers...");
        
        // Start mining manager
        if (miningManager != null)
        {
            // Managers that were disabled in the scene get OnEnable here, after the previous stage
            // has already linked their UI controllers to them.
            miningManager.enabled = true;
            Debug.Log("[GameScenePrefab] Mining Manager enabled");
        }
        
        // Start shop manager
        if (shopManager != null)
        {
            shopManager.enabled = true;
            Debug.Log("[GameScenePrefab] Shop Manager enabled");
        }
        
        // Start faction war manager
        if (factionWarManager != null)
        {
            factionWarManager.enabled = true;
            Debug.Log("[GameScenePrefab] Faction War Manager enabled");
        }
    }
    
    private void InitializeAudio()
    {
        Debug.Log("[GameScenePrefab] Initializing audio systems...");
        
        // Start background music
        if (backgroundMusicSource != null)
        {
            // Source volume is music times master. With the 0.8 default and master 0.5 this gives
            // 0.4. ApplySavedSettings later sets AudioListener.volume to master as well, so the
            // heard level is 0.4 × 0.5 = 0.2.
            float musicVolume = PlayerPrefs.GetFloat("MusicVolume", 0.8f);
            backgroundMusicSource.volume = musicVolume * PlayerPrefs.GetFloat("MasterVolume", 1f);
            
            if (!backgroundMusicSource.isPlaying)
            {
                backgroundMusicSource.Play();
            }
        }
        
        // Configure SFX audio
        if (sfxAudioSource != null)
        {
            // SFX defaults to 1, so an unset key gives the master level alone.
            float sfxVolume = PlayerPrefs.GetFloat("SFXVolume", 1f);
            sfxAudioSource.volume = sfxVolume * PlayerPrefs.GetFloat("MasterVolume", 1f);
        }
    }
    
    private void FinalizeInitialization()
    {
        Debug.Log("[GameScenePrefab] Finalizing initialization...");
        
        // Apply any saved settings
        ApplySavedSettings();
        
        // Mark as initialized
        isInitialized = true;
        
        // Start all systems
        EnableAllSystems();
        
        Debug.Log("[GameScenePrefab] Game ready to play!");
    }
    
    /// <summary>
    /// Null panels are skipped, so unassigned panel slots never throw here or in ShowUIPanel.
    /// </summary>
    private void SetUIPanelActive(GameObject panel, bool active)
    {
        if (panel != null)
        {
            panel.SetActive(active);
        }
    }
    
    private void LinkUIToManagers()
    {
        // Link mining UI to mining manager
        if (miningManager != null && miningUI != null)
        {
            // A panel without the expected controller component is left unlinked, and no error is
            // logged.
            var miningController = miningUI.GetComponent<MiningUIController>();
            if (miningController != null)
            {
                miningController.SetMiningManager(miningManager);
            }
        }
        
        // Link shop UI to shop manager
        if (shopManager != null && shopUI != null)
        {
            var shopController = shopUI.GetComponent<ShopUIController>();
            if (shopController != null)
            {
                shopController.SetShopManager(shopManager);
            }
        }
        
        // Link faction UI to faction manager
        if (factionWarManager != null && factionUI != null)
        {
            var factionController = factionUI.GetComponent<FactionUIController>();
            if (factionController != null)
            {
                factionController.SetFactionWarManager(factionWarManager);
            }
        }
    }
    
    private void ApplySavedSettings()
    {
        // Apply quality settings
        int qualityLevel = PlayerPrefs.GetInt("QualityLevel", QualitySettings.GetQualityLevel());
        // The fallback is the level already active, so an unset key reapplies the current quality.
        QualitySettings.SetQualityLevel(qualityLevel);
        
        // Apply volume settings
        AudioListener.volume = PlayerPrefs.GetFloat("MasterVolume", 1f);
        
        // Apply screen settings
        bool fullscreen = PlayerPrefs.GetInt("Fullscreen", Screen.fullScreen ? 1 : 0) == 1;
        // Fullscreen is stored as an int, and any value other than 1 reads as windowed. The mode
        // is assigned only when it actually differs.
        if (Screen.fullScreen != fullscreen)
        {
            Screen.fullScreen = fullscreen;
        }
    }
    
    private void EnableAllSystems()
    {
        // Managers are already enabled in InitializeGameManagers
        // Here we ensure everything is properly active
        
        if (miningManager != null && !miningManager.enabled)
        {
            // Acts only on components that are still disabled, for example one that disabled
            // itself during the frames between stages.
            miningManager.enabled = true;
        }
        
        if (shopManager != null && !shopManager.enabled)
        {
            shopManager.enabled = true;
        }
        
        if (factionWarManager != null && !factionWarManager.enabled)
        {
            factionWarManager.enabled = true;
        }
        
        if (playerController != null && !playerController.enabled)
        {
            // This is the only step that enables the player controller.
            playerController.enabled = true;
        }
    }
    
    // Public methods for external control
    public bool IsInitialized()
    {
        return isInitialized;
    }
    
    public SkaffaTPSController GetPlayerController()
    {
        return playerController;
    }
    
    public T GetManager<T>() where T : MonoBehaviour
    {
        // Types are compared exactly, so asking for a subclass of one of these managers, or any
        // other type, returns null.
        if (typeof(T) == typeof(MiningManager))
            return miningManager as T;
        else if (typeof(T) == typeof(ShopManager))
            return shopManager as T;
        else if (typeof(T) == typeof(FactionWarManager))
            return factionWarManager as T;
        
        return null;
    }
    
    // UI Control methods
    public void ShowUIPanel(UIPanel panelType)
    {
        // Hide all panels first
        SetUIPanelActive(miningUI, false);
        SetUIPanelActive(shopUI, false);
        SetUIPanelActive(factionUI, false);
        SetUIPanelActive(inventoryUI, false);
        SetUIPanelActive(settingsUI, false);
        
        // Show requested panel
        switch (panelType)
        {
            // A UIPanel value with no case here leaves every panel hidden. A listed panel whose
            // GameObject is unassigned does the same.
            case UIPanel.Mining:
                SetUIPanelActive(miningUI, true);
                break;
            case UIPanel.Shop:
                SetUIPanelActive(shopUI, true);
                break;
            case UIPanel.Faction:
                SetUIPanelActive(factionUI, true);
                break;
            case UIPanel.Inventory:
                SetUIPanelActive(inventoryUI, true);
                break;
            case UIPanel.Settings:
                SetUIPanelActive(settingsUI, true);
                break;
        }
    }
    
    public void HideAllUIPanels()
    {
        SetUIPanelActive(miningUI, false);
        SetUIPanelActive(shopUI, false);
        SetUIPanelActive(factionUI, false);
        SetUIPanelActive(inventoryUI, false);
        SetUIPanelActive(settingsUI, false);
    }
    
    // Scene transition methods
    public void ReturnToMainMenu()
    {
        // Loads MainMenu without clearing the player session, unlike GameManager.Logout.
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
    }
}

// Camera follow component for TPS view
[System.Serializable]
public class CameraFollow : MonoBehaviour
{
    public Transform target;
    /// <summary>
    /// The offset is added in world space and is not rotated with the target, so the camera keeps
    /// the same side when the player turns.
    /// </summary>
    public Vector3 offset = new Vector3(0f, 5f, -10f);
    /// <summary>
    /// Lerp fraction applied once per frame, not per second. At 0.125 each LateUpdate closes an
    /// eighth of the gap, so 8 units becomes 7, and the catch-up speed follows the frame rate.
    /// </summary>
    public float smoothSpeed = 0.125f;
    public bool lookAtTarget = true;
    
    /// <summary>
    /// LateUpdate runs after every Update, so the camera follows the target position set during
    /// this frame.
    /// </summary>
    void LateUpdate()
    {
        if (target != null)
        {
            Vector3 desiredPosition = target.position + offset;
            Vector3 smoothedPosition = Vector3.Lerp(transform.position, desiredPosition, smoothSpeed);
            transform.position = smoothedPosition;
            
            if (lookAtTarget)
            {
                transform.LookAt(target);
            }
        }
    }
}
