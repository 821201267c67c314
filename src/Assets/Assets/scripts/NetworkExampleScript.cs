using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections;
using Newtonsoft.Json;

/// <summary>
/// Example script that demonstrates how to use the SkaffaCityNetworkManager
/// to integrate web-based functionality into your game.
/// </summary>
public class NetworkExampleScript : MonoBehaviour
{
    [Header("UI Elements")]
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI balanceText;
    public Button refreshButton;
    public Button rewardButton;

    [Header("Settings")]
    public int rewardAmount = 50;

    // Reference to the network manager
    private SkaffaCityNetworkManager networkManager;
    
    // Player ID (should match the one used in your database)
    private string playerId;
    
    /// <summary>
    /// Listeners are attached once here, and the first balance fetch runs immediately.
    /// </summary>
    private void Start()
    {
        // Get the network manager instance
        networkManager = SkaffaCityNetworkManager.Instance;
        
        // Get the player ID from the player controller
        SkaffaTPSController player = FindObjectOfType<SkaffaTPSController>();
        if (player != null) {
            // The device identifier is used only when no SkaffaTPSController is found in the
            // scene.
            playerId = player.GetPlayerId();
        } else {
            // Fallback to device ID
            playerId = SystemInfo.deviceUniqueIdentifier;
        }
        
        // Set up button listeners
        if (refreshButton != null) {
            refreshButton.onClick.AddListener(RefreshBalance);
        }
        
        if (rewardButton != null) {
            rewardButton.onClick.AddListener(GiveReward);
        }
        
        // Initial balance check
        RefreshBalance();
    }
    
    /// <summary>
    /// Refreshes the player's balance from the server.
    /// </summary>
    public void RefreshBalance()
    {
        if (networkManager == null) {
            UpdateStatus("NetworkManager niet gevonden", Color.red);
            return;
        }
        
        UpdateStatus("Bezig met ophalen saldo...", Color.yellow);
        
        // The response is the raw body on success and an error text on failure.
        networkManager.GetBalance((success, response) => {
            if (success) {
                try {
                    // Parse the JSON response
                    var result = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(response);
                    
                    // A body of JSON "null" or one without "balance" counts as an invalid answer,
                    // not an exception.
                    if (result != null && result.ContainsKey("balance")) {
                        // Convert to int (or appropriate type based on your server response)
                        int balance = System.Convert.ToInt32(result["balance"]);
                        UpdateBalance(balance);
                        UpdateStatus("Saldo bijgewerkt", Color.green);
                    } else {
                        UpdateStatus("Ongeldig antwoord van server", Color.red);
                    }
                } catch (System.Exception e) {
                    UpdateStatus($"Fout bij verwerken response: {e.Message}", Color.red);
                    Debug.LogError($"[NetworkExample] Parse error: {e.Message}");
                }
            } else {
                // Only transport or server failures reach the local fallback; parse errors do not.
                UpdateStatus("Fout bij ophalen saldo", Color.red);
                Debug.LogError($"[NetworkExample] Failed to get balance: {response}");
                
                // Fallback to local database
                FallbackToLocalBalance();
            }
        });
    }
    
    /// <summary>
    /// Gives the player a reward of SKAFF currency.
    /// </summary>
    public void GiveReward()
    {
        if (networkManager == null) {
            UpdateStatus("NetworkManager niet gevonden", Color.red);
            return;
        }
        
        UpdateStatus($"Bezig met toekennen {rewardAmount} SKAFF...", Color.yellow);
        
        // The label string is passed through unchanged to ReceiveReward.
        networkManager.ReceiveReward(playerId, rewardAmount, "ui_reward_test", (success, response) => {
            if (success) {
                UpdateStatus($"{rewardAmount} SKAFF ontvangen!", Color.green);
                
                // Refresh balance after a short delay
                StartCoroutine(RefreshAfterDelay(0.5f));
            } else {
                // After the local reward, FallbackToLocalReward refreshes from the server again.
                // If that also fails, the local balance is shown.
                UpdateStatus("Fout bij toekennen beloning", Color.red);
                Debug.LogError($"[NetworkExample] Failed to give reward: {response}");
                
                // Fallback to local database
                FallbackToLocalReward();
            }
        });
    }
    
    private void UpdateStatus(string message, Color color)
    {
        if (statusText != null) {
            statusText.text = message;
            statusText.color = color;
        }
    }
    
    private void UpdateBalance(int amount)
    {
        if (balanceText != null) {
            balanceText.text = $"SKAFF Saldo: {amount}";
        }
    }
    
    private IEnumerator RefreshAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        RefreshBalance();
    }
    
    /// <summary>
    /// Fallback method when web API fails
    /// </summary>
    private void FallbackToLocalBalance()
    {
        // Without both singletons this returns silently, so the status stays on the error message
        // set above.
        if (PelderaMonoBehaviour.Instance == null || DatabaseManager.Instance == null) return;
        
        // The coroutine runs on PelderaMonoBehaviour, so its lifetime follows that object rather
        // than this one.
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(
                playerId,
                profile => {
                    UpdateBalance((int)profile.skaff);
                    UpdateStatus("Lokaal saldo opgehaald", Color.blue);
                },
                err => {
                    UpdateStatus("Kon geen saldo ophalen", Color.red);
                    Debug.LogError($"[NetworkExample] Local balance error: {err}");
                }
            )
        );
    }
    
    /// <summary>
    /// Fallback method when web API fails
    /// </summary>
    private void FallbackToLocalReward()
    {
        // Add to local database
        EconomyManager.AddSKAFF(playerId, rewardAmount);
        
        // Update UI
        UpdateStatus($"{rewardAmount} SKAFF lokaal toegevoegd", Color.blue);
        
        // Refresh balance
        StartCoroutine(RefreshAfterDelay(0.5f));
    }
}
