using System.Reflection;
using BepInEx;
using GalneTix.Core;
using HarmonyLib;

namespace GalneTix
{
    /// <summary>
    /// The class the loader creates. The settings are bound before the patches go live, because
    /// the patches read them.
    /// </summary>
    [BepInPlugin(Guid, "GalneTix", "1.0.0")]
    public class GalneTixPlugin : BaseUnityPlugin
    {
        internal const string Guid = "GalneTix";

        private Harmony _harmony;

        private void Awake()
        {
            GalneTixConfigurationSetup.Init(Config);
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void OnDestroy()
        {
            GalneTixConfigurationSetup.Dispose();
            _harmony.UnpatchAll(Guid);
        }
    }
}
