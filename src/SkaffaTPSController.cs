/*
 * Drives a networked third-person player: each frame Update reads mouse and key input, moves the
 * CharacterController with gravity and jumping, and periodically pushes position and attributes to
 * the server, while LateUpdate places the main camera behind the target with smoothing, obstacle
 * push-back and recoil, shake and lean effects. Yaw and pitch are the shared state between the two
 * phases: HandleCameraInput accumulates them in Update and UpdateCamera turns them into the camera
 * pose afterwards. Start registers with the network manager, and server sync runs only after that
 * asynchronous registration has reported success. Damage is gated by safe zone and faction, and
 * death applies a reward and a balance penalty through the server or local fallbacks before
 * respawning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Make sure the object has a CharacterController component
[RequireComponent(typeof(CharacterController))]
[RequireComponent(typeof(Health))]
public class SkaffaTPSController : MonoBehaviour
{
    /// <summary>
    /// Falls back to this object's transform in Awake when left empty; its position is the pivot
    /// for both the camera offset and the collision cast.
    /// </summary>
    [Header("Camera Target")]
    [Tooltip("Het object dat de camera moet volgen (meestal de speler root)")]
    public Transform cameraTarget;

    [Header("Camera Effects")]
    [Tooltip("Camera spring force voor bewegingseffecten.")]
    public float springForce = 10f;
    
    /// <summary>
    /// Each ApplyRecoil adds recoilAmount × maxRecoilAngle degrees: with the defaults 0.5 × 2 gives
    /// 1 degree per shot, so two shots reach the 2-degree cap.
    /// </summary>
    [Tooltip("Hoe sterk de recoil effect is.")]
    [Range(0f, 1f)]
    public float recoilAmount = 0.5f;
    
    [Tooltip("Maximale hoek voor camera recoil (graden).")]
    public float maxRecoilAngle = 2f;
    
    /// <summary>
    /// Recovery is linear in degrees per second: at 5, a full 2-degree kick returns to zero in 0.4
    /// s.
    /// </summary>
    [Tooltip("Hoe snel de recoil terugkeert naar normaal.")]
    public float recoilRecoverySpeed = 5f;
    
    [Tooltip("Maximale intensiteit van camera shake.")]
    public float maxShakeIntensity = 0.5f;
    
    /// <summary>
    /// Intensity falls linearly by this many units per second, so a full 0.5 shake lasts about 0.17
    /// s at the default of 3.
    /// </summary>
    [Tooltip("Hoe snel camera shake vermindert.")]
    public float shakeDecaySpeed = 3f;
    
    /// <summary>
    /// Written by SetLean together with targetLean; the camera roll follows targetLean, not this
    /// field.
    /// </summary>
    [Tooltip("Huidige lean hoek (-maxLeanAngle tot +maxLeanAngle).")]
    public float leanAngle = 0f;
    
    [Tooltip("Maximale lean hoek (graden).")]
    public float maxLeanAngle = 15f;
    
    [Tooltip("Hoe snel de camera leant.")]
    public float leanSpeed = 5f;

    /// <summary>
    /// Rotated by both yaw and pitch before being added to the target position, so the camera
    /// orbits the target on a sphere rather than staying at a fixed height.
    /// </summary>
    [Header("Offset & Distance")]
    [Tooltip("Lokale offset t.o.v. de target (bijv. (0,2,-4)).")]
    public Vector3 followOffset = new Vector3(0f, 2f, -4f);
    
    /// <summary>
    /// Applied only when the sphere-cast hits; it floors the pulled-in distance, which is measured
    /// from the cast start above the target.
    /// </summary>
    [Tooltip("Minimale afstand van de camera tot de target (collision-push-back).")]
    public float minDistance = 0.5f;
    
    [Tooltip("Maximale afstand (normale afstand wanneer er geen obstakel is).")]
    public float maxDistance = 4f;

    [Header("Aiming (TPS)")]
    [Tooltip("Activeer aiming mode met rechter muisknop.")]
    public bool enableAiming = true;
    
    /// <summary>
    /// Replaces followOffset while aiming; crosshairOffset is added on top, so with the defaults
    /// the effective local offset is (1.0, 1.7, -2.2).
    /// </summary>
    [Tooltip("Offset tijdens aim mode (dichterbij, meer over schouder)")]
    public Vector3 aimOffset = new Vector3(0.5f, 1.7f, -2.2f);
    
    /// <summary>
    /// Replaces mouseSensitivity while aiming, so at 0.5 the same mouse motion turns half as far.
    /// </summary>
    [Tooltip("Gevoeligheid tijdens aim mode.")]
    public float aimSensitivity = 0.5f;
    
    [Tooltip("Smoothing tijdens aim mode.")]
    [Range(0f, 1f)]
    public float aimPositionSmooth = 0.06f;
    
    [Tooltip("Crosshair offset (hoeveel camera uit het midden staat bij aim)")]
    public Vector3 crosshairOffset = new Vector3(0.5f, 0f, 0f);

    /// <summary>
    /// Multiplies the Mouse X/Y axis values, which are then added directly to yaw and pitch as
    /// degrees.
    /// </summary>
    [Header("Rotation")]
    [Tooltip("Hoe snel de camera draait (graden per pixel of per joystick-unit).")]
    public float mouseSensitivity = 1f;
    
    /// <summary>
    /// Mouse Y is subtracted from pitch and a positive Euler x tilts the view down, so minPitch
    /// bounds looking up and maxPitch bounds looking down.
    /// </summary>
    [Tooltip("Verticale kijkhoek begrenzen (in graden).")]
    public float minPitch = -30f;
    
    [Tooltip("Verticale kijkhoek begrenzen (in graden).")]
    public float maxPitch = 45f;

    /// <summary>
    /// positionSmooth and aimPositionSmooth are passed to Vector3.SmoothDamp as a smooth time in
    /// seconds, not a blend fraction, so larger values give a slower follow.
    /// </summary>
    [Header("Smoothing")]
    [Tooltip("Hoe snel de positie naar de gewenste positie interpoleert.")]
    [Range(0f, 1f)]
    public float positionSmooth = 0.1f;
    
    /// <summary>
    /// Used as the blend fraction per 1/60 s toward the target rotation; UpdateCamera rescales it
    /// by the real frame time.
    /// </summary>
    [Tooltip("Hoe snel de rotatie naar de gewenste rotatie interpoleert.")]
    [Range(0f, 1f)]
    public float rotationSmooth = 0.08f;

    [Header("Collision")]
    [Tooltip("Schakel collision-avoidance in (sphere-cast).")]
    public bool enableCollision = true;
    
    /// <summary>
    /// Subtracted from the hit distance so the sphere's surface, not its centre, stops at the
    /// obstacle.
    /// </summary>
    [Tooltip("Straal van de sphere-cast (hoe dik de camera is).")]
    public float collisionRadius = 0.2f;
    
    /// <summary>
    /// ~0 sets every bit, so by default all layers block the camera; trigger colliders are ignored
    /// by the cast regardless of this mask.
    /// </summary>
    [Tooltip("Layers die als obstakel gelden (bijv. Default, Environment).")]
    public LayerMask collisionMask = ~0;

    /// <summary>
    /// Layers whose colliders, triggers included, mark a safe zone; with no layers set,
    /// IsInSafeZone finds nothing and returns false.
    /// </summary>
    [Header("Safe-zone")]
    public LayerMask safeZoneMask;

    /// <summary>
    /// Respawn picks one at random; an empty or unset array makes Respawn log an error and leave
    /// the player where it is.
    /// </summary>
    [Header("Respawn")]
    public Transform[] spawnPoints;

    // Interne hoeken
    private float yaw;
    /// <summary>
    /// Yaw grows without bound as the mouse turns and Quaternion.Euler wraps it, so only pitch
    /// needs clamping.
    /// </summary>
    private float pitch;
    /// <summary>
    /// Written in LateUpdate and read by HandleCameraInput in the next Update, so the sensitivity
    /// switch follows the right mouse button one frame late.
    /// </summary>
    private bool isAiming = false;
    
    // Camera velocity for physics-based smoothing
    private Vector3 cameraVelocity = Vector3.zero;
    
    // Camera component
    private Camera mainCamera;
    /// <summary>
    /// Degrees subtracted from pitch when building the camera rotation, so recoil tilts the view
    /// upward before decaying back to zero.
    /// </summary>
    private float currentRecoil = 0f;
    /// <summary>
    /// Random offset redrawn every frame while shakeIntensity is above zero, added on top of the
    /// damped camera position.
    /// </summary>
    private Vector3 currentShake = Vector3.zero;
    private float currentLean = 0f;
    /// <summary>
    /// currentLean moves toward targetLean at leanSpeed degrees per second and becomes the camera's
    /// roll angle.
    /// </summary>
    private float targetLean = 0f;
    private float shakeIntensity = 0f;

    /* ---------- movement extra's ---------- */
    public CharacterController controller;  // assign in Inspector or grab in Awake()
    /// <summary>
    /// Only its y component is changed, by jumps, gravity and the ground-stick; horizontal motion
    /// goes through a separate controller.Move in HandleMovement, and Respawn zeroes the whole
    /// vector.
    /// </summary>
    private Vector3 velocity;
    [Header("Movement")]
    public float walkSpeed = 4f;
    /// <summary>
    /// Chosen over walkSpeed while Left Shift is held.
    /// </summary>
    public float runSpeed = 7f;
    /// <summary>
    /// Approximate time for the body yaw to catch up with the input direction through
    /// SmoothDampAngle.
    /// </summary>
    public float turnSmoothTime = 0.1f;
    public float gravity = -9.81f;
    /// <summary>
    /// Converted to a launch speed in HandleJump: with 1.6 and gravity -9.81, sqrt(1.6 × 2 × 9.81)
    /// ≈ 5.6 m/s.
    /// </summary>
    public float jumpHeight = 1.6f;
    private bool isGrounded;
    public float safeZoneCheckRadius = 0.5f;
    /// <summary>
    /// Share of the SKAFF balance taken on death, rounded up: 10 on a balance of 255 gives 25.5, so
    /// 26.
    /// </summary>
    public int deathPenaltyPercent = 10;

    /* ---------- networking extra's ---------- */
    private string playerId;
    /// <summary>
    /// Set in Awake from the device identifier; changing it later does not re-register, and each
    /// sync call sends whatever value it holds at that moment.
    /// </summary>
    public string PlayerId { get => playerId; set => playerId = value; }
    private Health healthComponent;
    
    /// <summary>
    /// Compared with Time.time in Update, so a sync fires on the first frame where strictly more
    /// than this many seconds have passed since the last one.
    /// </summary>
    [Header("Networking")]
    [Tooltip("Hoe vaak de positie naar de server wordt gesynchroniseerd (in seconden)")]
    public float positionSyncInterval = 0.5f;
    
    [Tooltip("Hoe vaak health en andere attributen naar de server worden gesynchroniseerd (in seconden)")]
    public float attributeSyncInterval = 2f;
    
    [Tooltip("Gebruikersnaam die zichtbaar is voor andere spelers")]
    public string username = "Speler";
    
    [Tooltip("Factie ID (0=Naamloos, 1=Revolutionairen, 2=Stadsraad, 3=Bandieten, 4=Handelsgilde)")]
    public int factionId = 0;
    /// <summary>
    /// String view of factionId; int.TryParse writes 0 to factionId when the text is not a number,
    /// so bad input resets the faction to 0. Unlike SetFactionId, it does not notify FactionManager
    /// or the server.
    /// </summary>
    public string FactionId { get => factionId.ToString(); set => int.TryParse(value, out factionId); }
    
    /* ---------- housekeeping ---------- */
    private float lastPositionSyncTime = 0f;
    /// <summary>
    /// Both timers start at 0, so the first position sync comes once Time.time passes
    /// positionSyncInterval.
    /// </summary>
    private float lastAttributeSyncTime = 0f;
    /// <summary>
    /// Becomes true only inside the registration success callback; until then both sync methods and
    /// the server steps in Respawn and SetFactionId do nothing.
    /// </summary>
    private bool isPlayerRegistered = false;
    
    // Network manager reference
    private SkaffaCityNetworkManager networkManager;
    
    private const string ENVIRONMENT_TAG = "Environment";
    /// <summary>
    /// Shared by three checks: the camera cast starts this far above the target, GroundCheck uses
    /// it as its sphere radius, and IsObstructed adds it to the capsule-cast length.
    /// </summary>
    private const float OBSTACLE_CHECK_DISTANCE = 0.2f;

    /// <summary>
    /// Velocity state owned by SmoothDampAngle; it must persist between frames for the turn to ease
    /// instead of snapping.
    /// </summary>
    private float turnSmoothVelocity;

    /// <summary>
    /// Caches components and singletons, and seeds yaw and pitch from the camera's current
    /// orientation so the first LateUpdate does not swing it to yaw 0. The network manager instance
    /// is read only here, so if it is null now the controller stays in local mode for its lifetime.
    /// </summary>
    void Awake()
    {
        controller = GetComponent<CharacterController>();
        healthComponent = GetComponent<Health>();
        playerId = SystemInfo.deviceUniqueIdentifier;  // Gebruik hardware ID
        username = PlayerPrefs.GetString("SavedUsername", username);  // Ingelogde naam, anders "Speler"
        
        // Get network manager reference
        networkManager = SkaffaCityNetworkManager.Instance;

        // Get main camera
        mainCamera = Camera.main;
        if (mainCamera == null)
        {
            Debug.LogError("[TPS] Geen Camera met tag MainCamera gevonden!");
        }

        // If cameraTarget isn't set, default to this transform
        if (cameraTarget == null)
            cameraTarget = transform;
            
        // Initial camera rotation
        if (mainCamera != null && cameraTarget != null)
        {
            // eulerAngles.x comes back in the 0–360 range, so a camera tilted slightly upward
            // reads near 360 and is clamped to maxPitch by the first HandleCameraInput.
            Vector3 angles = mainCamera.transform.eulerAngles;
            yaw = angles.y;
            pitch = angles.x;
        }
    }

    /// <summary>
    /// Registration waits until Start so Awake has already resolved the network manager, the health
    /// component and the player ID it sends.
    /// </summary>
    void Start()
    {
        // Registreer de speler bij de server bij het starten
        RegisterPlayerWithServer();
    }

    /// <summary>
    /// The order matters: GroundCheck resets the downward speed before HandleJump may overwrite it,
    /// and ApplyGravity runs last so a jump started this frame is already applied by the same
    /// controller.Move.
    /// </summary>
    void Update()
    {
        // Camera Input
        HandleCameraInput();
        
        // Spel Input
        HandleGameInputs();
        
        // Ground Check
        GroundCheck();
        
        // Movement
        HandleMovement();
        
        // Sprong
        HandleJump();
        
        // Zwaartekracht
        ApplyGravity();
        
        // Synchronize position with server periodically
        if (Time.time - lastPositionSyncTime > positionSyncInterval)
        {
            SyncPositionWithServer();
            lastPositionSyncTime = Time.time;
        }
        
        // Synchronize attributes with server periodically
        if (Time.time - lastAttributeSyncTime > attributeSyncInterval)
        {
            SyncAttributesWithServer();
            lastAttributeSyncTime = Time.time;
        }
    }

    void LateUpdate()
    {
        UpdateCamera();
    }

    /// <summary>
    /// Sends the current pose, health, faction and name, and the result arrives later through the
    /// callback. Only the failure paths call Respawn here, so a successfully registered player
    /// stays where the scene placed it.
    /// </summary>
    private void RegisterPlayerWithServer()
    {
        if (networkManager == null)
        {
            Debug.LogError("[TPS] NetworkManager niet gevonden! Lokale modus actief.");
            // Continue in lokale modus
            Respawn();
            return;
        }
        
        networkManager.RegisterPlayer(
            playerId, 
            transform.position, 
            transform.eulerAngles, 
            healthComponent.CurrentHealth, 
            factionId, 
            username,
            (success, response) => 
            {
                if (success)
                {
                    Debug.Log("[TPS] Speler succesvol geregistreerd bij server.");
                    // From the next Update on, the periodic position and attribute syncs start
                    // sending.
                    isPlayerRegistered = true;
                    
                    // Update faction against FactionManager
                    FactionManager.SetFaction(playerId, factionId);
                }
                else
                {
                    Debug.LogError($"[TPS] Fout bij registreren bij server: {response}");
                    // Doorgaan in lokale modus
                    Respawn();
                }
            });
    }
    
    private void SyncPositionWithServer()
    {
        if (networkManager == null || !isPlayerRegistered)
            return;
            
        // Passes no callback, so a failed update goes unnoticed here and is simply superseded by
        // the next periodic sync.
        networkManager.UpdatePlayerPosition(playerId, transform.position, transform.eulerAngles, null);
    }
    
    private void SyncAttributesWithServer()
    {
        if (networkManager == null || !isPlayerRegistered)
            return;
            
        networkManager.UpdatePlayerAttributes(playerId, healthComponent.CurrentHealth, factionId, null);
    }

    /// <summary>
    /// Runs in LateUpdate so the target has already moved this frame. Effects are decayed first,
    /// then the desired point is built from yaw and pitch, pulled in by the collision cast, damped
    /// with SmoothDamp and finally offset by shake.
    /// </summary>
    private void UpdateCamera()
    {
        if (mainCamera == null || cameraTarget == null) return;

        // Check for aim mode
        if (enableAiming)
            isAiming = Input.GetMouseButton(1); // Right mouse button for aiming
        else
            isAiming = false;
            
        // Update camera effects (recoil, shake, lean)
        UpdateCameraEffects();

        // Calculate desired position
        Vector3 desiredPos = ComputeDesiredCameraPosition();

        // Perform collision correction
        Vector3 correctedPos = ResolveCameraCollision(desiredPos);

        // Smooth movement to desired position with physics-based smoothing
        float smoothTime = isAiming ? aimPositionSmooth : positionSmooth;
        // Shake is added after SmoothDamp so the jitter is not smoothed away; the next frame then
        // damps onward from that shaken position.
        mainCamera.transform.position = Vector3.SmoothDamp(
            mainCamera.transform.position,
            correctedPos,
            ref cameraVelocity,
            smoothTime
        ) + currentShake; // Add shake effect
        
        // Calculate rotation with recoil and lean
        Quaternion recoilRotation = Quaternion.Euler(pitch - currentRecoil, yaw, currentLean);
        
        // Smooth rotation
        mainCamera.transform.rotation = Quaternion.Slerp(
            mainCamera.transform.rotation,
            recoilRotation,
            1 - Mathf.Pow(1 - rotationSmooth, Time.unscaledDeltaTime * 60)
        );
    }
    
    /// <summary>
    /// All three effects change linearly per second through MoveTowards, so they never overshoot
    /// zero or the lean target.
    /// </summary>
    private void UpdateCameraEffects()
    {
        // Update recoil (decay over time)
        currentRecoil = Mathf.MoveTowards(currentRecoil, 0f, recoilRecoverySpeed * Time.deltaTime);
        
        // Update shake (decay over time)
        shakeIntensity = Mathf.MoveTowards(shakeIntensity, 0f, shakeDecaySpeed * Time.deltaTime);
        // Shake is drawn uniformly inside a cube of half-size shakeIntensity, which shrinks as the
        // intensity decays.
        if (shakeIntensity > 0f)
        {
            currentShake = new Vector3(
                UnityEngine.Random.Range(-shakeIntensity, shakeIntensity),
                UnityEngine.Random.Range(-shakeIntensity, shakeIntensity),
                UnityEngine.Random.Range(-shakeIntensity, shakeIntensity)
            );
        }
        else
        {
            currentShake = Vector3.zero;
        }
        
        // Update lean
        currentLean = Mathf.MoveTowards(currentLean, targetLean, leanSpeed * Time.deltaTime);
    }

    /// <summary>
    /// Rotates the offset by the full pitch and yaw, so looking down raises the camera and looking
    /// up lowers it. Example: yaw 90, pitch 0 turns followOffset (0,2,-4) into (-4,2,0), four units
    /// to the target's −x side.
    /// </summary>
    private Vector3 ComputeDesiredCameraPosition()
    {
        // Calculate rotation from yaw/pitch
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);

        // Choose offset based on aiming mode
        Vector3 offset = (isAiming && enableAiming) ? aimOffset : followOffset;
        
        // Calculate offset in world space
        Vector3 worldOffset = rotation * offset;

        Vector3 desiredPos = cameraTarget.position + worldOffset;
        
        // Add crosshair offset if aiming
        if (isAiming && enableAiming && crosshairOffset != Vector3.zero)
        {
            desiredPos += rotation * crosshairOffset;
        }

        return desiredPos;
    }

    /// <summary>
    /// Casts a sphere from just above the target toward the desired point; on a hit it returns a
    /// point along that ray at the pulled-in distance instead of the desired point. The cast length
    /// is the target-to-desired distance, so nothing beyond the desired point is considered.
    /// </summary>
    private Vector3 ResolveCameraCollision(Vector3 desiredPos)
    {
        if (!enableCollision || mainCamera == null || cameraTarget == null) return desiredPos;

        // Calculate direction from target to desired position
        Vector3 dir = (desiredPos - cameraTarget.position);
        float maxDist = dir.magnitude;
        
        // Guards the Normalize below: when the target and desired point coincide there is no
        // direction to cast in.
        if (maxDist < 0.001f) return desiredPos;
        
        dir.Normalize();

        // Start sphere-cast from slightly above target position for better detection
        Vector3 start = cameraTarget.position + Vector3.up * OBSTACLE_CHECK_DISTANCE;
        
        // Perform sphere-cast to detect collisions
        if (Physics.SphereCast(start, collisionRadius, dir, out RaycastHit hit, maxDist, collisionMask, QueryTriggerInteraction.Ignore))
        {
            // Calculate safe distance (don't go closer than minDistance)
            float safeDist = Mathf.Max(hit.distance - collisionRadius, minDistance);
            // Distance is measured from start, not the target: a hit at 1.0 with radius 0.2 gives
            // 0.8, while a hit at 0.6 gives 0.4, which is raised to minDistance 0.5.
            return start + dir * safeDist;
        }

        return desiredPos;
    }
    
    // Add camera recoil (call when player fires weapon)
    public void ApplyRecoil()
    {
        // The cap means rapid fire holds the kick at maxRecoilAngle instead of stacking further.
        currentRecoil += recoilAmount * maxRecoilAngle;
        currentRecoil = Mathf.Min(currentRecoil, maxRecoilAngle);
    }
    
    // Add camera shake (call for explosions, impacts, etc.)
    public void ApplyShake(float intensity)
    {
        // Overwrites rather than adds, so a weaker shake arriving during a strong one lowers the
        // intensity; a value of zero or below draws no shake at all.
        shakeIntensity = Mathf.Min(intensity, maxShakeIntensity);
    }
    
    // Set camera lean (call when player leans left/right)
    public void SetLean(float direction)
    {
        // direction is scaled, not clamped: 1 leans the full 15 degrees, 0.5 gives 7.5, and values
        // beyond ±1 exceed maxLeanAngle.
        leanAngle = direction * maxLeanAngle;
        targetLean = leanAngle;
    }

    /// <summary>
    /// Mouse axes already report movement per frame, so the values are not multiplied by deltaTime.
    /// </summary>
    private void HandleCameraInput()
    {
        // Get mouse input
        float mouseX = Input.GetAxis("Mouse X");
        float mouseY = Input.GetAxis("Mouse Y");

        // Adjust sensitivity based on aim mode
        float sensitivity = (isAiming && enableAiming) ? aimSensitivity : mouseSensitivity;

        mouseX *= sensitivity;
        mouseY *= sensitivity;

        // Accumulate - separate axes
        yaw += mouseX;
        pitch -= mouseY;

        // Clamp - prevent over-rotation
        pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
    }
    
    /// <summary>
    /// Each key is checked on its own, so several keys pressed in the same frame all fire; each
    /// manager is reached through its singleton and skipped when absent.
    /// </summary>
    private void HandleGameInputs()
    {
        // Check voor mining input (M toets)
        if (Input.GetKeyDown(KeyCode.M))
        {
            if (MiningManager.Instance != null)
            {
                MiningManager.Instance.ShowMiningUI();
            }
        }
        
        // Check voor shop input (B toets)
        if (Input.GetKeyDown(KeyCode.B))
        {
            if (ShopManager.Instance != null)
            {
                ShopManager.Instance.ShowShopUI();
            }
        }
        
        // Check voor factie input (F toets)
        if (Input.GetKeyDown(KeyCode.F))
        {
            if (FactionWarManager.Instance != null)
            {
                FactionWarManager.Instance.ShowFactionUI();
            }
        }
        
        // Check voor territorium map input (T toets)
        if (Input.GetKeyDown(KeyCode.T))
        {
            if (FactionWarManager.Instance != null)
            {
                FactionWarManager.Instance.ShowTerritoryMapUI();
            }
        }
        
        // Check voor territorium claim input (C toets)
        if (Input.GetKeyDown(KeyCode.C))
        {
            // A claim is attempted only while FactionWarManager reports membership, and the
            // player's current position is passed as the location.
            if (FactionWarManager.Instance != null && FactionWarManager.Instance.IsInFaction)
            {
                // Gebruik speler positie voor claimen
                FactionWarManager.Instance.ClaimTerritory(transform.position);
            }
        }
        
        // Check voor mining completion (Enter toets als mining actief is)
        if (Input.GetKeyDown(KeyCode.Return))
        {
            if (MiningManager.Instance != null && MiningManager.Instance.HasActiveSession)
            {
                MiningManager.Instance.CompleteMining();
            }
        }
        
        // Check voor ESC om alle UI te sluiten
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CloseAllGameUIs();
        }
    }
    
    /// <summary>
    /// Hides every UI whether it is open or not, skipping only managers that do not exist.
    /// </summary>
    private void CloseAllGameUIs()
    {
        if (MiningManager.Instance != null)
            MiningManager.Instance.HideMiningUI();
        
        if (ShopManager.Instance != null)
            ShopManager.Instance.HideShopUI();
        
        if (FactionWarManager.Instance != null)
        {
            FactionWarManager.Instance.HideFactionUI();
            FactionWarManager.Instance.HideTerritoryMapUI();
        }
    }

    private void GroundCheck()
    {
        // Tests a sphere of radius OBSTACLE_CHECK_DISTANCE centred 0.1 below the pivot against
        // every layer except the player's own, so colliders on the player's layer are not counted
        // as ground.
        isGrounded = Physics.CheckSphere(
                transform.position + Vector3.down * 0.1f,
                OBSTACLE_CHECK_DISTANCE, ~(1 << gameObject.layer), QueryTriggerInteraction.Ignore);

        // LET OP: velocity.y moet **altijd** naar beneden getrokken worden
        // wanneer we niet op de grond staan.
        if (isGrounded && velocity.y < 0f)
            velocity.y = -2f;          // kleine 'ground-stick'
    }

    private void HandleMovement()
    {
        // Get direction from input
        float horizontal = Input.GetAxisRaw("Horizontal");
        float vertical = Input.GetAxisRaw("Vertical");
        
        Vector3 direction = new Vector3(horizontal, 0f, vertical).normalized;
        
        // Normalized input is either zero or length 1, so this returns only on no input; facing
        // and turn velocity then keep their last values.
        if (direction.magnitude < 0.1f) return;

        // Get camera forward direction
        float targetAngle = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg + Camera.main.transform.eulerAngles.y;
        
        // Smooth angle change
        float angle = Mathf.SmoothDampAngle(transform.eulerAngles.y, targetAngle, ref turnSmoothVelocity, turnSmoothTime);
        
        // Rotate player towards movement direction
        transform.rotation = Quaternion.Euler(0f, angle, 0f);

        // Move player in that direction
        Vector3 moveDir = Quaternion.Euler(0f, targetAngle, 0f) * Vector3.forward;
        
        // Different moving speed based on run/walking
        float speed = Input.GetKey(KeyCode.LeftShift) ? runSpeed : walkSpeed;
        
        // Check if blocked by static wall
        if (IsObstructed(moveDir, speed * Time.deltaTime)) return;
        
        // Moves along targetAngle at once while the body turns smoothly toward it; colliders
        // without the Environment tag are left to the CharacterController's own collision.
        controller.Move(moveDir.normalized * speed * Time.deltaTime);
    }

    private bool IsObstructed(Vector3 direction, float distance)
    {
        // Builds the centres of the controller's two end spheres: height 2, radius 0.5 and center
        // (0,1,0) give points 0.5 and 1.5 above the position.
        Vector3 point1 = transform.position + controller.center - Vector3.up * (controller.height / 2f - controller.radius);
        Vector3 point2 = point1 + Vector3.up * (controller.height - 2f * controller.radius);

        if (Physics.CapsuleCast(point1, point2, controller.radius, direction,
            out RaycastHit hit, distance + OBSTACLE_CHECK_DISTANCE, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            // Only the nearest hit decides, so an untagged collider in front of an Environment
            // wall lets the move through to the controller.
            return hit.collider.CompareTag(ENVIRONMENT_TAG);
        }
        return false;
    }

    private void HandleJump()
    {
        // Prevent jumping while in a safe zone
        if (Input.GetButtonDown("Jump") && isGrounded && !IsInSafeZone())
        {
            // Standard physics vergelijking: v = sqrt(h * -2 * g)
            velocity.y = Mathf.Sqrt(jumpHeight * -2f * gravity);
        }
    }

    private void ApplyGravity()
    {
        velocity.y += gravity * Time.deltaTime;          // g wordt hier iedere frame bij opgeteld
        controller.Move(velocity * Time.deltaTime);      // controller.Move verwacht *eenheden per frame* → velocity is al per sec
    }

    //-----------------------  SAFE-ZONE  ------------------------------

    // Public method to check safe zone
    public bool IsInSafeZone()
    {
        // Includes triggers, so a safe zone may be a trigger volume; the mask alone decides which
        // colliders count.
        return Physics.CheckSphere(transform.position, safeZoneCheckRadius, safeZoneMask, QueryTriggerInteraction.Collide);
    }

    //------------------------  COMBAT  --------------------------------

    public void ReceiveDamage(int dmg, string attackerId)
    {
        if (IsInSafeZone()) return;                    // nobody can be damaged in safe zone
        if (!FactionManager.AreEnemies(playerId, attackerId)) return; // FRIENDLY FIRE off
        healthComponent.TakeDamage(dmg, attackerId);
    }

    /// <summary>
    /// Steps run in a fixed order: kill registration, killer reward, death penalty and respawn. The
    /// first two need a non-empty killerId, while the penalty and respawn always run, and Respawn
    /// follows right after the requests are issued rather than after their callbacks.
    /// </summary>
    public void OnDeath(string killerId)
    {
        // Register kill for faction war tracking
        if (!string.IsNullOrEmpty(killerId) && FactionWarManager.Instance != null)
        {
            // Converts this player's own ID; the kill is reported only for results above zero.
            int playerIdInt = GetPlayerIdFromString(playerId);
            if (playerIdInt > 0)
            {
                FactionWarManager.Instance.RegisterKill(playerIdInt, "combat");
            }
        }
        // Reward via SKAFF economy
        if (networkManager != null && !string.IsNullOrEmpty(killerId))
        {
            // Integer Random.Range excludes the upper bound, so the bounty is 50 to 100 inclusive.
            networkManager.ReceiveReward(killerId, UnityEngine.Random.Range(50, 101), "player_kill", null);
        }
        else if (!string.IsNullOrEmpty(killerId))
        {
            // Fallback to local reward if network not available
            int bounty = UnityEngine.Random.Range(50, 101);
            EconomyManager.AddSKAFF(killerId, bounty);
        }

        // Death penalty — percentage of balance via server
        // First, get balance
        if (networkManager != null)
        {
            networkManager.GetBalance((success, response) => {
                if (success)
                {
                    try 
                    {
                        // Expects a JSON object with a numeric "balance" field; a missing key
                        // skips the penalty without a fallback, while unparseable text throws into
                        // the catch below.
                        var balanceData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                        if (balanceData != null && balanceData.ContainsKey("balance"))
                        {
                            int playerBalance = Convert.ToInt32(balanceData["balance"]);
                            int penalty = Mathf.CeilToInt(playerBalance * deathPenaltyPercent / 100f);
                            // Deduct penalty via server transaction
                            networkManager.TransferSkaff("system", penalty, "death_penalty", (
                                (bool transferSuccess, string transferResponse) => {
                                if (transferSuccess)
                                {
                                    Debug.Log($"[TPS] Death penalty applied: {penalty} SKAFF");
                                }
                                else
                                {
                                    Debug.LogError($"[TPS] Failed to apply death penalty: {transferResponse}");
                                }
                            }
                            ));
                        }
                    }
                    catch (Exception e)
                    {
                        // Falls back to reading the profile through DatabaseManager and
                        // subtracting locally, the same path taken when the balance request fails
                        // or no network manager exists.
                        Debug.LogError($"[TPS] Error parsing balance: {e.Message}");
                        // Fallback to local apply
                        if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null)
                        {
                            PelderaMonoBehaviour.Instance.StartCoroutine(
                                DatabaseManager.Instance.GetOrCreateProfile(playerId,
                                (profile) => {
                                    int penalty = Mathf.CeilToInt(profile.skaff * deathPenaltyPercent / 100f);
                                    EconomyManager.SubtractSKAFF(playerId, penalty);
                                },
                                (err) => Debug.LogError($"[TPS] Penalty GetProfile error: {err}"))
                            );
                        }
                    }
                }
                else
                {
                    Debug.LogError($"[TPS] Failed to get balance: {response}");
                    // Fallback to local apply
                    if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null)
                    {
                        PelderaMonoBehaviour.Instance.StartCoroutine(
                            DatabaseManager.Instance.GetOrCreateProfile(playerId,
                            (profile) => {
                                int penalty = Mathf.CeilToInt(profile.skaff * deathPenaltyPercent / 100f);
                                EconomyManager.SubtractSKAFF(playerId, penalty);
                            },
                            (err) => Debug.LogError($"[TPS] Penalty GetProfile error: {err}"))
                        );
                    }
                }
            });
        }
        else
        {
            // Fallback if network manager not available
            if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null)
            {
                PelderaMonoBehaviour.Instance.StartCoroutine(
                    DatabaseManager.Instance.GetOrCreateProfile(playerId,
                    (profile) => {
                        int penalty = Mathf.CeilToInt(profile.skaff * deathPenaltyPercent / 100f);
                        EconomyManager.SubtractSKAFF(playerId, penalty);
                    },
                    (err) => Debug.LogError($"[TPS] Penalty GetProfile error: {err}"))
                );
            }
        }

        // RESPAWN op random spawn point
        Respawn();
    }

    // Respawn helper
    private void Respawn()
    {
        if (spawnPoints == null || spawnPoints.Length == 0)
        {
            Debug.LogError("[Respawn] Geen spawn-punten ingesteld!");
            return;
        }
        // Integer Random.Range excludes the upper bound, so every index from 0 to Length − 1 can
        // be chosen.
        Transform sp = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
        controller.enabled = false; // anders zet de CharacterController zijn eigen positie terug
        transform.position = sp.position;
        controller.enabled = true;
        // Clears any falling speed carried over, so the player does not arrive at the spawn point
        // still moving downward.
        velocity = Vector3.zero;
        
        // Reset health
        if (healthComponent != null)
        {
            healthComponent.ResetHealth();
        }
        
        // Synchroniseer met server
        if (networkManager != null && isPlayerRegistered)
        {
            // Pushes the new position and reset health right away instead of waiting for the
            // periodic timers.
            SyncPositionWithServer();
            SyncAttributesWithServer();
        }
        
        // Daily oven reset
        DailyOvenReset();
    }

    /* --------------------------------------------------------------
       DAILY OVEN RESET
    -------------------------------------------------------------- */
    private void DailyOvenReset()
    {
        // Stores the current UTC time in round-trip ISO 8601 form on every respawn; nothing is
        // sent when either singleton is missing.
        if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null)
        {
            string nowIso = System.DateTime.UtcNow.ToString("o");
            PelderaMonoBehaviour.Instance.StartCoroutine(
                DatabaseManager.Instance.UpdateLastOvenReset(playerId, nowIso,
                () => Debug.Log("[Oven] Reset timestamp stored"),
                (err) => Debug.LogError($"[Oven] Reset error: {err}"))
            );
        }
    }
    
    /* --------------------- Inventory Pick-Up ---------------------- */
    
    private void OnTriggerEnter(Collider other)
    {
        // The item is destroyed only when AddItem accepts it, so a rejected pick-up stays in the
        // world and is tried again on the next trigger entry.
        Item pickUpItem = other.GetComponent<Item>();
        if (pickUpItem != null)
        {
            Inventory inv = GetComponent<Inventory>();
            if (inv != null && inv.AddItem(pickUpItem))
                Destroy(other.gameObject);
        }
    }
    
    /* ------------- Inspector Gizmos for SafeZone ------------------ */
    
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        // Draws the same radius IsInSafeZone tests, centred on the player's pivot.
        Gizmos.DrawWireSphere(transform.position, safeZoneCheckRadius);
    }
    
    // Public method to check if player is aiming (for weapon systems)
    public bool IsAiming() => isAiming;
    public string GetPlayerId() => playerId;
    public int GetFactionId() => factionId;
    
    // Public method to change faction
    public void SetFactionId(int newFactionId)
    {
        // Updates the local field and FactionManager first, then the server only once registration
        // has succeeded; a server failure is logged and the local faction is kept.
        factionId = newFactionId;
        FactionManager.SetFaction(playerId, factionId);
        
        // Synchroniseer de factie met de server
        if (networkManager != null && isPlayerRegistered)
        {
            networkManager.JoinFaction(playerId, factionId, (success, response) => {
                if (success)
                {
                    Debug.Log($"[TPS] Factie bijgewerkt op server: {factionId}");
                }
                else
                {
                    Debug.LogError($"[TPS] Fout bij bijwerken factie op server: {response}");
                }
            });
        }
    }
    
    // Helper om playerId string om te zetten naar int voor faction war systeem
    private int GetPlayerIdFromString(string playerIdStr)
    {
        // Probeer directe conversie als het numeriek is
        if (int.TryParse(playerIdStr, out int numericId))
        {
            // Numeric IDs pass through unchanged, so "42" gives 42; any other string is reduced
            // through its hash code modulo 100000.
            return numericId;
        }
        
        // Anders gebruik hash-based mapping
        return Mathf.Abs(playerIdStr.GetHashCode()) % 100000;
    }
}
