/*
 * Builds scene content in code. Every helper goes through Obj to make a named GameObject,
 * optionally parented and placed, and returns the component that the scene builders then wire by
 * reference. Widgets that need children create them under their own transform, named after the
 * widget, such as a button's label or a slider's fill. ProfileBackend and Split read
 * StartOptions.MasterUrl, which Program.Main sets from its arguments before the first scene loads.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// What the Unity editor would hold in a scene file: objects, colliders and UI widgets made in code.
/// </summary>
public static class SceneKit
{
    public static GameObject Obj(string name, Transform parent = null, Vector3? position = null)
    {
        var go = new GameObject(name);
        // The object is parented with worldPositionStays false and only then placed, so a given
        // position is a world position whatever the parent is.
        if (parent != null) go.transform.SetParent(parent, false);
        if (position.HasValue) go.transform.position = position.Value;
        return go;
    }

    /// <summary>
    /// Each call makes a new GameObject, so every widget sits on its own object under the name
    /// passed in; ConsoleInput finds widgets by that name.
    /// </summary>
    public static T Add<T>(string name, Transform parent = null) where T : Component => Obj(name, parent).AddComponent<T>();

    public static GameObject Panel(string name, Transform parent, bool active = true)
    {
        var go = Obj(name, parent);
        go.AddComponent<Image>();
        go.SetActive(active);
        return go;
    }

    public static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        var t = Add<TextMeshProUGUI>(name, parent);
        t.text = text;
        return t;
    }

    public static TMP_InputField Field(string name, Transform parent) => Add<TMP_InputField>(name, parent);

    public static Button Button(string name, Transform parent, string label)
    {
        var b = Add<Button>(name, parent);
        // The label lives on a child named after the button plus Label, so ConnectButton gets
        // ConnectButtonLabel.
        Text(name + "Label", b.transform, label);
        return b;
    }

    public static Slider Slider(string name, Transform parent, float min, float max, float value)
    {
        var s = Add<Slider>(name, parent);
        s.minValue = min;
        s.maxValue = max;
        // The value is assigned after the range, so any clamping uses the new bounds rather than
        // the defaults.
        s.value = value;
        s.fillRect = Add<RectTransform>(name + "Fill", s.transform);
        s.fillRect.gameObject.AddComponent<Image>();
        return s;
    }

    public static TMP_Dropdown Dropdown(string name, Transform parent)
    {
        var d = Add<TMP_Dropdown>(name, parent);
        d.captionText = Text(name + "Caption", d.transform);
        return d;
    }

    public static BoxCollider Box(string name, Vector3 center, Vector3 size, bool trigger = false, int layer = 0, Transform parent = null)
    {
        var box = Add<BoxCollider>(name, parent);
        box.transform.position = center;
        box.size = size;
        box.isTrigger = trigger;
        box.gameObject.layer = layer;
        return box;
    }

    public static Transform[] Points(string prefix, Transform parent, params Vector3[] positions)
    {
        var list = new List<Transform>();
        for (int i = 0; i < positions.Length; i++) list.Add(Obj(prefix + i, parent, positions[i]).transform);
        return list.ToArray();
    }

    /// <summary>The profile backend's DatabaseManager (pointed at the master's backend) and its coroutine host.</summary>
    public static void ProfileBackend()
    {
        Add<PelderaMonoBehaviour>("Peldera");
        var database = Add<DatabaseManager>("DatabaseManager");
        if (StartOptions.MasterUrl != null) database.BaseUrl = StartOptions.MasterUrl + "/skaffacity/api/";
    }

    /// <summary>The camera tagged MainCamera, behind the spawn point.</summary>
    public static Camera MainCamera()
    {
        var camera = Add<Camera>("Main Camera");
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0, 2, -4);
        return camera;
    }

    /// <summary>The address part and port of a URL such as http://127.0.0.1:25566.</summary>
    public static (string address, int port) Split(string url)
    {
        var uri = new System.Uri(url);
        return (uri.Scheme + "://" + uri.Host, uri.Port);
    }
}
