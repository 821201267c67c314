/*
 * Handles the client's HTTP traffic with two servers: a master server for authentication and data,
 * and a selected game server. One persistent instance, found or created on demand, tests each
 * server with a GET to /health and keeps a connected flag for each. Start tests the master server
 * at once, but the game server is only tested through ConnectToGameServer. The public request
 * methods wrap their arguments in NetworkRequest objects, and one coroutine sends these one at a
 * time from a queue. A request fails at once if its target server's flag is false. A successful
 * login or auth response stores a token, which later master-server requests send as a Bearer
 * header.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Networking;
using Newtonsoft.Json;

public class NetworkManager : MonoBehaviour
{
    private static NetworkManager _instance;
    /// <summary>
    /// Lazy accessor: it returns the cached instance, else an existing NetworkManager in the scene,
    /// else a new GameObject carrying one. Because AddComponent runs Awake before it returns, a
    /// created instance registers itself and is kept across scene loads.
    /// </summary>
    public static NetworkManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<NetworkManager>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("NetworkManager");
                    _instance = go.AddComponent<NetworkManager>();
                }
            }
            return _instance;
        }
    }

    [Header("🏛️ Master Server (Auth & Database)")]
    [Tooltip("Master server zoals Mojang - regelt authenticatie en player data")]
    public string masterServerAddress = "http://panel.example";
    [Tooltip("Master server poort voor REST API")]
    public int masterServerPort = 25566;
    [Tooltip("Master server API prefix")]
    public string masterServerApiPrefix = "/api/v1";
    
    [Header("🎮 Game Server Connection (UDP)")]
    [Tooltip("Huidige game server adres (gekozen uit server lijst)")]
    public string currentGameServerAddress = "";
    [Tooltip("Huidige game server poort voor UDP gameplay")]
    public int currentGameServerPort = 0;
    [Tooltip("Game server API prefix")]
    public string currentGameServerApiPrefix = "/api/v1";
    [Tooltip("Session token voor game server authenticatie")]
    public string gameSessionToken = "";
    
    [Header("⚙️ Connection Settings")]
    [Tooltip("Master server authentication token")]
    private string authToken = "";
    private bool isBackendConnected = false;
    private bool isGameServerConnected = false;
    /// <summary>
    /// Rounded to whole seconds by Mathf.RoundToInt before use. The default 10.0 becomes 10, and
    /// any value below 0.5 becomes 0, which UnityWebRequest treats as no timeout.
    /// </summary>
    [Tooltip("Timeout voor netwerkverzoeken in seconden")]
    public float requestTimeout = 10.0f;
    [Tooltip("Sta insecure HTTP verbindingen toe voor development")]
    public bool allowInsecureConnections = true;
    [Tooltip("Automatisch terugvallen naar HTTP als HTTPS faalt")]
    public bool fallbackToHTTP = true;

    [Header("Connection Settings")]
    [Tooltip("Automatisch opnieuw verbinden als de verbinding verbroken wordt")]
    public bool autoReconnect = true;
    [Tooltip("Aantal pogingen om opnieuw te verbinden voordat er opgegeven wordt")]
    public int reconnectAttempts = 5;
    [Tooltip("Wachttijd tussen pogingen om opnieuw te verbinden (in seconden)")]
    public float reconnectDelay = 3.0f;
    
    [Header("Debugging")]
    [Tooltip("Toon debug logs voor alle netwerkacties")]
    public bool debugMode = true;
    
    /// <summary>
    /// Counts retries of the master health check. It is reset to 0 only when that check succeeds.
    /// </summary>
    private int currentReconnectAttempts = 0;
    private bool isMasterServerConnected = false;
    private bool isCurrentGameServerConnected = false;
    
    // Properties voor verbindingstatus
    public bool IsMasterServerConnected => isMasterServerConnected;
    public bool IsCurrentGameServerConnected => isCurrentGameServerConnected;
    /// <summary>
    /// True only when both health checks have succeeded and neither flag has been cleared since.
    /// </summary>
    public bool IsFullyConnected => isMasterServerConnected && isCurrentGameServerConnected;
    
    // Events voor UI en andere systemen om te reageren op verbindingsstatus
    public static event Action OnMasterServerConnected;
    /// <summary>
    /// These events are static, so subscribers stay registered independent of which instance raises
    /// them and must unsubscribe themselves.
    /// </summary>
    public static event Action<string> OnMasterServerError;
    public static event Action OnGameServerConnected;
    public static event Action<string> OnGameServerError;
    public static event Action OnAuthenticationSuccess;
    
    // Request queue voor het afhandelen van netwerkverkeer
    private Queue<NetworkRequest> requestQueue = new Queue<NetworkRequest>();
    /// <summary>
    /// Set while ProcessRequestQueue runs, so EnqueueRequest does not start a second drain
    /// coroutine.
    /// </summary>
    private bool isProcessingQueue = false;
    
    /// <summary>
    /// Queued request description. Data holds already-serialized JSON for POST/PUT bodies, and
    /// Parameters are only read for GET.
    /// </summary>
    private class NetworkRequest
    {
        public string Method;
        public string Endpoint;
        public Dictionary<string, string> Parameters;
        public string Data;
        public Action<bool, string> Callback;
        public bool IsCurrentGameServerCall = false; // Voor gameplay berichten naar huidige server
    }

    /// <summary>
    /// Singleton enforcement: the first instance claims _instance and survives scene loads. Any
    /// later NetworkManager destroys its own GameObject and returns before logging.
    /// </summary>
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
            return;
        }
        
        LogMessage("NetworkManager geïnitialiseerd");
    }

    // Zoals Mojang launcher - alleen master server verbinding testen
    void Start()
    {
        // Only the master server is contacted at startup. Until this check succeeds, every queued
        // master request fails immediately with "not connected".
        StartCoroutine(TestMasterServerConnection());
    }

    /// <summary>
    /// Initiële verbindingstest met de backend server
    /// </summary>
    public IEnumerator TestMasterServerConnection()
    {
        string url = $"{masterServerAddress}:{masterServerPort}{masterServerApiPrefix}/health";
        
        // Debug logging van connection parameters
        LogMessage($"[NetworkManager] Master server verbinding testen (zoals Mojang)...");
        LogMessage($"[NetworkManager] Master Server URL: {url}");
        LogMessage($"[NetworkManager] Master Server Address: {masterServerAddress}");
        LogMessage($"[NetworkManager] Master Server Port: {masterServerPort}");
        LogMessage($"[NetworkManager] Master Server API Prefix: {masterServerApiPrefix}");
        
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = Mathf.RoundToInt(requestTimeout);
              // Accepteer alle certificaten als we test/development doen
            if (allowInsecureConnections && url.StartsWith("http://"))
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
                
            // Suspends the coroutine until the request finishes or times out, then reads
            // request.result.
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage($"Master server verbinding succesvol: {url}");
                isMasterServerConnected = true;
                // A success clears the retry counter, so a later failure gets the full number of
                // retries again.
                currentReconnectAttempts = 0;
                OnMasterServerConnected?.Invoke();
            }
            else
            {
                LogError($"Kan geen verbinding maken met master server: {request.error}");
                LogError($"Gebruikte Master Server URL: {url}");
                LogError($"Response Code: {request.responseCode}");
                LogError($"Master Server Address: {masterServerAddress}");
                LogError($"Master Server Port: {masterServerPort}");
                LogError($"Master Server API Prefix: {masterServerApiPrefix}");
                isMasterServerConnected = false;
                OnMasterServerError?.Invoke(request.error);
                
                // Pogingen herhalen als er een fout is (zoals Mojang auto-retry)
                if (autoReconnect && currentReconnectAttempts < reconnectAttempts)
                {
                    // Each retry runs as a new coroutine after reconnectDelay, so a caller
                    // yielding on this enumerator resumes after the first attempt, not after all
                    // retries. With reconnectAttempts 5, a master server that stays down is tried
                    // 6 times: once, then 5 retries.
                    currentReconnectAttempts++;
                    LogMessage($"Master server opnieuw verbinden poging {currentReconnectAttempts}/{reconnectAttempts} over {reconnectDelay} seconden...");
                    yield return new WaitForSeconds(reconnectDelay);
                    StartCoroutine(TestMasterServerConnection());
                }
            }
        }
    }
    
    /// <summary>
    /// Current game server verbinding testen (zoals Minecraft server)
    /// </summary>
    public IEnumerator TestCurrentGameServerConnection()
    {
        string url = $"http://{currentGameServerAddress}:{currentGameServerPort}{currentGameServerApiPrefix}/health";
        
        LogMessage($"[NetworkManager] Current game server verbinding testen (zoals Minecraft server)...");
        LogMessage($"[NetworkManager] Current Game Server URL: {url}");
        LogMessage($"[NetworkManager] Current Game Server Address: {currentGameServerAddress}");
        LogMessage($"[NetworkManager] Current Game Server Port: {currentGameServerPort}");
        
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = Mathf.RoundToInt(requestTimeout);
            
            if (allowInsecureConnections)
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
                
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage($"Current game server verbinding succesvol: {url}");
                // This flag gates every CurrentGameServerGet/Post. SetCurrentGameServerUrl and
                // SetGameServerUrl clear it when the address or port changes.
                isCurrentGameServerConnected = true;
                OnGameServerConnected?.Invoke();
            }
            else
            {
                LogError($"Kan geen verbinding maken met current game server: {request.error}");
                LogError($"Current Game Server URL: {url}");
                LogError($"Response Code: {request.responseCode}");
                isCurrentGameServerConnected = false;
                OnGameServerError?.Invoke(request.error);
            }
        }
    }

    #region Public API Methods

    /// <summary>
    /// Voer een GET-verzoek uit (voor master server data zoals Mojang)
    /// </summary>
    public void Get(string endpoint, Dictionary<string, string> parameters = null, Action<bool, string> callback = null)
    {
        // Only queues the request. The callback later receives (true, response text) or (false,
        // error message), and never before the queue reaches this request.
        var request = new NetworkRequest
        {
            Method = "GET",
            Endpoint = endpoint,
            Parameters = parameters,
            Callback = callback,
            IsCurrentGameServerCall = false
        };
        
        EnqueueRequest(request);
    }

    /// <summary>
    /// Voer een POST-verzoek uit (voor master server data zoals Mojang)
    /// </summary>
    public void Post<T>(string endpoint, T data, Action<bool, string> callback = null)
    {
        // The body is serialized with Newtonsoft at enqueue time, so later changes to the data
        // object do not affect what is sent.
        var request = new NetworkRequest
        {
            Method = "POST",
            Endpoint = endpoint,
            Data = JsonConvert.SerializeObject(data),
            Callback = callback,
            IsCurrentGameServerCall = false
        };
        
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Voer een GET-verzoek uit naar de huidige game server (zoals Minecraft)
    /// </summary>
    public void CurrentGameServerGet(string endpoint, Dictionary<string, string> parameters = null, Action<bool, string> callback = null)
    {
        // Sent to the current game server without the Authorization header. Fails at once unless
        // TestCurrentGameServerConnection has succeeded for the current address and port.
        var request = new NetworkRequest
        {
            Method = "GET",
            Endpoint = endpoint,
            Parameters = parameters,
            Callback = callback,
            IsCurrentGameServerCall = true
        };
        
        EnqueueRequest(request);
    }

    /// <summary>
    /// Voer een POST-verzoek uit naar de huidige game server (zoals Minecraft)
    /// </summary>
    public void CurrentGameServerPost<T>(string endpoint, T data, Action<bool, string> callback = null)
    {
        var request = new NetworkRequest
        {
            Method = "POST",
            Endpoint = endpoint,
            Data = JsonConvert.SerializeObject(data),
            Callback = callback,
            IsCurrentGameServerCall = true
        };
        
        EnqueueRequest(request);
    }

    /// <summary>
    /// Voer een PUT-verzoek uit (voor master server data zoals Mojang)
    /// </summary>
    public void Put<T>(string endpoint, T data, Action<bool, string> callback = null)
    {
        var request = new NetworkRequest
        {
            Method = "PUT",
            Endpoint = endpoint,
            Data = JsonConvert.SerializeObject(data),
            Callback = callback,
            IsCurrentGameServerCall = false
        };
        
        EnqueueRequest(request);
    }

    /// <summary>
    /// Voer een DELETE-verzoek uit (voor master server data zoals Mojang)
    /// </summary>
    public void Delete(string endpoint, Action<bool, string> callback = null)
    {
        // IsCurrentGameServerCall keeps its default false, so DELETE always targets the master
        // server.
        var request = new NetworkRequest
        {
            Method = "DELETE",
            Endpoint = endpoint,
            Callback = callback
        };
        
        EnqueueRequest(request);
    }

    #endregion

    #region Request Queue System

    private void EnqueueRequest(NetworkRequest request)
    {
        // Requests leave the queue in the order they were added, and only one is in flight at a
        // time.
        requestQueue.Enqueue(request);
        
        if (!isProcessingQueue)
        {
            // Only one drain coroutine runs at a time. A request added while one runs, including
            // from inside a callback, is picked up by its while loop.
            StartCoroutine(ProcessRequestQueue());
        }
    }

    private IEnumerator ProcessRequestQueue()
    {
        isProcessingQueue = true;

        while (requestQueue.Count > 0)
        {
            NetworkRequest request = requestQueue.Dequeue();
            // Waiting on the nested coroutine keeps requests strictly serial: a request is only
            // dequeued after the previous callback has run.
            yield return StartCoroutine(ProcessRequest(request));
        }

        isProcessingQueue = false;
    }

    /// <summary>
    /// Sends one request and always ends by calling its callback, if any. It fails early with a "no
    /// connection" message when the target server's flag is false. Otherwise it builds the URL,
    /// creates the UnityWebRequest for the method, and adds auth, timeout and certificate settings.
    /// On success it may store an auth token; on failure it prefers a server-supplied "message".
    /// </summary>
    private IEnumerator ProcessRequest(NetworkRequest request)
    {
        // Controleer of we verbonden zijn met de juiste server
        if (request.IsCurrentGameServerCall && !isCurrentGameServerConnected)
        {
            LogError("Geen verbinding met current game server, verzoek overgeslagen");
            request.Callback?.Invoke(false, "Geen verbinding met current game server");
            yield break;
        }
        
        if (!request.IsCurrentGameServerCall && !isMasterServerConnected)
        {
            LogError("Geen verbinding met master server, verzoek overgeslagen");
            request.Callback?.Invoke(false, "Geen verbinding met master server");
            yield break;
        }
        
        string url;
        if (request.IsCurrentGameServerCall)
        {
            url = $"http://{currentGameServerAddress}:{currentGameServerPort}{currentGameServerApiPrefix}{request.Endpoint}";
        }
        else
        {
            url = $"{masterServerAddress}:{masterServerPort}{masterServerApiPrefix}{request.Endpoint}";
        }
        
        // URL-parameters toevoegen voor GET-verzoeken
        if (request.Method == "GET" && request.Parameters != null && request.Parameters.Count > 0)
        {
            // Keys and values are escaped and joined in dictionary order. {page:"2", size:"10"}
            // first builds "?page=2&size=10&", then the trailing "&" is trimmed.
            url += "?";
            foreach (var param in request.Parameters)
            {
                url += UnityWebRequest.EscapeURL(param.Key) + "=" + UnityWebRequest.EscapeURL(param.Value) + "&";
            }
            url = url.TrimEnd('&');
        }
        
        LogMessage($"Verzoek verzenden: {request.Method} {url} (Target: {(request.IsCurrentGameServerCall ? "CurrentGameServer" : "MasterServer")})");
        
        UnityWebRequest webRequest = null;
        
        // Unity's Get and Delete helpers are used directly. POST and PUT are built by hand so a
        // raw UTF-8 JSON body can be attached.
        switch (request.Method)
        {
            case "GET":
                webRequest = UnityWebRequest.Get(url);
                break;
                
            case "POST":
                webRequest = new UnityWebRequest(url, "POST");
                // With null or empty Data, no body, download handler or Content-Type header is
                // set.
                if (!string.IsNullOrEmpty(request.Data))
                {
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(request.Data);
                    webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.SetRequestHeader("Content-Type", "application/json");
                }
                break;
                
            case "PUT":
                webRequest = new UnityWebRequest(url, "PUT");
                if (!string.IsNullOrEmpty(request.Data))
                {
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(request.Data);
                    webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.SetRequestHeader("Content-Type", "application/json");
                }
                break;
                
            case "DELETE":
                webRequest = UnityWebRequest.Delete(url);
                // Unity's Delete helper has no download handler, so one is added here for the
                // response text.
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                break;
        }

        // Headers toevoegen (het master token gaat alleen naar de master server)
        if (!string.IsNullOrEmpty(authToken) && !request.IsCurrentGameServerCall)
        {
            webRequest.SetRequestHeader("Authorization", "Bearer " + authToken);
        }
        
        // Timeout instellen
        webRequest.timeout = Mathf.RoundToInt(requestTimeout);
        
        // Accepteer alle certificaten als we een localhost of test omgeving gebruiken
        if (allowInsecureConnections && url.StartsWith("http://"))
        {
            webRequest.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
        }

        // Suspends until completion or timeout. The result check below separates success from
        // connection, protocol and HTTP errors.
        yield return webRequest.SendWebRequest();

        if (webRequest.result == UnityWebRequest.Result.Success)
        {
            // The body text is passed to the callback unparsed. Only login/auth endpoints are
            // inspected below.
            string responseText = webRequest.downloadHandler.text;
            LogMessage($"Verzoek succesvol: {request.Method} {url}");
            
            // Als dit een succesvolle authenticatie is, sla het token op
            if (request.Endpoint.Contains("/login") || request.Endpoint.Contains("/auth"))
            {
                // A response such as {"token":"abc"} replaces authToken and raises
                // OnAuthenticationSuccess. Without a "token" key the old token is kept. Parse
                // errors are only logged, and the callback still reports success.
                try
                {
                    var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                    if (response.ContainsKey("token"))
                    {
                        authToken = response["token"].ToString();
                        LogMessage("Authentication token opgeslagen");
                        OnAuthenticationSuccess?.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    LogError($"Fout bij verwerken van authenticatie response: {ex.Message}");
                }
            }
            
            request.Callback?.Invoke(true, responseText);
        }
        else
        {
            LogError($"Verzoek mislukt: {request.Method} {url} - {webRequest.error}");
            LogError($"Response Code: {webRequest.responseCode}");
            
            // Probeer foutbericht van de server te halen als het in JSON-formaat is
            string errorMessage = webRequest.error;
            // A JSON error body like {"message":"Invalid"} makes the callback receive "Invalid"
            // instead of Unity's error text. An empty or unparsable body keeps webRequest.error.
            if (webRequest.downloadHandler != null && !string.IsNullOrEmpty(webRequest.downloadHandler.text))
            {
                try
                {
                    var errorResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(webRequest.downloadHandler.text);
                    if (errorResponse.ContainsKey("message"))
                    {
                        errorMessage = errorResponse["message"].ToString();
                    }
                }
                catch (Exception)
                {
                    LogError($"Kon server error response niet parsen: {webRequest.downloadHandler.text}");
                }
            }
            
            request.Callback?.Invoke(false, errorMessage);
        }
        
        // Disposed explicitly because this request is not wrapped in a using block like the health
        // checks.
        webRequest.Dispose();
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// Manually set the authentication token
    /// </summary>
    public void SetAuthToken(string token)
    {
        // Replaces the token for all later master requests; an empty string stops the
        // Authorization header being sent.
        authToken = token;
        LogMessage("Nieuw authentication token ingesteld");
    }

    /// <summary>
    /// Normal messages appear only when debugMode is on, while LogError always logs.
    /// </summary>
    private void LogMessage(string message)
    {
        if (debugMode)
        {
            Debug.Log($"[NetworkManager] {message}");
        }
    }

    private void LogError(string message)
    {
        // Errors loggen we altijd, ook als debugMode uit staat
        Debug.LogError($"[NetworkManager] {message}");
    }

    /// <summary>
    /// Aliases of the master and game server flags above.
    /// </summary>
    public bool IsBackendConnected => isMasterServerConnected;
    public bool IsGameServerConnected => isCurrentGameServerConnected;

    /// <summary>
    /// An empty address stops before any request is made. Otherwise the game server health check
    /// starts, and its result arrives through OnGameServerConnected or OnGameServerError.
    /// </summary>
    public void ConnectToGameServer()
    {
        if (string.IsNullOrEmpty(currentGameServerAddress))
        {
            LogError("Game server address niet ingesteld");
            return;
        }
        
        LogMessage("Verbinden met current game server...");
        StartCoroutine(TestCurrentGameServerConnection());
    }

    public void SetMasterServerUrl(string address, int port)
    {
        masterServerAddress = address;
        masterServerPort = port;
        LogMessage($"Master server ingesteld: {masterServerAddress}:{masterServerPort}");
    }

    /// <summary>
    /// A changed address or port clears the connected flag, so game server requests fail until
    /// ConnectToGameServer succeeds again.
    /// </summary>
    public void SetCurrentGameServerUrl(string address, int port)
    {
        if (address != currentGameServerAddress || port != currentGameServerPort) isCurrentGameServerConnected = false; // another server: not tested yet
        currentGameServerAddress = address;
        currentGameServerPort = port;
        LogMessage($"Current game server ingesteld: {currentGameServerAddress}:{currentGameServerPort}");
    }
    
    public void SetServerUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            LogError("SetServerUrl: URL cannot be null or empty");
            return;
        }
        
        try
        {
            // Parse the provided URL
            var uri = new System.Uri(url);
            masterServerAddress = uri.Scheme + "://" + uri.Host;
            masterServerPort = uri.Port;
            
            LogMessage($"Master server URL updated to: {masterServerAddress}:{masterServerPort}");
            
            // Test connection if the object is active
            if (gameObject.activeInHierarchy)
            {
                // StartCoroutine needs an active GameObject, so the new address is only tested
                // when the object is active. Otherwise the flag keeps its previous value.
                StartCoroutine(TestMasterServerConnection());
            }
        }
        catch (Exception ex)
        {
            LogError($"SetServerUrl: Invalid URL format - {ex.Message}");
        }
    }
    
    public string GetAuthToken()
    {
        return authToken;
    }

    /// <summary>
    /// Stel backend server verbinding in
    /// </summary>
    public void SetBackendUrl(string address, int port)
    {
        var uri = new System.Uri(address.Contains("://") ? address : "http://" + address);
        masterServerAddress = uri.Scheme + "://" + uri.Host;
        masterServerPort = port;
        LogMessage($"[NetworkManager] Backend URL set to: {masterServerAddress}:{masterServerPort}");
    }
    
    /// <summary>
    /// Stel game server verbinding in
    /// </summary>
    public void SetGameServerUrl(string address, int port)
    {
        if (address != currentGameServerAddress || port != currentGameServerPort) isCurrentGameServerConnected = false; // another server: not tested yet
        currentGameServerAddress = address;
        currentGameServerPort = port;
        LogMessage($"[NetworkManager] Game Server URL set to: {currentGameServerAddress}:{currentGameServerPort}");
    }

    /// <summary>
    /// Universal test methods for both servers
    /// </summary>
    public IEnumerator TestBackendConnection()
    {
        // Both flags are captured by the callback closure below, which lets this coroutine see the
        // asynchronous result.
        bool connectionSuccess = false;
        bool connectionComplete = false;
        
        // Runs the master health check inline. If it fails, its retries continue in separate
        // coroutines while this method moves on.
        yield return TestMasterServerConnection();
        // The POST is queued; if the master flag is still false, ProcessRequest calls back with
        // false at once, so the wait below still ends.
        ConnectToMasterServer("test-client", (success, message) => {
            connectionSuccess = success;
            connectionComplete = true;
        });
        
        // Wait for connection result
        yield return new WaitUntil(() => connectionComplete);
        
        // The last yielded value is the boolean result. A caller stepping this enumerator by hand
        // can read it from Current, while under StartCoroutine it only waits one frame.
        yield return connectionSuccess;
    }
    
    public IEnumerator TestGameServerConnection()
    {
        // Returns the game server health check enumerator itself, without the connect POST that
        // TestBackendConnection adds.
        return TestCurrentGameServerConnection();
    }

    /// <summary>
    /// Verbind met master server (zoals Mojang launcher)
    /// </summary>
    public void ConnectToMasterServer(string clientId, Action<bool, string> callback = null)
    {
        // Serialized to JSON with clientId, a fixed version "1.0.0" and the Unity RuntimePlatform
        // enum name as platform.
        var authData = new {
            clientId = clientId,
            version = "1.0.0",
            platform = Application.platform.ToString()
        };
        
        Post("/client/connectmaster", authData, callback);
    }
    
    /// <summary>
    /// Join game server na server selectie
    /// </summary>
    public void JoinGameServer(string serverId, string clientId, string playerName, Action<bool, string> callback = null)
    {
        // Posted to the master server, not the game server. The player name is nested as
        // playerData.username.
        var joinData = new {
            clientId = clientId,
            serverId = serverId,
            playerData = new {
                username = playerName
            }
        };
        
        Post("/client/joinserver", joinData, callback);
    }

    #endregion
}
