/*
 * Drives the city scene against a Master instance and checks that each gameplay system writes its
 * results there: health changes, deaths with kill reward and penalty, faction choice, mining
 * sessions, shop trades, faction wars with territory, and SKAFF balances. Each test makes its own
 * Master in a using block, so its data lasts only for that test, and opens the city for one user
 * through City. State is read back from the master's /players route or from the profile.php
 * backend through Profile. The server writes happen asynchronously, so checks go through Game.Wait
 * or Game.Logged rather than being asserted at once.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>The city's jobs that reach the master stand-in: health, death, faction, mining, shop, faction wars, economy.</summary>
public class CityServerTests
{
    /// <summary>
    /// Reads a player's record from the profile backend, keyed by player_id, as opposed to the
    /// /players record. Tests use it to see the health, skaff and lastOvenReset values that reached
    /// that backend.
    /// </summary>
    private static JToken Profile(Master master, string id) => master.Call("GET", "/skaffacity/api/profile.php?player_id=" + id);

    [Fact]
    public void Health_DamageHealAndResetAreSynced_TheProfileBackendTakesOverWhenTheMasterRefuses()
    {
        using var master = new Master();
        // Logs in a fresh user and opens the city. The controller's player id is the key for the
        // /players lookups below.
        var tps = City(master, "gezond");
        var health = tps.GetComponent<Health>();
        Assert.Equal(100, health.CurrentHealth);
        string id = tps.GetPlayerId();
        // A local function, so each Game.Wait below reads the health the master holds now rather
        // than a value captured once.
        float ServerHealth() => (float)master.Call("GET", "/players/" + id)["health"];

        // 100 - 30 = 70, and the wait succeeds only once the master holds that value.
        health.TakeDamage(30, "iemand");
        Assert.True(Game.Wait(() => ServerHealth() == 70f));
        // 70 + 15 = 85.
        health.Heal(15);
        Assert.True(Game.Wait(() => ServerHealth() == 85f));
        // 85 + 50 would be 135, but health is capped at 100.
        health.Heal(50);
        Assert.Equal(100, health.CurrentHealth);
        // Health drops to 60 and is then reset to 100. Only the final value is checked on the
        // master.
        health.TakeDamage(40);
        health.ResetHealth();
        Assert.True(Game.Wait(() => ServerHealth() == 100f));

        // a player the master does not know: its health goes to the profile backend instead
        Environment.SetEnvironmentVariable("SKAFFA_DEVICE_ID", "unknown-device");
        // The device id from the environment, set just before this, becomes this controller's
        // player id. The master has no such player.
        var other = new GameObject("Other").AddComponent<SkaffaTPSController>();
        other.enabled = false;
        var otherHealth = other.GetComponent<Health>();
        // Waits until this second Health has initialised to full before damaging it.
        Assert.True(Game.Wait(() => otherHealth.CurrentHealth == 100));
        otherHealth.TakeDamage(25);
        Assert.True(Game.Logged("[Health] Local DB sync OK"));
        // 100 - 25 = 75, stored under the device id on the profile backend.
        Assert.Equal(75, (int)Profile(master, "unknown-device")["health"]);
        otherHealth.Heal(5);
        Assert.True(Game.Logged("[Health] Heal local DB sync OK"));
        // 75 + 5 = 80.
        Assert.Equal(80, (int)Profile(master, "unknown-device")["health"]);
    }

    /// <summary>
    /// Opens the city scene logged in as the given user, through Game.City.
    /// </summary>
    private static SkaffaTPSController City(Master master, string user) => Game.City(master, user);

    [Fact]
    public void Death_RegistersTheKill_RewardsTheKiller_TakesThePenalty_Respawns_ResetsTheOven()
    {
        using var master = new Master();
        // Creates the killer's account and token, then a player record under killer-device, so the
        // kill can be credited to that id.
        string killerToken = master.Account("dader");
        master.Call("POST", "/players/register", new { id = "killer-device", username = "dader" }, killerToken);
        var tps = City(master, "slachtoffer");
        // Faction membership makes the death also register a faction kill, which the first log
        // check expects.
        FactionWarManager.Instance.CreateFaction("Slachtoffers", "test");
        Assert.True(Game.Wait(() => FactionWarManager.Instance.IsInFaction));
        // The CharacterController is turned off so that the direct transform move below is not
        // overridden by it.
        tps.GetComponent<CharacterController>().enabled = false;
        // Moves the player off its spawn, so the later check shows that respawn moved it onto a
        // spawn point.
        tps.transform.position = new Vector3(50, 0, 50);

        // 150 damage is more than full health, so this is a killing blow credited to
        // killer-device.
        tps.GetComponent<Health>().TakeDamage(150, "killer-device");
        Assert.True(Game.Logged("[FactionWarManager] Kill registered: Kill registered for Slachtoffers"));
        // The first death costs 10 SKAFF. The second death below costs 9.
        Assert.True(Game.Logged("[TPS] Death penalty applied: 10 SKAFF"));
        Assert.True(Game.Logged("[Oven] Reset timestamp stored"));
        // The killer's balance is read with the killer's own token. The range accepts its start
        // balance plus the bounty without fixing an exact sum.
        Assert.InRange((long)master.Call("GET", "/economy/balance", null, killerToken)["balance"], 150, 200);
        // Respawn puts the player within 0.01 units of one of the controller's spawn points.
        Assert.Contains(tps.spawnPoints, p => Vector3.Distance(p.position, tps.transform.position) < 0.01f);
        Assert.Equal(100, tps.GetComponent<Health>().CurrentHealth);
        // The oven reset writes lastOvenReset into the profile backend.
        Assert.NotNull((string)Profile(master, tps.GetPlayerId())["lastOvenReset"]);

        int seen;
        // Records how many output lines exist now, under the same lock as the other reads, so only
        // lines written after this point are checked.
        lock (EngineHost.Output) seen = EngineHost.Output.Count;
        tps.GetComponent<Health>().TakeDamage(150); // no killer: nobody gets a bounty
        Assert.True(Game.Logged("[TPS] Death penalty applied: 9 SKAFF"));
        // Gives any delayed economy call half a second in which it would have logged.
        EngineHost.RunFor(0.5f);
        // No later line may mention the economy or an exception. A death with no killer pays no
        // bounty and makes no failing call.
        lock (EngineHost.Output) Assert.DoesNotContain(EngineHost.Output.Skip(seen), l => l.Contains("[Economy]") || l.Contains("Exception"));
    }

    [Fact]
    public void FactionChoice_IsSyncedToTheMaster()
    {
        using var master = new Master();
        var tps = City(master, "kiezer");
        // F opens faction selection, and the third button picks faction id 3.
        Game.Do("press F", "click FactionButton3");
        // Waits for the UI's confirmation before the master's value is read.
        Assert.True(Game.Wait(() => Game.Find<FactionSelectionUI>().statusText.text == "Factie bijgewerkt: Bandieten"));
        Assert.Equal(3, (int)master.Call("GET", "/players/" + tps.GetPlayerId())["factionId"]);
    }

    [Fact]
    public void Mining_StartStatusAndCompleteWithItsReward()
    {
        using var master = new Master();
        var tps = City(master, "mijner");
        var mining = MiningManager.Instance;
        // Opens mining with M and starts a session at location 2 through the scripted call.
        Game.Do("press M", "call MiningManager StartMining 2");
        Assert.True(Game.Wait(() => mining.HasActiveSession));
        // While a session runs, another location cannot be mined.
        Assert.False(mining.CanMineAtLocation(1));
        // Spoils the local status, then asks for a refresh. Getting back active shows that
        // UpdateMiningStatus overwrites the local session with the server's.
        mining.CurrentSession.status = "unknown";
        mining.UpdateMiningStatus();
        Assert.True(Game.Wait(() => mining.CurrentSession?.status == "active"));

        // Return completes the session. The reward amounts come from the master.
        Game.Do("press Return");
        Assert.True(Game.Logged("Completed mining session. Rewards: 52 SKAFF, 17 XP"));
        // The 52 SKAFF reward reaches skaff on the profile backend.
        Assert.True(Game.Wait(() => (long)Profile(master, tps.GetPlayerId())["skaff"] == 52));
        Assert.False(mining.HasActiveSession);
        // After completion, known location 1 is open again, but unknown id 99 is not.
        Assert.True(mining.CanMineAtLocation(1));
        Assert.False(mining.CanMineAtLocation(99));

        int answers = 0; // a caller whose own handling fails is answered once, and no parse error is reported
        // Each callback throws right after counting. The API must neither call it a second time
        // nor log a parse failure for its exception.
        MiningAPI.GetMiningLocations((ok, locations) => { answers++; throw new InvalidOperationException("caller"); });
        MiningAPI.GetMiningStatus((ok, session) => { answers++; throw new InvalidOperationException("caller"); });
        Assert.True(Game.Wait(() => answers >= 2));
        // Extra run time lets any second callback arrive before the count is required to be
        // exactly 2.
        EngineHost.RunFor(0.3f);
        Assert.Equal(2, answers);
        Assert.False(EngineHost.OutputContains("Failed to parse mining"));
    }

    [Fact]
    public void Shop_SellBuyRefuseHistoryAndSearch()
    {
        using var master = new Master();
        var tps = City(master, "klant");
        var shop = ShopManager.Instance;
        // B opens the shop, which loads five items in five categories.
        Game.Do("press B");
        Assert.True(Game.Wait(() => shop.AvailableItems.Count == 5 && shop.Categories.Count == 5));

        shop.SellItem(2, 1);
        // The server refuses the sale, and the refusal is logged as a network error.
        Assert.True(Game.Logged("Network error selling item: You hold only 0x Medkit")); // none held
        // 80 SKAFF pays for exactly two medkits at 40 each.
        EconomyManager.AddSKAFF(tps.GetPlayerId(), 80);
        Assert.True(Game.Wait(() => (long)Profile(master, tps.GetPlayerId())["skaff"] == 80));
        shop.BuyItem(2, 2);
        Assert.True(Game.Logged("Purchased 2x Medkit for 80 SKAFF"));
        // 8 left means 10 were in stock before the purchase of 2.
        Assert.True(Game.Wait(() => shop.AvailableItems.First(i => i.id == 2).stock_quantity == 8));
        shop.SellItem(2, 1);
        // Selling one back pays 20, half the 40 buy price. The balance goes 80 - 80 + 20 = 20.
        Assert.True(Game.Logged("Sold 1x Medkit for 20 SKAFF"));
        Assert.True(Game.Wait(() => (long)Profile(master, tps.GetPlayerId())["skaff"] == 20));

        shop.BuyItem(1, 2);
        // Two of item 1 cost 30, which is more than the 20 held, so the purchase is refused.
        Assert.True(Game.Logged("Not enough SKAFF. Need 30"));
        Assert.False(shop.CanBuyItem(4)); // sold out
        Assert.False(shop.CanBuyItem(5)); // not available

        shop.LoadTransactionHistory();
        // The later sale is listed before the earlier purchase, so the history runs newest first.
        Assert.True(Game.Wait(() => shop.TransactionHistory.Count == 2));
        Assert.Equal("sell", shop.TransactionHistory[0].transaction_type);
        Assert.Equal("buy", shop.TransactionHistory[1].transaction_type);
        // An upper-case query matches only the medkit, so matching ignores case. An empty query
        // returns all five items.
        Assert.Equal("Medkit", Assert.Single(shop.SearchItems("HEALTH")).name);
        Assert.Equal(5, shop.SearchItems("").Count);

        shop.FilterByCategory("weapons");
        // The filter reloads the list from the server, hence the wait.
        Assert.True(Game.Wait(() => shop.AvailableItems.Count == 1));
    }

    [Fact]
    public void FactionWars_CreateLeaveJoinWarKillClaimAndTerritoryChecks()
    {
        using var master = new Master();
        var tps = City(master, "strijder");
        var wars = FactionWarManager.Instance;
        // Five factions exist before the test creates one.
        Assert.True(Game.Wait(() => wars.AllFactions.Count == 5));

        wars.CreateFaction("Havenbende", "Van de kade");
        Assert.True(Game.Wait(() => wars.IsInFaction && wars.AllFactions.Count == 6));
        // The creator becomes the leader of the new faction.
        Assert.Equal("leader", wars.AllFactions.First(f => f.name == "Havenbende").role);
        wars.JoinFaction(1);
        // Joining while already a member is refused and logged, and membership stays.
        Assert.True(Game.Logged("Already member of a faction"));
        wars.LeaveFaction();
        Assert.True(Game.Wait(() => !wars.IsInFaction));

        wars.JoinFaction(1);
        Assert.True(Game.Wait(() => wars.CurrentFaction?.id == 1));
        // A war declared from faction 1 on faction 2 gives one active war with 2 as defender.
        wars.DeclareWar(2);
        Assert.True(Game.Wait(() => wars.ActiveWars.Count == 1));
        Assert.Equal(2, wars.ActiveWars[0].defender_faction_id);
        wars.RegisterKill(12, "combat");
        // The kill is credited to the player's current faction, faction 1.
        Assert.True(Game.Logged("Kill registered: Kill registered for Revolutionairen"));

        // Turned off so that the direct move below holds.
        tps.GetComponent<CharacterController>().enabled = false;
        tps.transform.position = new Vector3(40, 0, -60);
        // C claims territory at the player's position, (40, 0, -60).
        Game.Do("press C");
        Assert.True(Game.Wait(() => wars.TerritoryMap.Count == 1));
        // A point 5 units from the claim lies inside it and belongs to faction 1.
        Assert.Equal(1, wars.GetTerritoryAtPosition(new Vector3(45, 0, -60)).faction_id);
        wars.ClaimTerritory(new Vector3(60, 0, -60));
        // A claim 20 units from the first is refused as too close.
        Assert.True(Game.Logged("Too close to existing territory"));

        // A second account joins faction 2 and claims land at (-200, 0, 0) directly on the master.
        // RefreshTerritoryMap must pull that claim in.
        string rival = master.Account("rivaal");
        master.Call("POST", "/factions/2/join", new { }, rival);
        master.Call("POST", "/factions/claim-territory", new { x_coordinate = -200f, z_coordinate = 0f }, rival);
        wars.RefreshTerritoryMap();
        Assert.True(Game.Wait(() => wars.TerritoryMap.Count == 2));
        // (-190, 0, 5) is about 11.2 units from the rival claim, so it counts as enemy ground. The
        // player's own claim does not.
        Assert.True(wars.IsInEnemyTerritory(new Vector3(-190, 0, 5)));
        Assert.False(wars.IsInEnemyTerritory(new Vector3(40, 0, -60)));
        // The origin lies in neither territory.
        Assert.Null(wars.GetTerritoryAtPosition(Vector3.zero));
    }

    [Fact]
    public void Economy_AddSubtractAndItsBalanceCacheOnTheProfileBackend()
    {
        using var master = new Master();
        City(master, "econoom");
        // Uses a wallet id that no player has, to test the economy on its own.
        EconomyManager.AddSKAFF("wallet-1", 30);
        Assert.True(Game.Wait(() => (long)Profile(master, "wallet-1")["skaff"] == 30));
        // Exactly 30 is enough; 31 is not.
        Assert.True(EconomyManager.HasEnoughSKAFF("wallet-1", 30));
        Assert.False(EconomyManager.HasEnoughSKAFF("wallet-1", 31));
        // Reads the private static lastCacheUpdate map by reflection, so the cached balance can be
        // aged.
        var cacheTimes = (System.Collections.Generic.Dictionary<string, float>)typeof(EconomyManager).GetField("lastCacheUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        cacheTimes["wallet-1"] = Time.time - 11f; // the balance was last seen eleven seconds ago
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.True(EconomyManager.HasEnoughSKAFF("wallet-1", 30)); // answers from it at once while it refreshes
        // An answer within 200 ms shows the stale cache is served without waiting for the refresh.
        Assert.InRange(watch.ElapsedMilliseconds, 0, 200);
        EconomyManager.SubtractSKAFF("wallet-1", 50);
        // Subtracting 50 from 30 leaves 0 on the backend, not -20.
        Assert.True(Game.Wait(() => (long)Profile(master, "wallet-1")["skaff"] == 0));
        Assert.False(EconomyManager.HasEnoughSKAFF("wallet-1", 1));
        // The log records the requested 50, not the 30 actually taken.
        Assert.True(Game.Logged("[Economy] -50 SKAFF van wallet-1"));
    }
}
