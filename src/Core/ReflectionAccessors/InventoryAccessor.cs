/*
 * Reads and writes the private width and height of the game's Inventory, and calls its private
 * Changed method, through field references and a delegate made once for the class.
 * ContainerService resizes with it in a fixed order: items are moved inside the new grid first,
 * then SetSize writes the size, then Changed tells the owner.
 */
using System;
using HarmonyLib;

namespace GalneTix.Core.ReflectionAccessors
{
    internal static class InventoryAccessor
    {
        private static readonly AccessTools.FieldRef<Inventory, int> Width =
            AccessTools.FieldRefAccess<Inventory, int>("m_width");
        private static readonly AccessTools.FieldRef<Inventory, int> Height =
            AccessTools.FieldRefAccess<Inventory, int>("m_height");
        private static readonly Action<Inventory> ChangedMethod =
            AccessTools.MethodDelegate<Action<Inventory>>(AccessTools.Method(typeof(Inventory), "Changed"));

        internal static int GetWidth(Inventory inventory)
        {
            return Width(inventory);
        }

        internal static int GetHeight(Inventory inventory)
        {
            return Height(inventory);
        }

        internal static void SetSize(Inventory inventory, int width, int height)
        {
            // Only the two fields change here; no item is moved.
            Width(inventory) = width;
            Height(inventory) = height;
        }

        /// <summary>
        /// Tells the inventory's owner that it changed, so a container saves its items.
        /// </summary>
        internal static void Changed(Inventory inventory)
        {
            ChangedMethod(inventory);
        }
    }
}
