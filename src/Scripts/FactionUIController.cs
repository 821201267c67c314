using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Controls the UI for faction-based territory wars.
/// </summary>
public class FactionUIController : MonoBehaviour
{
    /// <summary>
    /// Only stored here; Show and Hide switch the whole GameObject, which also stops this
    /// component's own updates.
    /// </summary>
    private FactionWarManager factionWarManager;
    
    // Set reference to faction war manager
    public void SetFactionWarManager(FactionWarManager manager)
    {
        factionWarManager = manager;
        Debug.Log("[FactionUIController] Faction war manager linked");
    }
    
    // Show the faction UI
    public void Show()
    {
        gameObject.SetActive(true);
    }
    
    // Hide the faction UI
    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
