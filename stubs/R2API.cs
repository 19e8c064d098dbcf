// Stand-in for R2API: prefab copies kept out of the scene, and effects added to the game's effect catalog.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            var copy = g.Copy(null, false);
            copy.name = nameToSet;
            return copy;
        }
    }

    public static class ContentAddition
    {
        /// <summary>False for a prefab with no EffectComponent, which the catalog can't hold.</summary>
        public static bool AddEffect(GameObject effectPrefab)
        {
            if (!effectPrefab.GetComponent<EffectComponent>()) return false;
            EffectCatalog.Register(effectPrefab);
            return true;
        }
    }
}
