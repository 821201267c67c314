/*
 * Binds a settings panel of sliders to the camera-tuning fields of a third-person controller. At
 * start the controller is found if it was not assigned, its current values are copied into the
 * sliders, and each slider value is then passed through its change handler, which writes it back
 * to the controller and refreshes the matching label. Escape toggles the panel, pausing the game
 * clock and freeing the cursor while it is open.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CameraSettingsMenu : MonoBehaviour
{
    public GameObject menuPanel;
    /// <summary>
    /// Every handler writes into this without a null check, so the handlers need it resolved before
    /// they run.
    /// </summary>
    public SkaffaTPSController tpsController;

    [Header("Sliders")]
    public Slider sensitivitySlider;
    public Slider aimSensitivitySlider;
    public Slider smoothingSlider;
    public Slider aimSmoothingSlider;
    public Slider springForceSlider;
    public Slider recoilAmountSlider;
    public Slider leanAngleSlider;

    [Header("Text Fields")]
    public TMP_Text sensitivityText;
    public TMP_Text aimSensitivityText;
    public TMP_Text smoothingText;
    public TMP_Text aimSmoothingText;
    public TMP_Text springForceText;
    public TMP_Text recoilAmountText;
    public TMP_Text leanAngleText;

    void Start()
    {
        // Ensure we have the TPS controller reference
        if (tpsController == null)
        {
            // Only used when nothing was assigned in the Inspector; it takes the first active
            // instance in the scene.
            tpsController = FindObjectOfType<SkaffaTPSController>();
            if (tpsController == null)
            {
                Debug.LogError("[Settings] TPS Controller niet gevonden!");
                // Returning here skips slider setup and leaves the panel in whatever active state
                // the scene gave it.
                return;
            }
        }

        InitializeSliders();
        // The panel starts hidden, so the first Escape press opens it and pauses.
        menuPanel.SetActive(false);
    }

    private void InitializeSliders()
    {
        // A Unity slider clamps its value to its min and max range, so a controller value outside
        // that range is stored clamped.
        sensitivitySlider.value = tpsController.mouseSensitivity;
        aimSensitivitySlider.value = tpsController.aimSensitivity;
        smoothingSlider.value = tpsController.positionSmooth;
        aimSmoothingSlider.value = tpsController.aimPositionSmooth;
        springForceSlider.value = tpsController.springForce;
        recoilAmountSlider.value = tpsController.recoilAmount;
        leanAngleSlider.value = tpsController.leanAngle;
        // Runs each handler with the slider's value, so the controller receives the clamped values
        // and every label gets its first text.
        UpdateAllTexts();
    }

    void Update()
    {
        // Update still runs while timeScale is 0, so Escape can close the paused menu.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ToggleMenu();
        }
    }

    public void ToggleMenu()
    {
        menuPanel.SetActive(!menuPanel.activeSelf);
        // The panel is toggled first, so activeSelf already holds the new state. A timeScale of 0
        // stops time-scaled movement while the menu is open.
        Time.timeScale = menuPanel.activeSelf ? 0f : 1f;
        
        if (menuPanel.activeSelf)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        else
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    public void OnSensitivityChanged(float value)
    {
        tpsController.mouseSensitivity = value;
        // F2 keeps two decimals, so 0.5 shows as "0.50".
        sensitivityText.text = $"Mouse Sensitivity: {value:F2}";
    }

    public void OnAimSensitivityChanged(float value)
    {
        tpsController.aimSensitivity = value;
        aimSensitivityText.text = $"Aim Sensitivity: {value:F2}";
    }

    public void OnSmoothingChanged(float value)
    {
        tpsController.positionSmooth = value;
        smoothingText.text = $"Camera Smoothing: {value:F2}";
    }

    public void OnAimSmoothingChanged(float value)
    {
        tpsController.aimPositionSmooth = value;
        aimSmoothingText.text = $"Aim Smoothing: {value:F2}";
    }

    public void OnSpringForceChanged(float value)
    {
        tpsController.springForce = value;
        // F0 rounds to a whole number, so 12.6 shows as "13".
        springForceText.text = $"Spring Force: {value:F0}";
    }

    public void OnRecoilAmountChanged(float value)
    {
        tpsController.recoilAmount = value;
        recoilAmountText.text = $"Recoil Amount: {value:F2}";
    }

    public void OnLeanAngleChanged(float value)
    {
        tpsController.leanAngle = value;
        leanAngleText.text = $"Lean Angle: {value:F0}°";
    }

    private void UpdateAllTexts()
    {
        // Sends the value through the same path as a user change, so the text and the controller
        // always match the slider.
        OnSensitivityChanged(sensitivitySlider.value);
        OnAimSensitivityChanged(aimSensitivitySlider.value);
        OnSmoothingChanged(smoothingSlider.value);
        OnAimSmoothingChanged(aimSmoothingSlider.value);
        OnSpringForceChanged(springForceSlider.value);
        OnRecoilAmountChanged(recoilAmountSlider.value);
        OnLeanAngleChanged(leanAngleSlider.value);
    }
}
