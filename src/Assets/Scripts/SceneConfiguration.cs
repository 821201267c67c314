/*
 * A project asset, created from the editor menu, that lists scenes by name, path and build index,
 * along with default start and game scene names, server settings and prefab references. Lookups
 * scan the array in order and return the first match or null. ValidateConfiguration checks that
 * both default scenes exist and that no two entries share a build index, logging each problem as
 * an error. A SceneReference loads its scene by build index only when it is enabled, logging a
 * warning otherwise.
 */
using UnityEngine;

/// <summary>
/// Scene Configuration voor deterministische scene order
/// Zorgt ervoor dat scenes in de juiste volgorde worden geladen
/// </summary>
[CreateAssetMenu(fileName = "SceneConfiguration", menuName = "SkaffaCity/Scene Configuration")]
public class SceneConfiguration : ScriptableObject
{
    [Header("Scene Build Settings")]
    [Tooltip("De volgorde waarin scenes worden toegevoegd aan Build Settings")]
    public SceneReference[] buildScenes = new SceneReference[]
    {
        new SceneReference { sceneName = "MainMenu", scenePath = "Assets/Scenes/MainMenu.unity", buildIndex = 0 },
        new SceneReference { sceneName = "SkaffaCity", scenePath = "Assets/Scenes/SkaffaCity.unity", buildIndex = 1 }
    };

    [Header("Default Scene Settings")]
    public string defaultStartScene = "MainMenu";
    public string defaultGameScene = "SkaffaCity";

    [Header("Server Configuration")]
    public string serverUrl = "http://server.example:25566";
    public int serverPort = 25566;

    [Header("Prefab References")]
    public GameObject mainMenuPrefab;
    public GameObject gameScenePrefab;
    public GameObject networkManagerPrefab;

    /// <summary>
    /// Haalt scene reference op basis van naam
    /// </summary>
    public SceneReference GetScene(string sceneName)
    {
        foreach (var scene in buildScenes)
        {
            // The first match wins, so with duplicate names any later entry cannot be reached by
            // name.
            if (scene.sceneName == sceneName)
                return scene;
        }
        return null;
    }

    /// <summary>
    /// Haalt scene reference op basis van build index
    /// </summary>
    public SceneReference GetScene(int buildIndex)
    {
        foreach (var scene in buildScenes)
        {
            // With duplicate indices only the earliest entry is returned, which
            // ValidateConfiguration reports as an error.
            if (scene.buildIndex == buildIndex)
                return scene;
        }
        return null;
    }

    /// <summary>
    /// Valideert de scene configuratie
    /// </summary>
    public bool ValidateConfiguration()
    {
        // Every check runs even after one fails, so a single call logs all problems.
        bool isValid = true;

        // Check default scenes
        if (GetScene(defaultStartScene) == null)
        {
            Debug.LogError($"[SceneConfiguration] Default start scene '{defaultStartScene}' not found in build scenes!");
            isValid = false;
        }

        if (GetScene(defaultGameScene) == null)
        {
            Debug.LogError($"[SceneConfiguration] Default game scene '{defaultGameScene}' not found in build scenes!");
            isValid = false;
        }

        // Check for duplicate build indices
        for (int i = 0; i < buildScenes.Length; i++)
        {
            // Each pair is compared once because j starts after i. Three entries sharing an index
            // log three errors: pairs 0–1, 0–2 and 1–2.
            for (int j = i + 1; j < buildScenes.Length; j++)
            {
                if (buildScenes[i].buildIndex == buildScenes[j].buildIndex)
                {
                    Debug.LogError($"[SceneConfiguration] Duplicate build index {buildScenes[i].buildIndex} found!");
                    isValid = false;
                }
            }
        }

        return isValid;
    }
}

[System.Serializable]
public class SceneReference
{
    public string sceneName;
    public string scenePath;
    public int buildIndex;
    public bool isEnabled = true;

    /// <summary>
    /// Laadt deze scene
    /// </summary>
    public void LoadScene()
    {
        if (isEnabled)
        {
            // Loading goes by buildIndex, so it must match the Build Settings order. sceneName
            // serves lookups and messages.
            UnityEngine.SceneManagement.SceneManager.LoadScene(buildIndex);
        }
        else
        {
            Debug.LogWarning($"[SceneReference] Scene '{sceneName}' is disabled and cannot be loaded!");
        }
    }

    /// <summary>
    /// Async load van deze scene
    /// </summary>
    public AsyncOperation LoadSceneAsync()
    {
        if (isEnabled)
        {
            return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(buildIndex);
        }
        else
        {
            Debug.LogWarning($"[SceneReference] Scene '{sceneName}' is disabled and cannot be loaded!");
            // A disabled scene returns null instead of an operation, so callers must check the
            // result before waiting on it.
            return null;
        }
    }
}
