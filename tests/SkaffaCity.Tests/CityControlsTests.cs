/*
 * Each test boots the SkaffaCity scene through StartCity, drives it with text commands sent to
 * Game.Do, advances time with EngineHost.RunFor or RunFrames, and asserts on the player
 * controller, the main camera's transform, UI components or the log. No test shares state with
 * another except through whatever Game.Start resets, so each one starts from a fresh scene load.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The city scene's controls without a server: movement, jump, camera, crosshair, settings, pick-ups, faction choice.</summary>
public class CityControlsTests
{
    /// <summary>
    /// Returns the scene's SkaffaTPSController once its CharacterController reports zero vertical
    /// velocity (limit 3), so tests start from a settled pose; the Wait result is not checked, so a
    /// timeout does not fail here.
    /// </summary>
    private static SkaffaTPSController StartCity()
    {
        Game.Start("SkaffaCity");
        var tps = Game.Find<SkaffaTPSController>();
        Game.Wait(() => tps.GetComponent<CharacterController>().velocity.y == 0f, 3);
        return tps;
    }

    [Fact]
    public void WalkAndRun_MoveThePlayerForwardRunningFaster()
    {
        var tps = StartCity();
        float z0 = tps.transform.position.z;
        Game.Do("hold W");
        EngineHost.RunFor(0.5f);
        Game.Do("release W");
        float walked = tps.transform.position.z - z0;

        // Run distance is measured from where the walk stopped, so the two segments are
        // independent deltas along z.
        float z1 = tps.transform.position.z;
        Game.Do("hold LeftShift", "hold W");
        EngineHost.RunFor(0.5f);
        Game.Do("release W", "release LeftShift");
        float ran = tps.transform.position.z - z1;

        // Over 0.5 s, 1.2 to 3 units means a walk speed of roughly 2.4 to 6 units per second;
        // running must then cover more than 1.4 times that, e.g. walked 2.0 needs ran above 2.8.
        Assert.InRange(walked, 1.2f, 3f);
        Assert.True(ran > walked * 1.4f, $"ran {ran} walked {walked}");
        Assert.InRange(tps.transform.position.y, -0.05f, 0.05f);
    }

    [Fact]
    public void Jump_LeavesTheGroundBoxAndLandsOnIt()
    {
        var tps = StartCity();
        float highest = 0f;
        Game.Do("press Space");
        // The peak is sampled every frame because the final position alone cannot show that the
        // jump happened.
        for (int i = 0; i < 120; i++)
        {
            if (i == 15) Game.Do("press Space"); // in the air: no second jump
            EngineHost.RunFrames(1);
            highest = Mathf.Max(highest, tps.transform.position.y);
        }
        // The upper bound limits the peak height, and the final check requires landing back within
        // 0.05 of ground level.
        Assert.InRange(highest, 1.0f, 2.0f);
        Assert.InRange(tps.transform.position.y, -0.05f, 0.05f);
    }

    [Fact]
    public void Camera_FollowsThePlayerAndComesCloserWhileAiming()
    {
        var tps = StartCity();
        var cam = Camera.main;
        Game.Do("hold D");
        EngineHost.RunFor(0.5f);
        Game.Do("release D");
        // One extra second without input lets the camera settle before the follow distance is
        // measured.
        EngineHost.RunFor(1f);
        float follow = Vector3.Distance(cam.transform.position, tps.transform.position);
        Assert.InRange(follow, 3f, 5.5f);

        Game.Do("hold Mouse1");
        EngineHost.RunFor(1f);
        Assert.True(tps.IsAiming());
        // Aiming must pull the camera at least 0.5 units nearer than the settled follow distance.
        Assert.True(Vector3.Distance(cam.transform.position, tps.transform.position) < follow - 0.5f);

        float yaw = cam.transform.eulerAngles.y;
        Game.Do("release Mouse1", "mouse 30 0");
        EngineHost.RunFor(1f);
        // DeltaAngle handles wrap-around, e.g. a yaw going from 350 to 15 counts as 25 degrees,
        // which is inside the 20 to 40 window for a 30-unit mouse move.
        Assert.InRange(Mathf.DeltaAngle(yaw, cam.transform.eulerAngles.y), 20f, 40f);
    }

    [Fact]
    public void CameraEffects_CollisionRecoilAndLean()
    {
        var tps = StartCity();
        var cam = Camera.main.transform;
        EngineHost.RunFor(1f);
        float free = Vector3.Distance(cam.position, tps.transform.position);
        // The box sits at z = -2, 6 wide and 5 tall; the camera must end up more than 1 unit
        // closer than its free distance.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0, 1.5f, -2f);
        wall.size = new Vector3(6, 5, 0.5f);
        EngineHost.RunFor(1f);
        Assert.True(Vector3.Distance(cam.position, tps.transform.position) < free - 1f);
        // Removed at once so the recoil and lean checks below run without the wall in the way.
        UnityEngine.Object.DestroyImmediate(wall.gameObject);

        float pitch = cam.eulerAngles.x;
        tps.recoilAmount = 1f;
        tps.maxRecoilAngle = 10f;
        tps.ApplyRecoil();
        EngineHost.RunFor(0.3f);
        // A negative change in x means the pitch moved the other way from the stored value by over
        // 2 degrees within 0.3 s, then must return within 0.5 degrees after 3 s.
        Assert.True(Mathf.DeltaAngle(pitch, cam.eulerAngles.x) < -2f);
        EngineHost.RunFor(3f);
        Assert.InRange(Mathf.DeltaAngle(pitch, cam.eulerAngles.x), -0.5f, 0.5f);

        tps.SetLean(1f);
        EngineHost.RunFor(1f);
        Assert.Equal(15f, tps.leanAngle);
        // SetLean(1) must give a leanAngle of exactly 15, while the camera roll only needs to land
        // between 2 and 15 degrees.
        Assert.InRange(Mathf.DeltaAngle(0f, cam.eulerAngles.z), 2f, 15f);
    }

    [Fact]
    public void Crosshair_ShowsOnlyWhileAiming()
    {
        StartCity();
        var crosshair = Game.Find<CrosshairUI>();
        Assert.False(crosshair.crosshairImage.enabled);
        Game.Do("hold Mouse1");
        // No frames run between the input and the check, so the crosshair must switch in the same
        // step as the button change.
        Assert.True(crosshair.crosshairImage.enabled);
        Game.Do("release Mouse1");
        Assert.False(crosshair.crosshairImage.enabled);
    }

    [Fact]
    public void CameraSettingsMenu_EscapeTogglesAndPauses_SliderSetsTheController()
    {
        var tps = StartCity();
        var menu = Game.Find<CameraSettingsMenu>();
        Assert.False(menu.menuPanel.activeSelf);

        Game.Do("press Escape");
        Assert.True(menu.menuPanel.activeSelf);
        // Opening the menu pauses by setting the time scale to zero; closing it restores 1.
        Assert.Equal(0f, Time.timeScale);

        Game.Do("slide SensitivitySlider 2.5");
        Assert.Equal(2.5f, tps.mouseSensitivity);
        // The label shows the value with two decimals.
        Assert.Equal("Mouse Sensitivity: 2.50", menu.sensitivityText.text);

        Game.Do("press Escape");
        Assert.False(menu.menuPanel.activeSelf);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void Inventory_PicksUpWhatThePlayerWalksInto_AndRefusesPastTwentyItems()
    {
        var tps = StartCity();
        var inventory = tps.GetComponent<Inventory>();
        Game.Do("hold W");
        // Walking past z = 2.5 must pick up Item0, which the log line confirms; two frames later
        // its object must be gone from the scene.
        Assert.True(Game.Wait(() => tps.transform.position.z > 2.5f, 3));
        Game.Do("release W");
        Assert.True(Game.Logged("[Inv] Item0 toegevoegd."));
        EngineHost.RunFrames(2);
        Assert.Null(Object.FindObjectsOfType<Item>().FirstOrDefault(i => i.name == "Item0"));

        // The loop adds MaxSlots - 1 items, so together with Item0 the inventory is full, e.g. 19
        // extras when MaxSlots is 20.
        for (int i = 1; i < Inventory.MaxSlots; i++) Assert.True(inventory.AddItem(new GameObject("Extra").AddComponent<Item>()));
        Game.Do("hold W");
        Assert.True(Game.Wait(() => tps.transform.position.z > 4.5f, 3));
        Game.Do("release W");
        EngineHost.RunFrames(2);
        // With no free slot, Item1 must stay in the scene after the player walks into it.
        Assert.NotNull(Object.FindObjectsOfType<Item>().FirstOrDefault(i => i.name == "Item1"));
    }

    [Fact]
    public void FactionSelection_ButtonChoosesTheFaction()
    {
        var tps = StartCity();
        Game.Do("press F");
        var ui = Game.Find<FactionSelectionUI>();
        Game.Do("click FactionButton2");
        Assert.Equal(2, tps.GetFactionId());
        // The choice must reach both the controller and FactionManager for the same player id.
        Assert.Equal(2, FactionManager.GetFaction(tps.GetPlayerId()));
        Assert.Equal("Huidige Factie: Stadsraad", ui.currentFactionText.text);
        // Only the chosen button's SelectionIndicator child is active; button 1's stays off.
        Assert.True(ui.factionButtons[2].transform.Find("SelectionIndicator").gameObject.activeSelf);
        Assert.False(ui.factionButtons[1].transform.Find("SelectionIndicator").gameObject.activeSelf);
    }
}
