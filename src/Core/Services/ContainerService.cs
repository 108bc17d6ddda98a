using System.Collections.Generic;
using BepInEx.Configuration;
using GalneTix.Core.ReflectionAccessors;

namespace GalneTix.Core.Services
{
    /// <summary>
    /// Sizes supported containers and keeps each one's size in its own saved data, so it comes
    /// back with the container wherever it loads.
    /// </summary>
    internal static class ContainerService
    {
        private const string WardrobePrefabName = "piece_chest_warderobe";
        private const string ColumnsKey = "GalneTix.Columns";
        private const string RowsKey = "GalneTix.Rows";

        /// <summary>
        /// Each supported prefab's own size, read before a saved size replaces it. Restoring to
        /// vanilla needs it.
        /// </summary>
        private static readonly Dictionary<string, Vector2i> VanillaSizes = new Dictionary<string, Vector2i>();
        private static readonly HashSet<Container> PendingShrinks = new HashSet<Container>();

        /// <summary>
        /// Runs before Awake builds the inventory from m_width x m_height, and before Awake sets
        /// m_nview, so the view is looked up here.
        /// </summary>
        internal static void RestoreSavedDimensions(Container container)
        {
            string prefabName = Constants.GetPrefabName(container);
            if (!Constants.IsSupportedChest(prefabName))
            {
                return;
            }

            VanillaSizes[prefabName] = new Vector2i(container.m_width, container.m_height);
            ZNetView netView = container.m_rootObjectOverride != null
                ? container.m_rootObjectOverride
                : container.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid() && TryGetSavedSize(netView.GetZDO(), out Vector2i saved))
            {
                container.m_width = saved.x;
                container.m_height = saved.y;
            }
        }

        /// <summary>
        /// The inventory takes the saved size before the items are read in, so items saved outside
        /// the vanilla grid load into place.
        /// </summary>
        internal static void RestoreSavedCapacity(Container container)
        {
            if (TryGetSavedSize(GetZdo(container), out Vector2i saved))
            {
                InventoryAccessor.SetSize(container.GetInventory(), saved.x, saved.y);
            }
        }

        internal static bool HasValidItemPositions(Container container)
        {
            Inventory inventory = container.GetInventory();
            Vector2i size = GetSize(inventory);
            return inventory.GetAllItems().TrueForAll(item => IsInside(item.m_gridPos, size));
        }

        internal static void InitializeSavedCapacity(Container container)
        {
            ZDO zdo = GetZdo(container);
            if (!TryGetSavedSize(zdo, out _))
            {
                SaveSize(zdo, GetSize(container.GetInventory()));
            }
        }

        /// <summary>
        /// Resizes to the configured size, or to vanilla while the type's toggle is off. A shrink
        /// with more items than the target has slots waits until enough are taken out.
        /// </summary>
        internal static void ApplyConfiguredCapacity(Container container)
        {
            if (!TryGetTargetSize(container, out Vector2i target))
            {
                return;
            }

            Inventory inventory = container.GetInventory();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items.Count > target.x * target.y)
            {
                PendingShrinks.Add(container);
                return;
            }

            PendingShrinks.Remove(container);
            if (GetSize(inventory).Equals(target))
            {
                return;
            }

            MoveItemsInside(items, target);
            InventoryAccessor.SetSize(inventory, target.x, target.y);
            SaveSize(GetZdo(container), target);
            // The container saves its items when told of the change.
            InventoryAccessor.Changed(inventory);
        }

        internal static bool HasPendingShrink(Container container)
        {
            return PendingShrinks.Contains(container);
        }

        private static bool TryGetTargetSize(Container container, out Vector2i target)
        {
            string prefabName = Constants.GetPrefabName(container);
            ConfigEntry<bool> enabled = GalneTixConfigurationSetup.EnableCustomChestCapacity;
            ConfigEntry<int> columns = GalneTixConfigurationSetup.Columns;
            ConfigEntry<int> rows = GalneTixConfigurationSetup.Rows;
            if (prefabName == WardrobePrefabName)
            {
                enabled = GalneTixConfigurationSetup.EnableCustomWardrobeCapacity;
                columns = GalneTixConfigurationSetup.WardrobeColumns;
                rows = GalneTixConfigurationSetup.WardrobeRows;
            }
            else if (prefabName == Constants.CartPrefab)
            {
                enabled = GalneTixConfigurationSetup.EnableCustomCartCapacity;
                columns = GalneTixConfigurationSetup.CartColumns;
                rows = GalneTixConfigurationSetup.CartRows;
            }

            if (enabled.Value)
            {
                target = new Vector2i(columns.Value, rows.Value);
                return true;
            }

            return VanillaSizes.TryGetValue(prefabName, out target);
        }

        /// <summary>
        /// Items outside the target grid take its free slots, row by row from the top. The caller
        /// has checked that there are enough.
        /// </summary>
        private static void MoveItemsInside(List<ItemDrop.ItemData> items, Vector2i target)
        {
            var taken = new bool[target.x * target.y];
            foreach (ItemDrop.ItemData item in items)
            {
                if (IsInside(item.m_gridPos, target))
                {
                    taken[item.m_gridPos.y * target.x + item.m_gridPos.x] = true;
                }
            }

            int free = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                if (IsInside(item.m_gridPos, target))
                {
                    continue;
                }

                while (taken[free])
                {
                    free++;
                }

                taken[free] = true;
                item.m_gridPos = new Vector2i(free % target.x, free / target.x);
            }
        }

        private static Vector2i GetSize(Inventory inventory)
        {
            return new Vector2i(InventoryAccessor.GetWidth(inventory), InventoryAccessor.GetHeight(inventory));
        }

        private static bool IsInside(Vector2i position, Vector2i size)
        {
            return position.x >= 0 && position.y >= 0 && position.x < size.x && position.y < size.y;
        }

        private static ZDO GetZdo(Container container)
        {
            return ContainerAccessor.GetNetView(container).GetZDO();
        }

        private static bool TryGetSavedSize(ZDO zdo, out Vector2i saved)
        {
            saved = new Vector2i(zdo.GetInt(ColumnsKey), zdo.GetInt(RowsKey));
            return saved.x > 0 && saved.y > 0;
        }

        private static void SaveSize(ZDO zdo, Vector2i size)
        {
            zdo.Set(ColumnsKey, size.x);
            zdo.Set(RowsKey, size.y);
        }
    }
}
