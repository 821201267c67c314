/*
 * Drives the client's front menu: it shows one of four panels (main menu, login, register,
 * options), sends login and registration requests through NetworkManager, and saves server, audio,
 * quality and session values in PlayerPrefs. A login runs as a coroutine chain: it asks the master
 * server for a list of game servers, then posts credentials to the backend, then joins the first
 * listed game server. Network replies arrive in callbacks that set local flags and messages, and
 * the coroutine polls those each frame. The fields isLoggedIn, currentUsername and currentPlayerId
 * are shared by login, the welcome text and StartGame, which hands them to GameManager before
 * loading the game scene.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;
using TMPro;
using Newtonsoft.Json;

public class MainMenuManager : MonoBehaviour
{
    /// <summary>
    /// HideAllPanels deactivates all four of these and each Show method then activates one, so at
    /// most one panel is visible at a time; any left unassigned in the Inspector is skipped.
    /// </summary>
    [Header("Menu Panels")]
    public GameObject mainMenuPanel;
    public GameObject loginPanel;
    public GameObject registerPanel;
    public GameObject optionsPanel;

    [Header("Login UI")]
    public TMP_InputField loginUsernameField;
    public TMP_InputField loginPasswordField;
    public Button loginButton;
    public Button showRegisterButton;
    public TextMeshProUGUI loginStatusText;

    [Header("Register UI")]
    public TMP_InputField registerUsernameField;
    public TMP_InputField registerPasswordField;
    public TMP_InputField registerEmailField;
    public TMP_InputField registerConfirmPasswordField;
    public Button registerButton;
    public Button showLoginButton;
    public TextMeshProUGUI registerStatusText;

    [Header("Main Menu UI")]
    public Button playButton;
    public Button optionsButton;
    public Button quitButton;
    public TextMeshProUGUI welcomeText;

    /// <summary>
    /// ApplyServerConfiguration reads these fields, and each port field's text must parse as an int
    /// or a fixed default port is used instead.
    /// </summary>
    [Header("Server Configuration")]
    public TMP_InputField backendServerAddressField;
    public TMP_InputField backendServerPortField;
    public TMP_InputField gameServerAddressField;
    public TMP_InputField gameServerPortField;
    public Button testConnectionButton;
    public TextMeshProUGUI connectionStatusText;

    [Header("Options UI")]
    public Slider masterVolumeSlider;
    public Slider musicVolumeSlider;
    public Slider sfxVolumeSlider;
    public TMP_Dropdown qualityDropdown;
    public TMP_Dropdown resolutionDropdown;
    public Toggle fullscreenToggle;
    public Button applySettingsButton;
    public Button backToMenuButton;

    [Header("Scene Management")]
    public string gameSceneName = "GameScene";
    
    private AudioSource audioSource;
    /// <summary>
    /// Set either from saved PlayerPrefs keys at startup or by a successful login; it gates
    /// StartGame and whether ShowMainMenu writes the welcome text.
    /// </summary>
    private bool isLoggedIn = false;
    private string currentUsername = "";
    /// <summary>
    /// Holds the player id as text, because the login reply's id is converted with ToString before
    /// it is stored.
    /// </summary>
    private string currentPlayerId = "";

    void Start()
    {
        // Panels and NetworkManager addresses are set up first, then button and slider listeners
        // are attached, and last the saved master volume and quality level are applied.
        InitializeMainMenu();
        SetupUICallbacks();
        LoadSettings();
    }

    private void InitializeMainMenu()
    {
        // Get audio source
        audioSource = GetComponent<AudioSource>();
        // Adds an AudioSource when the GameObject has none, so the field is non-null after this
        // point.
        if (audioSource == null)
            audioSource = gameObject.AddComponent<AudioSource>();

        // Load and apply server settings
        LoadServerConfiguration();
        // LoadServerConfiguration must run first: it fills the input fields from PlayerPrefs, and
        // ApplyServerConfiguration then reads those fields to point NetworkManager at the servers.
        ApplyServerConfiguration();

        // Check if user is already logged in
        if (PlayerPrefs.HasKey("SavedUsername") && PlayerPrefs.HasKey("SavedPlayerId"))
        {
            // User might already be logged in, show main menu
            currentUsername = PlayerPrefs.GetString("SavedUsername");
            currentPlayerId = PlayerPrefs.GetString("SavedPlayerId");
            // Having both saved keys counts as logged in; no server request is made here, and the
            // saved name and id are used as they are.
            isLoggedIn = true;
            ShowMainMenu();
        }
        else
        {
            ShowLoginPanel();
        }

        // Setup resolution dropdown
        SetupResolutionDropdown();
        
        // Setup quality dropdown
        SetupQualityDropdown();
    }

    /// <summary>
    /// Each listener is added only when its control is assigned, so the Inspector may leave any
    /// button or slider empty; these are attached once, from Start.
    /// </summary>
    private void SetupUICallbacks()
    {
        // Login panel callbacks
        if (loginButton != null)
            loginButton.onClick.AddListener(AttemptLogin);
        
        if (showRegisterButton != null)
            showRegisterButton.onClick.AddListener(ShowRegisterPanel);

        // Register panel callbacks  
        if (registerButton != null)
            registerButton.onClick.AddListener(AttemptRegister);
        
        if (showLoginButton != null)
            showLoginButton.onClick.AddListener(ShowLoginPanel);

        // Main menu callbacks
        if (playButton != null)
            playButton.onClick.AddListener(StartGame);
        
        if (optionsButton != null)
            optionsButton.onClick.AddListener(ShowOptionsPanel);
        
        if (quitButton != null)
            quitButton.onClick.AddListener(QuitGame);

        // Options callbacks
        if (applySettingsButton != null)
            applySettingsButton.onClick.AddListener(ApplySettings);
        
        if (backToMenuButton != null)
            backToMenuButton.onClick.AddListener(ShowMainMenu);

        // Server configuration
        if (testConnectionButton != null)
            testConnectionButton.onClick.AddListener(TestServerConnections);

        // Volume sliders
        if (masterVolumeSlider != null)
            masterVolumeSlider.onValueChanged.AddListener(OnMasterVolumeChanged);
        
        // Slider listeners fire on every value change, including values written from code in
        // LoadCurrentSettings.
        if (musicVolumeSlider != null)
            musicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeChanged);
        
        if (sfxVolumeSlider != null)
            sfxVolumeSlider.onValueChanged.AddListener(OnSFXVolumeChanged);
    }

    // Panel Management
    public void ShowLoginPanel()
    {
        HideAllPanels();
        if (loginPanel != null)
        {
            loginPanel.SetActive(true);
            // Fields and the status line are cleared every time the panel is shown, so a previous
            // attempt's text and message do not carry over.
            ClearLoginFields();
        }
    }

    public void ShowRegisterPanel()
    {
        HideAllPanels();
        if (registerPanel != null)
        {
            registerPanel.SetActive(true);
            ClearRegisterFields();
        }
    }

    public void ShowMainMenu()
    {
        HideAllPanels();
        if (mainMenuPanel != null)
        {
            mainMenuPanel.SetActive(true);
            // When not logged in the welcome text is left unchanged rather than cleared.
            if (welcomeText != null && isLoggedIn)
            {
                welcomeText.text = $"Welcome back, {currentUsername}!";
            }
        }
    }

    public void ShowOptionsPanel()
    {
        HideAllPanels();
        if (optionsPanel != null)
        {
            optionsPanel.SetActive(true);
            // Writing the saved volumes into the sliders fires their listeners, so the master
            // slider sets AudioListener.volume as soon as the panel opens.
            LoadCurrentSettings();
        }
    }

    private void HideAllPanels()
    {
        if (loginPanel != null) loginPanel.SetActive(false);
        if (registerPanel != null) registerPanel.SetActive(false);
        if (mainMenuPanel != null) mainMenuPanel.SetActive(false);
        if (optionsPanel != null) optionsPanel.SetActive(false);
    }

    // Authentication
    private void AttemptLogin()
    {
        // Returns without any message when the input fields are unassigned.
        if (loginUsernameField == null || loginPasswordField == null) return;

        string username = loginUsernameField.text.Trim();
        // Only the username is trimmed; the password is sent exactly as typed, spaces included.
        string password = loginPasswordField.text;

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            UpdateLoginStatus("Please fill in all fields", Color.red);
            return;
        }

        UpdateLoginStatus("Logging in...", Color.yellow);
        // The button stays disabled while LoginCoroutine runs; that coroutine re-enables it after
        // a master-server failure and again once the backend step ends.
        if (loginButton != null)
            loginButton.interactable = false;

        // Start coroutine for login
        StartCoroutine(LoginCoroutine(username, password));
    }

    /// <summary>
    /// Three steps in sequence: fetch the server list from the master server, authenticate with the
    /// backend, then join a game server. Each step's callback writes the locals below, and the
    /// coroutine waits on them. errorMessage is shared by steps one and two; it is still empty when
    /// step two starts, because step one only proceeds when no error was recorded.
    /// </summary>
    private IEnumerator LoginCoroutine(string username, string password)
    {
        // Step 1: Connect to master server first
        AvailableServersResponse serverListResponse = null;
        bool masterServerConnected = false;
        string errorMessage = "";
        
        Debug.Log("[MainMenu] Starting Minecraft-style authentication flow...");
        
        // The device identifier serves as the client id both for the master server request and for
        // the later JoinGameServer call.
        string clientId = UnityEngine.SystemInfo.deviceUniqueIdentifier;

        // Get available servers from master server
        NetworkManager.Instance.ConnectToMasterServer(
            clientId,
            (success, response) =>
            {
                // Callback for step one. A null deserialized object or a missing data or
                // availableServers member throws when accessed, and the catch below turns that
                // into the invalid-response message.
                if (success)
                {
                    try
                    {
                        serverListResponse = JsonConvert.DeserializeObject<AvailableServersResponse>(response);
                        if (serverListResponse.success)
                        {
                            Debug.Log($"[MainMenu] ✅ Connected to master server, found {serverListResponse.data.availableServers.Length} servers");
                            masterServerConnected = true;
                        }
                        else
                        {
                            errorMessage = serverListResponse.message ?? "Master server connection failed";
                        }
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"[MainMenu] Master server response parse error: {e.Message}");
                        errorMessage = "Invalid response from master server";
                    }
                }
                else
                {
                    Debug.LogError($"[MainMenu] Master server connection failed: {response}");
                    errorMessage = response ?? "Failed to connect to master server";
                }
            }
        );

        // Resumes on the first frame on which the callback has either confirmed the connection or
        // recorded an error.
        yield return new WaitUntil(() => masterServerConnected || !string.IsNullOrEmpty(errorMessage));

        if (!masterServerConnected)
        {
            if (loginButton != null)
                loginButton.interactable = true;
            ShowLoginError(errorMessage);
            yield break;
        }

        // Step 2: Authenticate with backend
        bool loginSuccess = false;
        // The anonymous object is serialized with two members, named username and password after
        // the locals.
        NetworkManager.Instance.Post("/auth/login", new { username, password },
            (success, response) =>
            {
                if (success)
                {
                    try
                    {
                        LoginResponse loginResponse = JsonConvert.DeserializeObject<LoginResponse>(response);
                        if (loginResponse.success)
                        {
                            // These fields are written from inside the callback, so later steps
                            // and ShowMainMenu see the new user straight away.
                            currentUsername = loginResponse.player.username;
                            currentPlayerId = loginResponse.player.id.ToString();

                            // Save login info
                            PlayerPrefs.SetString("SavedUsername", currentUsername);
                            PlayerPrefs.SetString("SavedPlayerId", currentPlayerId);
                            // The token is stored so StartGame can read it back later, including
                            // on a later launch where the saved keys skip the login.
                            PlayerPrefs.SetString("AuthToken", loginResponse.token);
                            PlayerPrefs.Save();

                            // Set player info in GameManager
                            PlayerProfile profile = new PlayerProfile
                            {
                                level = loginResponse.player.level,
                                xp = 0,
                                username = loginResponse.player.username
                            };
                            
                            // The profile takes its level and name from the login reply, with xp
                            // set to 0.
                            GameManager.SetPlayerInfo(currentPlayerId, currentUsername, loginResponse.token, profile);

                            isLoggedIn = true;
                            loginSuccess = true;
                        }
                        else
                        {
                            // If the reply carries no message, errorMessage stays null, the wait
                            // loop below runs until its timeout, and the status then reads "Login
                            // timeout".
                            errorMessage = loginResponse.message;
                        }
                    }
                    catch (System.Exception e)
                    {
                        errorMessage = $"Failed to parse login response: {e.Message}";
                    }
                }
                else
                {
                    errorMessage = response;
                }
            });

        // Wait for login to complete
        float timeout = 10f;
        float elapsed = 0f;
        // Polls once per frame, adding Time.deltaTime, which is scaled time. Example: at 60 frames
        // per second each pass adds about 0.0167, so roughly 600 frames pass before the 10-second
        // limit ends the loop when no reply arrives.
        while (!loginSuccess && string.IsNullOrEmpty(errorMessage) && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Re-enabled on success, failure and timeout alike, before any status text is shown.
        if (loginButton != null)
            loginButton.interactable = true;

        if (loginSuccess)
        {
            UpdateLoginStatus("Authentication successful! Finding servers...", Color.green);
            
            // Step 3: Route player to available game server
            if (serverListResponse != null && serverListResponse.data.availableServers.Length > 0)
            {
                // Select the first available server
                var selectedServer = serverListResponse.data.availableServers[0];
                // Only the first server in the list is joined; the other entries are only counted
                // in this log line.
                Debug.Log($"[MainMenu] Found {serverListResponse.data.availableServers.Length} available game servers");
                
                // Start coroutine to join the selected server
                yield return StartCoroutine(JoinGameServerCoroutine(selectedServer.id, clientId));
            }
            else
            {
                // Login still counts as successful here; isLoggedIn was already set, so after the
                // two-second pause the main menu opens with its welcome text.
                UpdateLoginStatus("No game servers available", Color.yellow);
                yield return new WaitForSeconds(2f);
                ShowMainMenu(); // Still allow access to main menu for testing
            }
        }
        else
        {
            // An empty errorMessage after the loop can only mean the time limit ran out, so "Login
            // timeout" is shown.
            UpdateLoginStatus(string.IsNullOrEmpty(errorMessage) ? "Login timeout" : errorMessage, Color.red);
        }
    }

    // Handle joining a specific game server
    private IEnumerator JoinGameServerCoroutine(string serverId, string clientId)
    {
        // Asks NetworkManager to join the given server and waits for the callback. On success the
        // server's id, IP, port and connection token are saved in PlayerPrefs for the game scene
        // to read. Success and failure both end on the main menu, after one second or two seconds
        // respectively.
        Debug.Log($"[MainMenu] Attempting to join game server: {serverId}");
        
        UpdateLoginStatus($"Joining server {serverId}...", Color.cyan);
        
        JoinServerResponse joinResponse = null;
        bool joinSuccess = false;
        string joinError = "";
        
        NetworkManager.Instance.JoinGameServer(serverId, clientId, currentUsername,
            (success, response) =>
            {
                if (success)
                {
                    try
                    {
                        joinResponse = JsonConvert.DeserializeObject<JoinServerResponse>(response);
                        if (joinResponse.success)
                        {
                            Debug.Log($"[MainMenu] ✅ Successfully joined server {serverId}");
                            
                            // Store game server info for the game scene
                            PlayerPrefs.SetString("CurrentGameServer", serverId);
                            // These four keys are the hand-off to the game scene; all are written
                            // and then saved together, only when the join succeeded.
                            PlayerPrefs.SetString("GameServerIP", joinResponse.data.server.ip);
                            PlayerPrefs.SetInt("CurrentGameServerPort", joinResponse.data.server.port);
                            PlayerPrefs.SetString("ConnectionToken", joinResponse.data.connectionToken);
                            PlayerPrefs.Save();
                            
                            joinSuccess = true;
                        }
                        else
                        {
                            joinError = joinResponse.message ?? "Server join failed";
                        }
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"[MainMenu] Join response parse error: {e.Message}");
                        joinError = "Invalid response from server";
                    }
                }
                else
                {
                    Debug.LogError($"[MainMenu] Server join failed: {response}");
                    joinError = response ?? "Failed to join server";
                }
            }
        );
        
        // Continues as soon as either the success flag or an error text has been set by the
        // callback.
        yield return new WaitUntil(() => joinSuccess || !string.IsNullOrEmpty(joinError));
        
        if (joinSuccess)
        {
            // joinResponse is non-null here, because joinSuccess is only set after it has been
            // deserialized and checked.
            UpdateLoginStatus($"Connected to {joinResponse.data.server.name}! Welcome!", Color.green);
            yield return new WaitForSeconds(1f);
            ShowMainMenu();
        }
        else
        {
            UpdateLoginStatus($"Server join failed: {joinError}", Color.red);
            yield return new WaitForSeconds(2f);
            // The player reaches the main menu even after a failed join, still logged in.
            ShowMainMenu(); // Allow access to main menu anyway
        }
    }

    /// <summary>
    /// Validation runs in a fixed order and stops at the first failure: unassigned fields (silent
    /// return), empty fields, mismatched passwords, passwords shorter than six characters, then
    /// email format. Only the username and email are trimmed.
    /// </summary>
    private void AttemptRegister()
    {
        if (registerUsernameField == null || registerPasswordField == null || 
            registerEmailField == null || registerConfirmPasswordField == null) return;

        string username = registerUsernameField.text.Trim();
        string password = registerPasswordField.text;
        string email = registerEmailField.text.Trim();
        string confirmPassword = registerConfirmPasswordField.text;

        // Validation
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || 
            string.IsNullOrEmpty(email) || string.IsNullOrEmpty(confirmPassword))
        {
            UpdateRegisterStatus("Please fill in all fields", Color.red);
            return;
        }

        if (password != confirmPassword)
        {
            UpdateRegisterStatus("Passwords do not match", Color.red);
            return;
        }

        // Example: a five-character password such as "abc12" has Length 5 and is rejected; six
        // characters pass.
        if (password.Length < 6)
        {
            UpdateRegisterStatus("Password must be at least 6 characters", Color.red);
            return;
        }

        if (!IsValidEmail(email))
        {
            UpdateRegisterStatus("Please enter a valid email address", Color.red);
            return;
        }

        UpdateRegisterStatus("Creating account...", Color.yellow);
        if (registerButton != null)
            registerButton.interactable = false;

        // The register button stays disabled until RegisterCoroutine re-enables it after the reply
        // or the timeout.
        StartCoroutine(RegisterCoroutine(username, password, email));
    }

    /// <summary>
    /// Posts username, password and email to the register endpoint, then polls for the callback's
    /// result using the same 10-second, once-per-frame loop as login. Success shows a message for
    /// two seconds and then switches to the login panel; it does not log the user in.
    /// </summary>
    private IEnumerator RegisterCoroutine(string username, string password, string email)
    {
        bool registerSuccess = false;
        string errorMessage = "";

        NetworkManager.Instance.Post("/auth/register", new { username, password, email },
            (success, response) =>
            {
                if (success)
                {
                    try
                    {
                        RegisterResponse registerResponse = JsonConvert.DeserializeObject<RegisterResponse>(response);
                        if (registerResponse.success)
                        {
                            registerSuccess = true;
                        }
                        else
                        {
                            // A failure reply with no message leaves errorMessage null, so the
                            // loop waits out the full timeout and then reports "Registration
                            // timeout".
                            errorMessage = registerResponse.message;
                        }
                    }
                    catch (System.Exception e)
                    {
                        errorMessage = $"Failed to parse register response: {e.Message}";
                    }
                }
                else
                {
                    errorMessage = response;
                }
            });

        // Wait for registration to complete
        float timeout = 10f;
        float elapsed = 0f;
        while (!registerSuccess && string.IsNullOrEmpty(errorMessage) && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (registerButton != null)
            registerButton.interactable = true;

        if (registerSuccess)
        {
            UpdateRegisterStatus("Account created successfully! Please log in.", Color.green);
            yield return new WaitForSeconds(2f);
            // Switching panels clears the register fields, and ShowLoginPanel clears the login
            // fields too.
            ShowLoginPanel();
        }
        else
        {
            UpdateRegisterStatus(string.IsNullOrEmpty(errorMessage) ? "Registration timeout" : errorMessage, Color.red);
        }
    }

    // Options Management
    private void SetupResolutionDropdown()
    {
        // The option list is fixed, so dropdown index N always maps to the Nth string below, and
        // ApplySettings parses that string back into a width and height.
        if (resolutionDropdown == null) return;

        resolutionDropdown.ClearOptions();
        var resolutions = new System.Collections.Generic.List<string>
        {
            "1920x1080",
            "1680x1050", 
            "1600x900",
            "1366x768",
            "1280x720",
            "1024x768"
        };
        
        resolutionDropdown.AddOptions(resolutions);
        
        // Set current resolution
        string currentRes = $"{Screen.width}x{Screen.height}";
        // Example: a 1366 by 768 window gives "1366x768", which is index 3; a size not in the list
        // leaves the dropdown selection as it was.
        int currentIndex = resolutions.FindIndex(r => r == currentRes);
        if (currentIndex >= 0)
            resolutionDropdown.value = currentIndex;
    }

    private void SetupQualityDropdown()
    {
        if (qualityDropdown == null) return;

        qualityDropdown.ClearOptions();
        var qualityNames = QualitySettings.names;
        // Options are built from QualitySettings.names in order, so a dropdown index equals a
        // quality level index, which ApplySettings passes straight to SetQualityLevel.
        qualityDropdown.AddOptions(new System.Collections.Generic.List<string>(qualityNames));
        qualityDropdown.value = QualitySettings.GetQualityLevel();
    }

    /// <summary>
    /// Shows the saved volume values, each defaulting to 1 when never saved; the fullscreen toggle
    /// reflects the current screen state rather than a saved value.
    /// </summary>
    private void LoadCurrentSettings()
    {
        if (masterVolumeSlider != null)
            masterVolumeSlider.value = PlayerPrefs.GetFloat("MasterVolume", 1f);
        
        if (musicVolumeSlider != null)
            musicVolumeSlider.value = PlayerPrefs.GetFloat("MusicVolume", 1f);
        
        if (sfxVolumeSlider != null)
            sfxVolumeSlider.value = PlayerPrefs.GetFloat("SFXVolume", 1f);
        
        if (fullscreenToggle != null)
            fullscreenToggle.isOn = Screen.fullScreen;
    }

    /// <summary>
    /// Only the master volume and quality level are applied at startup; music and SFX volumes are
    /// only read into the sliders when the options panel opens.
    /// </summary>
    private void LoadSettings()
    {
        // Load volume settings
        AudioListener.volume = PlayerPrefs.GetFloat("MasterVolume", 1f);
        
        // Apply quality settings
        int qualityLevel = PlayerPrefs.GetInt("QualityLevel", QualitySettings.GetQualityLevel());
        // When no level was saved the default is the current level, so this call leaves the
        // quality level unchanged.
        QualitySettings.SetQualityLevel(qualityLevel);
    }

    /// <summary>
    /// Saves and applies the options panel values in one pass: volumes, quality level, then
    /// resolution, followed by a single PlayerPrefs.Save for all keys written here.
    /// </summary>
    private void ApplySettings()
    {
        // Apply volume settings
        if (masterVolumeSlider != null)
        {
            PlayerPrefs.SetFloat("MasterVolume", masterVolumeSlider.value);
            // Moving the slider already changes the volume live through OnMasterVolumeChanged;
            // this is where the value is persisted.
            AudioListener.volume = masterVolumeSlider.value;
        }
        
        if (musicVolumeSlider != null)
            PlayerPrefs.SetFloat("MusicVolume", musicVolumeSlider.value);
        
        if (sfxVolumeSlider != null)
            PlayerPrefs.SetFloat("SFXVolume", sfxVolumeSlider.value);

        // Apply quality settings
        if (qualityDropdown != null)
        {
            QualitySettings.SetQualityLevel(qualityDropdown.value);
            PlayerPrefs.SetInt("QualityLevel", qualityDropdown.value);
        }

        // Apply resolution settings
        if (resolutionDropdown != null)
        {
            // Example: the option "1280x720" splits into "1280" and "720", which parse to width
            // 1280 and height 720; text that does not split into two integers skips the resolution
            // change.
            string resolution = resolutionDropdown.options[resolutionDropdown.value].text;
            string[] dimensions = resolution.Split('x');
            if (dimensions.Length == 2 && 
                int.TryParse(dimensions[0], out int width) && 
                int.TryParse(dimensions[1], out int height))
            {
                // Uses the toggle when one is assigned; otherwise the current fullscreen state is
                // kept.
                bool fullscreen = fullscreenToggle != null ? fullscreenToggle.isOn : Screen.fullScreen;
                Screen.SetResolution(width, height, fullscreen);
            }
        }

        PlayerPrefs.Save();
        
        // Show confirmation
        StartCoroutine(ShowApplyConfirmation());
    }

    /// <summary>
    /// Briefly swaps the Apply button's label to a green "Applied!" and restores it after one
    /// second of scaled time.
    /// </summary>
    private IEnumerator ShowApplyConfirmation()
    {
        if (applySettingsButton != null)
        {
            var buttonText = applySettingsButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText != null && buttonText.text != "Applied!") // already confirming: its label stays to restore
            {
                // The label is captured just before the swap so it can be put back afterwards; the
                // colour, however, is reset to white rather than to the colour it had before.
                string original = buttonText.text;
                buttonText.text = "Applied!";
                buttonText.color = Color.green;
                
                yield return new WaitForSeconds(1f);
                
                buttonText.text = original;
                buttonText.color = Color.white;
            }
        }
    }

    // Game Management
    private void StartGame()
    {
        // Without a login the play button sends the user to the login panel instead of loading the
        // scene.
        if (!isLoggedIn)
        {
            ShowLoginPanel();
            return;
        }

        // Set up player profile for game
        var profile = GameManager.GetCurrentPlayerProfile() ?? new PlayerProfile
        {
            level = 1,
            xp = 0,
            username = currentUsername
        };

        // Reads the token saved at login, with an empty string when none was saved, so a session
        // restored from PlayerPrefs at startup still passes its token on.
        string authToken = PlayerPrefs.GetString("AuthToken", "");
        GameManager.SetPlayerInfo(currentPlayerId, currentUsername, authToken, profile);
        SceneManager.LoadScene(gameSceneName);
    }

    private void QuitGame()
    {
        Application.Quit();
    }

    // Event Handlers
    private void OnMasterVolumeChanged(float value)
    {
        // Applies the master volume immediately; saving it is left to ApplySettings.
        AudioListener.volume = value;
    }

    private void OnMusicVolumeChanged(float value)
    {
    }

    private void OnSFXVolumeChanged(float value)
    {
    }

    // UI Helper Methods
    private void ClearLoginFields()
    {
        if (loginUsernameField != null) loginUsernameField.text = "";
        if (loginPasswordField != null) loginPasswordField.text = "";
        if (loginStatusText != null) loginStatusText.text = "";
    }

    private void ClearRegisterFields()
    {
        if (registerUsernameField != null) registerUsernameField.text = "";
        if (registerPasswordField != null) registerPasswordField.text = "";
        if (registerEmailField != null) registerEmailField.text = "";
        if (registerConfirmPasswordField != null) registerConfirmPasswordField.text = "";
        if (registerStatusText != null) registerStatusText.text = "";
    }

    /// <summary>
    /// Messages are dropped silently when no status text is assigned; ShowLoginError uses this with
    /// red.
    /// </summary>
    private void UpdateLoginStatus(string message, Color color)
    {
        if (loginStatusText != null)
        {
            loginStatusText.text = message;
            loginStatusText.color = color;
        }
    }

    private void ShowLoginError(string message)
    {
        UpdateLoginStatus(message, Color.red);
    }

    private void UpdateRegisterStatus(string message, Color color)
    {
        if (registerStatusText != null)
        {
            registerStatusText.text = message;
            registerStatusText.color = color;
        }
    }

    /// <summary>
    /// Uses System.Net.Mail.MailAddress as the parser; any input it cannot parse throws, and the
    /// catch turns that into false.
    /// </summary>
    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            // Input that parses but yields a different Address, for example one with a display
            // name in front of angle brackets, is rejected by this equality check.
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }

    // Server Configuration
    private void LoadServerConfiguration()
    {
        // Load saved server settings
        string backendAddress = PlayerPrefs.GetString("BackendServerAddress", "http://game-host.example");
        // Each read falls back to a built-in default when the key was never saved; the defaults
        // match those in ApplyServerConfiguration.
        int backendPort = PlayerPrefs.GetInt("BackendServerPort", 25566);
        string gameAddress = PlayerPrefs.GetString("GameServerAddress", "game-host.example");
        int gamePort = PlayerPrefs.GetInt("GameServerPort", 7001);
        
        // Update UI fields
        if (backendServerAddressField != null)
            backendServerAddressField.text = backendAddress;
        if (backendServerPortField != null)
            backendServerPortField.text = backendPort.ToString();
        if (gameServerAddressField != null)
            gameServerAddressField.text = gameAddress;
        if (gameServerPortField != null)
            gameServerPortField.text = gamePort.ToString();
    }
    
    /// <summary>
    /// Reads the four server fields, falling back to the same defaults when a field is unassigned,
    /// then passes both addresses to NetworkManager and saves all four values. It runs at startup
    /// and again before every connection test, so edits in the fields take effect only through one
    /// of those two paths.
    /// </summary>
    private void ApplyServerConfiguration()
    {
        // Get values from UI fields
        string backendAddress = backendServerAddressField != null ? backendServerAddressField.text : "http://game-host.example";
        string backendPortStr = backendServerPortField != null ? backendServerPortField.text : "25566";
        string gameAddress = gameServerAddressField != null ? gameServerAddressField.text : "game-host.example";
        string gamePortStr = gameServerPortField != null ? gameServerPortField.text : "7001";
        
        // Parse ports
        int backendPort = 25566;
        int gamePort = 7001;
        // int.TryParse sets the out value to 0 when it fails, so the default port is assigned
        // again; for example, a port field holding "abc" yields 25566 for the backend.
        if (!int.TryParse(backendPortStr, out backendPort)) backendPort = 25566;
        if (!int.TryParse(gamePortStr, out gamePort)) gamePort = 7001;
        
        // Apply to NetworkManager
        if (NetworkManager.Instance != null)
        {
            // Skipped when no NetworkManager instance exists yet, but the values are still saved
            // below.
            NetworkManager.Instance.SetBackendUrl(backendAddress, backendPort);
            NetworkManager.Instance.SetGameServerUrl(gameAddress, gamePort);
        }
        
        // Save to PlayerPrefs
        PlayerPrefs.SetString("BackendServerAddress", backendAddress);
        // The parsed ports are saved, not the raw field text, so a field that failed to parse is
        // stored as the default port.
        PlayerPrefs.SetInt("BackendServerPort", backendPort);
        PlayerPrefs.SetString("GameServerAddress", gameAddress);
        PlayerPrefs.SetInt("GameServerPort", gamePort);
        PlayerPrefs.Save();
    }
    
    /// <summary>
    /// Public so a UI event can call it directly as well; it pushes the current field values to
    /// NetworkManager before testing, so the test checks what is typed now.
    /// </summary>
    public void TestServerConnections()
    {
        // Apply current settings first
        ApplyServerConfiguration();
        
        // Update connection status
        if (connectionStatusText != null)
            connectionStatusText.text = "Testing connections...";
        
        // Start connection test in coroutine
        StartCoroutine(TestConnectionsCoroutine());
    }
    
    /// <summary>
    /// Runs the backend test and then the game-server test one after the other, each to completion,
    /// then reads the connection flags NetworkManager exposes once both have finished.
    /// </summary>
    private IEnumerator TestConnectionsCoroutine()
    {
        // Test backend connection
        yield return StartCoroutine(NetworkManager.Instance.TestBackendConnection());
        
        // Test game server connection
        yield return StartCoroutine(NetworkManager.Instance.TestGameServerConnection());
        
        // Update status display
        if (connectionStatusText != null)
        {
            bool backendOk = NetworkManager.Instance.IsBackendConnected;
            bool gameServerOk = NetworkManager.Instance.IsGameServerConnected;
            
            string status = $"Backend: {(backendOk ? "✓" : "✗")} | GameServer: {(gameServerOk ? "✓" : "✗")}";
            
            connectionStatusText.text = status;
            // Green only when both connections succeeded; one failed test makes the whole line
            // red.
            connectionStatusText.color = (backendOk && gameServerOk) ? Color.green : Color.red;
        }
    }
}
