using HarmonyLib;
using GalneTix.Core;
using GalneTix.Core.Services;
using ItemDataData = ItemDrop.ItemData;

namespace GalneTix.Patches
{
    /// <summary>
    /// Forces the game's top-first placement check to true, but only when the setting is on and the
    /// inventory belongs to a loaded container. In every other case the original result is left as
    /// it was.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "TopFirst")]
    internal static class InventoryTopFirstPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance, ItemDataData item, ref bool __result)
        {
            if (!GalneTixConfigurationSetup.EnableTopFirstChestPlacement.Value)
            {
                return;
            }

            if (!LoadedContainerService.TryGetContainer(__instance, out Container container))
            {
                return;
            }

            __result = true;
        }
    }
}
