using HarmonyLib;
using GalneTix.Core;
using GalneTix.Core.ReflectionAccessors;
using GalneTix.Core.Services;

namespace GalneTix.Core;

[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerPatch
{
   /// <summary>
   /// The saved dimensions must be in place before Awake builds the inventory.
   /// </summary>
   [HarmonyPrefix]
   private static void Prefix(Container __instance)
   {
      ContainerService.RestoreSavedDimensions(__instance);
   }

   [HarmonyPostfix]
   private static void Postfix(Container __instance)
   {
      if (!Constants.IsSupportedChest(__instance.name))
      {
         return;
      }

      LoadedContainerService.Register(__instance);
   }
}

[HarmonyPatch(typeof(Container), "Load")]
internal static class ContainerLoadPatch
{
   [HarmonyPrefix]
   private static void Prefix(Container __instance)
   {
      if (!Constants.IsSupportedChest(__instance.name))
      {
         return;
      }

      ZNetView view = ContainerAccessor.GetNetView(__instance);
      // Skipped when the data revision is unchanged or the chest is in use, so the saved capacity
      // is not restored onto an open inventory.
      if (view.GetZDO().DataRevision == ContainerAccessor.GetLastRevision(__instance) ||
          ContainerAccessor.GetInUse(__instance))
      {
         return;
      }

      ContainerService.RestoreSavedCapacity(__instance);
   }

   [HarmonyPostfix]
   private static void Postfix(Container __instance, bool __result)
   {
      if (!Constants.IsSupportedChest(__instance.name))
      {
         return;
      }

      if (!__result)
      {
         return;
      }

      LoadedContainerService.Register(__instance);

      // Capacity is only initialised and applied by the owner, once the item positions fit.
      if (!ContainerService.HasValidItemPositions(__instance))
      {
         return;
      }

      ZNetView view = ContainerAccessor.GetNetView(__instance);
      if (!view || !view.IsValid() || !view.IsOwner())
      {
         return;
      }

      ContainerService.InitializeSavedCapacity(__instance);
      ContainerService.ApplyConfiguredCapacity(__instance);
   }
}

[HarmonyPatch(typeof(Container), "OnContainerChanged")]
internal static class ContainerChangedPatch
{
   [HarmonyPostfix]
   private static void Postfix(Container __instance)
   {
      if (!Constants.IsSupportedChest(__instance.name))
      {
         return;
      }

      ZNetView view = ContainerAccessor.GetNetView(__instance);
      if (!view || !view.IsValid() || !view.IsOwner())
      {
         return;
      }

      // A shrink held back by items that do not fit is retried after each content change.
      if (ContainerService.HasPendingShrink(__instance))
      {
         ContainerService.ApplyConfiguredCapacity(__instance);
      }
   }
}

[HarmonyPatch(typeof(Container), "Interact")]
internal static class ContainerInteractPatch
{
   [HarmonyPrefix]
   private static void Prefix(Container __instance, bool hold)
   {
      if (hold)
      {
         return;
      }

      if (!Constants.IsSupportedChest(__instance.name))
      {
         return;
      }

      if (!ContainerService.HasPendingShrink(__instance))
      {
         return;
      }

      MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
         "Chest cannot shrink until enough items are removed.");
   }
}

[HarmonyPatch(typeof(Container), "OnDestroyed")]
internal static class ContainerOnDestroyedPatch
{
   [HarmonyPostfix]
   private static void Postfix(Container __instance)
   {
      LoadedContainerService.Unregister(__instance);
   }
}
