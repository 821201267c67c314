/*
 * Tracks a player's health and persists each change. Start loads the stored value from
 * DatabaseManager, and TakeDamage, Heal and ResetHealth each change the value locally first and
 * then push it to the network manager. The local database is written only when the server call
 * fails or no network manager exists. SetHealthFromNetwork overwrites the value directly without
 * any sync.
 */
using UnityEngine;

/// <summary>
/// Beheert health, damage en dood met DB + central server sync
/// </summary>
[RequireComponent(typeof(SkaffaTPSController))]
public class Health : MonoBehaviour
{
    public int MaxHealth = 100;
    public int CurrentHealth { get; private set; }

    private SkaffaTPSController controller;
    private string playerId;
    private SkaffaCityNetworkManager networkManager;

    public void SetHealthFromNetwork(int newHealth)
    {
        // Neither clamped to 0..MaxHealth nor synced, and it does not trigger death even at zero.
        CurrentHealth = newHealth;
    }

    void Awake()
    {
        controller = GetComponent<SkaffaTPSController>();
        // The device identifier serves as the player id for every sync and database call in this
        // component.
        playerId = SystemInfo.deviceUniqueIdentifier;
        networkManager = SkaffaCityNetworkManager.Instance;
    }

    void Start()
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(
                playerId, 
                profile => { 
                    // Until this callback runs, CurrentHealth keeps its default of 0. The stored
                    // value is clamped, so a stored 150 with MaxHealth 100 loads as 100.
                    CurrentHealth = Mathf.Clamp(profile.health, 0, MaxHealth); 
                }, 
                err => Debug.LogError("[Health] Load error: " + err)
            )
        );
    }

    /// <summary>
    /// Neem schade, sync naar central server + local DB
    /// </summary>
    public void TakeDamage(int amount, string attackerId = null)
    {
        // Zero or negative damage is ignored rather than treated as healing.
        if (amount <= 0) return;

        // Floored at zero. For example, 30 health taking 50 damage gives 0.
        CurrentHealth = Mathf.Max(CurrentHealth - amount, 0);

        // Sync via network manager indien beschikbaar
        if (networkManager != null)
        {
            // The server call is asynchronous; the local DB is written only from its failure
            // callback.
            networkManager.UpdatePlayerAttributes(
                playerId, 
                CurrentHealth, 
                controller.GetFactionId(), 
                (success, response) => {
                    if (!success) {
                        Debug.LogError($"[Health] Server sync FAILED: {response}");
                        // Fallback to local DB
                        SyncHealthToLocalDB();
                    }
                }
            );
        }
        else
        {
            // Fallback to local DB only
            SyncHealthToLocalDB();
        }

        // Checked right away, without waiting for the sync result, so death happens even if both
        // syncs fail.
        if (CurrentHealth <= 0)
            controller.OnDeath(attackerId);
    }
    
    /// <summary>
    /// Sync health naar lokale database
    /// </summary>
    private void SyncHealthToLocalDB()
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.UpdateHealth(
                playerId,
                CurrentHealth,
                () => Debug.Log("[Health] Local DB sync OK"),
                err => Debug.LogError($"[Health] Local DB sync FAILED: {err}")
            )
        );
    }

    /// <summary>
    /// Genezen en sync met server/DB
    /// </summary>
    public void Heal(int amount)
    {
        if (amount <= 0) return;

        // Capped at MaxHealth. For example, 90 health healed by 25 gives 100.
        CurrentHealth = Mathf.Min(CurrentHealth + amount, MaxHealth);

        if (networkManager != null)
        {
            networkManager.UpdatePlayerAttributes(
                playerId, 
                CurrentHealth, 
                controller.GetFactionId(), 
                (success, response) => {
                    if (!success) {
                        Debug.LogError($"[Health] Heal server sync FAILED: {response}");
                        SyncHealToLocalDB();
                    }
                }
            );
        }
        else
        {
            SyncHealToLocalDB();
        }
    }
    
    private void SyncHealToLocalDB()
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.UpdateHealth(
                playerId,
                CurrentHealth,
                () => Debug.Log("[Health] Heal local DB sync OK"),
                err => Debug.LogError($"[Health] Heal local DB sync FAILED: {err}")
            )
        );
    }

    /// <summary>
    /// Stel health terug naar maximaal en sync
    /// </summary>
    public void ResetHealth()
    {
        // Restores full health without checking whether the player was dead.
        CurrentHealth = MaxHealth;
        
        if (networkManager != null)
        {
            networkManager.UpdatePlayerAttributes(
                playerId, 
                CurrentHealth, 
                controller.GetFactionId(), 
                (success, response) => {
                    if (!success) {
                        Debug.LogError($"[Health] Reset server sync FAILED: {response}");
                        SyncResetToLocalDB();
                    }
                }
            );
        }
        else
        {
            SyncResetToLocalDB();
        }
    }
    
    private void SyncResetToLocalDB()
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.UpdateHealth(
                playerId,
                CurrentHealth,
                () => Debug.Log("[Health] Reset local DB sync OK"),
                err => Debug.LogError($"[Health] Reset local DB sync FAILED: {err}")
            )
        );
    }
}

[System.Serializable]
public class PlayerProfile
{
    public string playerId;
    /// <summary>
    /// PlayerProfile is the record DatabaseManager passes to Start's callback, and only health is
    /// read from it in this component.
    /// </summary>
    public int factionId;
    public long skaff;
    public int health;
    public int level;
    public int xp;
    public string username;
    public string lastOvenReset;
}
