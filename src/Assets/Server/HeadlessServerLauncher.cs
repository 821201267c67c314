/*
 * Decides at startup whether this process should run as a dedicated game server and, if so, builds
 * a single SkaffaCityServer object that survives scene loads. Awake removes duplicate launchers,
 * checks for headless signals or server settings in the command line or environment, and either
 * schedules InitializeServer 0.1 seconds later or deactivates its own GameObject. InitializeServer
 * tries an assigned prefab, then a prefab loaded from Resources, then a hand-built object, using
 * ValidateServerPrefab to reject any prefab that carries a launcher. The hand-built path also
 * attaches a ServerNetworkManager, which finds the new server in its own Start.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Headless server launcher - properly launches SkaffaCityServer when in headless mode
/// </summary>
public class HeadlessServerLauncher : MonoBehaviour
{
    [Header("Server Configuration")]
    [SerializeField] private bool autoStartOnHeadless = true;
    /// <summary>
    /// Checked first: if assigned and valid, it wins over the Resources path.
    /// </summary>
    [SerializeField] private SkaffaCityServer serverPrefab;
    /// <summary>
    /// Only consulted when serverPrefab is null; the asset is loaded from the path
    /// "Server/SkaffaCityServerPrefab".
    /// </summary>
    [SerializeField] private bool loadServerPrefabFromResources = true;
    
    /// <summary>
    /// Set by whichever creation path succeeds; once non-null, InitializeServer returns early and
    /// the catch block skips its fallback, so a second server is not created.
    /// </summary>
    private SkaffaCityServer serverInstance;
    
    void Awake()
    {
        // Ensure only one instance exists (the first one found stays)
        var allLaunchers = FindObjectsOfType<HeadlessServerLauncher>();
        // A launcher stays only if it is the first element of the returned array; Destroy takes
        // effect later in the frame, so the return keeps this duplicate from scheduling its own
        // server start.
        if (allLaunchers.Length > 1 && allLaunchers[0] != this)
        {
            Debug.LogWarning("⚠️ Multiple HeadlessServerLauncher instances detected, destroying duplicate");
            Destroy(gameObject);
            return;
        }
        
        // Check if we should start the server
        bool isHeadless = IsHeadlessMode();
        Debug.Log($"🔍 Server mode check: Headless={isHeadless}, HasServerArgs={HasServerArguments()}");
        Debug.Log($"🔍 Graphics Device: {SystemInfo.graphicsDeviceType}");
        Debug.Log($"🔍 Batch Mode: {Application.isBatchMode}");
        
        // Either signal is enough, e.g. a normal desktop build started with "-port 7001" still
        // starts a server.
        if (autoStartOnHeadless && (isHeadless || HasServerArguments()))
        {
            // Invoke finds the target by its name string, so renaming DelayedInitializeServer
            // makes the server quietly never start; the 0.1 second delay also means creation
            // happens after Awake has returned.
            Debug.Log("🖥️ Headless server mode detected - starting SkaffaCity server...");
            
            // Delay server initialization
            Invoke("DelayedInitializeServer", 0.1f);
        }
        else
        {
            Debug.Log("🎮 Client mode - server launcher disabled");
            // Client builds keep the launcher in the scene, but inactive.
            gameObject.SetActive(false);
        }
    }
    
    /// <summary>
    /// Exists as a parameterless target for the Invoke call in Awake.
    /// </summary>
    private void DelayedInitializeServer()
    {
        InitializeServer();
    }
    
    private bool IsHeadlessMode()
    {
        // UNITY_HEADLESS must be exactly "true"; values such as "TRUE" or "1" don't count.
        return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
               Application.isBatchMode ||
               HasCommandLineArgument("-batchmode") ||
               Environment.GetEnvironmentVariable("UNITY_HEADLESS") == "true";
    }
    
    private bool HasServerArguments()
    {
        // SKAFFA_SERVER_PORT counts as a server signal as soon as it is set, even if its value is
        // not a number.
        return HasCommandLineArgument("-port") ||
               HasCommandLineArgument("-maxplayers") ||
               HasCommandLineArgument("-serverid") ||
               Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT") != null;
    }
    
    private bool HasCommandLineArgument(string argument)
    {
        var args = Environment.GetCommandLineArgs();
        // Matches whole arguments only, so "-port=7001" does not count as "-port".
        return args.Contains(argument);
    }
    
    private void InitializeServer()
    {
        // An exception from any of the three creation paths lands in the catch below.
        try
        {
            // Check if server already exists
            if (serverInstance != null)
            {
                Debug.LogWarning("⚠️ Server already initialized, skipping...");
                return;
            }
            
            Debug.Log("🚀 Starting server initialization...");
            
            // Option 1: Use assigned prefab
            if (serverPrefab != null)
            {
                Debug.Log("📦 Using assigned server prefab");
                
                // Validate prefab to prevent circular references
                if (ValidateServerPrefab(serverPrefab))
                {
                    // DontDestroyOnLoad on the instance's GameObject keeps the server alive across
                    // scene changes.
                    serverInstance = Instantiate(serverPrefab);
                    DontDestroyOnLoad(serverInstance.gameObject);
                    Debug.Log("🖥️ Server instantiated from prefab");
                }
                else
                {
                    Debug.LogWarning("⚠️ Server prefab validation failed, falling back to manual creation");
                    CreateServerManually();
                }
            }
            // Option 2: Load from Resources if enabled
            else if (loadServerPrefabFromResources)
            {
                Debug.Log("� Loading server prefab from Resources...");
                var resourcePrefab = Resources.Load<SkaffaCityServer>("Server/SkaffaCityServerPrefab");
                // A missing asset and a failed validation both fall through to manual creation.
                if (resourcePrefab != null && ValidateServerPrefab(resourcePrefab))
                {
                    Debug.Log("📦 Server prefab loaded from Resources");
                    serverInstance = Instantiate(resourcePrefab);
                    DontDestroyOnLoad(serverInstance.gameObject);
                    Debug.Log("🖥️ Server instantiated from Resources prefab");
                }
                else
                {
                    Debug.LogWarning("⚠️ Could not load valid server prefab from Resources, creating manually");
                    CreateServerManually();
                }
            }
            // Option 3: Create server manually (fallback)
            else
            {
                Debug.Log("🔧 Creating server manually (no prefab specified)");
                CreateServerManually();
            }
            
            // Also logged when a branch fell back to manual creation.
            Debug.Log("✅ SkaffaCity Server initialized successfully");
            
        }
        catch (Exception e)
        {
            Debug.LogError($"❌ Failed to initialize server: {e.Message}");
            Debug.LogError($"Stack trace: {e.StackTrace}");
            
            // Fallback: try to create a basic server object
            if (serverInstance == null)
            {
                Debug.Log("🔄 Attempting fallback manual server creation...");
                try
                {
                    CreateServerManually();
                }
                catch (Exception fallbackError)
                {
                    Debug.LogError($"❌ Fallback creation also failed: {fallbackError.Message}");
                    // The process exits with code 1 only when both the normal path and the manual
                    // fallback have thrown.
                    Application.Quit(1);
                }
            }
        }
    }
    
    /// <summary>
    /// Returns false for null or for a prefab holding a HeadlessServerLauncher, since each instance
    /// would bring its own launcher whose Awake would run again.
    /// </summary>
    private bool ValidateServerPrefab(SkaffaCityServer prefab)
    {
        if (prefab == null) return false;
        
        // Check for potential circular references
        var launcherComponent = prefab.GetComponent<HeadlessServerLauncher>();
        if (launcherComponent != null)
        {
            Debug.LogError("❌ Server prefab contains HeadlessServerLauncher - circular reference detected!");
            return false;
        }
        
        // Validate it has SkaffaCityServer component
        var serverComponent = prefab.gameObject.GetComponent<SkaffaCityServer>();
        if (serverComponent == null)
        {
            Debug.LogError("❌ Server prefab missing SkaffaCityServer component!");
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Needs no assets: serverInstance is assigned as soon as AddComponent returns, before the
    /// network manager is added.
    /// </summary>
    private void CreateServerManually()
    {
        // Create a basic server GameObject
        GameObject serverObject = new GameObject("SkaffaCityServer");
        
        // Add SkaffaCityServer component
        serverInstance = serverObject.AddComponent<SkaffaCityServer>();
        
        // Add ServerNetworkManager for master server communication
        if (serverObject.GetComponent<ServerNetworkManager>() == null)
        {
            // Added only when none is present on the object, so this method never attaches a
            // second one.
            serverObject.AddComponent<ServerNetworkManager>();
            Debug.Log("🌐 Added ServerNetworkManager component");
        }
        
        // Keep server object alive
        DontDestroyOnLoad(serverObject);
        
        Debug.Log("🔧 Server created manually (no prefab)");
    }
    
    /// <summary>
    /// Only writes a log line, and only when a server was created.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (serverInstance != null)
        {
            Debug.Log("🛑 Application quitting - stopping server...");
        }
    }
}
