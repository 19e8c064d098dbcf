using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace LifeweaverSeeker
{
    /// <summary>
    /// The plug-in that the game's loader creates. It makes the pink effects and patches, then
    /// gives the Seeker the Lifeweaver skin with the pink projectile ghosts.
    /// </summary>
    [BepInPlugin(Guid, "LifeweaverSeeker", "1.0.0")]
    public class LifeweaverSeekerPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.lifeweaverseeker";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            LifeweaverController.AddSkin(PinkEffects.Setup(new Harmony(Guid)));
        }
    }
}
