/*
 * Gives read access to four private fields of the game's InventoryGrid (its scrollbar, inventory,
 * element spacing and grid root) and a way to call its private CreateElements. The field
 * references and the delegate are built once for the class, and each method just forwards to them
 * with the grid it is given.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalneTix.Core.ReflectionAccessors
{
    internal static class InventoryGridAccessor
    {
        private static readonly AccessTools.FieldRef<InventoryGrid, Scrollbar> Scrollbar =
            AccessTools.FieldRefAccess<InventoryGrid, Scrollbar>("m_scrollbar");
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> Inventory =
            AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGrid, float> ElementSpace =
            AccessTools.FieldRefAccess<InventoryGrid, float>("m_elementSpace");
        private static readonly AccessTools.FieldRef<InventoryGrid, RectTransform> GridRoot =
            AccessTools.FieldRefAccess<InventoryGrid, RectTransform>("m_gridRoot");
        /// <summary>
        /// This is an open delegate over the instance method: the grid passed in becomes the
        /// instance that CreateElements runs on.
        /// </summary>
        private static readonly Action<InventoryGrid> CreateElements =
            AccessTools.MethodDelegate<Action<InventoryGrid>>(AccessTools.Method(typeof(InventoryGrid), "CreateElements"));

        internal static Scrollbar GetScrollbar(InventoryGrid grid)
        {
            return Scrollbar(grid);
        }

        internal static Inventory GetInventory(InventoryGrid grid)
        {
            return Inventory(grid);
        }

        internal static float GetElementSpace(InventoryGrid grid)
        {
            return ElementSpace(grid);
        }

        internal static RectTransform GetGridRoot(InventoryGrid grid)
        {
            return GridRoot(grid);
        }

        /// <summary>
        /// The grid lays its slots out again for the viewport's new width.
        /// </summary>
        internal static void RebuildLayout(InventoryGrid grid)
        {
            CreateElements(grid);
        }
    }
}
