/*
 * Keeps one persistent manager that holds the logged-in player's id, username, auth token and
 * cached profile in static properties. It saves the first three to PlayerPrefs so they survive
 * restarts, and pushes the server addresses and token into NetworkManager. Login code calls
 * SetPlayerInfo, which saves the values and raises OnPlayerLogin. ClearPlayerInfo and Logout wipe
 * the same keys and raise OnPlayerLogout. When the app regains focus or resumes, a stored token is
 * checked against the backend's /auth/me route, and a failed check logs the player out and loads
 * the MainMenu scene.
 */
using UnityEngine;

/// <summary>
/// Musthave voor server-verbinding (TCP & HTTP)
/// </summary>
public class GameManager : MonoBehaviour
{
    [Header("Server Configuration")]
    public bool debugMode = false;
    public string backendServerURL = "http://server.example:25566";
    public string gameServerAddress = "server.example";
    public int gameServerPort = 7001;
    
    /// <summary>
    /// Set by the first instance whose Awake runs. Later copies destroy their own GameObject, so
    /// this keeps pointing at the first one.
    /// </summary>
    public static GameManager Instance { get; private set; }
    
    // Events
    public static System.Action<string, string> OnPlayerLogin; // playerId, username
    public static System.Action OnPlayerLogout;
    
    // Player data
    public static string CurrentPlayerId { get; private set; } = "";
    public static string CurrentUsername { get; private set; } = "";
    public static string AuthToken { get; private set; } = "";
    public static PlayerProfile CurrentPlayerProfile { get; private set; } = null;
    
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Only the surviving instance restores the saved session. A duplicate is destroyed
            // before it touches PlayerPrefs.
            LoadPlayerInfo();
        }
        else
        {
            Destroy(gameObject);
        }
    }
    
    private void Start()
    {
        InitializeGameSystems();
    }
    
    /// <summary>
    /// PlayerPrefs are written and saved before OnPlayerLogin fires, so listeners see the new
    /// values both in memory and on disk.
    /// </summary>
    public static void SetPlayerInfo(string playerId, string username, string token = "")
    {
        CurrentPlayerId = playerId;
        CurrentUsername = username;
        AuthToken = token;
        
        // Save to PlayerPrefs
        PlayerPrefs.SetString("SavedPlayerId", playerId);
        PlayerPrefs.SetString("SavedUsername", username);
        // An empty token deletes the stored key instead of saving "". A later load then reads the
        // default "", and ValidateAuthToken skips the server check.
        if (!string.IsNullOrEmpty(token))
        {
            PlayerPrefs.SetString("AuthToken", token);
        }
        else
        {
            PlayerPrefs.DeleteKey("AuthToken");
        }
        PlayerPrefs.Save();
        
        OnPlayerLogin?.Invoke(playerId, username);
        Debug.Log($"[GameManager] Player info set: {username} (ID: {playerId})");
    }
    
    // Set complete player info with profile
    public static void SetPlayerInfo(string playerId, string username, string token, PlayerProfile profile)
    {
        SetPlayerInfo(playerId, username, token);
        // The profile is assigned after the overload above has already raised OnPlayerLogin, so
        // handlers of that event still see the previous profile.
        CurrentPlayerProfile = profile;
        Debug.Log($"[GameManager] Player profile cached: Level {profile?.level}, SKAFF {profile?.skaff}");
    }
    
    public static void SetPlayerProfile(PlayerProfile profile)
    {
        // A null profile is stored as is and leaves the username unchanged.
        CurrentPlayerProfile = profile;
        if (profile != null)
        {
            // Update username from profile in case it changed
            if (!string.IsNullOrEmpty(profile.username) && profile.username != CurrentUsername)
            {
                CurrentUsername = profile.username;
                PlayerPrefs.SetString("SavedUsername", profile.username);
                PlayerPrefs.Save();
            }
        }
    }
    
    public static void ClearPlayerInfo()
    {
        CurrentPlayerId = "";
        CurrentUsername = "";
        AuthToken = "";
        CurrentPlayerProfile = null;
        
        // Clear PlayerPrefs
        PlayerPrefs.DeleteKey("SavedPlayerId");
        PlayerPrefs.DeleteKey("SavedUsername");
        PlayerPrefs.DeleteKey("AuthToken");
        PlayerPrefs.Save();
        
        OnPlayerLogout?.Invoke();
        Debug.Log("[GameManager] Player info cleared");
    }
    
    /// <summary>
    /// Called only from Awake. Without a SavedPlayerId key every field keeps its "" default, so
    /// IsPlayerLoggedIn stays false.
    /// </summary>
    private void LoadPlayerInfo()
    {
        if (PlayerPrefs.HasKey("SavedPlayerId"))
        {
            CurrentPlayerId = PlayerPrefs.GetString("SavedPlayerId", "");
            CurrentUsername = PlayerPrefs.GetString("SavedUsername", "");
            // A deleted AuthToken key falls back to "", which is the same state as "no token".
            AuthToken = PlayerPrefs.GetString("AuthToken", "");
            
            if (!string.IsNullOrEmpty(CurrentPlayerId))
            {
                Debug.Log($"[GameManager] Loaded player info: {CurrentUsername} (ID: {CurrentPlayerId})");
            }
        }
    }
    
    private void InitializeGameSystems()
    {
        // Configure NetworkManager with current server settings
        ConfigureNetworkManager();
        
        if (debugMode)
        {
            Debug.Log("[GameManager] Game systems initialized in debug mode");
        }
    }
    
    public void ConfigureNetworkManager()
    {
        // If NetworkManager has no instance at this moment, nothing is configured and nothing is
        // queued.
        if (NetworkManager.Instance != null)
        {
            // Configure HTTP API connection (Backend)
            var url = new System.Uri(backendServerURL);
            // System.Uri throws UriFormatException on a malformed string. Port returns the
            // explicit port, for example 25566 for the default URL, or the scheme's default such
            // as 80 for a plain http address.
            NetworkManager.Instance.SetBackendUrl(backendServerURL, url.Port);
            
            // Configure TCP/Game server connection 
            NetworkManager.Instance.SetGameServerUrl(gameServerAddress, gameServerPort);
            NetworkManager.Instance.SetAuthToken(AuthToken);
            
            if (debugMode)
            {
                Debug.Log($"[GameManager] NetworkManager configured - Backend: {backendServerURL}, GameServer: {gameServerAddress}:{gameServerPort}");
            }
        }
    }
    
    // Method to update server configuration at runtime (useful for debug panel)
    public void UpdateServerConfiguration(string newBackendURL, string newGameServerAddress, int newGameServerPort)
    {
        // The fields are changed first because ConfigureNetworkManager reads them to reconfigure
        // NetworkManager.
        backendServerURL = newBackendURL;
        gameServerAddress = newGameServerAddress;
        gameServerPort = newGameServerPort;
        
        ConfigureNetworkManager();
        
        if (debugMode)
        {
            Debug.Log($"[GameManager] Server configuration updated");
        }
    }
    
    // Player helper methods
    public static bool IsPlayerLoggedIn()
    {
        // Login is judged by the id alone. A saved id with no token still counts as logged in.
        return !string.IsNullOrEmpty(CurrentPlayerId);
    }
    
    public static string GetPlayerDisplayName()
    {
        return string.IsNullOrEmpty(CurrentUsername) ? "Guest" : CurrentUsername;
    }
    
    public static PlayerProfile GetCurrentPlayerProfile()
    {
        return CurrentPlayerProfile;
    }
    
    public static string GetCurrentPlayerId()
    {
        return CurrentPlayerId;
    }
    
    public static string GetPlayerUsername()
    {
        return CurrentUsername ?? "Player";
    }
    
    public static void Logout()
    {
        // State and stored keys are cleared before the scene load, so MainMenu starts without a
        // session.
        ClearPlayerInfo();
        // Load main menu
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
    }
    
    // Application lifecycle handling
    private void OnApplicationFocus(bool hasFocus)
    {
        // On regaining focus the token is rechecked. If focus and resume both report the return,
        // ValidateAuthToken runs once for each.
        if (hasFocus && IsPlayerLoggedIn())
        {
            // Verify connection when returning to app
            ValidateAuthToken();
        }
    }
    
    private void OnApplicationPause(bool pauseStatus)
    {
        // Unity passes false here when the app comes back from pause.
        if (!pauseStatus && IsPlayerLoggedIn())
        {
            // App resumed from background
            ValidateAuthToken();
        }
    }
    
    private void ValidateAuthToken()
    {
        // A logged-in player without a token is never checked against the server.
        if (string.IsNullOrEmpty(AuthToken)) return;
        
        if (NetworkManager.Instance != null)
        {
            NetworkManager.Instance.SetAuthToken(AuthToken);
            // The token is set again before the request so the call carries the current value.
            NetworkManager.Instance.Get("/auth/me", null, OnTokenValidated);
        }
    }
    
    private void OnTokenValidated(bool isValid, string response)
    {
        // Any false result leads to a full Logout, which clears the stored credentials and loads
        // MainMenu. The response text is not read.
        if (!isValid)
        {
            Debug.LogWarning("[GameManager] Auth token invalid, logging out");
            Logout();
        }
    }
}
