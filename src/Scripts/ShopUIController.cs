using UnityEngine;

/// <summary>
/// Controls the UI for the shop.
/// </summary>
public class ShopUIController : MonoBehaviour
{
    private ShopManager shopManager;
    
    // Set reference to shop manager
    public void SetShopManager(ShopManager manager)
    {
        shopManager = manager;
        Debug.Log("[ShopUIController] Shop manager linked");
    }
    
    // Show the shop UI
    public void Show()
    {
        gameObject.SetActive(true);
    }
    
    // Hide the shop UI
    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
