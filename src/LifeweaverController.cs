using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LifeweaverSeeker
{
    /// <summary>The Lifeweaver skin of the Seeker, and who wears it.</summary>
    internal static class LifeweaverController
    {
        private static SkinDef skin;

        /// <summary>Adds a skin based on the Seeker's default one, with the pink projectile ghosts,
        /// to the Seeker's skins.</summary>
        public static void AddSkin(SkinDefParams.ProjectileGhostReplacement[] ghosts)
        {
            var body = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Seeker/SeekerBody.prefab").WaitForCompletion();
            var skins = body.GetComponentInChildren<ModelSkinController>();
            skin = new SkinDef
            {
                name = "skinSeekerLifeweaver",
                baseSkins = new[] { skins.skins[0] },
                skinDefParams = new SkinDefParams { projectileGhostReplacements = ghosts },
            };
            skins.skins = skins.skins.Append(skin).ToArray();
        }

        /// <summary>Whether the body's current skin is the Lifeweaver skin. Only Seeker bodies have it
        /// among their skins.</summary>
        public static bool IsLifeweaver(CharacterBody body)
        {
            var skins = body ? body.GetComponentInChildren<ModelSkinController>() : null;
            return skins && body.skinIndex < skins.skins.Length && skins.skins[body.skinIndex] == skin;
        }
    }
}
