using HarmonyLib;
using GalneTix.Core;
using GalneTix.Core.Services;

namespace GalneTix.Patches;

/// <summary>
/// Postfix on TopFirst: for registered containers only, the game's answer is overridden to true, so
/// new items go to the top.
/// </summary>
[HarmonyPatch(typeof(Inventory), "TopFirst")]
internal static class InventoryTopFirstPatch
{
   [HarmonyPostfix]
   private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
   {
      // Check master setting immediately. Exit if disabled.
      if (!GalneTixConfigurationSetup.EnableTopFirstChestPlacement.Value)
      {
         return;
      }

      // Check if the inventory belongs to a registered container.
      if (!LoadedContainerService.TryGetContainer(__instance, out _))
      {
         return;
      }

      // Force the game logic to seek the top of the inventory
      __result = true;
   }
}
