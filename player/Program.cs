using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Settings the start hands to the scenes it builds.</summary>
public static class StartOptions
{
    /// <summary>-masterurl: the master server the scenes' server settings point at (null keeps the scripts' own).</summary>
    public static string MasterUrl;

    public static void RegisterScenes()
    {
        SceneManager.RegisterScene("MainMenu", MainMenuScene.Build);
        SceneManager.RegisterScene("SkaffaCity", SkaffaCityScene.Build);
        SceneManager.RegisterScene("MultiplayerTest", MultiplayerTestScene.Build);
    }
}

/// <summary>
/// The start: plays the Unity player's part. Registers the scenes, loads the first (or -scene NAME),
/// and runs the frame loop until quit; a client reads typed console lines as its keyboard, mouse and clicks.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string sceneName = "MainMenu";
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "-masterurl") StartOptions.MasterUrl = args[i + 1].TrimEnd('/');
            if (args[i] == "-scene") sceneName = args[i + 1];
        }
        bool batch = Application.isBatchMode;

        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Application.Quit(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; Application.Quit(); });

        EngineHost.Reset();
        StartOptions.RegisterScenes();
        SceneManager.LoadScene(sceneName);
        if (!batch) ConsoleInput.StartReading();
        while (!EngineHost.QuitRequested)
        {
            if (!batch) ConsoleInput.Pump();
            EngineHost.Step();
            EngineHost.Pace();
        }
        EngineHost.Shutdown();
        return EngineHost.ExitCode;
    }
}
