/*
 * Drives a two-panel UI on top of the network manager: a login panel for logging in or
 * registering, and a game panel that shows user info, balance, online players and a faction
 * picker. Button handlers call the manager with callbacks. The login, register, join and
 * faction-loading callbacks hand their work to UnityMainThreadDispatcher, so UI objects are
 * touched inside its Update. After a successful login or registration, the scene's player
 * controller is registered with the server and the faction list is loaded. The manager's events
 * switch the panels and fill the text fields; Start subscribes to them and OnDestroy removes them.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Demo UI for SKAFF network features
/// </summary>
public class NetworkUIDemo : MonoBehaviour
{
    [Header("Login UI")]
    [SerializeField] private TMP_InputField usernameField;
    [SerializeField] private TMP_InputField passwordField;
    [SerializeField] private Button loginButton;
    [SerializeField] private Button registerButton;
    [SerializeField] private GameObject loginPanel;
    
    [Header("Game UI")]
    [SerializeField] private GameObject gamePanel;
    [SerializeField] private TextMeshProUGUI userInfoText;
    [SerializeField] private TextMeshProUGUI balanceText;
    [SerializeField] private TextMeshProUGUI playersText;
    [SerializeField] private Button logoutButton;
    [SerializeField] private Button refreshButton;
    
    [Header("Faction UI")]
    [SerializeField] private TMP_Dropdown factionDropdown;
    [SerializeField] private Button joinFactionButton;
    
    // Network manager reference
    private SkaffaNetworkManager networkManager;
    
    private void Start()
    {
        // Get network manager
        networkManager = SkaffaNetworkManager.Instance;
        
        // Set up button listeners
        SetupButtons();
        
        // Subscribe to network events
        networkManager.OnLoginStatusChanged += HandleLoginStatusChanged;
        networkManager.OnPlayersUpdated += HandlePlayersUpdated;
        networkManager.OnUserDataUpdated += HandleUserDataUpdated;
        
        // Initial UI state
        loginPanel.SetActive(true);
        // The login panel is shown at start in every case. Only HandleLoginStatusChanged swaps the
        // panels afterwards.
        gamePanel.SetActive(false);
    }
    
    private void OnDestroy()
    {
        // Unsubscribe from events
        if (networkManager != null)
        {
            // Removing the handlers stops the manager from calling into this component after it is
            // destroyed. The check above covers destruction before Start has assigned
            // networkManager.
            networkManager.OnLoginStatusChanged -= HandleLoginStatusChanged;
            networkManager.OnPlayersUpdated -= HandlePlayersUpdated;
            networkManager.OnUserDataUpdated -= HandleUserDataUpdated;
        }
    }
    
    /// <summary>
    /// Called once from Start, so each listener is added once and a click sends one request.
    /// </summary>
    private void SetupButtons()
    {
        // Login button
        loginButton.onClick.AddListener(HandleLogin);
        
        // Register button
        registerButton.onClick.AddListener(HandleRegister);
        
        // Logout button
        logoutButton.onClick.AddListener(HandleLogout);
        
        // Refresh button
        refreshButton.onClick.AddListener(HandleRefresh);
        
        // Join faction button
        joinFactionButton.onClick.AddListener(HandleJoinFaction);
    }
    
    private void HandleLogin()
    {
        string username = usernameField.text;
        string password = passwordField.text;
        
        // Both fields must be non-empty; nothing else is checked before the request.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("Gebruikersnaam en wachtwoord zijn vereist");
            return;
        }
        
        // Disable button during login
        loginButton.interactable = false;
        // The button stays disabled until the callback runs, which blocks a second login while one
        // is pending.
        loginButton.GetComponentInChildren<TextMeshProUGUI>().text = "Inloggen...";
        
        // The callback body is queued on the dispatcher, so the button and the scene lookup run in
        // its Update on the main thread, whichever thread the manager answers on.
        networkManager.Login(username, password, (success, userData) => {
            // Re-enable button regardless of result
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                loginButton.interactable = true;
                // Passing true also finds the label if it sits on an inactive child.
                loginButton.GetComponentInChildren<TextMeshProUGUI>(true).text = "Inloggen";
                
                if (success && userData != null)
                {
                    Debug.Log($"Ingelogd als {userData.username}");
                    
                    // Registreer speler na inloggen
                    var player = FindObjectOfType<SkaffaTPSController>();
                    // Registering the player needs a controller already in the scene. Without one,
                    // the login still counts as successful and only the factions are loaded,
                    // without waiting for player registration.
                    if (player != null)
                    {
                        // On failure the second callback value is logged as the error detail
                        // instead of an ID.
                        networkManager.RegisterPlayer(player, (registerSuccess, playerId) => {
                            if (registerSuccess)
                            {
                                Debug.Log($"Speler geregistreerd met ID: {playerId}");
                            }
                            else
                            {
                                Debug.LogError($"Speler registratie mislukt: {playerId}");
                            }
                        });
                    }
                    
                    // Factions laden
                    LoadFactionData();
                }
                else
                {
                    Debug.LogError("Login mislukt");
                }
            });
        });
    }
    
    private void HandleRegister()
    {
        string username = usernameField.text;
        string password = passwordField.text;
        
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("Gebruikersnaam en wachtwoord zijn vereist");
            return;
        }
        
        // Genereer email op basis van username
        string email = username + "@players.example";
        
        // Disable button during registration
        registerButton.interactable = false;
        // The email passed to RegisterUser is built from the username above, so two registrations
        // with the same username carry the same address.
        registerButton.GetComponentInChildren<TextMeshProUGUI>().text = "Registreren...";
        
        // After a successful registration the flow matches HandleLogin: re-enable the button,
        // register the scene's player controller and load the factions.
        networkManager.RegisterUser(username, email, password, (success, userData) => {
            // Re-enable button regardless of result
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                registerButton.interactable = true;
                registerButton.GetComponentInChildren<TextMeshProUGUI>(true).text = "Registreren";
                
                if (success && userData != null)
                {
                    Debug.Log($"Geregistreerd als {userData.username}");
                    
                    // Registreer speler na registratie
                    var player = FindObjectOfType<SkaffaTPSController>();
                    if (player != null)
                    {
                        networkManager.RegisterPlayer(player, (registerSuccess, playerId) => {
                            if (registerSuccess)
                            {
                                Debug.Log($"Speler geregistreerd met ID: {playerId}");
                            }
                            else
                            {
                                Debug.LogError($"Speler registratie mislukt: {playerId}");
                            }
                        });
                    }
                    
                    // Factions laden
                    LoadFactionData();
                }
                else
                {
                    Debug.LogError("Registratie mislukt");
                }
            });
        });
    }
    
    private void HandleLogout()
    {
        // Only asks the manager to log out. The panels change solely through
        // HandleLoginStatusChanged, not here.
        networkManager.Logout();
    }
    
    private void HandleRefresh()
    {
        // These callbacks only log and touch no UI objects. The three requests start together
        // without waiting on one another.
        networkManager.GetUserProfile((success, userData) => {
            if (success && userData != null)
            {
                Debug.Log($"Gebruikersprofiel bijgewerkt voor {userData.username}");
            }
        });
        
        networkManager.GetSkaffBalance((success, balance) => {
            if (success)
            {
                Debug.Log($"SKAFF balans bijgewerkt: {balance}");
            }
        });
        
        LoadFactionData();
    }
    
    private void HandleJoinFaction()
    {
        // An empty list or a value below 0 means there is nothing to pick, for example before
        // LoadFactionData has answered.
        if (factionDropdown.options.Count == 0 || factionDropdown.value < 0)
        {
            Debug.LogWarning("Geen facties beschikbaar");
            return;
        }
        
        string selectedText = factionDropdown.options[factionDropdown.value].text;
        
        // Extract faction ID from text (format: "ID: Name (X leden)")
        string[] parts = selectedText.Split(':');
        // Relies on the option text written by LoadFactionData. For "12: Noord (5 leden)" the text
        // before the first colon is "12", parsed to 12. Colons in the name do not matter, but text
        // that does not start with a number makes int.Parse throw FormatException.
        int factionId = int.Parse(parts[0].Trim());
        
        networkManager.JoinFaction(factionId, (success) => {
            // On success, HandleRefresh reloads the profile, the balance and the factions, so the
            // dropdown's member counts are rebuilt.
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                if (success)
                {
                    Debug.Log($"Lid geworden van factie {factionId}");
                    // Refresh user data
                    HandleRefresh();
                }
                else
                {
                    Debug.LogError($"Kon niet bij factie {factionId} aansluiten");
                }
            });
        });
    }
    
    /// <summary>
    /// Handle login status changes
    /// </summary>
    private void HandleLoginStatusChanged(bool isLoggedIn)
    {
        // The two panels are set together on each call, so exactly one of them matches the current
        // login state.
        loginPanel.SetActive(!isLoggedIn);
        gamePanel.SetActive(isLoggedIn);
        
        if (isLoggedIn)
        {
            // Get latest SKAFF balance
            networkManager.GetSkaffBalance((success, balance) => {
            });
        }
    }
    
    /// <summary>
    /// Handle players list updates
    /// </summary>
    private void HandlePlayersUpdated(System.Collections.Generic.Dictionary<string, SkaffaNetworkManager.PlayerData> players)
    {
        // The text is rebuilt on each event: a count header, then one line per player. F1 keeps
        // one decimal, so (12.345, 0, -3.21) shows as (12.3, 0.0, -3.2).
        string playersList = $"Spelers online: {players.Count}\n\n";
        
        foreach (var player in players.Values)
        {
            var position = player.GetPosition();
            playersList += $"{player.username} (Factie {player.factionId}) - Pos: ({position.x:F1}, {position.y:F1}, {position.z:F1})\n";
        }
        
        playersText.text = playersList;
    }
    
    /// <summary>
    /// Handle user data updates
    /// </summary>
    private void HandleUserDataUpdated(SkaffaNetworkManager.UserData userData)
    {
        // A null update is ignored, and the previous texts stay on screen.
        if (userData != null)
        {
            userInfoText.text = $"Gebruiker: {userData.username}\nRole: {userData.role}";
            balanceText.text = $"SKAFF: {userData.skaff}";
        }
    }
    
    /// <summary>
    /// Load faction data
    /// </summary>
    private void LoadFactionData()
    {
        networkManager.GetFactions((factions) => {
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                // Clearing first means repeated loads from login, refresh and joining replace the
                // options instead of stacking duplicates.
                factionDropdown.ClearOptions();
                
                var options = new System.Collections.Generic.List<TMP_Dropdown.OptionData>();
                
                foreach (var faction in factions.Values)
                {
                    // HandleJoinFaction parses this "ID: name (count leden)" format, so the two
                    // must change together.
                    options.Add(new TMP_Dropdown.OptionData($"{faction.factionId}: {faction.name} ({faction.memberCount} leden)"));
                }
                
                factionDropdown.AddOptions(options);
            });
        });
    }
}
