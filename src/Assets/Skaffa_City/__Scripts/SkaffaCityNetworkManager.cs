/*
 * Offers the game one persistent entry point for the server's auth, player, faction and economy
 * endpoints. Each method builds a small anonymous payload or query dictionary and passes it, with
 * the caller's callback, to the shared NetworkManager. Login is the one method that also acts on
 * the response, storing the returned token. The object exists once, either as placed in a scene or
 * created on demand by the Instance getter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

public class SkaffaCityNetworkManager : MonoBehaviour
{
    /// <summary>
    /// Singleton Instance van Skaffa City NetworkManager
    /// </summary>
    public static SkaffaCityNetworkManager Instance { 
        // Lazy lookup: it returns the cached instance, or else finds one in the scene, or else
        // creates a new GameObject whose Awake then runs during AddComponent.
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<SkaffaCityNetworkManager>();
                if (_instance == null)
                {
                    GameObject obj = new GameObject("SkaffaCityNetworkManager");
                    _instance = obj.AddComponent<SkaffaCityNetworkManager>();
                }
            }
            return _instance;
        }
    }
    
    private NetworkManager networkManager;
    
    private static SkaffaCityNetworkManager _instance;
    
    /// <summary>
    /// The first instance to wake keeps the static slot and survives scene loads; any later copy
    /// destroys its own GameObject.
    /// </summary>
    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
            // Returning here keeps a copy that is being destroyed from fetching a NetworkManager
            // reference.
            return;
        }
        
        // Verkrijg referentie naar de NetworkManager
        networkManager = NetworkManager.Instance;
    }
    
    #region Authentication
    
    public void Register(string username, string email, string password, Action<bool, string> callback)
    {
        var registerData = new
        {
            username = username,
            email = email,
            password = password
        };
        
        // The caller's callback gets the raw result unchanged; nothing from the response is
        // stored.
        networkManager.Post("/auth/register", registerData, callback);
    }
    
    public void Login(string username, string password, Action<bool, string> callback)
    {
        var loginData = new
        {
            username = username,
            password = password
        };
        
        // On success the response is parsed for a "token" field, which is handed to SetAuthToken
        // before the caller's callback runs. A missing token or a parse error still leaves success
        // as the server reported it.
        networkManager.Post("/auth/login", loginData, (success, response) =>
        {
            if (success)
            {
                // Probeer JWT token te extraheren uit de response
                try 
                {
                    Dictionary<string, object> responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                    if (responseData != null && responseData.ContainsKey("token"))
                    {
                        string token = responseData["token"].ToString();
                        networkManager.SetAuthToken(token);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[SkaffaCity] Error parsing login response: {e.Message}");
                }
            }
            
            // The null-conditional call allows Login without a callback, unlike the methods that
            // pass the callback straight through.
            callback?.Invoke(success, response);
        });
    }
    
    public void GetUserProfile(Action<bool, string> callback)
    {
        networkManager.Get("/auth/me", null, callback);
    }
    
    #endregion
    
    #region Player Sync
    
    /// <summary>
    /// The rotation argument is copied as three raw floats, so callers should pass Euler angles in
    /// degrees to match what PlayerSyncManager reads back. maxHealth is always sent as 100.
    /// </summary>
    public void RegisterPlayer(string playerId, Vector3 position, Vector3 rotation, 
        float health, int factionId, string username, Action<bool, string> callback)
    {
        var playerData = new
        {
            id = playerId,
            position = new float[] { position.x, position.y, position.z },
            rotation = new float[] { rotation.x, rotation.y, rotation.z },
            health = health,
            maxHealth = 100f,
            factionId = factionId,
            username = username
        };
        
        networkManager.Post("/players/register", playerData, callback);
    }
    
    /// <summary>
    /// Posts to the same endpoint and with the same field names as PlayerSyncManager.SyncPosition,
    /// but takes the rotation as a Vector3 instead of a Quaternion.
    /// </summary>
    public void UpdatePlayerPosition(string playerId, Vector3 position, Vector3 rotation, Action<bool, string> callback = null)
    {
        var positionData = new
        {
            id = playerId,
            position = new float[] { position.x, position.y, position.z },
            rotation = new float[] { rotation.x, rotation.y, rotation.z }
        };
        
        networkManager.Post("/players/position", positionData, callback);
    }
    
    /// <summary>
    /// Unlike PlayerSyncManager.SyncAttributes, no maxHealth is sent here.
    /// </summary>
    public void UpdatePlayerAttributes(string playerId, float health, int factionId, Action<bool, string> callback = null)
    {
        var attributeData = new
        {
            id = playerId,
            health = health,
            factionId = factionId
        };
        
        networkManager.Post("/players/attributes", attributeData, callback);
    }
    
    /// <summary>
    /// Each query parameter is added only when it is requested, so a call with the defaults sends
    /// an empty parameter dictionary.
    /// </summary>
    public void GetAllPlayers(bool includeOffline = false, string excludePlayerId = null, Action<bool, string> callback = null)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        
        if (includeOffline)
        {
            parameters.Add("showOffline", "true");
        }
        
        if (!string.IsNullOrEmpty(excludePlayerId))
        {
            parameters.Add("exclude", excludePlayerId);
        }
        
        networkManager.Get("/players", parameters, callback);
    }
    
    public void GetPlayerById(string playerId, Action<bool, string> callback)
    {
        // The id is placed into the path exactly as given.
        networkManager.Get($"/players/{playerId}", null, callback);
    }
    
    #endregion
    
    #region Factions
    
    public void GetAllFactions(Action<bool, string> callback)
    {
        networkManager.Get("/factions", null, callback);
    }
    
    public void JoinFaction(string playerId, int factionId, Action<bool, string> callback)
    {
        var joinData = new
        {
            playerId = playerId,
            factionId = factionId
        };
        
        // The join is posted for the id passed in, which may differ from the token's user.
        networkManager.Post("/factions/join", joinData, callback);
    }
    
    public void GetFactionRelations(Action<bool, string> callback)
    {
        networkManager.Get("/factions/relations", null, callback);
    }
    
    #endregion
    
    #region Economic
    
    public void GetBalance(Action<bool, string> callback)
    {
        networkManager.Get("/economy/balance", null, callback);
    }
    
    /// <summary>
    /// The amount is an int; nothing here checks its sign or range before posting.
    /// </summary>
    public void TransferSkaff(string recipientId, int amount, string reason, Action<bool, string> callback)
    {
        var transferData = new
        {
            recipientId = recipientId,
            amount = amount,
            reason = reason
        };
        
        networkManager.Post("/economy/transfer", transferData, callback);
    }
    
    /// <summary>
    /// The callback is optional, so a reward can be posted without checking the result.
    /// </summary>
    public void ReceiveReward(string playerId, int amount, string reason, Action<bool, string> callback = null)
    {
        var rewardData = new
        {
            playerId = playerId,
            amount = amount,
            reason = reason
        };
        
        networkManager.Post("/economy/reward", rewardData, callback);
    }
    
    #endregion
}
