/*
 * Drives the main menu scene against a Master instance through scripted input. It tests the
 * backend and game-server addresses, registration and its input checks, and login. It also covers
 * starting the city, resuming with a valid or refused token, restoring a saved session on a later
 * start, and the NetworkManager's game-server link. Menu starts the scene, types the master's
 * address and ports into the menu fields and runs the connection test, so later steps use those
 * addresses and PlayerPrefs holds them. Results are read from the menu's text fields, GameManager,
 * PlayerPrefs and the master.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The main menu against the master stand-in: register, log in, test connections, play, session.</summary>
public class MainMenuTests
{
    /// <summary>The menu with its server fields typed in, as a player does before logging in.</summary>
    private static MainMenuManager Menu(Master master, string device = null)
    {
        // The device id is passed on so that a later start can find the same saved state.
        Game.Start("MainMenu", master.Url, device);
        // The game-server port is the master's GameHealthPort, which reports a game server only
        // after one is registered there, as the first test shows.
        Game.Do("type BackendAddress http://127.0.0.1", $"type BackendPort {master.Port}",
            "type GameServerAddress 127.0.0.1", $"type GameServerPort {master.GameHealthPort}", "click TestConnectionButton");
        var menu = Game.Find<MainMenuManager>();
        // Waits for the test result so the menu is settled. Whether the wait succeeded is not
        // asserted.
        Game.Wait(() => menu.connectionStatusText.text.StartsWith("Backend"));
        return menu;
    }

    [Fact]
    public void TestConnections_ChecksTheTypedAddresses()
    {
        using var master = new Master();
        Game.Start("MainMenu", master.Url);
        var menu = Game.Find<MainMenuManager>();
        // With nothing typed in, the defaults are tested and both fail. This wait is given longer.
        Game.Do("click TestConnectionButton");
        Assert.True(Game.Wait(() => menu.connectionStatusText.text.StartsWith("Backend"), 15));
        Assert.Equal("Backend: ✗ | GameServer: ✗", menu.connectionStatusText.text);

        menu = Menu(master);
        Assert.Equal("Backend: ✓ | GameServer: ✗", menu.connectionStatusText.text); // no game server online there yet
        // Registering a server at that port makes the game-server check pass. The status is
        // cleared first so the wait sees the new result, not the old one.
        master.Call("POST", "/servers/register", new { serverId = "city-1", ipAddress = "127.0.0.1", port = master.GameHealthPort });
        menu.connectionStatusText.text = "";
        Game.Do("click TestConnectionButton");
        Assert.True(Game.Wait(() => menu.connectionStatusText.text.StartsWith("Backend")));
        Assert.Equal("Backend: ✓ | GameServer: ✓", menu.connectionStatusText.text);
        // The typed backend address is saved to PlayerPrefs.
        Assert.Equal("http://127.0.0.1", PlayerPrefs.GetString("BackendServerAddress"));
    }

    [Fact]
    public void Register_RefusesBadInput_AndCreatesTheAccount()
    {
        using var master = new Master();
        master.Account("taken");
        var menu = Menu(master);
        Game.Do("click ShowRegisterButton");
        // Fills the four register fields and submits them.
        void Try(string user, string email, string pass, string confirm)
        {
            Game.Do($"type RegisterUsername {user}", $"type RegisterEmail {email}", $"type RegisterPassword {pass}",
                $"type RegisterConfirmPassword {confirm}", "click RegisterButton");
        }
        Try("", "a@b.nl", "geheim1", "geheim1");
        // The empty-field, mismatch, under-6-character and email checks each answer at once, with
        // no wait, before any request is made.
        Assert.Equal("Please fill in all fields", menu.registerStatusText.text);
        Try("nieuw", "a@b.nl", "geheim1", "geheim2");
        Assert.Equal("Passwords do not match", menu.registerStatusText.text);
        Try("nieuw", "a@b.nl", "kort", "kort");
        Assert.Equal("Password must be at least 6 characters", menu.registerStatusText.text);
        Try("nieuw", "geen-mail", "geheim1", "geheim1");
        Assert.Equal("Please enter a valid email address", menu.registerStatusText.text);
        Try("taken", "t@b.nl", "geheim1", "geheim1");
        // A taken name is found by the server, hence the wait.
        Assert.True(Game.Wait(() => menu.registerStatusText.text == "Username is already taken"));

        Try("nieuw", "n@b.nl", "geheim1", "geheim1");
        Assert.True(Game.Wait(() => menu.registerStatusText.text == "Account created successfully! Please log in."));
        // After success the menu returns to the login panel.
        Assert.True(Game.Wait(() => menu.loginPanel.activeSelf, 4));
        Assert.Equal("success", (string)master.Call("POST", "/auth/login", new { username = "nieuw", password = "geheim1" })["status"]);
    }

    [Fact]
    public void Login_ShowsAWrongPassword_AndOnSuccessKeepsThePlayerAndJoinsTheFirstServer()
    {
        using var master = new Master();
        master.Account("speler");
        // The only registered server, which login joins as the first one.
        master.Call("POST", "/servers/register", new { serverId = "city-1", serverName = "Stad 1", ipAddress = "127.0.0.1", port = 7101, maxPlayers = 10 });
        var menu = Menu(master);

        Game.Do("type LoginUsername speler", "type LoginPassword fout123", "click LoginButton");
        Assert.True(Game.Wait(() => menu.loginStatusText.text == "Invalid username or password"));

        Game.Do("type LoginUsername speler", "type LoginPassword geheim1", "click LoginButton");
        Assert.True(Game.Wait(() => menu.mainMenuPanel.activeSelf, 8));
        Assert.Equal("Welcome back, speler!", menu.welcomeText.text);
        Assert.Equal("speler", GameManager.GetPlayerUsername());
        // The first account on a fresh master has id 1.
        Assert.Equal("1", GameManager.GetCurrentPlayerId());
        Assert.Equal("speler", PlayerPrefs.GetString("SavedUsername"));
        // The joined server's id and port are saved apart from the typed GameServerPort, which
        // keeps its value.
        Assert.Equal("city-1", PlayerPrefs.GetString("CurrentGameServer"));
        Assert.Equal(7101, PlayerPrefs.GetInt("CurrentGameServerPort"));
        Assert.Equal(master.GameHealthPort, PlayerPrefs.GetInt("GameServerPort")); // the setting stays
        Assert.True(EngineHost.OutputContains("LoginStatus: Connected to city-1! Welcome!"));
    }

    [Fact]
    public void Play_LoadsTheCityWithThePlayer_AndARefusedTokenOnResumeLogsOut()
    {
        using var master = new Master();
        master.Account("stad");
        // Level 3 is set on the master, so the profile loaded in the city can be checked.
        master.Level("stad", 3);
        var menu = Menu(master);
        Game.Do("type LoginUsername stad", "type LoginPassword geheim1", "click LoginButton");
        Assert.True(Game.Wait(() => menu.mainMenuPanel.activeSelf, 8));
        Game.Do("click PlayButton");
        Assert.True(Game.Wait(() => SceneManager.GetActiveScene().name == "SkaffaCity"));
        Assert.True(Game.Logged("Game ready to play!"));
        Assert.True(Game.Logged("[GameScenePrefab] Player controller initialized for player: 1"));
        Assert.Equal("stad", GameManager.GetPlayerDisplayName());
        Assert.Equal(3, GameManager.GetCurrentPlayerProfile().level);
        Assert.True(Game.Logged("[TPS] Speler succesvol geregistreerd bij server.") && Game.Logged("[PlayerSyncManager] Speler geregistreerd bij server"));
        Assert.Equal("stad", Game.Find<SkaffaTPSController>().username); // the name the controller registers with
        // The master keeps the player under this machine's deviceUniqueIdentifier, with the
        // username from login.
        Assert.Equal("stad", (string)master.Call("GET", "/players/" + SystemInfo.deviceUniqueIdentifier)["username"]);

        // Pause then resume checks the token. A valid token keeps the city scene.
        Game.Do("pause", "resume");
        EngineHost.RunFor(1f);
        Assert.Equal("SkaffaCity", SceneManager.GetActiveScene().name); // a valid token keeps the session

        // The token is replaced in both PlayerPrefs and GameManager, so the resume check uses a
        // refused one.
        PlayerPrefs.SetString("AuthToken", "verlopen");
        GameManager.SetPlayerInfo("1", "stad", "verlopen");
        Game.Do("pause", "resume");
        Assert.True(Game.Wait(() => SceneManager.GetActiveScene().name == "MainMenu"));
        Assert.True(EngineHost.OutputContains("Auth token invalid, logging out"));
        Assert.False(GameManager.IsPlayerLoggedIn());
        // Logging out also removes the saved player id.
        Assert.False(PlayerPrefs.HasKey("SavedPlayerId"));
    }

    [Fact]
    public void Session_IsRestoredOnTheNextStart()
    {
        using var master = new Master();
        master.Account("terug");
        var menu = Menu(master, "session-device");
        Game.Do("type LoginUsername terug", "type LoginPassword geheim1", "click LoginButton");
        Assert.True(Game.Wait(() => menu.mainMenuPanel.activeSelf, 8));

        // A new start of the city with the same device restores the saved login.
        Game.Start("SkaffaCity", master.Url, "session-device");
        Assert.True(Game.Logged("[GameManager] Loaded player info: terug (ID: 1)"));
        Assert.Equal("terug", GameManager.GetPlayerUsername());
        Assert.True(Game.Logged("ExampleBalance: SKAFF Saldo: 100")); // the kept token authenticates the first call
        Assert.False(EngineHost.OutputContains("-> 401"));

        // A player saved with an empty token must restore an empty token, not the earlier one.
        GameManager.SetPlayerInfo("2", "ander", ""); // another player, logged in without a token
        Game.Start("SkaffaCity", master.Url, "session-device");
        Assert.True(Game.Logged("[GameManager] Loaded player info: ander (ID: 2)"));
        Assert.Equal("", GameManager.AuthToken);
    }

    [Fact]
    public void NetworkManager_ReachesTheGameServerSetAsCurrent_WithoutTheMasterToken()
    {
        int port = Game.FreePort();
        using var gameServer = new System.Net.HttpListener();
        // A local HttpListener acts as the game server and records each request's Authorization
        // header, or none.
        gameServer.Prefixes.Add($"http://127.0.0.1:{port}/");
        gameServer.Start();
        var authorization = new System.Collections.Generic.List<string>();
        System.Threading.Tasks.Task.Run(() =>
        {
            while (gameServer.IsListening)
            {
                var context = gameServer.GetContext();
                // Locked because the list is filled on the listener task and read on the test
                // thread.
                lock (authorization) authorization.Add(context.Request.Headers["Authorization"] ?? "none");
                context.Response.Close();
            }
        });
        Game.Start("MultiplayerTest");
        var network = NetworkManager.Instance;
        network.SetAuthToken("master-token");
        network.SetCurrentGameServerUrl("127.0.0.1", port);
        // The connection test is the first request the listener sees.
        network.ConnectToGameServer();
        Assert.True(Game.Wait(() => network.IsCurrentGameServerConnected));
        string reply = null;
        // The GET of /status is the second request. The callback stores an empty string when the
        // response is null, so the wait ends either way.
        network.CurrentGameServerGet("/status", null, (ok, response) => reply = response ?? "");
        Assert.True(Game.Wait(() => reply != null));
        // Neither request carried an Authorization header, so the master token set above is not
        // sent to the game server.
        lock (authorization) Assert.Equal(new[] { "none", "none" }, authorization);
        // A new URL resets the connected state until that server is tested.
        network.SetCurrentGameServerUrl("127.0.0.1", Game.FreePort());
        Assert.False(network.IsCurrentGameServerConnected); // another server, not tested yet
    }
}
