/*
 * Builds pink clones of coloured Seeker effects and projectile ghosts at load time, and swaps them
 * in at run time when a Lifeweaver owns the spawn. Setup lists Seeker prefabs from Addressables,
 * clones and registers each coloured effect along with effects referenced from its fields, records
 * projectile prefabs, returns ghost replacements, and installs the Harmony patches. Once the
 * game's catalogs load, ResolveIndices turns the recorded prefabs into body, projectile and effect
 * indices; until then, index-based swaps and projectile tagging find nothing. At spawn, effect
 * prefixes redirect to the pink clone, and tracked projectiles and Sojourn vehicles get
 * short-lived components that recolour them in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.Projectile;
using R2API;

namespace LifeweaverSeeker
{
    /// <summary>
    /// Pink copies of the Seeker's own projectile and effect prefabs.
    ///
    /// Each coloured Seeker effect gets its own pink clone, registered with
    /// R2API as a network effect. Spawns of those effects are swapped for the
    /// clone when they belong to a Lifeweaver. Projectiles are recoloured by a
    /// component added on spawn, and their ghosts get pink replacements.
    /// </summary>
    internal static class PinkEffects
    {
        /// <summary>
        /// SeekerKeys keeps addressable keys that start with this and end in .prefab.
        /// </summary>
        private const string Prefix = "RoR2/DLC2/Seeker/";

        /// <summary>Registers the pink effects and patches. Returns projectile
        /// (prefab → pink ghost) pairs for the skin's ghost replacements.</summary>
        public static SkinDefParams.ProjectileGhostReplacement[] Setup(Harmony harmony)
        {
            var ghosts = new List<SkinDefParams.ProjectileGhostReplacement>();
            var n = 0;
            var sw = Stopwatch.StartNew();

            // Each prefab is loaded synchronously, one after another. A key that throws or yields
            // no object is skipped.
            foreach (var key in SeekerKeys())
            {
                GameObject prefab;
                try { prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
                catch { continue; }
                if (!prefab) continue;

                if (AddPinkEffect(prefab)) n++;
                // One key can contribute its own effect and the effects named in its fields.
                // AddPinkEffect skips prefabs already cloned, so an effect referenced from several
                // prefabs is counted once.
                foreach (var sub in ReferencedEffects(prefab)) if (AddPinkEffect(sub)) n++;

                var pc = prefab.GetComponent<ProjectileController>();
                if (!pc) continue;
                // Every Seeker projectile prefab is tracked for the spawn hook, even when its
                // ghost needs no replacement.
                trackedProjectiles.Add(prefab);

                var ghost = Ghost(pc);
                if (!ghost || !HasColour(ghost)) continue;
                // Ghost clones are not registered for networking. They reach the game only through
                // the returned skin replacements.
                var pink = PrefabAPI.InstantiateClone(ghost, ghost.name + "LifeweaverPink", false);
                Pink.All(pink);
                ghosts.Add(new SkinDefParams.ProjectileGhostReplacement { projectilePrefab = prefab, projectileGhostReplacementPrefab = pink });
            }

            harmony.PatchAll(typeof(SpawnPatches));
            harmony.PatchAll(typeof(SojournPatches));
            PatchProjectileSpawn(harmony);
            // Catalog indices don't exist yet at this point, so resolving them waits for the
            // game's load event.
            RoR2Application.onLoad += ResolveIndices;

            LifeweaverSeekerPlugin.Log.LogInfo("Pink effects: " + n + " effects, " + ghosts.Count + " projectile ghosts (" + sw.ElapsedMilliseconds + " ms)");
            return ghosts.ToArray();
        }

        private static bool AddPinkEffect(GameObject prefab)
        {
            // A prefab qualifies only if it has an EffectComponent, hasn't been cloned yet, and
            // has something HasColour would recolour.
            if (!prefab || !prefab.GetComponent<EffectComponent>()) return false;
            if (pinkByPrefab.ContainsKey(prefab) || !HasColour(prefab)) return false;
            var pink = PrefabAPI.InstantiateClone(prefab, prefab.name + "LifeweaverPink", false);
            Pink.All(pink);
            // If registration fails the clone isn't recorded, so spawns of that prefab keep the
            // original.
            if (!ContentAddition.AddEffect(pink)) return false;
            pinkByPrefab[prefab] = pink;
            return true;
        }

        /// <summary>GameObject fields on the prefab's components that are
        /// themselves effects, so they get the same treatment as the
        /// outer effect.</summary>
        private static IEnumerable<GameObject> ReferencedEffects(GameObject prefab)
        {
            foreach (var mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb) continue;
                // Walking base types with DeclaredOnly picks up private fields of parent classes,
                // which GetFields on the derived type alone would not return. The walk stops at
                // MonoBehaviour, so Unity's own fields aren't scanned.
                for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType != typeof(GameObject)) continue;
                        var go = f.GetValue(mb) as GameObject;
                        // Only one level is followed: effects referenced from these results are
                        // not scanned further.
                        if (go && go.GetComponent<EffectComponent>()) yield return go;
                    }
                }
            }
        }

        /// <summary>Every addressable prefab under the Seeker's folder,
        /// listed from Addressables' resource locators. No hardcoded asset
        /// names.</summary>
        private static IEnumerable<string> SeekerKeys()
        {
            // A set, because the same key can appear in more than one locator. Sorting keeps the
            // processing order fixed.
            var keys = new HashSet<string>();
            foreach (var locator in Addressables.ResourceLocators)
                foreach (var key in locator.Keys)
                    if (key is string s && s.StartsWith(Prefix) && s.EndsWith(".prefab"))
                        keys.Add(s);
            return keys.OrderBy(k => k);
        }

        private static GameObject Ghost(ProjectileController pc)
        {
            if (pc.ghostPrefab) return pc.ghostPrefab;
            // Only reached when the normal reference wasn't resolvable.
            foreach (var f in typeof(ProjectileController).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.Name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0
                    && f.GetValue(pc) is AssetReference ar && ar.RuntimeKeyIsValid())
                    return Addressables.LoadAssetAsync<GameObject>(ar.RuntimeKey).WaitForCompletion();
            // Null when no ghost field holds a loadable reference, and Setup then skips the ghost.
            return null;
        }

        // Whether anything on the object would change colour; only those
        // get a pink clone.
        private static bool HasColour(GameObject go)
        {
            // Pink.Material caches its results, so repeating this check for the same material
            // costs only a dictionary lookup.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                    if (m && Pink.Material(m) != m) return true;
                if (r is ParticleSystemRenderer psr && psr.trailMaterial && Pink.Material(psr.trailMaterial) != psr.trailMaterial) return true;
                if (r is TrailRenderer tr && Coloured(tr.colorGradient)) return true;
                if (r is LineRenderer lr && Coloured(lr.colorGradient)) return true;
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle systems are judged by start colour and by an enabled colour over
                // lifetime; lights are judged by their colour.
                if (Coloured(ps.main.startColor)) return true;
                if (ps.colorOverLifetime.enabled && Coloured(ps.colorOverLifetime.color)) return true;
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) if (Pink.IsColoured(l.color)) return true;
            return false;
        }

        private static bool Coloured(Gradient g) => g != null && g.colorKeys.Any(k => Pink.IsColoured(k.color));
        /// <summary>
        /// Checks every colour and gradient field regardless of the gradient's mode.
        /// </summary>
        private static bool Coloured(ParticleSystem.MinMaxGradient g)
            => Pink.IsColoured(g.color) || Pink.IsColoured(g.colorMin) || Pink.IsColoured(g.colorMax)
            || Coloured(g.gradient) || Coloured(g.gradientMin) || Coloured(g.gradientMax);

        /// <summary>
        /// Stays None until ResolveIndices runs.
        /// </summary>
        private static BodyIndex seekerIndex = BodyIndex.None;
        private static readonly HashSet<GameObject> trackedProjectiles = new HashSet<GameObject>();
        /// <summary>
        /// Filled from trackedProjectiles at load time. A prefab missing from the catalog gives a
        /// negative index and is left out.
        /// </summary>
        private static readonly HashSet<int> trackedProjectileIndices = new HashSet<int>();
        private static readonly Dictionary<GameObject, GameObject> pinkByPrefab = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Index counterpart of pinkByPrefab, built at load time for spawns that pass an
        /// EffectIndex.
        /// </summary>
        private static readonly Dictionary<EffectIndex, EffectIndex> pinkByIndex = new Dictionary<EffectIndex, EffectIndex>();

        private static void ResolveIndices()
        {
            seekerIndex = BodyCatalog.FindBodyIndex("SeekerBody");
            foreach (var p in trackedProjectiles)
            {
                var id = ProjectileCatalog.GetProjectileIndex(p);
                if (id >= 0) trackedProjectileIndices.Add(id);
            }
            foreach (var kv in pinkByPrefab)
            {
                var original = EffectCatalog.FindEffectIndexFromPrefab(kv.Key);
                var pink = EffectCatalog.FindEffectIndexFromPrefab(kv.Value);
                // Only swap effects we registered.
                if (original != EffectIndex.Invalid && pink != EffectIndex.Invalid) pinkByIndex[original] = pink;
            }
        }

        /// <summary>Recolours a vehicle once its seat has a Lifeweaver in
        /// it; gives up after five seconds.</summary>
        internal class PinkVehicle : MonoBehaviour
        {
            private float until;
            private VehicleSeat seat;
            /// <summary>
            /// The seat may be on the vehicle or on a child, and the five-second window starts
            /// here.
            /// </summary>
            private void Start() { until = Time.time + 5f; seat = GetComponent<VehicleSeat>() ?? GetComponentInChildren<VehicleSeat>(); }
            private void LateUpdate()
            {
                // Runs each frame until a passenger appears, then decides once. The vehicle is
                // recoloured only for a Lifeweaver, and the component disables itself either way.
                if (!seat || Time.time > until) { enabled = false; return; }
                var body = seat.currentPassengerBody;
                if (!body) return;
                if (LifeweaverController.IsLifeweaver(body)) Pink.All(gameObject);
                enabled = false;
            }
        }

        /// <summary>Sojourn's vehicle and screen tint aren't catalogued
        /// effects, so they get tinted in place.</summary>
        [HarmonyPatch]
        static class SojournPatches
        {
            [HarmonyPatch(typeof(SojournVehicleBase), "Start"), HarmonyPostfix]
            static void VehicleStart(SojournVehicleBase __instance)
            {
                // The component check keeps a repeated Start from adding a second one.
                if (!__instance || __instance.GetComponent<PinkVehicle>()) return;
                __instance.gameObject.AddComponent<PinkVehicle>();
            }

            [HarmonyPatch(typeof(EntityStates.Seeker.Sojourn), "OnEnter"), HarmonyPostfix]
            static void ScreenTint(EntityStates.Seeker.Sojourn __instance)
            {
                if (!LifeweaverController.IsLifeweaver(__instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null)) return;
                // The calculator is read from a non-public field by name. When it or its data is
                // missing, nothing is tinted.
                var calc = Traverse.Create(__instance).Field("screenDamageCalculator").GetValue<RoR2.PostProcessing.ScreenDamageCalculator>();
                var data = calc?.screenDamageData;
                if (data != null) data.IntendedTintColor = Pink.Shift(data.IntendedTintColor);
            }
        }

        /// <summary>Swaps in the pink copy when the effect belongs to a
        /// Lifeweaver; otherwise the real effect spawns unchanged.</summary>
        [HarmonyPatch]
        static class SpawnPatches
        {
            /// <summary>
            /// A prefix with a ref parameter replaces the argument before SpawnEffect runs, so the
            /// original method spawns the pink prefab.
            /// </summary>
            [HarmonyPatch(typeof(EffectManager), nameof(EffectManager.SpawnEffect), new[] { typeof(GameObject), typeof(EffectData), typeof(bool) }), HarmonyPrefix]
            static void ByPrefab(ref GameObject effectPrefab, EffectData effectData)
            {
                if (effectPrefab && pinkByPrefab.TryGetValue(effectPrefab, out var pink) && OwnedByLifeweaver(effectData)) effectPrefab = pink;
            }

            [HarmonyPatch(typeof(EffectManager), nameof(EffectManager.SpawnEffect), new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) }), HarmonyPrefix]
            static void ByIndex(ref EffectIndex effectIndex, EffectData effectData)
            {
                // pinkByIndex is empty until ResolveIndices runs, so index-based spawns before
                // then stay unchanged.
                if (pinkByIndex.TryGetValue(effectIndex, out var pink) && OwnedByLifeweaver(effectData)) effectIndex = pink;
            }
        }

        /// <summary>Whether an effect request belongs to a Lifeweaver, from
        /// its owner object when it has one, otherwise from the nearest
        /// Seeker body.</summary>
        private static bool OwnedByLifeweaver(EffectData data)
        {
            if (data == null) return false;
            var owner = data.rootObject;
            if (owner)
            {
                // The owner is resolved on itself, then its parents, then through a
                // CharacterModel's body. If no body is found, the check falls through to the
                // position search.
                var body = owner.GetComponent<CharacterBody>() ?? owner.GetComponentInParent<CharacterBody>();
                if (!body)
                {
                    var cm = owner.GetComponentInParent<CharacterModel>();
                    if (cm) body = cm.body;
                }
                if (body) return LifeweaverController.IsLifeweaver(body);
            }
            // Without an owner, the position is the best available attribution.
            CharacterBody best = null;
            var dist = float.MaxValue;
            // Picks the nearest Seeker by squared distance: Seekers 3 and 5 away give 9 and 25, so
            // the first is chosen. With no Seeker bodies, best stays null and the result is false.
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || b.bodyIndex != seekerIndex) continue;
                var d = (b.corePosition - data.origin).sqrMagnitude;
                if (d < dist) { dist = d; best = b; }
            }
            return best && LifeweaverController.IsLifeweaver(best);
        }

        /// <summary>Recolours a Lifeweaver's projectile and, once it exists,
        /// its ghost; gives up after two seconds.</summary>
        internal class PinkProjectile : MonoBehaviour
        {
            private float until;
            private bool doneSelf;
            private ProjectileController pc;
            /// <summary>
            /// State is reset in OnEnable, so the window and the done flag start over whenever the
            /// object is enabled again.
            /// </summary>
            private void OnEnable() { until = Time.time + 2f; doneSelf = false; pc = GetComponent<ProjectileController>(); }
            private void LateUpdate()
            {
                if (!pc || Time.time > until) { enabled = false; return; }
                // Waits while the owner isn't set. An owner that isn't a Lifeweaver ends the
                // check.
                if (!pc.owner) return;
                var body = pc.owner.GetComponent<CharacterBody>();
                if (!body || !LifeweaverController.IsLifeweaver(body)) { enabled = false; return; }
                // The projectile itself is recoloured once. The ghost may appear on a later frame,
                // and the component stops after recolouring it.
                if (!doneSelf) { doneSelf = true; Pink.All(gameObject); }
                if (pc.ghost) { Pink.All(pc.ghost.gameObject); enabled = false; }
            }
        }

        private static void PatchProjectileSpawn(Harmony harmony)
        {
            var hook = new HarmonyMethod(typeof(PinkEffects).GetMethod(nameof(OnProjectileSpawned), BindingFlags.Static | BindingFlags.NonPublic));
            // Hooks the first of these methods that AccessTools finds, then stops. If none is
            // found, projectiles are never tagged.
            foreach (var name in new[] { "Start", "OnEnable", "Awake" })
            {
                var m = AccessTools.Method(typeof(ProjectileController), name);
                if (m == null) continue;
                harmony.Patch(m, postfix: hook);
                return;
            }
            LifeweaverSeekerPlugin.Log.LogWarning("Pink projectiles: no ProjectileController spawn method to hook");
        }

        private static void OnProjectileSpawned(ProjectileController __instance)
        {
            // Only projectiles whose catalogIndex is in trackedProjectileIndices get the
            // component, and only after ResolveIndices has filled that set.
            if (!__instance || !trackedProjectileIndices.Contains(__instance.catalogIndex)) return;
            if (__instance.GetComponent<PinkProjectile>()) return;
            __instance.gameObject.AddComponent<PinkProjectile>();
        }
    }
}
