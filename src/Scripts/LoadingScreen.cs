using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public class LoadingScreen : MonoBehaviour
{
    [Header("UI Elements")]
    public Image backgroundImage;
    public Slider progressBar;
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI percentageText;
    public GameObject loadingIcon;

    [Header("Animation Settings")]
    public float fadeInTime = 0.5f;
    public float fadeOutTime = 0.5f;
    /// <summary>
    /// 90 degrees per second is a quarter turn each second.
    /// </summary>
    public float iconRotationSpeed = 90f; // Degrees per second

    [Header("Visual Settings")]
    public Color backgroundColor = new Color(0.1f, 0.1f, 0.15f, 1f);
    public Color progressBarColor = new Color(0.2f, 0.6f, 1f, 1f);

    private CanvasGroup canvasGroup;
    private bool isVisible = false;
    private Coroutine rotationCoroutine;
    private Coroutine fadeCoroutine;

    void Awake()
    {
        // Get or add required components
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        // Initialize UI
        InitializeUI();
        
        // Start hidden: the object wakes active, so it counts as visible until this hides it
        isVisible = true;
        // The immediate path deactivates the object at once, with no fade coroutine on a possibly
        // inactive object.
        SetVisibility(false, true);
    }

    private void InitializeUI()
    {
        // Apply styling
        if (backgroundImage != null)
        {
            backgroundImage.color = backgroundColor;
        }

        if (progressBar != null)
        {
            progressBar.value = 0f;
            // Null-conditional so a slider without a fill rect leaves the color untouched.
            Image progressBarImage = progressBar.fillRect?.GetComponent<Image>();
            if (progressBarImage != null)
            {
                progressBarImage.color = progressBarColor;
            }
        }

        // Set initial text
        if (statusText != null)
        {
            statusText.text = "Loading...";
        }

        if (percentageText != null)
        {
            percentageText.text = "0%";
        }
    }

    /// <summary>
    /// Sets the visibility of the loading screen
    /// </summary>
    /// <param name="visible">Whether the loading screen should be visible</param>
    /// <param name="immediate">Whether the change should be immediate or animated</param>
    public void SetVisibility(bool visible, bool immediate = false)
    {
        // Repeating the current state does nothing, including a call with immediate set to true.
        if (isVisible == visible) return;
        
        isVisible = visible;
        // The next fade reads the current alpha as its start, so reversing mid-fade continues
        // smoothly from where it was.
        if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
        
        if (immediate)
        {
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
            // Deactivating the object also stops every running coroutine on it.
            gameObject.SetActive(visible);
        }
        else
        {
            if (visible) gameObject.SetActive(true); // a coroutine only starts on an active object
            fadeCoroutine = StartCoroutine(FadeCoroutine(visible));
        }

        // Control icon rotation
        if (visible && loadingIcon != null)
        {
            // Guards against a second rotation coroutine when shown again before being hidden.
            if (rotationCoroutine == null)
            {
                rotationCoroutine = StartCoroutine(RotateLoadingIcon());
            }
        }
        else
        {
            // Hiding stops the spin at once, so the icon stays still during the fade-out.
            if (rotationCoroutine != null)
            {
                StopCoroutine(rotationCoroutine);
                rotationCoroutine = null;
            }
        }
    }

    /// <summary>
    /// Updates the progress bar and status text
    /// </summary>
    /// <param name="progress">Progress value between 0 and 1</param>
    /// <param name="status">Status message to display (optional)</param>
    public void UpdateProgress(float progress, string status = null)
    {
        // Clamp progress 
        progress = Mathf.Clamp01(progress);

        // Update progress bar
        if (progressBar != null)
        {
            progressBar.value = progress;
        }

        // Update percentage text
        if (percentageText != null)
        {
            // Rounded to the nearest whole percent, e.g. 0.456 shows as "46%".
            percentageText.text = $"{Mathf.RoundToInt(progress * 100)}%";
        }

        // Update status if provided
        if (!string.IsNullOrEmpty(status) && statusText != null)
        {
            statusText.text = status;
        }
    }

    /// <summary>
    /// Updates just the status text without changing progress
    /// </summary>
    /// <param name="status">Status message</param>
    public void SetStatus(string status)
    {
        if (statusText != null)
        {
            statusText.text = status;
        }
    }

    private IEnumerator FadeCoroutine(bool fadeIn)
    {
        float startAlpha = canvasGroup.alpha;
        float targetAlpha = fadeIn ? 1f : 0f;
        float duration = fadeIn ? fadeInTime : fadeOutTime;
        
        // Input is switched at the start: a fade-out stops blocking clicks at once, and a fade-in
        // accepts them before it is fully opaque.
        canvasGroup.interactable = fadeIn;
        canvasGroup.blocksRaycasts = fadeIn;
        
        float elapsed = 0f;
        
        // With a duration of 0 the loop is skipped and alpha jumps to the target.
        while (elapsed < duration)
        {
            // Unscaled time lets the fade run while Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            // Progress can pass 1 on the last frame; Lerp clamps it, and the line after the loop
            // sets the exact target.
            float progress = elapsed / duration;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, progress);
            yield return null;
        }
        
        canvasGroup.alpha = targetAlpha;
        
        if (!fadeIn)
        {
            // Deactivated only after the fade-out has finished, so the fade stays visible.
            gameObject.SetActive(false);
        }
    }

    private IEnumerator RotateLoadingIcon()
    {
        // Ends once the screen is hidden or the icon is gone.
        while (loadingIcon != null && isVisible)
        {
            loadingIcon.transform.Rotate(0, 0, iconRotationSpeed * Time.unscaledDeltaTime);
            yield return null;
        }
    }
}
