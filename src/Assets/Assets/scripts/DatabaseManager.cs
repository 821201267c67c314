/*
 * Reads and writes player data over HTTP as a singleton MonoBehaviour: one GET loads a profile,
 * and four update methods each build an anonymous payload and pass it to a shared POST helper.
 * Every public method returns a coroutine iterator, so callers must run it with StartCoroutine,
 * and results arrive only through the success or error callback. Each endpoint name is appended to
 * BaseUrl, so that URL must end with a slash.
 */
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// DatabaseManager
/// Centralized client-side data interface to the backend API.
/// </summary>
public class DatabaseManager : MonoBehaviour
{
    // ------------------------------------------------------------------
    // Singleton
    // ------------------------------------------------------------------
    public static DatabaseManager Instance { get; private set; }

    private void Awake()
    {
        // A second copy destroys its own GameObject and returns before touching Instance, so the
        // first instance survives scene loads.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    [Header("Backend")]
    [Tooltip("Base URL for all API endpoints")]
    public string BaseUrl = "https://skaffacity-backend.example/skaffacity/api/";

    // --------------------------------------------------------------
    // GET helpers
    // --------------------------------------------------------------

    /// <summary>
    /// Fetch a player profile from the backend.
    /// </summary>
    public IEnumerator GetOrCreateProfile(string playerId, System.Action<PlayerProfile> onSuccess, System.Action<string> onError)
    {
        // EscapeURL keeps an id containing spaces or '&' from breaking the query string.
        string url = BaseUrl + "profile.php?player_id=" + UnityWebRequest.EscapeURL(playerId);
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            // On a transport or HTTP failure only onError runs, with Unity's error text.
            if (www.result != UnityWebRequest.Result.Success)
            {
                onError?.Invoke(www.error);
                yield break;
            }

            // Expect JSON that matches PlayerProfile structure
            string text = www.downloadHandler.text;
            // JsonUtility fills only fields whose names match PlayerProfile; keys absent from the
            // JSON leave those fields at their defaults.
            PlayerProfile profile = JsonUtility.FromJson<PlayerProfile>(text);
            onSuccess?.Invoke(profile);
        }
    }

    // --------------------------------------------------------------
    // POST helpers
    // --------------------------------------------------------------

    /// <summary>
    /// Generic helper that POSTs JSON to a PHP endpoint and returns success/failure.
    /// </summary>
    private IEnumerator PostJson(string url, object payload, System.Action onSuccess, System.Action<string> onError)
    {
        // Newtonsoft serializes the anonymous payloads by property name, e.g.
        // {"player_id":"p1","health":80}.
        string json = JsonConvert.SerializeObject(payload);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);

        // A request built this way has no handlers yet, so upload and download handlers are
        // attached before sending.
        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");

            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                onError?.Invoke(www.error);
                yield break;
            }

            // Expect { "ok": true } or { "ok": false }
            ApiResponse resp = JsonUtility.FromJson<ApiResponse>(www.downloadHandler.text);
            // A body without an ok field parses as false and is reported as an error.
            if (resp.ok) onSuccess?.Invoke();
            else onError?.Invoke("Server returned ok:false");
        }
    }

    /// <summary>
    /// The Serializable attribute lets JsonUtility populate this class.
    /// </summary>
    [System.Serializable]
    private class ApiResponse { public bool ok; }

    // Convenience
    // --------------------------------------------------------------
    public IEnumerator UpdateHealth(string playerId, int newHealth, System.Action onSuccess, System.Action<string> onError)
    {
        string url = BaseUrl + "update_health.php";
        var payload = new { player_id = playerId, health = newHealth };
        // Returns the helper's iterator unstarted; no request is sent until the caller runs it as
        // a coroutine.
        return PostJson(url, payload, onSuccess, onError);
    }

    public IEnumerator UpdateSKAFF(string playerId, long newBalance, System.Action onSuccess, System.Action<string> onError)
    {
        string url = BaseUrl + "update_skaff.php";
        var payload = new { player_id = playerId, skaff = newBalance };
        return PostJson(url, payload, onSuccess, onError);
    }

    public IEnumerator UpdateFaction(string playerId, int factionId, System.Action onSuccess, System.Action<string> onError)
    {
        string url = BaseUrl + "update_faction.php";
        var payload = new { player_id = playerId, faction = factionId };
        return PostJson(url, payload, onSuccess, onError);
    }

    public IEnumerator UpdateLastOvenReset(string playerId, string utcIso, System.Action onSuccess, System.Action<string> onError)
    {
        string url = BaseUrl + "update_oven.php";
        // The timestamp string is sent unchanged, without any parsing or format check.
        var payload = new { player_id = playerId, reset = utcIso };
        return PostJson(url, payload, onSuccess, onError);
    }
}
