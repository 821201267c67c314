/*
 * Maintains a cached shop catalogue, category list and transaction history loaded through ShopAPI,
 * and carries out purchases and sales against the server. Initialization requests categories,
 * items and history, and Update then reloads items every refreshInterval seconds using the
 * category last set through FilterByCategory. Buying checks the cached item, the player's level
 * and the SKAFF balance before sending the request; on success the server's transaction amount
 * moves through EconomyManager, the transaction goes to the front of the history, and the
 * catalogue reloads. CanBuyItem and SearchItems answer from the cached catalogue without sending
 * any request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manager voor Shop systeem (complete marketplace)
/// Handelt shop items, koop/verkoop transacties en inventory
/// </summary>
public class ShopManager : MonoBehaviour
{
    [Header("Shop UI")]
    public GameObject shopUI;
    public Transform itemListParent;
    public GameObject shopItemPrefab;
    
    [Header("Shop Settings")]
    [Tooltip("Automatisch refresh interval voor shop items")]
    public float refreshInterval = 30f;
    
    public static ShopManager Instance { get; private set; }
    
    // Shop data
    private List<ShopAPI.ShopItem> availableItems = new List<ShopAPI.ShopItem>();
    private List<ShopAPI.ShopTransaction> transactionHistory = new List<ShopAPI.ShopTransaction>();
    private List<string> categories = new List<string>();
    /// <summary>
    /// Null until FilterByCategory is called. The value is passed unchanged to every GetShopItems
    /// request, periodic ones included.
    /// </summary>
    private string currentCategory = null;
    /// <summary>
    /// Starts at 0, so the first periodic reload comes once Time.time reaches refreshInterval, 30 s
    /// by default.
    /// </summary>
    private float lastRefresh = 0f;
    private bool isInitialized = false;
    
    // Events
    public static event Action<List<ShopAPI.ShopItem>> OnShopItemsUpdated;
    public static event Action<ShopAPI.ShopTransaction> OnItemPurchased;
    public static event Action<ShopAPI.ShopTransaction> OnItemSold;
    public static event Action<List<ShopAPI.ShopTransaction>> OnTransactionHistoryUpdated;
    
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }
    
    private void Start()
    {
        InitializeShop();
    }
    
    private void Update()
    {
        if (!isInitialized) return;
        
        // Auto-refresh shop items
        if (Time.time - lastRefresh >= refreshInterval)
        {
            lastRefresh = Time.time;
            RefreshShopItems();
        }
    }
    
    /// <summary>
    /// Initialiseer shop systeem
    /// </summary>
    public void InitializeShop()
    {
        LoadCategories();
        RefreshShopItems();
        LoadTransactionHistory();
        // Set as soon as the three requests are issued, not when their callbacks arrive.
        isInitialized = true;
    }
    
    /// <summary>
    /// Laad shop categorieën
    /// </summary>
    public void LoadCategories()
    {
        ShopAPI.GetCategories((success, cats) =>
        {
            if (success && cats != null)
            {
                // Categories are only stored; no event announces them, so readers have to query
                // the Categories property.
                categories = cats;
                Debug.Log($"[ShopManager] Loaded {cats.Count} shop categories");
            }
        });
    }
    
    /// <summary>
    /// Refresh shop items (alle items)
    /// </summary>
    public void RefreshShopItems()
    {
        ShopAPI.GetShopItems(currentCategory, (success, items) =>
        {
            if (success && items != null)
            {
                availableItems = items;
                OnShopItemsUpdated?.Invoke(items);
                
                Debug.Log($"[ShopManager] Loaded {items.Count} shop items");
            }
            else
            {
                Debug.LogError("[ShopManager] Failed to load shop items");
            }
        });
    }
    
    /// <summary>
    /// Filter shop items by categorie
    /// </summary>
    public void FilterByCategory(string category)
    {
        // The filter persists: periodic reloads and the reloads after trades use it as well, and
        // passing null restores the initial state.
        currentCategory = category;
        RefreshShopItems();
    }
    
    /// <summary>
    /// Koop item uit shop
    /// </summary>
    public void BuyItem(int itemId, int quantity = 1)
    {
        // The item must be in the cached catalogue, so buying fails locally before the first item
        // load returns. Stock and is_available are checked by CanBuyItem, not here.
        var item = availableItems.Find(i => i.id == itemId);
        if (item == null)
        {
            Debug.LogError($"[ShopManager] Item {itemId} not found");
            return;
        }
        
        // Check player level
        var player = GetCurrentPlayerProfile();
        if (player != null && player.level < item.level_required)
        {
            Debug.LogWarning($"[ShopManager] Player level {player.level} too low for item (requires {item.level_required})");
            return;
        }
        
        // Check SKAFF balance
        int totalCost = item.price * quantity;
        // The local estimate is price times quantity, for example 40 × 3 = 120 SKAFF. The amount
        // actually deducted later is the server's transaction.total_amount.
        if (!EconomyManager.HasEnoughSKAFF(GetCurrentPlayerId(), totalCost))
        {
            Debug.LogWarning($"[ShopManager] Not enough SKAFF. Need {totalCost}");
            return;
        }
        
        // Make purchase
        ShopAPI.BuyItem(itemId, quantity, (success, transaction) =>
        {
            if (success && transaction != null)
            {
                // The transaction is inserted at index 0 so the newest comes first. These local
                // inserts are not capped, so the history can grow beyond the records loaded by
                // LoadTransactionHistory.
                OnItemPurchased?.Invoke(transaction);
                
                // Deduct SKAFF
                EconomyManager.SubtractSKAFF(GetCurrentPlayerId(), transaction.total_amount);
                
                // Add to transaction history
                transactionHistory.Insert(0, transaction);
                
                Debug.Log($"[ShopManager] Purchased {quantity}x {item.name} for {transaction.total_amount} SKAFF");
                
                // Refresh shop items (stock may have changed)
                RefreshShopItems();
            }
            else
            {
                Debug.LogError("[ShopManager] Failed to purchase item");
            }
        });
    }
    
    /// <summary>
    /// Verkoop item aan shop
    /// </summary>
    public void SellItem(int itemId, int quantity)
    {
        // Selling only requires the item to be in the cached catalogue; no quantity or ownership
        // check is made locally, and the credited amount is the server's total_amount.
        var item = availableItems.Find(i => i.id == itemId);
        if (item == null)
        {
            Debug.LogError($"[ShopManager] Item {itemId} not found");
            return;
        }
        
        // Make sale
        ShopAPI.SellItem(itemId, quantity, (success, transaction) =>
        {
            if (success && transaction != null)
            {
                OnItemSold?.Invoke(transaction);
                
                // Add SKAFF
                EconomyManager.AddSKAFF(GetCurrentPlayerId(), transaction.total_amount);
                
                // Add to transaction history
                transactionHistory.Insert(0, transaction);
                
                Debug.Log($"[ShopManager] Sold {quantity}x {item.name} for {transaction.total_amount} SKAFF");
                
                // Refresh shop items (stock may have changed)
                RefreshShopItems();
            }
            else
            {
                Debug.LogError("[ShopManager] Failed to sell item");
            }
        });
    }
    
    /// <summary>
    /// Laad recente transactie history
    /// </summary>
    public void LoadTransactionHistory()
    {
        // Passes 50 to GetShopHistory and replaces the whole local list with the result, dropping
        // transactions that were inserted locally after trades.
        ShopAPI.GetShopHistory(50, (success, history) =>
        {
            if (success && history != null)
            {
                transactionHistory = history;
                OnTransactionHistoryUpdated?.Invoke(history);
                
                Debug.Log($"[ShopManager] Loaded {history.Count} transaction records");
            }
        });
    }
    
    /// <summary>
    /// Check of item beschikbaar is voor aankoop
    /// </summary>
    public bool CanBuyItem(int itemId, int quantity = 1)
    {
        var item = availableItems.Find(i => i.id == itemId);
        // Unknown items and items not marked available fail first.
        if (item == null || !item.is_available) return false;
        
        // Check stock
        if (item.stock_quantity >= 0 && quantity > item.stock_quantity)
        {
            // A negative stock_quantity skips this check entirely. With stock 2, asking for 3
            // fails while asking for 2 passes.
            return false;
        }
        
        // Check player level
        var player = GetCurrentPlayerProfile();
        if (player != null && player.level < item.level_required)
        {
            return false;
        }
        
        // Check SKAFF balance
        int totalCost = item.price * quantity;
        // The balance check uses the same price × quantity estimate as BuyItem.
        return EconomyManager.HasEnoughSKAFF(GetCurrentPlayerId(), totalCost);
    }
    
    /// <summary>
    /// Show shop UI
    /// </summary>
    public void ShowShopUI()
    {
        if (shopUI != null)
        {
            shopUI.SetActive(true);
            RefreshShopItems();
        }
    }
    
    /// <summary>
    /// Hide shop UI
    /// </summary>
    public void HideShopUI()
    {
        if (shopUI != null)
        {
            shopUI.SetActive(false);
        }
    }
    
    /// <summary>
    /// Search shop items
    /// </summary>
    public List<ShopAPI.ShopItem> SearchItems(string searchTerm)
    {
        // A null or empty term returns the live cached list itself. Otherwise FindAll builds a new
        // list of the items whose name or description contains the term, after ToLower is applied
        // to both sides.
        if (string.IsNullOrEmpty(searchTerm))
            return availableItems;
            
        return availableItems.FindAll(item => 
            item.name.ToLower().Contains(searchTerm.ToLower()) ||
            item.description.ToLower().Contains(searchTerm.ToLower())
        );
    }
    
    /// <summary>
    /// Searches the scene on every call and falls back to "unknown" when no controller or id is
    /// found.
    /// </summary>
    private string GetCurrentPlayerId()
    {
        var player = FindObjectOfType<SkaffaTPSController>();
        return player?.GetPlayerId() ?? "unknown";
    }
    
    private PlayerProfile GetCurrentPlayerProfile()
    {
        // The level checks in BuyItem and CanBuyItem treat a null profile as no restriction.
        return GameManager.GetCurrentPlayerProfile();
    }
    
    // Properties
    public List<ShopAPI.ShopItem> AvailableItems => availableItems;
    /// <summary>
    /// These properties return the live cached lists, which are replaced, not cleared, on each
    /// reload.
    /// </summary>
    public List<ShopAPI.ShopTransaction> TransactionHistory => transactionHistory;
    public List<string> Categories => categories;
    public string CurrentCategory => currentCategory;
}
