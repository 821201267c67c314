/*
 * Keeps the first instance across scene loads and destroys any later copy's GameObject in its
 * Awake.
 */
using UnityEngine;

/// <summary>
/// Perfecte singleton voor Peldera.
/// </summary>
public class PelderaMonoBehaviour : MonoBehaviour
{
    public static PelderaMonoBehaviour Instance { get; private set; }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else Destroy(gameObject);
    }
}
