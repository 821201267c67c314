/*
 * Wraps the shop endpoints for listing items and categories, buying, selling and reading a
 * player's transaction history. Each method sends an optional query dictionary or a request model
 * through NetworkManager.Instance, unwraps the ShopResponse envelope and deserializes its data
 * JSON into ShopItem, ShopTransaction or string lists. A network failure, a server refusal and a
 * parse error are each logged and reported to the callback as false with null. Prices, stock and
 * availability come from the server on each call; nothing is kept locally.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

public static class ShopAPI
{
    /// <summary>
    /// Item as listed by the server; field names are the JSON keys as written.
    /// </summary>
    [Serializable]
    public class ShopItem
    {
        public int id;
        public string name;
        public string description;
        public string category;
        /// <summary>
        /// Price per unit in whole units.
        /// </summary>
        public int price;
        public int level_required;
        public string item_type;
        public string icon_url;
        /// <summary>
        /// Stock count as reported by the server at the time of the request.
        /// </summary>
        public int stock_quantity;
        public bool is_available;
    }

    /// <summary>
    /// Record of one buy or sell; the item is embedded so history can be shown without a second
    /// request.
    /// </summary>
    [Serializable]
    public class ShopTransaction
    {
        public int id;
        public int player_id;
        public int item_id;
        public string transaction_type;
        public int quantity;
        public int price_per_unit;
        /// <summary>
        /// Total as computed by the server; it is not recomputed from quantity and unit price here.
        /// </summary>
        public int total_amount;
        public DateTime created_at;
        public ShopItem item;
    }

    /// <summary>
    /// Body for a purchase.
    /// </summary>
    [Serializable]
    public class BuyItemRequest
    {
        public int item_id;
        /// <summary>
        /// Defaults to one unit, though BuyItem always sets it from its own argument.
        /// </summary>
        public int quantity = 1;
    }

    /// <summary>
    /// Body for a sale; quantity has no default here, so an unset value is sent as 0.
    /// </summary>
    [Serializable]
    public class SellItemRequest
    {
        public int item_id;
        public int quantity;
    }

    /// <summary>
    /// Envelope with success flag, message and an untyped payload converted again per endpoint.
    /// </summary>
    [Serializable]
    public class ShopResponse
    {
        public bool success;
        public string message;
        public object data;
    }

    /// <summary>
    /// Lists shop items, optionally filtered by category.
    /// </summary>
    public static void GetShopItems(string category = null, Action<bool, List<ShopItem>> callback = null)
    {
        var queryParams = new Dictionary<string, string>();
        // A null or empty category leaves the filter out, so all categories are listed.
        if (!string.IsNullOrEmpty(category))
        {
            queryParams["category"] = category;
        }

        // The query dictionary is sent even when empty; with a category set it holds one key,
        // category.
        NetworkManager.Instance.Get("/shop/items", queryParams, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var items = JsonConvert.DeserializeObject<List<ShopItem>>(apiResponse.data.ToString());
                        callback(true, items);
                    }
                    else
                    {
                        Debug.LogError("Shop API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse shop items: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error getting shop items: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Buys quantity units of the item; the callback gets the resulting transaction on success.
    /// </summary>
    public static void BuyItem(int itemId, int quantity, Action<bool, ShopTransaction> callback)
    {
        // Both fields are set from the arguments, overriding the request's default quantity of 1.
        var request = new BuyItemRequest { item_id = itemId, quantity = quantity };
        NetworkManager.Instance.Post("/shop/buy", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var transaction = JsonConvert.DeserializeObject<ShopTransaction>(apiResponse.data.ToString());
                        callback(true, transaction);
                    }
                    else
                    {
                        Debug.LogError("Shop API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse buy transaction: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error buying item: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Sells quantity units of the item and returns the server's transaction record.
    /// </summary>
    public static void SellItem(int itemId, int quantity, Action<bool, ShopTransaction> callback)
    {
        var request = new SellItemRequest { item_id = itemId, quantity = quantity };
        NetworkManager.Instance.Post("/shop/sell", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var transaction = JsonConvert.DeserializeObject<ShopTransaction>(apiResponse.data.ToString());
                        callback(true, transaction);
                    }
                    else
                    {
                        Debug.LogError("Shop API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse sell transaction: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error selling item: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Fetches the latest transactions, up to limit entries, 50 by default.
    /// </summary>
    public static void GetShopHistory(int limit = 50, Action<bool, List<ShopTransaction>> callback = null)
    {
        // The limit is sent as text, for example 50 becomes "50".
        var queryParams = new Dictionary<string, string> { { "limit", limit.ToString() } };
        NetworkManager.Instance.Get("/shop/history", queryParams, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var transactions = JsonConvert.DeserializeObject<List<ShopTransaction>>(apiResponse.data.ToString());
                        callback(true, transactions);
                    }
                    else
                    {
                        Debug.LogError("Shop API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse shop history: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error getting shop history: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Fetches the category names that GetShopItems accepts as its filter.
    /// </summary>
    public static void GetCategories(Action<bool, List<string>> callback)
    {
        NetworkManager.Instance.Get("/shop/categories", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        // Category names arrive as a plain JSON array of strings.
                        var categories = JsonConvert.DeserializeObject<List<string>>(apiResponse.data.ToString());
                        callback(true, categories);
                    }
                    else
                    {
                        Debug.LogError("Shop API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse shop categories: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error getting shop categories: " + response);
                callback(false, null);
            }
        });
    }
}
