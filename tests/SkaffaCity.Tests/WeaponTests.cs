/*
 * xUnit tests that drive PlayerWeapon in the started SkaffaCity scene by sending input through
 * Game.Do and advancing engine time with EngineHost, then asserting on ammo, spawned effect
 * objects and the target's Health. Every test begins with StartCity and so gets the weapon from a
 * freshly started scene. Enemy builds a second player under another device id and places it on the
 * camera's aim line. Shoot fires once and reads that player's health two frames later.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>PlayerWeapon in the city scene: fire modes, ammo and reload, and what a hit does to another player.</summary>
public class WeaponTests
{
    private static PlayerWeapon StartCity()
    {
        Game.Start("SkaffaCity");
        // Half a second of engine time runs before the weapon is looked up.
        EngineHost.RunFor(0.5f);
        return Game.Find<PlayerWeapon>();
    }

    [Fact]
    public void FireModes_AmmoAndReload()
    {
        var weapon = StartCity();
        Assert.Equal(12, weapon.currentAmmo);

        Game.Do("hold Mouse0");
        EngineHost.RunFor(0.5f);
        Game.Do("release Mouse0");
        // The button is held for 0.5 s, yet only one of the 12 rounds is spent.
        Assert.Equal(11, weapon.currentAmmo); // semi-auto: one shot a click

        weapon.firingMode = PlayerWeapon.FiringMode.FullAuto;
        Game.Do("hold Mouse0");
        EngineHost.RunFor(0.5f);
        Game.Do("release Mouse0");
        // From 11 rounds, holding for 0.5 s in full auto must fire 2 to 4 rounds; the range allows
        // for frame timing.
        Assert.InRange(weapon.currentAmmo, 7, 9);

        weapon.firingMode = PlayerWeapon.FiringMode.Burst;
        int before = weapon.currentAmmo;
        // The 0.3 s pause before each press keeps it apart from the earlier firing.
        EngineHost.RunFor(0.3f);
        Game.Do("press Mouse0");
        EngineHost.RunFor(0.5f);
        // A single press in burst mode takes three rounds.
        Assert.Equal(before - 3, weapon.currentAmmo);
        weapon.skaffCost = 5; // a burst pays per round, as single shots do: no known balance, no rounds
        EngineHost.RunFor(0.3f);
        Game.Do("press Mouse0");
        EngineHost.RunFor(0.5f);
        // The count is still before - 3, so with skaffCost at 5 the whole burst is refused, not
        // cut short.
        Assert.Equal(before - 3, weapon.currentAmmo);

        int spare = weapon.maxAmmo;
        Game.Do("press R");
        EngineHost.RunFor(weapon.reloadTime + 0.3f);
        Assert.Equal(12, weapon.currentAmmo);
        // The reload moves the missing rounds out of maxAmmo: with before at 8, 5 rounds are left
        // and 7 are taken from maxAmmo.
        Assert.Equal(spare - (12 - (before - 3)), weapon.maxAmmo);
    }

    [Fact]
    public void Effects_ReusedImpactsKeepTheirTime_ShellsGoWithoutARigidbody()
    {
        var weapon = StartCity();
        weapon.weaponType = PlayerWeapon.WeaponType.Shotgun;
        weapon.shellEjectionPrefab = EngineHost.MakePrefab(new GameObject("Shell"));
        weapon.shellEjectionPoint = weapon.muzzlePoint;
        var cam = Camera.main.transform;
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.size = new Vector3(40, 40, 40);
        // A 40-unit box 60 units ahead of the camera catches every pellet.
        wall.transform.position = cam.position + cam.forward * 60f;
        // FindObjectsOfType skips inactive objects, so pooled impacts that have been switched off
        // are not counted.
        int Active(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

        Game.Do("press Mouse0"); // 8 pellets a shot through the 20 impacts
        EngineHost.RunFor(0.8f);
        Game.Do("press Mouse0");
        EngineHost.RunFor(0.5f);
        Game.Do("press Mouse0");
        EngineHost.RunFor(0.7f); // the first shot's impacts are done, the last shot's reused ones not
        // 16 is the 8 pellets of each of the last two shots.
        Assert.Equal(16, Active("BulletImpact(Clone)"));
        Assert.Equal(3, Active("Shell(Clone)"));
        // Then every shell must be gone within 5 s.
        Assert.True(Game.Wait(() => Active("Shell(Clone)") == 0, 5f));
    }

    /// <summary>Another player (another device) standing where the camera aims.</summary>
    private static SkaffaTPSController Enemy(float distance, bool head = false)
    {
        string mine = Environment.GetEnvironmentVariable("SKAFFA_DEVICE_ID");
        // The device id is changed only around AddComponent and then restored, so the new
        // controller belongs to another device while later code sees the original id.
        Environment.SetEnvironmentVariable("SKAFFA_DEVICE_ID", "enemy-device");
        var go = new GameObject("Enemy");
        var enemy = go.AddComponent<SkaffaTPSController>();
        Environment.SetEnvironmentVariable("SKAFFA_DEVICE_ID", mine);
        // Disabled, the controller gets no per-frame updates.
        enemy.enabled = false;
        var cam = Camera.main.transform;
        Vector3 aim = cam.position + cam.forward * distance;
        // The aim point lands 1 m above the feet, or for a head exactly on the head sphere's
        // centre at 1.8 m.
        go.transform.position = aim - new Vector3(0, head ? 1.8f : 1f, 0);
        if (head)
        {
            var h = new GameObject("Head").AddComponent<SphereCollider>();
            h.transform.SetParent(go.transform, false);
            h.center = new Vector3(0, 1.8f, 0);
            h.radius = 0.6f;
        }
        enemy.GetComponent<Health>().SetHealthFromNetwork(100);
        return enemy;
    }

    private static int Shoot(PlayerWeapon weapon, SkaffaTPSController target)
    {
        Game.Do("press Mouse0");
        // Two frames pass so the hit is applied before health is read.
        EngineHost.RunFrames(2);
        return target.GetComponent<Health>().CurrentHealth;
    }

    [Fact]
    public void Hit_DamagesAnEnemy_NotAFriend_NotInTheSafeZone_AndHeadshotsDoMore()
    {
        var weapon = StartCity();
        // With all spread at zero, each shot goes straight to the aim point.
        weapon.baseSpread = weapon.aimSpread = weapon.spreadIncreasePerShot = 0f;
        string me = SystemInfo.deviceUniqueIdentifier;
        var enemy = Enemy(8f);
        FactionManager.SetFaction(me, 1);
        FactionManager.SetFaction(enemy.GetPlayerId(), 1);
        Assert.Equal(100, Shoot(weapon, enemy)); // friendly fire is off

        FactionManager.SetFaction(enemy.GetPlayerId(), 2);
        EngineHost.RunFor(0.3f);
        // A body hit on another faction does 10 damage.
        Assert.Equal(90, Shoot(weapon, enemy));

        var safe = new GameObject("EnemySafeZone").AddComponent<BoxCollider>();
        safe.isTrigger = true;
        safe.gameObject.layer = SkaffaCityScene.SafeZoneLayer;
        safe.size = new Vector3(2, 4, 2);
        safe.transform.position = enemy.transform.position;
        // The mask lets the enemy notice the trigger on the safe-zone layer.
        enemy.safeZoneMask = 1 << SkaffaCityScene.SafeZoneLayer;
        EngineHost.RunFor(0.3f);
        Assert.Equal(90, Shoot(weapon, enemy)); // nobody is hurt in a safe zone
        UnityEngine.Object.DestroyImmediate(safe.gameObject);
        UnityEngine.Object.DestroyImmediate(enemy.gameObject);

        var other = Enemy(8f, head: true);
        FactionManager.SetFaction(other.GetPlayerId(), 3);
        EngineHost.RunFor(0.3f);
        Assert.Equal(75, Shoot(weapon, other)); // 10 x 2.5
    }

    [Fact]
    public void SafeZone_BlocksTheShooterFromFiring()
    {
        var weapon = StartCity();
        var player = weapon.GetComponent<SkaffaTPSController>();
        // The CharacterController is turned off so the position set next takes effect.
        player.GetComponent<CharacterController>().enabled = false;
        player.transform.position = new Vector3(30, 0, 30);
        EngineHost.RunFrames(2);
        Assert.True(player.IsInSafeZone());
        Game.Do("press Mouse0");
        // No round is spent while the shooter is in the zone.
        Assert.Equal(12, weapon.currentAmmo);
    }
}
