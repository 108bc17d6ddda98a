using System.Collections.Generic;

namespace GalneTix.Core;

internal static class Constants
{
   /// <summary>
   /// Not in SupportedPrefabs, so treasure chests never count as supported.
   /// </summary>
   internal const string TreasureChestPrefab = "piece_chest_treasure";

   internal static readonly HashSet<string> SupportedPrefabs = new()
   {
      "piece_chest_wood", 
      "piece_chest", 
      "piece_chest_blackmetal", 
      "piece_chest_grausten",
      "piece_chest_private", 
      "piece_chest_barrel",
      "piece_chest_warderobe"
   };

   /// <summary>
   /// Returns false on null or empty names. Matching is exact and case-sensitive after the clone
   /// suffix is stripped.
   /// </summary>
   internal static bool IsSupportedChest(string prefabName)
   {
      if (string.IsNullOrEmpty(prefabName))
      {
         return false;
      }

      // Strip "(Clone)" so instance names resolve to their prefab names
      string normalizedName = prefabName.Replace("(Clone)", "").Trim();
      return SupportedPrefabs.Contains(normalizedName);
   }
}
