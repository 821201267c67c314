/*
 * Wraps the faction-war endpoints of the backend in callback-style methods. Each method builds a
 * small request model where one is needed, sends it through NetworkManager.Instance.Get or Post,
 * and reads the reply as a FactionResponse envelope whose success flag decides the outcome. For
 * typed results the envelope's data is turned back into JSON text and deserialized to Faction,
 * FactionWar or Territory; failures are logged and reported as false with null. Methods that
 * return only a message pass the server's flag and message through. Nothing is cached, so every
 * call is a fresh request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

public static class FactionWarAPI
{
    /// <summary>
    /// Faction record as the server sends it; field names are matched to the JSON keys as written,
    /// so renaming one to C# style breaks binding unless a JsonProperty attribute is added.
    /// </summary>
    [Serializable]
    public class Faction
    {
        public int id;
        public string name;
        public string description;
        public int leader_id;
        public int member_count;
        public DateTime created_at;
        public string leader_username;
        /// <summary>
        /// Relative to the requesting player: whether that player belongs to this faction.
        /// </summary>
        public bool is_member;
        /// <summary>
        /// The requesting player's role in this faction, kept as the server's text.
        /// </summary>
        public string role;
    }

    /// <summary>
    /// One war between two factions, with both sides embedded as full Faction objects.
    /// </summary>
    [Serializable]
    public class FactionWar
    {
        public int id;
        public int attacker_faction_id;
        public int defender_faction_id;
        public string status;
        public DateTime started_at;
        /// <summary>
        /// Nullable so a war still running can carry no end time.
        /// </summary>
        public DateTime? ended_at;
        /// <summary>
        /// Nullable because an ongoing war has no winner yet.
        /// </summary>
        public int? winner_faction_id;
        public Faction attacker_faction;
        public Faction defender_faction;
    }

    /// <summary>
    /// Circular claim on the map: a centre on the x/z ground plane plus a radius, owned by one
    /// faction.
    /// </summary>
    [Serializable]
    public class Territory
    {
        public int id;
        public int faction_id;
        public float x_coordinate;
        public float z_coordinate;
        public float radius;
        public DateTime claimed_at;
        public Faction faction;
    }

    /// <summary>
    /// Body sent to create a faction; the server decides the id and leader.
    /// </summary>
    [Serializable]
    public class CreateFactionRequest
    {
        public string name;
        public string description;
    }

    /// <summary>
    /// Body for a war declaration; only the target is sent, the attacking side is not part of the
    /// request.
    /// </summary>
    [Serializable]
    public class DeclareWarRequest
    {
        public int target_faction_id;
    }

    /// <summary>
    /// Body for reporting a kill; only the victim and method are sent, the killer is not part of
    /// the request.
    /// </summary>
    [Serializable]
    public class RegisterKillRequest
    {
        public int victim_id;
        public string kill_method;
    }

    /// <summary>
    /// Only the centre is sent; the radius comes back from the server in the Territory reply.
    /// </summary>
    [Serializable]
    public class ClaimTerritoryRequest
    {
        public float x_coordinate;
        public float z_coordinate;
    }

    /// <summary>
    /// Common envelope for every reply from these endpoints.
    /// </summary>
    [Serializable]
    public class FactionResponse
    {
        public bool success;
        public string message;
        /// <summary>
        /// Typed as object, so Newtonsoft leaves the payload as a generic JSON token that the
        /// methods below convert again to the real type.
        /// </summary>
        public object data;
    }

    /// <summary>
    /// Fetches all factions; the callback gets true with the list, or false with null on any
    /// failure.
    /// </summary>
    public static void GetFactions(Action<bool, List<Faction>> callback)
    {
        // A null query dictionary means the request carries no parameters.
        NetworkManager.Instance.Get("/factions", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var factionResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    // The server can answer at transport level yet refuse the request; that case
                    // is logged with its message and reported like any other failure.
                    if (factionResponse.success)
                    {
                        // data.ToString() turns the token back into JSON text so it can be
                        // deserialized as the typed list; a missing data value throws here and
                        // ends in the catch below.
                        var factions = JsonConvert.DeserializeObject<List<Faction>>(factionResponse.data.ToString());
                        callback(true, factions);
                    }
                    else
                    {
                        Debug.LogError("Faction API error: " + factionResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse factions: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                // On a network failure the response string holds the error text, which is only
                // logged here.
                Debug.LogError("Network error getting factions: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Creates a faction with the given name and description and returns the faction record the
    /// server built.
    /// </summary>
    public static void CreateFaction(string name, string description, Action<bool, Faction> callback)
    {
        var request = new CreateFactionRequest { name = name, description = description };
        NetworkManager.Instance.Post("/factions/create", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        var faction = JsonConvert.DeserializeObject<Faction>(apiResponse.data.ToString());
                        callback(true, faction);
                    }
                    else
                    {
                        Debug.LogError("Faction API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse created faction: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error creating faction: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Joins the faction whose id goes into the URL path; the body carries no fields.
    /// </summary>
    public static void JoinFaction(int factionId, Action<bool, string> callback)
    {
        var empty = new { }; // Geen body data nodig
        NetworkManager.Instance.Post($"/factions/{factionId}/join", empty, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    // The server's own flag and message go straight to the caller, so a refusal
                    // arrives as false with the server's reason and is not logged here.
                    callback(apiResponse.success, apiResponse.message);
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse join faction response: " + e.Message);
                    // A parse failure yields a fixed message, while a network failure passes the
                    // raw response text instead.
                    callback(false, "Failed to parse response");
                }
            }
            else
            {
                Debug.LogError("Network error joining faction: " + response);
                callback(false, response);
            }
        });
    }

    /// <summary>
    /// Leaves the player's current faction; which faction that is follows from the request's sender
    /// and is not named here.
    /// </summary>
    public static void LeaveFaction(Action<bool, string> callback)
    {
        var empty = new { }; // Geen body data nodig
        NetworkManager.Instance.Post("/factions/leave", empty, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    callback(apiResponse.success, apiResponse.message);
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse leave faction response: " + e.Message);
                    callback(false, "Failed to parse response");
                }
            }
            else
            {
                Debug.LogError("Network error leaving faction: " + response);
                callback(false, response);
            }
        });
    }

    /// <summary>
    /// Declares war on the target faction and returns the created war record.
    /// </summary>
    public static void DeclareWar(int targetFactionId, Action<bool, FactionWar> callback)
    {
        var request = new DeclareWarRequest { target_faction_id = targetFactionId };
        NetworkManager.Instance.Post("/factions/declare-war", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        var war = JsonConvert.DeserializeObject<FactionWar>(apiResponse.data.ToString());
                        callback(true, war);
                    }
                    else
                    {
                        Debug.LogError("Faction API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse war declaration: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error declaring war: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Reports a kill and returns only the server's success flag and message, like JoinFaction.
    /// </summary>
    public static void RegisterKill(int victimId, string killMethod, Action<bool, string> callback)
    {
        var request = new RegisterKillRequest
        {
            victim_id = victimId,
            kill_method = killMethod
        };
        
        NetworkManager.Instance.Post("/factions/register-kill", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    callback(apiResponse.success, apiResponse.message);
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse kill registration: " + e.Message);
                    callback(false, "Failed to parse response");
                }
            }
            else
            {
                Debug.LogError("Network error registering kill: " + response);
                callback(false, response);
            }
        });
    }

    /// <summary>
    /// Claims territory centred at the given x and z; the radius and owner come back in the
    /// Territory reply.
    /// </summary>
    public static void ClaimTerritory(float x, float z, Action<bool, Territory> callback)
    {
        var request = new ClaimTerritoryRequest { x_coordinate = x, z_coordinate = z };
        NetworkManager.Instance.Post("/factions/claim-territory", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        var territory = JsonConvert.DeserializeObject<Territory>(apiResponse.data.ToString());
                        callback(true, territory);
                    }
                    else
                    {
                        Debug.LogError("Faction API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse territory claim: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error claiming territory: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Fetches every claimed territory, each with its owning faction embedded.
    /// </summary>
    public static void GetTerritoryMap(Action<bool, List<Territory>> callback)
    {
        NetworkManager.Instance.Get("/factions/territory-map", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        var territories = JsonConvert.DeserializeObject<List<Territory>>(apiResponse.data.ToString());
                        callback(true, territories);
                    }
                    else
                    {
                        Debug.LogError("Faction API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse territory map: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error getting territory map: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Fetches the wars the server lists as active, with both sides embedded in each entry.
    /// </summary>
    public static void GetActiveWars(Action<bool, List<FactionWar>> callback)
    {
        NetworkManager.Instance.Get("/factions/wars", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        var wars = JsonConvert.DeserializeObject<List<FactionWar>>(apiResponse.data.ToString());
                        callback(true, wars);
                    }
                    else
                    {
                        Debug.LogError("Faction API error: " + apiResponse.message);
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to parse active wars: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error getting active wars: " + response);
                callback(false, null);
            }
        });
    }
}
