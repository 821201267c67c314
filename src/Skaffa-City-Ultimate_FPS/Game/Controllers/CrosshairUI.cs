/*
 * Shows or hides a crosshair image each frame. By default it is visible only while the linked TPS
 * controller reports aiming; otherwise it is always shown. Nothing is shown when either reference
 * is unset.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Handelt de weergave van het crosshair af.
/// </summary>
public class CrosshairUI : MonoBehaviour
{
    [Tooltip("Image component voor het crosshair.")]
    public Image crosshairImage;
    
    [Tooltip("Verwijzing naar de ThirdPersonCamera.")]
    public SkaffaTPSController tpsController;
    
    [Tooltip("Toon crosshair alleen tijdens aiming mode.")]
    public bool onlyShowWhenAiming = true;
    
    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so both references are
    /// filled in automatically. The image comes from this object or its children, and the
    /// controller is the first one found in the scene.
    /// </summary>
    void Reset()
    {
        crosshairImage = GetComponentInChildren<Image>();
        tpsController = FindObjectOfType<SkaffaTPSController>();
    }
    
    void Update()
    {
        // With a missing reference the image is left in whatever state it was last set to.
        if (crosshairImage == null || tpsController == null) return;
        
        if (onlyShowWhenAiming)
            crosshairImage.enabled = tpsController.IsAiming();
        else
            crosshairImage.enabled = true;
    }
}
