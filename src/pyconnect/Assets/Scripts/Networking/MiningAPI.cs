/*
 * Calls the mining endpoints of the backend and turns replies into MiningLocation and
 * MiningSession models for a callback. Each method sends through NetworkManager.Instance, unwraps
 * the MiningResponse envelope and deserializes its data from JSON text. A session is started for a
 * location, can be polled with GetMiningStatus and is finished by session id with CompleteMining.
 * Each handler records whether it already reached the callback, so an exception raised by the
 * callback itself is not reported as a parse failure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

public static class MiningAPI
{
    /// <summary>
    /// A place to mine, with the level gate and base reward the server applies.
    /// </summary>
    [Serializable]
    public class MiningLocation
    {
        public int id;
        public string name;
        public string resource_type;
        public int min_level_required;
        public int base_reward;
        public float difficulty_multiplier;
        public string description;
    }

    /// <summary>
    /// One mining run; the completion time and rewards are nullable because a running session has
    /// none yet.
    /// </summary>
    [Serializable]
    public class MiningSession
    {
        public int id;
        public int player_id;
        public int location_id;
        public string status;
        public DateTime started_at;
        public DateTime? completed_at;
        public int? skaff_reward;
        public int? xp_reward;
        /// <summary>
        /// Item rewards stay a raw string; their format is left for the caller to read.
        /// </summary>
        public string item_rewards;
    }

    /// <summary>
    /// Start request; only the location is sent, the player is not part of the request.
    /// </summary>
    [Serializable]
    public class StartMiningRequest
    {
        public int location_id;
    }

    /// <summary>
    /// Envelope of success flag, message and a payload typed as object that is converted again per
    /// endpoint.
    /// </summary>
    [Serializable]
    public class MiningResponse
    {
        public bool success;
        public string message;
        public object data;
    }

    /// <summary>
    /// Lists mining locations; the callback gets true with the list, or false with null on network,
    /// server or parse failure.
    /// </summary>
    public static void GetMiningLocations(Action<bool, List<MiningLocation>> callback)
    {
        NetworkManager.Instance.Get("/mining/locations", null, (success, response) =>
        {
            if (success)
            {
                // Set just before the callback runs, so the exception filter below only catches
                // errors from parsing, not from the caller's code.
                bool answered = false; // een fout in de callback zelf is geen parse fout
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        var locations = JsonConvert.DeserializeObject<List<MiningLocation>>(apiResponse.data.ToString());
                        // Set after deserialization succeeds, so a parse exception on the line
                        // above still reaches the catch with answered false.
                        answered = true;
                        callback(true, locations);
                    }
                    else
                    {
                        Debug.LogError("Mining API error: " + apiResponse.message);
                        answered = true;
                        callback(false, null);
                    }
                }
                catch (Exception e) when (!answered)
                {
                    Debug.LogError("Failed to parse mining locations: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error getting mining locations: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Starts a session at the given location and returns the session the server created.
    /// </summary>
    public static void StartMining(int locationId, Action<bool, MiningSession> callback)
    {
        var request = new StartMiningRequest { location_id = locationId };
        NetworkManager.Instance.Post("/mining/start", request, (success, response) =>
        {
            if (success)
            {
                bool answered = false; // een fout in de callback zelf is geen parse fout
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        var session = JsonConvert.DeserializeObject<MiningSession>(apiResponse.data.ToString());
                        answered = true;
                        callback(true, session);
                    }
                    else
                    {
                        Debug.LogError("Mining API error: " + apiResponse.message);
                        answered = true;
                        callback(false, null);
                    }
                }
                catch (Exception e) when (!answered)
                {
                    Debug.LogError("Failed to parse mining session: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error starting mining: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Finishes the session with this id; the returned session carries the rewards.
    /// </summary>
    public static void CompleteMining(int sessionId, Action<bool, MiningSession> callback)
    {
        var empty = new { }; // Geen body data nodig
        // The session id travels in the URL path, so the body carries no fields.
        NetworkManager.Instance.Post($"/mining/complete/{sessionId}", empty, (success, response) =>
        {
            if (success)
            {
                bool answered = false; // een fout in de callback zelf is geen parse fout
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        var session = JsonConvert.DeserializeObject<MiningSession>(apiResponse.data.ToString());
                        answered = true;
                        callback(true, session);
                    }
                    else
                    {
                        Debug.LogError("Mining API error: " + apiResponse.message);
                        answered = true;
                        callback(false, null);
                    }
                }
                catch (Exception e) when (!answered)
                {
                    Debug.LogError("Failed to parse completed mining session: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error completing mining: " + response);
                callback(false, null);
            }
        });
    }

    /// <summary>
    /// Asks for the player's current session; success with a null session means none is running.
    /// </summary>
    public static void GetMiningStatus(Action<bool, MiningSession> callback)
    {
        NetworkManager.Instance.Get("/mining/status", null, (success, response) =>
        {
            if (success)
            {
                bool answered = false; // een fout in de callback zelf is geen parse fout
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        var session = JsonConvert.DeserializeObject<MiningSession>(apiResponse.data.ToString());
                        answered = true;
                        callback(true, session);
                    }
                    else
                    {
                        // Geen actieve mining sessie
                        answered = true;
                        // A refusal here is read as no active session and reported as success with
                        // null, so callers must check the session for null rather than the flag.
                        callback(true, null);
                    }
                }
                catch (Exception e) when (!answered)
                {
                    Debug.LogError("Failed to parse mining status: " + e.Message);
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError("Network error getting mining status: " + response);
                callback(false, null);
            }
        });
    }
}
