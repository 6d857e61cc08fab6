/*
 * Keeps hostile creatures and their projectiles out of ward areas in the game. Awake reads the
 * settings and applies the two Harmony postfixes below. After every physics tick, each postfix
 * walks the game's private list of wards through reflection. A projectile inside an enabled ward
 * is destroyed. A creature inside one is pushed outward and loses its target. Both share the
 * per-ward flash throttle and the stagger effect helper, and the throttle dictionaries last for
 * the whole session.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimHostileBarrier
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInDependency("org.bepinex.plugins.officialmaker", BepInDependency.DependencyFlags.HardDependency)]
    public class HostileBarrierMod : BaseUnityPlugin
    {
        private const string PluginGUID = "com.yourname.valheim.wardbarrier";
        private const string PluginName = "ValheimWardBarrier";
        private const string PluginVersion = "1.5.2";

        /// <summary>
        /// Settings are bound once in Awake, and the patches read their Value on every tick, so
        /// edits made while the game runs take effect at once.
        /// </summary>
        public static ConfigEntry<float> pushbackForce;
        public static ConfigEntry<bool> useWardRadius;
        public static ConfigEntry<float> customBarrierRadius;
        public static ConfigEntry<float> audioCooldown;
        public static ConfigEntry<float> shieldFlashCooldown;

        /// <summary>
        /// Keyed by the creature's network ID rather than the object, so the audio throttle follows
        /// one networked creature.
        /// </summary>
        public static Dictionary<ZDOID, float> soundCooldownTimers = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Keyed by ward instance, so each ward keeps its own flash cooldown independently of the
        /// others.
        /// </summary>
        private static Dictionary<PrivateArea, float> shieldFlashTimers = new Dictionary<PrivateArea, float>();
        private static Harmony harmonyInstance;

        private void Awake()
        {
            pushbackForce = Config.Bind("General", "PushbackForce", 25f, "Repulsion velocity applied to hostiles attempting to cross the perimeter.");
            useWardRadius = Config.Bind("General", "UseWardRadius", true, "If true, matches the default in-game Ward radius size.");
            customBarrierRadius = Config.Bind("General", "CustomBarrierRadius", 32f, "Override radius applied if UseWardRadius is disabled.");
            audioCooldown = Config.Bind("Audio", "AudioCooldown", 1.5f, "Throttling threshold to suppress stagger audio effect spam.");
            shieldFlashCooldown = Config.Bind("Visual", "ShieldFlashCooldown", 4.0f, "How many seconds to wait before a ward can flash its blue shield visual again.");

            harmonyInstance = new Harmony(PluginGUID);
            // PatchAll finds every nested class marked with HarmonyPatch in this assembly, so both
            // postfix classes below are applied here.
            harmonyInstance.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo($"{PluginName} version {PluginVersion} established with audio/visual adjustments.");
        }

        /// <summary>
        /// Flashes a ward's shield at most once per ShieldFlashCooldown seconds. With a cooldown of
        /// 4, a last flash at 10.0 and a call at 13.5, the gap is 3.5, which is not past 4, so
        /// nothing happens. A call at 14.5 flashes.
        /// </summary>
        public static void TriggerShieldFlashSafely(PrivateArea ward)
        {
            if (ward == null) return;

            float currentTime = Time.time;
            if (shieldFlashTimers.TryGetValue(ward, out float lastFlashTime))
            {
                if (currentTime - lastFlashTime <= shieldFlashCooldown.Value)
                {
                    return;
                }
            }

            // FlashShield is looked up by reflection, so it can be reached whether it is public or
            // not. The timestamp below is stored even when the lookup fails.
            MethodInfo flashMethod = typeof(PrivateArea).GetMethod("FlashShield", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (flashMethod != null)
            {
                flashMethod.Invoke(ward, new object[] { false });
            }
            shieldFlashTimers[ward] = currentTime;
        }

        /// <summary>
        /// Spawns the stagger effect prefab as a child of the given transform, so it moves with the
        /// creature. It returns early while the scene is not loaded yet.
        /// </summary>
        public static void TriggerNativeStaggerEffect(Vector3 position, Transform parent)
        {
            if (ZNetScene.instance == null) return;
            GameObject staggerPrefab = ZNetScene.instance.GetPrefab("vfx_stagger");
            if (staggerPrefab != null)
            {
                UnityEngine.Object.Instantiate(staggerPrefab, position, Quaternion.identity, parent);
            }
        }

        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        public static class Patch_Projectile_FixedUpdate
        {
            /// <summary>
            /// Runs after every projectile physics step. Projectiles with no owner are still
            /// treated as hostile.
            /// </summary>
            public static void Postfix(Projectile __instance, Character ___m_owner)
            {
                // Projectiles of players, tamed creatures and the Players faction are left alone.
                if (__instance == null || (___m_owner != null && (___m_owner.IsPlayer() || ___m_owner.IsTamed() || ___m_owner.m_faction == Character.Faction.Players))) return;
                // The ward list is private, so it is fetched again by reflection on every tick. If
                // the field or the list is absent, the patch does nothing.
                FieldInfo listField = typeof(PrivateArea).GetField("m_allAreas", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (listField == null) return;

                System.Collections.IEnumerable allWardsEnumerable = listField.GetValue(null) as System.Collections.IEnumerable;
                if (allWardsEnumerable == null) return;

                FieldInfo enabledField = typeof(PrivateArea).GetField("m_enabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                Vector3 projPos = __instance.transform.position;

                foreach (var wardObj in allWardsEnumerable)
                {
                    PrivateArea area = wardObj as PrivateArea;
                    if (area == null) continue;
                    // A ward is skipped only when the enabled field exists and reads false. If the
                    // field cannot be found, every ward counts as active.
                    if (enabledField != null && !(bool)enabledField.GetValue(area)) continue;

                    float rad = useWardRadius.Value ? area.m_radius : customBarrierRadius.Value;
                    // The test is strictly less than the radius, so a projectile exactly on the
                    // edge passes.
                    if (Vector3.Distance(projPos, area.transform.position) < rad)
                    {
                        TriggerShieldFlashSafely(area);

                        ZNetView netView = __instance.GetComponent<ZNetView>();
                        // A networked projectile is destroyed through its view so the removal
                        // spreads to other peers. Otherwise only the local object is removed.
                        if (netView != null && netView.IsValid())
                        {
                            netView.Destroy();
                        }
                        else
                        {
                            Destroy(__instance.gameObject);
                        }
                        // The projectile is gone now, so no other ward is checked.
                        return;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        public static class Patch_Character_CustomFixedUpdate
        {
            public static void Postfix(Character __instance, float dt)
            {
                if (__instance == null || __instance.IsPlayer() || __instance.IsTamed() || __instance.m_faction == Character.Faction.Players) return;

                FieldInfo listField = typeof(PrivateArea).GetField("m_allAreas", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (listField == null) return;

                System.Collections.IEnumerable allWardsEnumerable = listField.GetValue(null) as System.Collections.IEnumerable;
                if (allWardsEnumerable == null) return;

                FieldInfo enabledField = typeof(PrivateArea).GetField("m_enabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                Vector3 charPos = __instance.transform.position;

                foreach (var wardObj in allWardsEnumerable)
                {
                    PrivateArea area = wardObj as PrivateArea;
                    if (area == null) continue;
                    if (enabledField != null && !(bool)enabledField.GetValue(area)) continue;

                    float activeRadius = useWardRadius.Value ? area.m_radius : customBarrierRadius.Value;
                    if (Vector3.Distance(charPos, area.transform.position) < activeRadius)
                    {
                        // The vector is normalized before y is cleared, so vertical offset shrinks
                        // the push. An offset of (3,4,0) becomes (0.6,0.8,0) and then (0.6,0,0),
                        // giving 15 at a force of 25. A creature at the exact centre gets a zero
                        // vector and is not pushed.
                        Vector3 pushDir = (charPos - area.transform.position).normalized;
                        pushDir.y = 0;

                        TriggerShieldFlashSafely(area);

                        Rigidbody body = __instance.GetComponent<Rigidbody>();
                        if (body != null)
                        {
                            // This overwrites the whole velocity, including its vertical part,
                            // with the horizontal push.
                            body.linearVelocity = pushDir * pushbackForce.Value;
                        }
                        else
                        {
                            // Without a rigidbody the creature is moved directly instead. At a
                            // force of 25 and dt 0.02, it moves 0.5 units in one tick.
                            __instance.transform.position += pushDir * pushbackForce.Value * dt;
                        }

                        ZDOID zdoId = __instance.GetZDOID();
                        float currentTime = Time.time;
                        // Effects replay only after strictly more than AudioCooldown seconds. With
                        // 1.5, a last effect at 10.0 and now 11.4, it is skipped. At 11.6 it
                        // plays.
                        if (!soundCooldownTimers.TryGetValue(zdoId, out float lastSoundTime) || (currentTime - lastSoundTime) > audioCooldown.Value)
                        {
                            TriggerNativeStaggerEffect(charPos, __instance.transform);
                            soundCooldownTimers[zdoId] = currentTime;
                        }

                        BaseAI ai = __instance.GetComponent<BaseAI>();
                        if (ai != null)
                        {
                            // The target is cleared so the creature stops chasing whatever drew it
                            // into the ward.
                            MethodInfo resetMethod = typeof(BaseAI).GetMethod("ResetTarget", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                            if (resetMethod != null)
                            {
                                resetMethod.Invoke(ai, null);
                            }
                        }
                        // Only the first ward that contains the creature acts in a given tick.
                        break;
                    }
                }
            }
        }
    }
}
