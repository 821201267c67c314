/*
 * Runs a hitscan player weapon. Each frame Update eases the shot spread back down and reads mouse
 * and R-key input. Shooting is blocked while reloading, inside a safe zone, or when the player's
 * faction does not match the weapon's. A shot passes through TryFireWeapon, which checks the clip
 * and the SKAFF balance, and then FireWeapon, which spends ammo, adds spread and effects, and
 * raycasts one bullet or several pellets from the main camera. Hits deal damage and may pay SKAFF
 * rewards, and the fields for spread, timing and ammo are shared between the input handler, the
 * firing chain and the reload and burst coroutines.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class PlayerWeapon : MonoBehaviour
{
    [Header("Weapon Settings")]
    public WeaponType weaponType = WeaponType.Pistol;
    public FiringMode firingMode = FiringMode.SemiAuto;
    public int damage = 10;
    public float fireRate = 0.2f;
    public int clipSize = 12;
    /// <summary>
    /// Rounds left in the clip. Start sets it to clipSize, so any value assigned in the Inspector
    /// is replaced.
    /// </summary>
    public int currentAmmo;
    public float reloadTime = 1.5f;
    public int burstCount = 3;
    public float burstInterval = 0.08f;
    /// <summary>
    /// Reserve ammo outside the clip. Reload draws from it and AddAmmo adds to it.
    /// </summary>
    public int maxAmmo = 120;
    public float maxRange = 100f;
    /// <summary>
    /// SKAFF taken from the shooter for each round that TryFireWeapon lets through. Zero turns off
    /// the balance check.
    /// </summary>
    public int skaffCost = 0;
    /// <summary>
    /// An empty string lets any faction fire. Otherwise the device's faction from FactionManager
    /// must equal this value exactly.
    /// </summary>
    public string requiredFaction = "";

    [Header("Spread")]
    public float baseSpread = 0.02f;
    public float aimSpread = 0.005f;
    public float movementSpreadMultiplier = 2f;
    public float maxSpread = 0.1f;
    public float spreadIncreasePerShot = 0.01f;
    /// <summary>
    /// Spread lost per second. Update uses it to lower currentSpread toward aimSpread or
    /// baseSpread.
    /// </summary>
    public float spreadRecoverySpeed = 0.05f;

    [Header("Recoil")]
    public float recoilAmount = 0.5f;
    public float recoilRecovery = 0.1f;
    public float recoilMaxAngle = 10f;
    public Vector2 recoilPattern = new Vector2(0.5f, 2f);

    [Header("References")]
    public SkaffaTPSController tpsController;
    public Transform muzzlePoint;
    public GameObject muzzleFlashPrefab;
    public GameObject bulletImpactPrefab;
    public GameObject shellEjectionPrefab;
    public Transform shellEjectionPoint;

    [Header("Audio")]
    public AudioClip[] fireSounds;
    public AudioClip reloadSound;
    public AudioClip emptySound;

    private bool isFiring = false;
    private bool isReloading = false;
    /// <summary>
    /// Time.time before which no new shot may start. FireWeapon pushes it forward by fireRate, and
    /// a failed attempt pushes it forward by 0.2 s.
    /// </summary>
    private float nextFireTime;
    private Vector3 recoilRotation = Vector3.zero;
    /// <summary>
    /// Live spread value. Shots raise it up to maxSpread and Update lowers it again, and
    /// GetRayWithSpread scales it further for movement and aiming.
    /// </summary>
    private float currentSpread;
    private AudioSource audioSource;
    private RaycastHit hit;
    private Ray ray;
    private GameObject impactEffect;
    private GameObject currentFlash;
    private GameObject shellInstance;
    private bool canShoot = true;
    /// <summary>
    /// True while a FireBurst coroutine is running, so a second click cannot start an overlapping
    /// burst.
    /// </summary>
    private bool isBursting = false;
    private int remainingBurst = 0;

    // Effects
    private const float SHELL_EJECTION_FORCE = 2f;
    private const float FLASH_DURATION = 0.05f;
    private int impactPoolIndex = 0;
    private GameObject[] impactPool;
    /// <summary>
    /// One running deactivation coroutine per pool slot, with the same index as impactPool. This
    /// lets a reused slot cancel its old timer.
    /// </summary>
    private Coroutine[] impactDeactivations = new Coroutine[MAX_IMPACT_POOL];
    private const int MAX_IMPACT_POOL = 20;
    private const int SHOTGUN_PELLETS = 8;
    private const float SHOTGUN_SPREAD = 0.1f;

    public enum WeaponType
    {
        Pistol,
        Rifle,
        Shotgun
    }

    public enum FiringMode
    {
        SemiAuto,
        FullAuto,
        Burst
    }

    void Start()
    {
        // A fallback AudioSource with 3D linear falloff is only added when GetComponent finds
        // none.
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1f;
            audioSource.maxDistance = 50f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
        }

        if (tpsController == null)
        {
            tpsController = GetComponentInParent<SkaffaTPSController>();
        }

        currentAmmo = clipSize;
        // Builds the pool once at startup, so impacts are reused instead of instantiated on every
        // hit.
        SetupImpactPool();
    }

    void SetupImpactPool()
    {
        // Without an impact prefab, impactPool stays null and ShowImpactEffect does nothing.
        if (bulletImpactPrefab != null)
        {
            impactPool = new GameObject[MAX_IMPACT_POOL];
            for (int i = 0; i < MAX_IMPACT_POOL; i++)
            {
                impactPool[i] = Instantiate(bulletImpactPrefab);
                impactPool[i].SetActive(false);
            }
        }
    }

    void Update()
    {
        // Update spread
        if (currentSpread > (tpsController != null && tpsController.IsAiming() ? aimSpread : baseSpread))
        {
            // The floor is aimSpread while aiming and baseSpread otherwise. For example, with
            // currentSpread at 0.05, baseSpread at 0.02, a speed of 0.05/s and a frame of 0.1 s,
            // the spread drops to 0.045, and it never goes below the floor.
            currentSpread = Mathf.Max(
                tpsController != null && tpsController.IsAiming() ? aimSpread : baseSpread,
                currentSpread - spreadRecoverySpeed * Time.deltaTime
            );
        }

        // Handle weapon input
        HandleWeaponInput();
    }

    void HandleWeaponInput()
    {
        // While the reload coroutine runs, all input is ignored, including another reload request.
        if (isReloading)
            return;

        // Block firing in SafeZone
        if (tpsController != null && tpsController.IsInSafeZone())
        {
            // A blocked shot only clicks on the press frame, so holding the button does not repeat
            // the sound.
            if (Input.GetMouseButtonDown(0) && audioSource != null && emptySound != null)
            {
                audioSource.PlayOneShot(emptySound); // Click sound
            }
            return;
        }

        // Faction restriction
        if (!string.IsNullOrEmpty(requiredFaction))
        {
            string myId = SystemInfo.deviceUniqueIdentifier;
            string myFaction = FactionManager.GetPlayerFaction(myId);
            if (myFaction != requiredFaction)
            {
                if (Input.GetMouseButtonDown(0) && audioSource != null && emptySound != null)
                {
                    audioSource.PlayOneShot(emptySound); // Click sound
                }
                return;
            }
        }

        // Reload
        if (Input.GetKeyDown(KeyCode.R) && currentAmmo < clipSize && maxAmmo > 0)
        {
            StartCoroutine(Reload());
            return;
        }

        // Firing
        switch (firingMode)
        {
            case FiringMode.SemiAuto:
                // Semi-auto reacts only to the press frame, so each shot needs a new click even
                // after fireRate has passed.
                if (Input.GetMouseButtonDown(0) && canShoot && Time.time >= nextFireTime)
                {
                    TryFireWeapon();
                }
                break;

            case FiringMode.FullAuto:
                // Full-auto polls the held button, so the shot rate is limited only by
                // nextFireTime.
                if (Input.GetMouseButton(0) && canShoot && Time.time >= nextFireTime)
                {
                    TryFireWeapon();
                }
                break;

            case FiringMode.Burst:
                // nextFireTime is checked only when the burst starts. Inside the burst, shots are
                // spaced by burstInterval instead.
                if (Input.GetMouseButtonDown(0) && canShoot && Time.time >= nextFireTime && !isBursting)
                {
                    StartCoroutine(FireBurst());
                }
                break;
        }
    }

    private void TryFireWeapon()
    {
        // An empty clip never triggers an automatic reload. The player gets a click and a 0.2 s
        // lockout instead.
        if (currentAmmo <= 0)
        {
            if (emptySound != null && audioSource != null)
            {
                audioSource.PlayOneShot(emptySound);
            }
            nextFireTime = Time.time + 0.2f;
            return;
        }

        // SKAFF Economy Deduction
        if (skaffCost > 0)
        {
            string myId = SystemInfo.deviceUniqueIdentifier;
            // The balance is checked before anything is spent. SKAFF is only subtracted for shots
            // that go on to FireWeapon, which always uses a round.
            if (!EconomyManager.HasEnoughSKAFF(myId, skaffCost))
            {
                // Not enough SKAFF, play empty click and prevent firing
                if (emptySound != null && audioSource != null)
                {
                    audioSource.PlayOneShot(emptySound);
                }
                nextFireTime = Time.time + 0.2f;
                return;
            }

            // Deduct SKAFF
            EconomyManager.SubtractSKAFF(myId, skaffCost);
        }

        FireWeapon();
    }

    private void FireWeapon()
    {
        // This is set before the effects, so the next shot is gated by fireRate however the
        // current shot turns out.
        nextFireTime = Time.time + fireRate;
        currentAmmo--;

        // Sound
        if (fireSounds != null && fireSounds.Length > 0 && audioSource != null)
        {
            AudioClip clip = fireSounds[Random.Range(0, fireSounds.Length)];
            audioSource.PlayOneShot(clip);
        }

        // Recoil
        if (tpsController != null)
        {
            tpsController.ApplyRecoil();
            // The camera shake scales with recoilAmount. The default of 0.5 gives a shake of 0.1.
            tpsController.ApplyShake(recoilAmount * 0.2f);
        }

        // Spread
        currentSpread = Mathf.Min(currentSpread + spreadIncreasePerShot, maxSpread);

        // Muzzle flash
        if (muzzleFlashPrefab != null && muzzlePoint != null)
        {
            ShowMuzzleFlash();
        }

        // Shell ejection
        if (shellEjectionPrefab != null && shellEjectionPoint != null)
        {
            EjectShell();
        }

        // Fire ray(s)
        if (weaponType == WeaponType.Shotgun)
        {
            FireShotgun();
        }
        else
        {
            FireBullet();
        }
    }

    private void FireBullet()
    {
        ray = GetRayWithSpread();
        // A miss within maxRange does nothing, so there is no damage and no impact effect.
        if (Physics.Raycast(ray, out hit, maxRange))
        {
            ProcessHit(hit.point, hit.normal, hit.collider);
        }
    }

    private void FireShotgun()
    {
        for (int i = 0; i < SHOTGUN_PELLETS; i++)
        {
            // Every pellet gets its own random direction, with SHOTGUN_SPREAD added on top of the
            // current spread.
            ray = GetRayWithSpread(SHOTGUN_SPREAD);
            if (Physics.Raycast(ray, out hit, maxRange))
            {
                // Integer division splits the damage across the pellets. For example, a damage of
                // 10 over 8 pellets gives 1 per pellet, and the remainder is lost.
                ProcessHit(hit.point, hit.normal, hit.collider, damage / SHOTGUN_PELLETS);
            }
        }
    }

    private void ProcessHit(Vector3 position, Vector3 normal, Collider hitCollider, int hitDamage = -1)
    {
        // A value of -1 means no explicit damage was given, so the weapon's full damage is used.
        if (hitDamage < 0) hitDamage = damage;

        // A headshot is a collider tagged PlayerHead, or one whose lowercased name contains either
        // of the two substrings.
        bool isHeadshot = hitCollider.CompareTag("PlayerHead") || hitCollider.name.ToLower().Contains("head") || hitCollider.name.ToLower().Contains("hoofd");
        if (isHeadshot)
        {
            // For example, 10 damage becomes 25 and 1 pellet damage becomes 3, after rounding 2.5.
            hitDamage = Mathf.RoundToInt(hitDamage * 2.5f);
        }

        // Check hit character
        SkaffaTPSController target = hitCollider.GetComponentInParent<SkaffaTPSController>();
        if (target != null)
        {
            // The device identifier is sent as the attacker id, and the same id is used for every
            // SKAFF reward below.
            target.ReceiveDamage(hitDamage, SystemInfo.deviceUniqueIdentifier);

            // Grant kill/damage SKAFF to shooter
            if (isHeadshot)
            {
                // A headshot always pays at least 2. For example, 25 damage gives 25/5 = 5 SKAFF.
                int reward = Mathf.Max(2, hitDamage / 5);
                EconomyManager.AddSKAFF(SystemInfo.deviceUniqueIdentifier, reward);

                // Aim shake on headshot kill/hit
                if (tpsController != null)
                {
                    tpsController.ApplyShake(0.2f);
                }
            }
            else if (Random.value < 0.1f)
            {
                // Body hit reward
                int reward = Mathf.Max(1, hitDamage / 10);
                // This is paid on only about 10% of body hits. For example, 10 damage gives max(1,
                // 1) = 1.
                EconomyManager.AddSKAFF(SystemInfo.deviceUniqueIdentifier, reward);
            }

            // If enemy, add bounty
            string targetId = target.GetPlayerId();
            // This bounty roll is separate from the hit rewards above, so an enemy headshot can
            // pay both.
            if (targetId != null && FactionManager.AreEnemies(SystemInfo.deviceUniqueIdentifier, targetId))
            {
                // Extra bounty chance
                if (Random.value < 0.25f)
                {
                    EconomyManager.AddSKAFF(SystemInfo.deviceUniqueIdentifier, 1);
                }
            }
        }

        // Impact
        ShowImpactEffect(position, normal, isHeadshot);
    }

    private Ray GetRayWithSpread(float additionalSpread = 0f)
    {
        float totalSpread = currentSpread + additionalSpread;
        // Moving faster than 0.1 units/s multiplies the spread. Aiming then halves it but keeps it
        // at least aimSpread. For example, a spread of 0.03 while moving becomes 0.06, and 0.03
        // once aiming as well.
        if (tpsController != null && tpsController.controller.velocity.magnitude > 0.1f)
        {
            totalSpread *= movementSpreadMultiplier;
        }
        if (tpsController != null && tpsController.IsAiming())
        {
            totalSpread = Mathf.Max(aimSpread, totalSpread * 0.5f);
        }

        Camera cam = Camera.main;
        Vector3 origin = cam.transform.position;
        Vector3 direction = cam.transform.forward;

        // Random offsets along the camera's up and right axes, followed by normalization, tilt the
        // forward ray inside a square cone of about ±totalSpread.
        direction += cam.transform.up * Random.Range(-totalSpread, totalSpread);
        direction += cam.transform.right * Random.Range(-totalSpread, totalSpread);
        direction.Normalize();

        return new Ray(origin, direction);
    }

    private void ShowMuzzleFlash()
    {
        // Only one flash exists at a time. A new shot destroys the previous flash before its timer
        // ends.
        if (currentFlash != null)
        {
            Destroy(currentFlash);
        }

        currentFlash = Instantiate(muzzleFlashPrefab, muzzlePoint.position, muzzlePoint.rotation);
        // The flash is parented to the muzzle so it follows the weapon during its short life.
        currentFlash.transform.parent = muzzlePoint;
        currentFlash.transform.Rotate(0, 0, Random.Range(0, 360));
        Destroy(currentFlash, FLASH_DURATION);
    }

    private void EjectShell()
    {
        shellInstance = Instantiate(shellEjectionPrefab, shellEjectionPoint.position, shellEjectionPoint.rotation);
        Rigidbody shellRb = shellInstance.GetComponent<Rigidbody>();
        if (shellRb != null)
        {
            // The impulse is mostly sideways along the ejection point's right axis, with half as
            // much upward, plus random jitter. Each shell is destroyed after 5 s.
            shellRb.AddForce(shellEjectionPoint.right * SHELL_EJECTION_FORCE + Vector3.up * SHELL_EJECTION_FORCE * 0.5f + Random.insideUnitSphere * 0.5f, ForceMode.Impulse);
            shellRb.AddTorque(Random.insideUnitSphere * 10, ForceMode.Impulse);
        }
        Destroy(shellInstance, 5f);
    }

    private void ShowImpactEffect(Vector3 position, Vector3 normal, bool isHeadshot = false)
    {
        if (impactPool != null && impactPool.Length > 0)
        {
            GameObject impact = impactPool[impactPoolIndex];
            int impactSlot = impactPoolIndex;
            // The pool is a ring. The 21st impact reuses slot 0 even if that effect is still
            // visible.
            impactPoolIndex = (impactPoolIndex + 1) % MAX_IMPACT_POOL;

            if (impact != null)
            {
                // The effect is moved 0.01 along the surface normal so it sits just off the
                // surface it hit.
                impact.transform.position = position + normal * 0.01f;
                impact.transform.rotation = Quaternion.LookRotation(normal);
                
                // Customize color for headshots
                if (isHeadshot)
                {
                    // Both branches set the scale and start colour every time, because pooled
                    // objects keep whatever the last hit set.
                    impact.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
                    ParticleSystem ps = impact.GetComponent<ParticleSystem>();
                    if (ps != null)
                    {
                        var main = ps.main;
                        main.startColor = new Color(1f, 0.2f, 0.2f); // Red blood splash
                    }
                }
                else
                {
                    impact.transform.localScale = Vector3.one;
                    ParticleSystem ps = impact.GetComponent<ParticleSystem>();
                    if (ps != null)
                    {
                        var main = ps.main;
                        main.startColor = Color.white; // White dust
                    }
                }

                impact.SetActive(true);
                
                // A reused impact gets its full time: the earlier deactivation stops
                if (impactDeactivations[impactSlot] != null) StopCoroutine(impactDeactivations[impactSlot]);
                impactDeactivations[impactSlot] = StartCoroutine(DeactivateAfterDelay(impact, 2f));
            }
        }
    }

    private System.Collections.IEnumerator DeactivateAfterDelay(GameObject obj, float delay)
    {
        yield return new WaitForSeconds(delay);
        // This only deactivates the object and never destroys it, so pool slots stay usable.
        obj.SetActive(false);
    }

    private System.Collections.IEnumerator Reload()
    {
        // With no reserve ammo the coroutine ends at once, so isReloading is never set.
        if (maxAmmo <= 0) yield break;

        isReloading = true;

        if (reloadSound != null && audioSource != null)
        {
            audioSource.PlayOneShot(reloadSound);
        }

        yield return new WaitForSeconds(reloadTime);

        // This takes the missing rounds or what the reserve holds, whichever is smaller. For
        // example, with a clip size of 12, 4 loaded and 5 in reserve, 5 are loaded, giving 9 in
        // the clip and 0 in reserve.
        int ammoToReload = Mathf.Min(clipSize - currentAmmo, maxAmmo);
        currentAmmo += ammoToReload;
        maxAmmo -= ammoToReload;

        isReloading = false;
    }

    private System.Collections.IEnumerator FireBurst()
    {
        isBursting = true;
        remainingBurst = burstCount;

        // The burst stops early if the clip runs dry or shooting is disabled. A shot that
        // TryFireWeapon refuses still uses up one burst count.
        while (remainingBurst > 0 && currentAmmo > 0 && canShoot)
        {
            TryFireWeapon();
            remainingBurst--;

            if (remainingBurst > 0)
                yield return new WaitForSeconds(burstInterval);
        }

        isBursting = false;
    }

    public void AddAmmo(int amount)
    {
        // This only raises the reserve. The clip fills on the next reload.
        maxAmmo += amount;
    }

    public void SetCanShoot(bool value)
    {
        // When false, every firing mode is blocked and a running burst stops before its next shot.
        canShoot = value;
    }
}
