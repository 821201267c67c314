using UnityEngine;

/// <summary>
/// Controls the UI for the mining system.
/// </summary>
public class MiningUIController : MonoBehaviour
{
    private MiningManager miningManager;
    
    // Set reference to mining manager
    public void SetMiningManager(MiningManager manager)
    {
        miningManager = manager;
        Debug.Log("[MiningUIController] Mining manager linked");
    }
    
    // Show the mining UI
    public void Show()
    {
        gameObject.SetActive(true);
    }
    
    // Hide the mining UI
    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
