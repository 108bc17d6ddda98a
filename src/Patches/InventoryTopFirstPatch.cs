/*
 * A Harmony postfix on Inventory.TopFirst forces a true result for inventories that
 * LoadedContainerService recognizes, but only while EnableTopFirstChestPlacement is on. Any other
 * inventory keeps its original result.
 */
using HarmonyLib;
using GalneTix.Core;
using GalneTix.Core.Services;

namespace GalneTix.Patches
{
    [HarmonyPatch(typeof(Inventory), "TopFirst")]
    internal static class InventoryTopFirstPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!GalneTixConfigurationSetup.EnableTopFirstChestPlacement.Value)
            {
                return;
            }

            if (!LoadedContainerService.TryGetContainer(__instance, out _))
            {
                return;
            }

            __result = true;
        }
    }
}
