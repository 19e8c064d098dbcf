// Stand-in for the game's code (RoR2, RoR2.Projectile, RoR2.PostProcessing, EntityStates): the members that src/, the
// example and the tests call. The catalogs index what the host registers, and the methods that src/ patches are the
// ones this stand-in really calls: SpawnEffect by the host, Start by the engine, OnEnter by the state machine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.PostProcessing;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }
    public enum BodyIndex { None = -1 }

    public class EffectComponent : MonoBehaviour { }
    public class EffectData { public GameObject rootObject; public Vector3 origin; }

    public static class EffectCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>Stand-in: gives the effect prefab the next index.</summary>
        public static void Register(GameObject prefab) => prefabs.Add(prefab);
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab) => (EffectIndex)prefabs.IndexOf(prefab);
        internal static GameObject GetEffectPrefab(EffectIndex index) => prefabs[(int)index];
    }

    /// <summary>Spawns a copy of the effect in the scene and hands it back. Never inlined, so patches reach every call.</summary>
    public static class EffectManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => Object.Instantiate(effectPrefab);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) => Object.Instantiate(EffectCatalog.GetEffectPrefab(effectIndex));
    }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public Vector3 corePosition;
        private void OnEnable() => instances.Add(this);
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>Stand-in: gives the body prefab the next index.</summary>
        public static void Register(GameObject prefab)
        {
            prefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)prefabs.Count;
            prefabs.Add(prefab);
        }
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)prefabs.FindIndex(p => p.name == bodyName);
    }

    public class CharacterModel : MonoBehaviour { public CharacterBody body; }
    public class VehicleSeat : MonoBehaviour { public CharacterBody currentPassengerBody; }
    public class SojournVehicleBase : MonoBehaviour { private void Start() { } }

    public class SkinDefParams : Object
    {
        public struct ProjectileGhostReplacement { public GameObject projectilePrefab, projectileGhostReplacementPrefab; }
        public ProjectileGhostReplacement[] projectileGhostReplacements;
    }

    public class SkinDef : Object { public SkinDef[] baseSkins; public SkinDefParams skinDefParams; }
    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins; }
    public static class RoR2Application { public static Action onLoad; }

    public class EntityStateMachine : MonoBehaviour
    {
        public void SetState(EntityState newState)
        {
            newState.outer = this;
            newState.OnEnter();
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileGhostController : MonoBehaviour { }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab, owner;
        public ProjectileGhostController ghost;
        public int catalogIndex = -1;
        private void Start() { if (ghostPrefab) ghost = Object.Instantiate(ghostPrefab).GetComponent<ProjectileGhostController>(); }
    }

    public static class ProjectileCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>Stand-in: gives the projectile prefab the next index.</summary>
        public static void Register(GameObject prefab)
        {
            prefab.GetComponent<ProjectileController>().catalogIndex = prefabs.Count;
            prefabs.Add(prefab);
        }
        public static int GetProjectileIndex(GameObject prefab) => prefabs.IndexOf(prefab);
    }
}

namespace RoR2.PostProcessing
{
    public class ScreenDamageData { public Color IntendedTintColor; }
    public class ScreenDamageCalculator { public ScreenDamageData screenDamageData; }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public virtual void OnEnter() { }
    }
}

namespace EntityStates.Seeker
{
    public class Sojourn : EntityState
    {
        private ScreenDamageCalculator screenDamageCalculator;

        /// <summary>Tints the screen Sojourn's own green.</summary>
        public override void OnEnter() => screenDamageCalculator = new ScreenDamageCalculator { screenDamageData = new ScreenDamageData { IntendedTintColor = new Color(0.2f, 0.9f, 0.5f) } };
    }
}
