using UnityEngine;
using TMPro;

/// <summary>
/// Remote player view. Network updates only set targets, and Update eases the transform toward
/// them.
/// </summary>
public class NetworkPlayer : MonoBehaviour
{
    // Voor latere referentie
    public int factionId = -1; // -1 betekent geen faction/neutral
    
    private bool isInitialized = false;
    
    [Header("Network Player Info")]
    public string playerId;
    public string username;
    
    [Header("Visual Elements")]
    public GameObject playerModel;
    public TextMesh usernameText;
    public GameObject healthBar;
    
    private Vector3 targetPosition;
    private Quaternion targetRotation;
    private int currentHealth;
    private int maxHealth;
    
    private NetworkSyncManager syncManager;
    
    /// <summary>
    /// Initialize network player with factions
    /// </summary>
    public void Initialize(string id, string name, int faction)
    {
        playerId = id;
        username = name;
        
        // Factie opslaan
        factionId = faction;
        // playerId is assigned before this call because FactionManager registers the faction under
        // it.
        FactionManager.SetFaction(playerId, faction);
        
        // Set username display
        if (usernameText != null)
        {
            usernameText.text = username;
        }
        
        // Update health bar weergave
        UpdateHealthBar();
        
        // Update faction visuele status
        UpdateFactionVisuals();
    }
    
    /// <summary>
    /// Initialize network player for spawning - called by NetworkSyncManager with position data
    /// </summary>
    public void Initialize(string id, string name, Vector3 position, Quaternion rotation, int health, int maxHealth, int faction)
    {
        // The short overload runs first. The health bar is then redrawn once health and maxHealth
        // hold real values.
        Initialize(id, name, faction);
        
        // Position
        targetPosition = position;
        targetRotation = rotation;
        // The transform is set directly so a new player does not glide in from its prefab
        // position.
        transform.position = position;
        transform.rotation = rotation;
        
        // Health
        currentHealth = health;
        this.maxHealth = maxHealth;
        UpdateHealthBar();
    }
    
    void Start()
    {
        syncManager = FindObjectOfType<NetworkSyncManager>();
        isInitialized = true;
    }
    
    void Update()
    {
        // Smooth interpolation voor positie/rotatie
        transform.position = Vector3.Lerp(transform.position, targetPosition, 0.2f);
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, 0.1f);
        
        // Check of deze speler een vijand is van de lokale speler
        if (isInitialized && syncManager != null)
        {
            CheckFactionRelationship();
        }
    }
        
    /// <summary>
    /// Update positie van network player met interpolatie
    /// </summary>
    public void UpdatePosition(Vector3 newPosition, Quaternion newRotation, float interpolationFactor)
    {
        // Only the targets change here. Update does the actual movement.
        targetPosition = newPosition;
        targetRotation = newRotation;
    }
    
    /// <summary>
    /// Update health display
    /// </summary>
    public void UpdateHealth(int health, int maxHealth)
    {
        currentHealth = health;
        this.maxHealth = maxHealth;
        UpdateHealthBar();
    }
    
    /// <summary>
    /// Update faction display/color
    /// </summary>
    public void UpdateFaction(int newFactionId)
    {
        // An unchanged faction triggers no re-registration and no recolour.
        if (factionId != newFactionId)
        {
            factionId = newFactionId;
            FactionManager.SetFaction(playerId, newFactionId);
            UpdateFactionVisuals();
        }
    }
    
    private void UpdateHealthBar()
    {
        if (healthBar == null) return;
        
        // For example, 75 out of 100 gives 0.75. The fill is scaled to 0.75 in x, its colour sits
        // 75% of the way from red to green, and the bar is hidden at full health.
        float healthPercent = (float)currentHealth / maxHealth;
        Transform healthBarFill = healthBar.transform.Find("Fill");
        
        if (healthBarFill != null)
        {
            Vector3 scale = healthBarFill.localScale;
            scale.x = healthPercent;
            healthBarFill.localScale = scale;
        }
        
        if (healthBarFill != null && healthBarFill.GetComponent<Renderer>() != null)
        {
            Color barColor = Color.Lerp(Color.red, Color.green, healthPercent);
            healthBarFill.GetComponent<Renderer>().material.color = barColor;
        }
        
        // Show health bar only if damaged
        healthBar.SetActive(healthPercent < 1.0f);
    }
    
    private void UpdateFactionVisuals()
    {
        if (playerModel == null) return;
        
        Renderer[] renderers = playerModel.GetComponentsInChildren<Renderer>();
        
        // Wijzig de kleur van de model om factie te representeren
        Color factionColor = GetFactionColor(factionId);
        
        foreach (var renderer in renderers)
        {
            // Alleen wijzigen voor de color element
            if (renderer.gameObject.CompareTag("FactionColored"))
            {
                for (int i = 0; i < renderer.materials.Length; i++)
                {
                    if (renderer.materials[i].HasProperty("_Color"))
                    {
                        renderer.materials[i].color = factionColor;
                    }
                }
            }
        }
        
        // Update ook de username kleur
        if (usernameText != null)
        {
            usernameText.color = factionColor;
        }
    }
    
    private Color GetFactionColor(int factionId)
    {
        // Verschillende facties kleuren
        switch (factionId)
        {
            case 0: // Neutraal/Solo
                return new Color(0.7f, 0.7f, 0.7f); // Grijs
            case 1: // Factie 1
                return new Color(1f, 0.2f, 0.2f); // Rood
            case 2: // Factie 2
                return new Color(0.2f, 0.4f, 1f); // Blauw
            case 3: // Factie 3
                return new Color(0.1f, 0.8f, 0.1f); // Groen
            case 4: // Factie 4
                return new Color(0.9f, 0.9f, 0.1f); // Geel
            // Unknown ids, including -1 for no faction, show as white.
            default:
                return Color.white;
        }
    }
    
    private void CheckFactionRelationship()
    {
        // This runs every frame once the sync manager knows the local player id. For an enemy, red
        // overrides the faction colour that UpdateFactionVisuals set on the name.
        if (string.IsNullOrEmpty(syncManager.localPlayerId)) return;
        
        // Controleer of deze speler een vijand is
        bool isEnemy = FactionManager.AreEnemies(playerId, syncManager.localPlayerId);
        
        // Geef visuele feedback als deze speler een vijand is
        if (usernameText != null)
        {
            Color factionColor = GetFactionColor(factionId);
            usernameText.color = isEnemy ? Color.red : factionColor;
        }
    }
}
