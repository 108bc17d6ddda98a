/*
 * Decides whether a container counts as a supported chest by resolving its prefab name and looking
 * it up in a fixed set. IsSupportedContainer passes the result of GetPrefabName to
 * IsSupportedChest, which normalizes the name before the lookup.
 */
using System.Collections.Generic;

namespace GalneTix.Core
{
    internal static class Constants
    {
        internal const string TreasureChestPrefab = "piece_chest_treasure";
        internal const string CartPrefab = "Cart";

        internal static readonly HashSet<string> SupportedPrefabs = new HashSet<string>
        {
            "piece_chest_wood",
            "piece_chest",
            "piece_chest_blackmetal",
            "piece_chest_grausten",
            "piece_chest_private",
            "piece_chest_barrel",
            "piece_chest_warderobe",
            CartPrefab
        };

        internal static string GetPrefabName(Container container)
        {
            if (container == null)
            {
                return string.Empty;
            }

            // When m_rootObjectOverride is set, the name comes from that object rather than from
            // the container's own GameObject.
            return container.m_rootObjectOverride != null
                ? Utils.GetPrefabName(container.m_rootObjectOverride.gameObject)
                : Utils.GetPrefabName(container.gameObject);
        }

        internal static bool IsSupportedContainer(Container container)
        {
            return IsSupportedChest(GetPrefabName(container));
        }

        internal static bool IsSupportedChest(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            // For example, "piece_chest(Clone)" becomes "piece_chest" and matches. The lookup is
            // case-sensitive.
            var normalized = prefabName.Replace("(Clone)", "").Trim();
            return SupportedPrefabs.Contains(normalized);
        }
    }
}
