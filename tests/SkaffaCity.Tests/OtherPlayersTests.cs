/*
 * Drives the game against an in-process master server and checks how other players and the network
 * panels react. The Other helper registers a second player, other-1, through the master's HTTP
 * API. Each test then moves that player or changes its health, name or faction, and waits in
 * engine time until the client shows the change, or until the master's offline timeout drops the
 * player. Tests that need a logged-in local player go through Game.City; the others start a scene
 * directly. Every wait is bounded, so a change the client never picks up fails its assert instead
 * of hanging.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Other players through the master, and the network panels.</summary>
public class OtherPlayersTests
{
    /// <summary>
    /// Every call registers the same id, so a second call updates the one remote player rather than
    /// adding another; faction defaults to 1, and x places it on the line z = 5.
    /// </summary>
    private static void Other(Master master, float x, int faction = 1) =>
        master.Call("POST", "/players/register", new { id = "other-1", username = "buurman", position = new[] { x, 0f, 5f }, rotation = new[] { 0f, 90f, 0f }, health = 80, maxHealth = 100, factionId = faction });

    [Fact]
    public void PlayerSyncManager_AnotherPlayerAppearsMovesTakesItsFactionAndLeaves()
    {
        // A short offlineAfter makes the master stop listing other-1 soon after it sends no more
        // updates, which the last wait in this test depends on.
        using var master = new Master(offlineAfter: 2);
        string me = Game.City(master, "waarnemer").GetPlayerId();
        Other(master, 3f);
        NetworkPlayer remote = null;
        // The assignment inside the lambda keeps the avatar the wait found in remote, so the
        // asserts below check that same object.
        Assert.True(Game.Wait(() => (remote = Object.FindObjectsOfType<NetworkPlayer>().FirstOrDefault(p => p.playerId == "other-1")) != null));
        Assert.Equal("buurman", remote.username);
        Assert.Equal("buurman", remote.usernameText.text); // the prefab's label, colour and health bar
        Assert.True(remote.healthBar.activeSelf);
        // The remote starts in faction 1, and this holds only while that differs from the local
        // player's faction; the attributes call below changes it.
        Assert.True(FactionManager.AreEnemies("other-1", me));

        master.Call("POST", "/players/position", new { id = "other-1", position = new[] { 9f, 0f, 5f }, rotation = new[] { 0f, 0f, 0f } });
        // Copying the local player's faction makes the two allies, which the AreEnemies check
        // below expects to be false.
        master.Call("POST", "/players/attributes", new { id = "other-1", health = 60, factionId = FactionManager.GetFaction(me) });
        // The position is checked with a 0.1 tolerance, not for exact equality.
        Assert.True(Game.Wait(() => Vector3.Distance(remote.transform.position, new Vector3(9, 0, 5)) < 0.1f));
        Assert.Equal(FactionManager.GetFaction(me), remote.factionId);
        Assert.False(FactionManager.AreEnemies("other-1", me));

        // No more updates are sent for other-1, so after the master's offline timeout the avatar
        // is destroyed; Unity's overloaded == then makes remote compare equal to null.
        Assert.True(Game.Wait(() => remote == null, 8)); // no longer heard of: gone
        Assert.Empty(Object.FindObjectsOfType<NetworkSyncManager>()); // the avatar started no player sync of its own
    }

    [Fact]
    public void NetworkSyncManager_AnotherPlayerAppearsMovesTakesItsFactionAndLeaves()
    {
        using var master = new Master(offlineAfter: 2);
        // The scene is started without logging a local player in, so NetworkSyncManager handles
        // the remote player with no city around it.
        Game.Start("MultiplayerTest", master.Url);
        // Faction 2 differs from Other's default, so the asserts below show that the registered
        // value reached both the avatar and FactionManager.
        Other(master, 2f, 2);
        var sync = Game.Find<NetworkSyncManager>();
        Assert.True(Game.Wait(() => sync.GetPlayerCount() == 1));
        var remote = Object.FindObjectsOfType<NetworkPlayer>().Single();
        // The name is built as NetworkPlayer_<username>_<id>, the same text the removal log line
        // at the end quotes.
        Assert.Equal("NetworkPlayer_buurman_other-1", remote.name);
        Assert.Equal(2, remote.factionId);
        Assert.Equal(2, FactionManager.GetFaction("other-1"));

        master.Call("POST", "/players/position", new { id = "other-1", position = new[] { -4f, 0f, 1f }, rotation = new[] { 0f, 0f, 0f } });
        master.Call("POST", "/players/attributes", new { id = "other-1", health = 60, factionId = 4 });
        Assert.True(Game.Wait(() => Vector3.Distance(remote.transform.position, new Vector3(-4, 0, 1)) < 0.1f && remote.factionId == 4));
        Assert.Equal(4, FactionManager.GetFaction("other-1"));
        // Registering the same id again with a new username and the last position must relabel the
        // existing avatar rather than create a second one.
        master.Call("POST", "/players/register", new { id = "other-1", username = "buurvrouw", position = new[] { -4f, 0f, 1f }, factionId = 4 });
        Assert.True(Game.Wait(() => remote.usernameText.text == "buurvrouw")); // a new name shows on its label
        // Half a second more shows that the second registration did not move the avatar away from
        // its last reported position.
        EngineHost.RunFor(0.5f);
        Assert.True(Vector3.Distance(remote.transform.position, new Vector3(-4, 0, 1)) < 0.1f); // stays where the other player is

        // out of view range it is hidden, and shown again once it comes back
        EngineHost.SetField(sync, "localPlayerTransform", new GameObject("Me").transform);
        // The GameObject set as the local transform sits at the origin, so view distance is
        // measured from (0,0,0): x = 40 lies beyond the 10-unit range and x = 3 lies inside it.
        sync.maxViewDistance = 10f;
        master.Call("POST", "/players/position", new { id = "other-1", position = new[] { 40f, 0f, 0f }, rotation = new[] { 0f, 0f, 0f } });
        Assert.True(Game.Wait(() => !remote.gameObject.activeSelf));
        master.Call("POST", "/players/position", new { id = "other-1", position = new[] { 3f, 0f, 0f }, rotation = new[] { 0f, 0f, 0f } });
        Assert.True(Game.Wait(() => remote.gameObject.activeSelf, 4));

        // Once the position updates stop, the offline timeout removes the player and the count
        // falls back to 0.
        Assert.True(Game.Wait(() => sync.GetPlayerCount() == 0, 8));
        Assert.True(EngineHost.OutputContains("[NetworkSync] Speler verwijderd: NetworkPlayer_buurman_other-1"));
    }

    [Fact]
    public void MultiplayerTestManager_ConnectSpawnDisconnect()
    {
        // offlineAfter 60 keeps other-1 listed on the master for the whole test, so its
        // disappearance at the end comes from disconnecting, not from the timeout.
        using var master = new Master(offlineAfter: 60);
        master.Account("tester");
        Game.Start("MultiplayerTest", master.Url);
        var test = Game.Find<MultiplayerTestManager>();
        Assert.True(Game.Wait(() => NetworkManager.Instance.IsMasterServerConnected)); // as a person, after the start-up check
        Game.Do("click SpawnPlayerButton");
        Game.Do($"type ServerUrl 127.0.0.1:{master.Port}", "type Username tester", "type Password geheim1", "click ConnectButton");
        Assert.Equal($"Ongeldig server adres: 127.0.0.1:{master.Port}", test.statusText.text); // no scheme
        Game.Do($"type ServerUrl {master.Url}", "type Username tester", "type Password fout", "click ConnectButton");
        // The status text is passed as the failure message, so a failed wait reports what the
        // panel actually said.
        Assert.True(Game.Wait(() => test.statusText.text == "Verbinding mislukt: Invalid username or password"), test.statusText.text);

        Game.Do("type Password geheim1", "click ConnectButton");
        Assert.True(Game.Wait(() => test.statusText.text == "Verbonden als tester"), test.statusText.text);
        Game.Do("click SpawnPlayerButton");
        var local = Object.FindObjectOfType<SkaffaTPSController>();
        Assert.NotNull(local);
        Assert.Equal("1", local.FactionId);
        Assert.False(test.spawnPlayerButton.interactable); // one player at a time
        Assert.True(Game.Wait(() => test.statusText.text.StartsWith("Speler geregistreerd")));
        Assert.True(Game.Logged("[TPS] Speler succesvol geregistreerd bij server."));
        // The player is registered under the device's unique identifier, so the master can be
        // asked for that same record.
        var registered = master.Call("GET", "/players/" + SystemInfo.deviceUniqueIdentifier);
        Assert.Equal(1, (int)registered["factionId"]);
        Assert.Equal("tester", (string)registered["username"]);
        // The local player is not counted: the count stays 0 after its registration and only
        // other-1 raises it to 1.
        Assert.Equal("Spelers online: 0", test.playerCountText.text);
        Other(master, 2f);
        Assert.True(Game.Wait(() => test.playerCountText.text == "Spelers online: 1"));

        Game.Do("click DisconnectButton");
        Assert.Equal("Verbinding verbroken", test.statusText.text);
        Assert.Null(Object.FindObjectOfType<SkaffaTPSController>());
        // other-1 is still listed on the master at this point, so an empty avatar list after two
        // seconds shows the client stopped syncing once it disconnected.
        EngineHost.RunFor(2f);
        Assert.Empty(Object.FindObjectsOfType<NetworkPlayer>()); // the other player stays gone
        Assert.True(test.connectButton.interactable);
    }

    [Fact]
    public void NetworkUIDemo_LogInBalanceFactionsAndJoin()
    {
        // offlineAfter 60 keeps other-1 on the master, so an empty player list at the end can only
        // come from the logout.
        using var master = new Master(offlineAfter: 60);
        var tps = Game.City(master, "demo");
        Game.Do("type DemoUsername demo", "type DemoPassword geheim1", "click DemoLoginButton");
        Assert.True(Game.Logged("[screen] DemoGamePanel shown"));
        var dropdown = Game.Find<TMPro.TMP_Dropdown>("DemoFactionDropdown");
        // The faction list arrives from the master after login, so the dropdown is waited on until
        // it holds five options.
        Assert.True(Game.Wait(() => dropdown.options.Count == 5));
        Assert.Equal("Gebruiker: demo\nRole: player", Game.Find<TMPro.TextMeshProUGUI>("DemoUserInfo").text);
        Assert.Equal("SKAFF: 100", Game.Find<TMPro.TextMeshProUGUI>("DemoBalance").text);
        Assert.Equal("2: Stadsraad (0 leden)", dropdown.options[2].text);
        Assert.True(Game.Logged("Speler geregistreerd met ID: demo_"));

        // Option 2 is the Stadsraad faction checked above; it is joined before logging out.
        Game.Do("pick DemoFactionDropdown 2", "click DemoJoinFactionButton");
        Assert.True(Game.Logged("Lid geworden van factie 2"));
        Assert.True(Game.Wait(() => SkaffaNetworkManager.Instance.GetAllPlayers().Count > 0));
        Game.Do("click DemoLogoutButton");
        Assert.True(Game.Find<UnityEngine.UI.Image>("DemoLoginPanel").gameObject.activeSelf);
        // other-1 is registered only after logout, so any player showing up in the list would mean
        // syncing had continued.
        Other(master, 1f);
        EngineHost.RunFor(2.5f); // logged out: the player list is no longer synced
        Assert.Empty(SkaffaNetworkManager.Instance.GetAllPlayers());
    }

    [Fact]
    public void NetworkExampleScript_BalanceAndReward()
    {
        using var master = new Master();
        Game.City(master, "voorbeeld");
        var example = Game.Find<NetworkExampleScript>();
        // A newly registered account starts with a balance of 100.
        Assert.True(Game.Wait(() => example.balanceText.text == "SKAFF Saldo: 100"));
        Game.Do("click RewardButton");
        // The reward adds 50: 100 + 50 = 150.
        Assert.True(Game.Wait(() => example.balanceText.text == "SKAFF Saldo: 150"));
        Assert.Equal("Saldo bijgewerkt", example.statusText.text);
    }

    [Fact]
    public void NetworkExampleScript_FallsBackToTheProfileBackend()
    {
        using var master = new Master();
        Game.Start("SkaffaCity", master.Url); // nobody logged in: the master refuses
        var example = Game.Find<NetworkExampleScript>();
        // With the master refusing, the script reads the balance from the profile endpoint
        // instead, where this new device starts at 0.
        Assert.True(Game.Wait(() => example.statusText.text == "Lokaal saldo opgehaald"));
        Assert.Equal("SKAFF Saldo: 0", example.balanceText.text);
        Game.Do("click RewardButton");
        Assert.True(Game.Wait(() => example.balanceText.text == "SKAFF Saldo: 50"));
        // The reward was stored by the profile backend under the device id: 0 + 50 = 50.
        Assert.Equal(50, (long)master.Call("GET", "/skaffacity/api/profile.php?player_id=" + SystemInfo.deviceUniqueIdentifier)["skaff"]);
    }
}
