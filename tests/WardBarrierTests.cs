/*
 * Checks the plug-in with xUnit against these UnityEngine and BepInEx classes. A static
 * constructor writes a config file with PushbackForce 20, captures console output and loads the
 * plug-in. Each test's constructor then resets state that the tests share: it empties
 * PrivateArea.m_allAreas, turns useWardRadius back on, spawns a fresh ZNetScene and moves
 * Time.time on. Tests build wards, projectiles and creatures with the helpers, call FixedUpdate or
 * CustomFixedUpdate themselves, and assert on destruction, velocity, position, child transforms,
 * AI targets and flash counts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimHostileBarrier;
using static ValheimHostileBarrier.HostileBarrierMod;
using Xunit;

// The plug-in is loaded once, as the loader does; every test then plays the game's part.
public class WardBarrierTests
{
    /// <summary>
    /// Must match the path BaseUnityPlugin builds, BepInEx/config/&lt;GUID&gt;.cfg, so the file
    /// written below is the one the plug-in reads.
    /// </summary>
    private static readonly string s_configPath = Path.Combine("BepInEx", "config", typeof(HostileBarrierMod).GetCustomAttribute<BepInPlugin>().GUID + ".cfg");
    private static readonly StringWriter s_log = new StringWriter();

    static WardBarrierTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(s_configPath));
        // Written before the plug-in loads, so its Bind finds PushbackForce in the file and yields
        // 20 instead of the default.
        File.WriteAllText(s_configPath, "[General]\nPushbackForce = 20\n");
        // Redirected before loading, so the plug-in's startup log line lands in s_log for the load
        // test.
        Console.SetOut(s_log);
        new GameObject("BepInEx_Manager").AddComponent<HostileBarrierMod>();
    }

    public WardBarrierTests()
    {
        PrivateArea.m_allAreas.Clear();
        // One theory case turns this off, so every test starts with the ward's own radius again.
        useWardRadius.Value = true;
        // The stagger test clears ZNetScene.instance, so each test spawns its own ZNetScene
        // holding the vfx_stagger prefab.
        Spawn<ZNetScene>(0f).m_prefabs.Add(new GameObject("vfx_stagger"));
        // Jumping 100 s ahead puts the 1.5 s audio and 4 s flash cooldowns of earlier tests well
        // behind.
        Time.time += 100f;
    }

    private static T Spawn<T>(float x, float y = 0f) where T : Component, new()
    {
        GameObject gameObject = new GameObject(typeof(T).Name);
        gameObject.transform.position = new Vector3(x, y, 0f);
        return gameObject.AddComponent<T>();
    }

    /// <summary>
    /// A ward at the origin with radius 10; positions along x give the distance from it directly.
    /// </summary>
    private static PrivateArea Ward(bool enabled = true)
    {
        PrivateArea ward = Spawn<PrivateArea>(0f);
        ward.m_radius = 10f;
        ward.m_enabled = enabled;
        return ward;
    }

    /// <summary>
    /// The ZNetView is added after the Character's Awake has already run.
    /// </summary>
    private static Character Hostile(float x, float y = 0f)
    {
        Character creature = Spawn<Character>(x, y);
        creature.gameObject.AddComponent<ZNetView>();
        return creature;
    }

    [Fact]
    public void LoadBindsTheSettingsFromTheConfigFileAndPatches()
    {
        Assert.Contains("version 1.5.2 established with audio/visual adjustments.", s_log.ToString());
        Assert.Equal(20f, pushbackForce.Value);
        string config = File.ReadAllText(s_configPath);
        foreach (string entry in new[] { "PushbackForce = 20", "UseWardRadius = True", "CustomBarrierRadius = 32", "AudioCooldown = 1.5", "ShieldFlashCooldown = 4" })
        {
            Assert.Contains(entry, config);
        }
        // Exactly two methods are patched; names are sorted so the patching order does not matter.
        Assert.Equal(new[] { "CustomFixedUpdate", "FixedUpdate" }, Harmony.GetAllPatchedMethods().Select(method => method.Name).OrderBy(name => name));
    }

    [Fact]
    public void ProjectileInsideAWardIsDestroyedThroughItsNetView()
    {
        PrivateArea ward = Ward();
        Projectile arrow = Spawn<Projectile>(5f);
        // The owner stands at x 30, outside the ward, so it does not share the arrow's position.
        arrow.m_owner = Spawn<Character>(30f);
        ZNetView view = arrow.gameObject.AddComponent<ZNetView>();
        arrow.FixedUpdate();
        // Destruction is expected to go through the ZNetView, which is invalid afterwards, and to
        // flash the ward once.
        Assert.False(view.IsValid());
        Assert.False(arrow.gameObject);
        Assert.Equal(1, ward.m_flashCount);
    }

    /// <summary>
    /// x 10 equals the radius and survives, so only strictly smaller distances count. With
    /// useWardRadius off, a radius of 32 applies and x 20 falls inside.
    /// </summary>
    [Theory]
    [InlineData(10f, true, true, false)] // exactly on the radius
    [InlineData(1f, false, true, false)] // the ward is disabled
    [InlineData(20f, true, false, true)] // CustomBarrierRadius 32 replaces m_radius 10; no ZNetView
    public void ProjectileIsDestroyedOnlyStrictlyInsideAnEnabledWard(float x, bool enabled, bool ownRadius, bool destroyed)
    {
        useWardRadius.Value = ownRadius;
        Ward(enabled);
        Projectile bolt = Spawn<Projectile>(x);
        bolt.FixedUpdate();
        // The cast uses Object's implicit operator, so a destroyed object reads false.
        Assert.Equal(!destroyed, (bool)bolt.gameObject);
    }

    [Fact]
    public void HostileInsideAWardIsPushedOutHorizontallyWithFlashStaggerAndTargetReset()
    {
        PrivateArea ward = Ward();
        Character wolf = Hostile(3f, 4f);
        Rigidbody body = wolf.gameObject.AddComponent<Rigidbody>();
        BaseAI ai = wolf.gameObject.AddComponent<BaseAI>();
        ai.m_target = Spawn<Player>(50f);
        wolf.CustomFixedUpdate(0.02f);
        // The offset (3,4,0) gives the direction (0.6,0,0) once Y is zeroed.
        Assert.Equal(0.6f * pushbackForce.Value, body.linearVelocity.x, 3);
        Assert.Equal(0f, body.linearVelocity.y);
        Assert.Equal(1, ward.m_flashCount);
        // One child transform means one stagger effect was spawned under the wolf.
        Assert.Equal(1, wolf.transform.childCount);
        Assert.Null(ai.m_target);
    }

    /// <summary>
    /// Covers a player, a tamed monster and an untamed creature of the Players faction, each 2 from
    /// the ward's centre.
    /// </summary>
    [Theory]
    [InlineData(true, false, Character.Faction.Monsters)]
    [InlineData(false, true, Character.Faction.Monsters)]
    [InlineData(false, false, Character.Faction.Players)]
    public void PlayersTamedCreaturesThePlayersFactionAndTheirProjectilesAreLeftAlone(bool player, bool tamed, Character.Faction faction)
    {
        PrivateArea ward = Ward();
        Character creature = player ? Spawn<Player>(2f) : Spawn<Character>(2f);
        creature.m_tamed = tamed;
        creature.m_faction = faction;
        creature.CustomFixedUpdate(0.02f);
        Projectile arrow = Spawn<Projectile>(2f);
        arrow.m_owner = creature;
        arrow.FixedUpdate();
        // The creature keeps x 2 and the ward never flashes, neither for it nor for its arrow.
        Assert.Equal(2f, creature.transform.position.x);
        Assert.Equal(0, ward.m_flashCount);
    }

    [Fact]
    public void WithoutARigidbodyOnlyTheFirstWardMovesTheCreatureByForceTimesDt()
    {
        PrivateArea first = Ward();
        PrivateArea second = Ward();
        Character troll = Hostile(2f);
        // With no Rigidbody the position itself moves: 2 + 20 × 0.5 gives x 12. Two wards overlap,
        // yet only the first one acts.
        troll.CustomFixedUpdate(0.5f);
        Assert.Equal(2f + pushbackForce.Value * 0.5f, troll.transform.position.x, 3);
        Assert.Equal(new[] { 1, 0 }, new[] { first.m_flashCount, second.m_flashCount });
    }

    [Fact]
    public void StaggerEffectSpawnsAtMostOncePerAudioCooldown()
    {
        Ward();
        Character wolf = Hostile(1f);
        float start = Time.time;
        wolf.CustomFixedUpdate(0.02f);
        // Exactly one cooldown later still spawns nothing, so more than 1.5 s must pass; 2 s later
        // the second effect appears.
        Time.time = start + audioCooldown.Value;
        wolf.CustomFixedUpdate(0.02f);
        Assert.Equal(1, wolf.transform.childCount);
        Time.time += 0.5f;
        wolf.CustomFixedUpdate(0.02f);
        Assert.Equal(2, wolf.transform.childCount);
    }

    [Fact]
    public void ShieldFlashWaitsOutItsCooldownPerWard()
    {
        PrivateArea ward = Ward();
        PrivateArea other = Ward();
        float start = Time.time;
        TriggerShieldFlashSafely(ward);
        // At exactly 4 s the first ward stays at one flash while the other ward still flashes, so
        // the cooldown is kept per ward.
        Time.time = start + shieldFlashCooldown.Value;
        TriggerShieldFlashSafely(ward);
        TriggerShieldFlashSafely(other);
        Assert.Equal(new[] { 1, 1 }, new[] { ward.m_flashCount, other.m_flashCount });
        Time.time += 0.5f;
        TriggerShieldFlashSafely(ward);
        Assert.Equal(2, ward.m_flashCount);
    }

    [Fact]
    public void StaggerEffectSpawnsUnderItsParentOnlyWithANetScene()
    {
        Transform parent = new GameObject("wolf").transform;
        TriggerNativeStaggerEffect(new Vector3(1f, 2f, 3f), parent);
        Assert.Equal(1, parent.childCount);
        Assert.Equal(new Vector3(1f, 2f, 3f), parent.GetChild(0).position);
        // With no ZNetScene instance, nothing is spawned and the child count stays at 1.
        ZNetScene.instance = null;
        TriggerNativeStaggerEffect(new Vector3(1f, 2f, 3f), parent);
        Assert.Equal(1, parent.childCount);
    }
}
