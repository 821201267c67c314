/*
 * Test harness UI for the multiplayer stack. It fills the input fields with test defaults, finds
 * or creates the network managers, and wires three buttons to connect, disconnect and spawn.
 * Connect checks the fields, sets the backend URL and port on NetworkManager, then logs in through
 * SkaffaCityNetworkManager. The login callback sets isConnected and starts NetworkSyncManager
 * syncing. UpdateUI turns isConnected and localPlayer into button states, so login must succeed
 * before spawning, and only one local player can exist at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Simple test script for multiplayer connection
/// Use this to test server connectivity and authentication
/// </summary>
public class MultiplayerTestManager : MonoBehaviour
{
    [Header("UI References")]
    public TMP_InputField serverUrlInput;
    public TMP_InputField usernameInput;
    public TMP_InputField passwordInput;
    public Button connectButton;
    public Button disconnectButton;
    public Button spawnPlayerButton;
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI playerCountText;
    
    [Header("Player Settings")]
    public GameObject playerPrefab;
    public Transform[] spawnPoints;
    
    [Header("Network Managers")]
    public NetworkManager networkManager;
    public SkaffaCityNetworkManager skaffaNetworkManager;
    public NetworkSyncManager networkSyncManager;
    
    /// <summary>
    /// Non-null while a spawned player exists. It blocks a second spawn and is destroyed on
    /// disconnect.
    /// </summary>
    private GameObject localPlayer;
    /// <summary>
    /// Only the login callback sets it to true. Disconnect and a failed login clear it, and it
    /// gates spawning and the button states.
    /// </summary>
    private bool isConnected = false;
    
    void Start()
    {
        // Initialize UI
        InitializeUI();
        
        // Setup network managers
        SetupNetworkManagers();
    }
    
    void InitializeUI()
    {
        // Set default values for testing
        if (serverUrlInput != null)
            serverUrlInput.text = "http://panel.gamehost.example:25566";
        
        // Random.Range with int arguments excludes the upper bound, so the suffix runs from 1000
        // to 9998.
        if (usernameInput != null)
            usernameInput.text = "TestPlayer_" + Random.Range(1000, 9999);
        
        if (passwordInput != null)
            passwordInput.text = "testpassword";
        
            
        // Setup button listeners
        if (connectButton != null)
            connectButton.onClick.AddListener(ConnectToServer);
        
        if (disconnectButton != null)
            disconnectButton.onClick.AddListener(DisconnectFromServer);
        
        if (spawnPlayerButton != null)
            spawnPlayerButton.onClick.AddListener(SpawnLocalPlayer);
        
        // Update UI state
        UpdateUI();
    }
    
    /// <summary>
    /// Each manager comes from the inspector reference first, then FindObjectOfType, and only then
    /// a newly created GameObject. The created NetworkManager and SkaffaCityNetworkManager survive
    /// scene loads, while a created NetworkSyncManager is removed with its scene.
    /// </summary>
    void SetupNetworkManagers()
    {
        // Create managers if they don't exist
        if (networkManager == null)
            networkManager = FindObjectOfType<NetworkManager>();
            
        if (skaffaNetworkManager == null)
            skaffaNetworkManager = FindObjectOfType<SkaffaCityNetworkManager>();
            
        if (networkSyncManager == null)
            networkSyncManager = FindObjectOfType<NetworkSyncManager>();
        
        // Auto-create if needed
        if (networkManager == null)
        {
            var go = new GameObject("NetworkManager");
            networkManager = go.AddComponent<NetworkManager>();
            DontDestroyOnLoad(go);
        }
        
        if (skaffaNetworkManager == null)
        {
            var go = new GameObject("SkaffaCityNetworkManager");
            skaffaNetworkManager = go.AddComponent<SkaffaCityNetworkManager>();
            DontDestroyOnLoad(go);
        }
        
        if (networkSyncManager == null)
        {
            var go = new GameObject("NetworkSyncManager");
            networkSyncManager = go.AddComponent<NetworkSyncManager>();
        }
    }
    
    public void ConnectToServer()
    {
        // All three fields must be non-empty. Text made only of whitespace passes this check.
        if (string.IsNullOrEmpty(serverUrlInput.text) || 
            string.IsNullOrEmpty(usernameInput.text) || 
            string.IsNullOrEmpty(passwordInput.text))
        {
            UpdateStatus("Vul alle velden in!", Color.red);
            return;
        }
        
        UpdateStatus("Verbinding maken...", Color.yellow);
        
        // Set backend URL
        if (networkManager != null)
        {
            if (!System.Uri.TryCreate(serverUrlInput.text, System.UriKind.Absolute, out var uri))
            {
                UpdateStatus("Ongeldig server adres: " + serverUrlInput.text, Color.red);
                return;
            }
            networkManager.SetBackendUrl(serverUrlInput.text, uri.Port);
        }
        
        // Authenticate with master server
        if (skaffaNetworkManager != null)
        {
            // Until this callback runs, the status stays at the connecting message and the buttons
            // keep their current state.
            skaffaNetworkManager.Login(usernameInput.text, passwordInput.text, (success, message) =>
            {
                if (success)
                {
                    isConnected = true;
                    UpdateStatus("Verbonden als " + usernameInput.text, Color.green);
                    
                    // Start syncing
                    if (networkSyncManager != null)
                    {
                        // Syncing starts only after a successful login.
                        networkSyncManager.StartSyncing();
                    }
                }
                else
                {
                    isConnected = false;
                    UpdateStatus("Verbinding mislukt: " + message, Color.red);
                }
                
                UpdateUI();
            });
        }
    }
    
    public void DisconnectFromServer()
    {
        // Only local state is reset here. Nothing is sent to the server to log out or leave.
        isConnected = false;
        
        // Stop syncing
        if (networkSyncManager != null)
        {
            networkSyncManager.StopSyncing();
        }
        
        // Remove local player
        if (localPlayer != null)
        {
            // DestroyImmediate removes the object at once instead of at the end of the frame.
            DestroyImmediate(localPlayer);
            localPlayer = null;
        }
        
        UpdateStatus("Verbinding verbroken", Color.gray);
        UpdateUI();
    }
    
    public void SpawnLocalPlayer()
    {
        // The guards run in order: not logged in, already spawned, no prefab. Each one stops with
        // a status message before anything is created.
        if (!isConnected)
        {
            UpdateStatus("Eerst verbinden met server!", Color.red);
            return;
        }
        
        if (localPlayer != null)
        {
            UpdateStatus("Speler al gespawned!", Color.yellow);
            return;
        }
        
        if (playerPrefab == null)
        {
            UpdateStatus("Geen player prefab ingesteld!", Color.red);
            return;
        }
        
        // Get spawn position
        Vector3 spawnPosition = Vector3.zero;
        // With no spawn points the player appears at the world origin. Otherwise Random.Range(0,
        // Length) always gives a valid index, because the int overload excludes the upper bound.
        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            var spawnPoint = spawnPoints[Random.Range(0, spawnPoints.Length)];
            spawnPosition = spawnPoint.position;
        }
        
        // Spawn local player
        localPlayer = Instantiate(playerPrefab, spawnPosition, Quaternion.identity);
        
        // Set player ID
        var skaffaController = localPlayer.GetComponent<SkaffaTPSController>();
        if (skaffaController != null)
        {
            // The same device identifier is passed as the player id to RegisterPlayer below, so
            // the controller and the registration use one id.
            skaffaController.PlayerId = SystemInfo.deviceUniqueIdentifier;
            skaffaController.FactionId = "1"; // Default faction
            skaffaController.username = usernameInput.text;
        }
        
        // Register with server
        if (skaffaNetworkManager != null)
        {
            string playerId = SystemInfo.deviceUniqueIdentifier;
            Vector3 position = localPlayer.transform.position;
            Vector3 rotation = localPlayer.transform.eulerAngles;
            
            // The last status set wins. If this callback runs after the call returns, its message
            // replaces the spawned message set below.
            skaffaNetworkManager.RegisterPlayer(playerId, position, rotation, 100f, 1, usernameInput.text, (success, response) =>
            {
                if (success)
                {
                    UpdateStatus("Speler geregistreerd: " + response, Color.green);
                }
                else
                {
                    UpdateStatus("Registratie mislukt: " + response, Color.red);
                }
            });
        }
        
        UpdateStatus("Lokale speler gespawned", Color.green);
        UpdateUI();
    }
    
    void UpdateUI()
    {
        // Update button states
        if (connectButton != null)
            connectButton.interactable = !isConnected;
            
        if (disconnectButton != null)
            disconnectButton.interactable = isConnected;
            
        // Spawn is enabled only while connected and with no local player, matching the guards in
        // SpawnLocalPlayer.
        if (spawnPlayerButton != null)
            spawnPlayerButton.interactable = isConnected && localPlayer == null;
    }
    
    /// <summary>
    /// Writes to the status text when one is assigned and always to the console, so messages show
    /// even without the UI.
    /// </summary>
    void UpdateStatus(string message, Color color)
    {
        if (statusText != null)
        {
            statusText.text = message;
            statusText.color = color;
        }
        
        Debug.Log($"[MultiplayerTest] {message}");
    }
    
    /// <summary>
    /// Polls the count every frame instead of reacting to an event.
    /// </summary>
    void Update()
    {
        // Update player count display
        if (playerCountText != null && networkSyncManager != null)
        {
            playerCountText.text = $"Spelers online: {networkSyncManager.GetPlayerCount()}";
        }
    }
}
