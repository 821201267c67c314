/*
 * Hosts the game for the tests. Game resets the engine, environment variables and PlayerPrefs
 * defaults and then loads a scene; Master runs a MasterServer in-process on a free loopback port
 * and sends requests to its HTTP API. Console output, where the servers write their logs, is
 * captured line by line into EngineHost.Output, so tests can wait for a log line with Logged.
 * Parallel test runs are turned off for the assembly because the engine, environment variables,
 * current directory and console are shared by the whole process. Game.City chains Master.Account,
 * a MainMenu start, the menu's login and Play.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the start program does: a fresh engine, the registered scenes, one loaded.</summary>
public static class Game
{
    public static readonly string Root = FindRoot();

    static Game()
    {
        // The static constructor runs once before Game is first used, so console writes from then
        // on go into EngineHost.Output.
        Console.SetOut(new CaptureWriter()); // the servers write their log straight to the console
    }

    private sealed class CaptureWriter : TextWriter
    {
        /// <summary>
        /// Characters are collected until '\n'; only a complete line reaches Output, and text
        /// without a trailing newline stays in this buffer.
        /// </summary>
        private readonly StringBuilder line = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value)
        {
            if (value != '\n') { line.Append(value); return; }
            lock (EngineHost.Output) EngineHost.Output.Add(line.ToString());
            line.Clear();
        }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "README.md")) || !Directory.Exists(Path.Combine(dir.FullName, "player"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>A new player start on a new device; with masterUrl as the start's -masterurl.</summary>
    public static void Start(string scene, string masterUrl = null, string device = null, int frames = 3, bool batch = false)
    {
        // These server variables are cleared so that no value set by an earlier test carries over
        // into this start.
        foreach (var name in new[] { "MASTER_SERVER_URL", "SKAFFA_SERVER_ID", "SKAFFA_SERVER_PORT", "SERVER_PORT" }) Environment.SetEnvironmentVariable(name, null);
        Environment.SetEnvironmentVariable("SKAFFA_DEVICE_ID", "restart");
        GameManager.ClearPlayerInfo(); // a new process holds no player info in memory
        Directory.SetCurrentDirectory(Root);
        // The data directory is named after the process id, so runs in other processes do not
        // share saved files.
        Environment.SetEnvironmentVariable("SKAFFA_DATA_DIR", Path.Combine(Path.GetTempPath(), "skaffa-tests-" + Environment.ProcessId));
        // Without a device argument, a new eight-character Guid prefix gives a fresh device on
        // every start; passing the same device name reuses its PlayerPrefs.
        Environment.SetEnvironmentVariable("SKAFFA_DEVICE_ID", device ?? "device-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        EngineHost.Echo = false;
        EngineHost.Reset();
        Application.isBatchMode = batch;
        // a device that once typed a loopback address where nothing listens, so no run looks up the scripts' example hosts
        if (!PlayerPrefs.HasKey("BackendServerAddress"))
        {
            PlayerPrefs.SetString("BackendServerAddress", "http://127.0.0.1");
            PlayerPrefs.SetInt("BackendServerPort", ClosedPort);
            PlayerPrefs.SetString("GameServerAddress", "127.0.0.1");
            PlayerPrefs.SetInt("GameServerPort", ClosedPort);
            PlayerPrefs.Save();
        }
        // With no master given, the start points at ClosedPort, where nothing listens.
        StartOptions.MasterUrl = masterUrl ?? $"http://127.0.0.1:{ClosedPort}";
        StartOptions.RegisterScenes();
        SceneManager.Load(scene);
        EngineHost.RunFrames(frames);
    }

    /// <summary>
    /// Returns the first component of type T, or the first whose GameObject has the given name;
    /// First throws when nothing matches.
    /// </summary>
    public static T Find<T>(string name = null) where T : Component =>
        UnityEngine.Object.FindObjectsOfType<T>().First(c => name == null || c.gameObject.name == name);

    /// <summary>
    /// Runs the engine until the condition holds or the seconds run out, returning whether it held.
    /// </summary>
    public static bool Wait(Func<bool> condition, float seconds = 10f) => EngineHost.RunUntil(condition, seconds);

    public static void Do(params string[] lines)
    {
        foreach (var line in lines)
        {
            ConsoleInput.Execute(line);
            // The two frames after each line let the scene react before the next line runs.
            EngineHost.RunFrames(2);
        }
    }

    public static bool Logged(string text, float seconds = 10f) => Wait(() => EngineHost.OutputContains(text), seconds);

    /// <summary>A player who logs in on the main menu and presses Play, as a person does.</summary>
    public static SkaffaTPSController City(Master master, string user, string device = null)
    {
        master.Account(user);
        Start("MainMenu", master.Url, device);
        // The menu's backend is pointed at the master's port, and login waits until the connection
        // status begins with "Backend".
        Do("type BackendAddress http://127.0.0.1", $"type BackendPort {master.Port}", "click TestConnectionButton");
        var menu = Find<MainMenuManager>();
        Wait(() => menu.connectionStatusText.text.StartsWith("Backend"));
        Do($"type LoginUsername {user}", "type LoginPassword geheim1", "click LoginButton");
        Assert.True(Wait(() => menu.mainMenuPanel.activeSelf, 8), "login");
        Do("click PlayButton");
        Assert.True(Logged("Game ready to play!"), "city");
        Assert.True(Logged("[TPS] Speler succesvol geregistreerd bij server."), "registered");
        return Find<SkaffaTPSController>();
    }

    /// <summary>
    /// A port found free once at start-up and released again, so nothing listens on it; it serves
    /// as the address the tests never want reached.
    /// </summary>
    private static readonly int ClosedPort = FreePort();

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port; the listener stops at once, so the port is free
        // at that moment but not reserved.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        // The same approach for UDP: the socket binds port 0 and is disposed on return.
        using var u = new UdpClient(0);
        return ((IPEndPoint)u.Client.LocalEndPoint).Port;
    }
}

/// <summary>The master server stand-in, run in the test on a loopback port.</summary>
public sealed class Master : IDisposable
{
    /// <summary>
    /// One HttpClient is shared by every Master instance.
    /// </summary>
    private static readonly HttpClient http = new HttpClient();
    private readonly MasterServer server;
    public readonly int Port = Game.FreePort();
    public readonly int GameHealthPort = Game.FreePort();
    public string Url => $"http://127.0.0.1:{Port}";

    public Master(double offlineAfter = 2)
    {
        // The server starts from the data under stubs/MasterServer/data in the repository root and
        // is handed GameHealthPort as its game port.
        server = new MasterServer(Path.Combine(Game.Root, "stubs", "MasterServer", "data"), offlineAfter);
        server.Start(Port, new[] { GameHealthPort });
    }

    public JToken Call(string method, string path, object body = null, string token = null)
    {
        // Paths starting with /skaffacity are sent as given, and the others get the /api/v1
        // prefix: "/players/register" becomes Url + "/api/v1/players/register".
        var request = new HttpRequestMessage(new HttpMethod(method), Url + (path.StartsWith("/skaffacity") ? path : "/api/v1" + path));
        if (body != null) request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
        var response = http.Send(request);
        // The status code is not checked; the body is parsed as JSON whatever the response.
        return JToken.Parse(response.Content.ReadAsStringAsync().Result);
    }

    /// <summary>An account made and logged in through the API; returns its token.</summary>
    public string Account(string name, string password = "geheim1")
    {
        // The register response is not checked, so the method goes on to log in either way and
        // returns the login token.
        Call("POST", "/auth/register", new { username = name, email = name + "@example.nl", password });
        return (string)Call("POST", "/auth/login", new { username = name, password })["token"];
    }

    /// <summary>Sets an account's level in the stand-in's state (it has no levelling of its own).</summary>
    public void Level(string name, int level)
    {
        // Reads the server's private users list by reflection and edits the matching entry in
        // place; First throws when no user has that name.
        var users = (System.Collections.Generic.List<JObject>)typeof(MasterServer).GetField("users", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(server);
        users.First(u => (string)u["username"] == name)["level"] = level;
    }

    public void Dispose() => server.Stop();
}
