using UnityEngine;
using TMPro;

/// <summary>
/// Companion to MainMenuManager that shows the version and status,
/// toggles a loading overlay and logs which optional features are enabled.
/// </summary>
public class EnhancedMainMenuManager : MonoBehaviour
{
    [Header("UI Enhancement")]
    public GameObject loadingOverlay;
    public TextMeshProUGUI versionText;
    public TextMeshProUGUI statusText;

    [Header("Enhanced Features")]
    public bool enableAnalytics = false;
    public bool enableAdvancedGraphics = true;
    public bool enablePerformanceMonitoring = false;

    // Reference to base manager
    private MainMenuManager baseMainMenuManager;

    /// <summary>
    /// A missing MainMenuManager only logs a warning and the enhanced setup still runs.
    /// </summary>
    private void Start()
    {
        // Find the base MainMenuManager
        baseMainMenuManager = FindObjectOfType<MainMenuManager>();
        if (baseMainMenuManager == null)
        {
            Debug.LogWarning("[EnhancedMainMenuManager] No MainMenuManager found in scene!");
        }

        // Initialize enhanced features
        InitializeEnhancedFeatures();
    }

    /// <summary>
    /// The feature flags are read once at Start, so changing them later has no effect.
    /// </summary>
    private void InitializeEnhancedFeatures()
    {
        // Set version text
        SetupVersionDisplay();

        // Enable performance monitoring if requested
        if (enablePerformanceMonitoring)
        {
            SetupPerformanceMonitoring();
        }

        // Enable analytics if requested
        if (enableAnalytics)
        {
            SetupAnalytics();
        }

        // Enable advanced graphics if requested
        if (enableAdvancedGraphics)
        {
            SetupAdvancedGraphicsOptions();
        }
    }

    private void SetupVersionDisplay()
    {
        if (versionText != null)
        {
            // Application.version is the version set in the player settings.
            versionText.text = $"Version {Application.version}";
        }

        if (statusText != null)
        {
            statusText.text = "Ready";
        }
    }

    /// <summary>
    /// These setup methods only log a message; nothing else changes when the flags are on.
    /// </summary>
    private void SetupPerformanceMonitoring()
    {
        Debug.Log("[EnhancedMainMenuManager] Performance monitoring enabled");
    }

    private void SetupAnalytics()
    {
        Debug.Log("[EnhancedMainMenuManager] Analytics enabled");
    }

    private void SetupAdvancedGraphicsOptions()
    {
        Debug.Log("[EnhancedMainMenuManager] Advanced graphics options enabled");
    }

    /// <summary>
    /// Shows or hides the loading overlay
    /// </summary>
    /// <param name="show">Whether to show the overlay</param>
    public void ShowLoadingOverlay(bool show)
    {
        // With no overlay assigned, both show and hide calls do nothing.
        if (loadingOverlay != null)
        {
            loadingOverlay.SetActive(show);
        }
    }

    /// <summary>
    /// Updates status text
    /// </summary>
    /// <param name="status">Status message</param>
    public void UpdateStatus(string status)
    {
        if (statusText != null)
        {
            statusText.text = status;
        }
    }
}
