/*
 * Lets the player choose a faction from a row of buttons, where a button's index is its faction id
 * and also indexes the name and colour tables. At start it reads the current id from the player
 * controller in the scene, highlights the matching button, and wires each button to SelectFaction
 * with its own index. Selecting stores the id locally and on the controller and redraws the
 * highlights. It then asks the network manager singleton to join that faction and reports the
 * callback's result in a status line that fades out after a delay.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

/// <summary>
/// UI component for faction selection in the main menu
/// </summary>
public class FactionSelectionUI : MonoBehaviour
{
    [Header("UI References")]
    public Button[] factionButtons;
    public TextMeshProUGUI currentFactionText;
    public TextMeshProUGUI statusText;

    [Header("Faction Info")]
    public string[] factionNames = {
        "Naamloos",
        "Revolutionairen",
        "Stadsraad",
        "Bandieten",
        "Handelsgilde"
    };
    
    public Color[] factionColors = {
        Color.gray,       // Naamloos
        Color.red,        // Revolutionairen
        Color.blue,       // Stadsraad
        Color.green,      // Bandieten
        Color.yellow      // Handelsgilde
    };

    // References
    private SkaffaCityNetworkManager networkManager;
    private SkaffaTPSController playerController;
    /// <summary>
    /// Defaults to 0, the first entry, until the controller supplies its id.
    /// </summary>
    private int currentFactionId = 0;

    private void Start()
    {
        // Get references
        networkManager = SkaffaCityNetworkManager.Instance;
        playerController = FindObjectOfType<SkaffaTPSController>();

        // Initialize UI
        if (playerController != null)
        {
            // Without a controller nothing is highlighted at start, and SelectFaction later
            // returns early.
            currentFactionId = playerController.GetFactionId();
            UpdateUI();
        }
        
        // Setup button listeners
        for (int i = 0; i < factionButtons.Length; i++)
        {
            // Each lambda captures its own copy. Capturing i instead would give every button the
            // value factionButtons.Length once the loop ends.
            int factionId = i; // Local copy for closure
            if (factionButtons[i] != null)
            {
                factionButtons[i].onClick.AddListener(() => SelectFaction(factionId));
            }
        }
    }
    
    public void SelectFaction(int factionId)
    {
        if (playerController == null)
        {
            Debug.LogError("[FactionUI] Player controller not found");
            return;
        }
        
        // Update faction
        currentFactionId = factionId;
        // The local id and the controller change before the network call. The failure branch only
        // shows a message and does not restore the previous id.
        playerController.SetFactionId(factionId);
        UpdateUI();
        
        // Update NetworkManager if available
        if (networkManager != null)
        {
            string playerId = playerController.GetPlayerId();
            // The callback receives a success flag and a response. factionId is captured so the
            // message names the faction that was requested.
            networkManager.JoinFaction(playerId, factionId, (success, response) => {
                if (success)
                {
                    ShowStatus($"Factie bijgewerkt: {factionNames[factionId]}", Color.green);
                }
                else
                {
                    ShowStatus($"Fout bij bijwerken factie", Color.red);
                    Debug.LogError($"[FactionUI] Failed to update faction: {response}");
                }
            });
        }
        else
        {
            Debug.LogError("[FactionUI] NetworkManager not found");
        }
    }

    private void UpdateUI()
    {
        // Update current faction text
        if (currentFactionText != null && currentFactionId >= 0 && currentFactionId < factionNames.Length)
        {
            currentFactionText.text = $"Huidige Factie: {factionNames[currentFactionId]}";
            currentFactionText.color = factionColors[currentFactionId];
        }
        
        // Update button highlights
        for (int i = 0; i < factionButtons.Length; i++)
        {
            if (factionButtons[i] != null)
            {
                bool isSelected = (i == currentFactionId);
                
                // Visual feedback - highlight current faction
                ColorBlock colors = factionButtons[i].colors;
                // Only alpha separates the states: a selected red button gets (1, 0, 0, 0.8), an
                // unselected one (1, 0, 0, 0.3).
                colors.normalColor = isSelected 
                    ? new Color(factionColors[i].r, factionColors[i].g, factionColors[i].b, 0.8f)
                    : new Color(factionColors[i].r, factionColors[i].g, factionColors[i].b, 0.3f);
                factionButtons[i].colors = colors;
                
                // Add indicator if available
                Transform indicator = factionButtons[i].transform.Find("SelectionIndicator");
                if (indicator != null)
                {
                    indicator.gameObject.SetActive(isSelected);
                }
            }
        }
    }

    private void ShowStatus(string message, Color color)
    {
        if (statusText != null)
        {
            statusText.text = message;
            statusText.color = color;
            
            // Cancels a pending hide or fade, so a new message always gets the full 3 seconds; it
            // stops every coroutine on this component.
            StopAllCoroutines();
            StartCoroutine(HideStatusAfterDelay(3.0f));
        }
    }

    private IEnumerator HideStatusAfterDelay(float delay)
    {
        // WaitForSeconds and Time.deltaTime use scaled time, so with timeScale at 0 both the wait
        // and the fade stall.
        yield return new WaitForSeconds(delay);
        
        if (statusText != null)
        {
            // Fade out status text
            float alpha = 1f;
            Color origColor = statusText.color;
            
            // Alpha drops by deltaTime from 1, so the fade lasts about one second (roughly 60
            // frames at 60 fps), whatever alpha the colour had.
            while (alpha > 0)
            {
                alpha -= Time.deltaTime;
                statusText.color = new Color(origColor.r, origColor.g, origColor.b, alpha);
                yield return null;
            }
            
            // The colour stays transparent after this; the next ShowStatus sets a fresh colour
            // with its own alpha.
            statusText.text = "";
        }
    }
    
    public string GetFactionName(int factionId)
    {
        if (factionId >= 0 && factionId < factionNames.Length)
        {
            return factionNames[factionId];
        }
        // Returned for any id outside the name table, including negative ids.
        return "Onbekend";
    }
    
    public Color GetFactionColor(int factionId) 
    {
        if (factionId >= 0 && factionId < factionColors.Length)
        {
            return factionColors[factionId];
        }
        // White is returned when the id has no colour entry.
        return Color.white;
    }
}
