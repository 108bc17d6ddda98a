/*
 * Reads five private fields of the game's InventoryGui: the container and player grids, the
 * container that is open, and the two panels' RectTransforms. Each field reference is built once
 * for the class and each getter only reads it, so nothing here changes the GUI.
 */
using HarmonyLib;
using UnityEngine;

namespace GalneTix.Core.ReflectionAccessors
{
    internal static class InventoryGuiAccessor
    {
        /// <summary>
        /// The grid fields hold InventoryGrid components, while the panels' RectTransforms are
        /// separate fields below.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// m_container is the panel's RectTransform, not the Container piece, which
        /// CurrentContainer gives.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, RectTransform> Container =
            AccessTools.FieldRefAccess<InventoryGui, RectTransform>("m_container");
        private static readonly AccessTools.FieldRef<InventoryGui, RectTransform> Player =
            AccessTools.FieldRefAccess<InventoryGui, RectTransform>("m_player");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> PlayerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_playerGrid");

        internal static InventoryGrid GetContainerGrid(InventoryGui gui)
        {
            return ContainerGrid(gui);
        }

        internal static Container GetCurrentContainer(InventoryGui gui)
        {
            return CurrentContainer(gui);
        }

        /// <summary>
        /// The container panel.
        /// </summary>
        internal static RectTransform GetContainer(InventoryGui gui)
        {
            return Container(gui);
        }

        /// <summary>
        /// The player panel.
        /// </summary>
        internal static RectTransform GetPlayer(InventoryGui gui)
        {
            return Player(gui);
        }

        internal static InventoryGrid GetPlayerGrid(InventoryGui gui)
        {
            return PlayerGrid(gui);
        }
    }
}
