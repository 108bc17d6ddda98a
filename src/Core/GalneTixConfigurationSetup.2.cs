using BepInEx.Configuration;
using GalneTix.Core.Services;
using UnityEngine;
using System;

namespace GalneTix.Core;

internal static class GalneTixConfigurationSetup
{
   private const string GeneralSection = "1 - General";
   private const string ChestSection = "2 - Standard Chest Inventory";
   private const string WardrobeSection = "3 - Wardrobe Inventory";

   internal static ConfigEntry<bool> EnableCustomChestCapacity = null!;
   internal static ConfigEntry<bool> EnableCustomWardrobeCapacity = null!;
   internal static ConfigEntry<bool> RemoveChestScrollBars = null!;
   internal static ConfigEntry<bool> EnableTopFirstChestPlacement = null!;

   internal static ConfigEntry<int> Columns = null!;
   internal static ConfigEntry<int> Rows = null!;
   internal static ConfigEntry<int> WardrobeColumns = null!;
   internal static ConfigEntry<int> WardrobeRows = null!;

   internal static void Init(ConfigFile config)
   {
      // [Fallback] Load legacy values into memory. 
      bool legacyEnableCustomChestCapacity = ReadOldValue(config, "Standard Chest Inventory", "EnableCustomChestCapacity", false);
      int legacyColumns = ReadOldValue(config, "Standard Chest Inventory", "Columns", 5);
      int legacyRows = ReadOldValue(config, "Standard Chest Inventory", "Rows", 6);

      bool legacyEnableCustomWardrobeCapacity = ReadOldValue(config, "Wardrobe Inventory", "EnableCustomWardrobeCapacity", false);
      int legacyWardrobeColumns = ReadOldValue(config, "Wardrobe Inventory", "WardrobeColumns", 5);
      int legacyWardrobeRows = ReadOldValue(config, "Wardrobe Inventory", "WardrobeRows", 10);

      bool legacyRemoveChestScrollBars = ReadOldValue(config, "Chest Inventory", "RemoveChestScrollBars", false);
      bool legacyEnableTopFirstChestPlacement = ReadOldValue(config, "Chest Inventory", "EnableTopFirstChestPlacement", true);

      // 1. General Settings
      EnableCustomChestCapacity = config.Bind(GeneralSection, nameof(EnableCustomChestCapacity), legacyEnableCustomChestCapacity,
         new ConfigDescription("Enable custom chest capacity.", null,
            new ConfigurationManagerAttributes { Order = 5 }));

      EnableCustomWardrobeCapacity = config.Bind(GeneralSection, nameof(EnableCustomWardrobeCapacity), legacyEnableCustomWardrobeCapacity,
         new ConfigDescription("Enable custom wardrobe capacity.", null,
            new ConfigurationManagerAttributes { Order = 4 }));

      RemoveChestScrollBars = config.Bind(GeneralSection, nameof(RemoveChestScrollBars), legacyRemoveChestScrollBars,
         new ConfigDescription("Remove scrollbars from supported chest and wardrobe inventories.", null,
            new ConfigurationManagerAttributes { Order = 3, HideDefaultButton = true }));

      EnableTopFirstChestPlacement = config.Bind(GeneralSection, nameof(EnableTopFirstChestPlacement), legacyEnableTopFirstChestPlacement,
         new ConfigDescription("Insert items at the top of chest inventories instead of the bottom.", null,
            new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true }));
            
      // This entry holds no setting; its custom drawer only shows the restore button. The stored
      // bool is never read.
      config.Bind(GeneralSection, "RestoreVanillaChestSizes", false,
         new ConfigDescription("Restore supported chests and wardrobes to their original vanilla dimensions.", null,
            new ConfigurationManagerAttributes
            {
               Order = 1,
               HideDefaultButton = true,
               CustomDrawer = static _ =>
               {
                  if (GUILayout.Button("Restore Vanilla Chest Sizes"))
                  {
                     RestoreVanillaChestSizes();
                  }
               }
            }));

      // 2. Standard Chest Inventory
      // The ConfigurationManager reads the 'Order' attribute, sorting this section highest to lowest: Columns (2), then Rows (1).
      Columns = config.Bind(ChestSection, nameof(Columns), legacyColumns,
         new ConfigDescription("Number of chest inventory columns.", new AcceptableValueRange<int>(1, 10),
            new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true }));

      Rows = config.Bind(ChestSection, nameof(Rows), legacyRows,
         new ConfigDescription("Number of chest inventory rows.", new AcceptableValueRange<int>(1, 10),
            new ConfigurationManagerAttributes { Order = 1, HideDefaultButton = true }));

      // 3. Wardrobe Inventory
      // The ConfigurationManager reads the 'Order' attribute, sorting this section highest to lowest: Columns (2), then Rows (1).
      WardrobeColumns = config.Bind(WardrobeSection, nameof(WardrobeColumns), legacyWardrobeColumns,
         new ConfigDescription("Number of wardrobe inventory columns.", new AcceptableValueRange<int>(1, 10),
            new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true }));

      WardrobeRows = config.Bind(WardrobeSection, nameof(WardrobeRows), legacyWardrobeRows,
         new ConfigDescription("Number of wardrobe inventory rows.", new AcceptableValueRange<int>(1, 10),
            new ConfigurationManagerAttributes { Order = 1, HideDefaultButton = true }));

      // Old entries are removed only after every new entry has been bound, because the legacy
      // values were already copied into the binds above.
      RemoveOldEntries(config);
      config.Save();

      // Handlers are attached after Save so that binding and migrating during Init never trigger
      // ApplyConfiguration.
      EnableCustomChestCapacity.SettingChanged += ConfigChange!;
      EnableCustomWardrobeCapacity.SettingChanged += ConfigChange!;
      Columns.SettingChanged += ConfigChange!;
      Rows.SettingChanged += ConfigChange!;
      WardrobeColumns.SettingChanged += ConfigChange!;
      WardrobeRows.SettingChanged += ConfigChange!;
   }

   internal static void Dispose()
   {
      EnableCustomChestCapacity.SettingChanged -= ConfigChange!;
      EnableCustomWardrobeCapacity.SettingChanged -= ConfigChange!;
      Columns.SettingChanged -= ConfigChange!;
      Rows.SettingChanged -= ConfigChange!;
      WardrobeColumns.SettingChanged -= ConfigChange!;
      WardrobeRows.SettingChanged -= ConfigChange!;
   }

   /// <summary>
   /// A missing old key gets bound with the default, so it exists until RemoveOldEntries drops it
   /// again.
   /// </summary>
   private static T ReadOldValue<T>(ConfigFile config, string section, string key, T defaultValue)
   {
      if (config.TryGetEntry<T>(section, key, out ConfigEntry<T>? entry))
      {
         return entry.Value;
      }

      return config.Bind(section, key, defaultValue).Value;
   }

   private static void RemoveOldEntries(ConfigFile config)
   {
      RemoveOldEntry(config, "Standard Chest Inventory", nameof(EnableCustomChestCapacity));
      RemoveOldEntry(config, "Standard Chest Inventory", nameof(Columns));
      RemoveOldEntry(config, "Standard Chest Inventory", nameof(Rows));

      RemoveOldEntry(config, "Wardrobe Inventory", nameof(EnableCustomWardrobeCapacity));
      RemoveOldEntry(config, "Wardrobe Inventory", nameof(WardrobeColumns));
      RemoveOldEntry(config, "Wardrobe Inventory", nameof(WardrobeRows));

      RemoveOldEntry(config, "Chest Inventory", nameof(RemoveChestScrollBars));
      RemoveOldEntry(config, "Chest Inventory", nameof(EnableTopFirstChestPlacement));
      RemoveOldEntry(config, "Chest Inventory", "RestoreVanillaChestSizes");
   }

   private static void RemoveOldEntry(ConfigFile config, string section, string key)
   {
      config.Remove(new ConfigDefinition(section, key));
   }

   private static void ConfigChange(object sender, EventArgs e)
   {
      LoadedContainerService.ApplyConfiguration();
   }

   /// <summary>
   /// Turning a flag off fires SettingChanged, which already calls ApplyConfiguration. The direct
   /// call is made only when neither flag was on, so it runs exactly once.
   /// </summary>
   private static void RestoreVanillaChestSizes()
   {
      bool disabledChestCapacity = EnableCustomChestCapacity.Value;
      bool disabledWardrobeCapacity = EnableCustomWardrobeCapacity.Value;

      if (disabledChestCapacity)
      {
         EnableCustomChestCapacity.Value = false;
      }

      if (disabledWardrobeCapacity)
      {
         EnableCustomWardrobeCapacity.Value = false;
      }

      if (!disabledChestCapacity && !disabledWardrobeCapacity)
      {
         LoadedContainerService.ApplyConfiguration();
      }
   }
}

/// <summary>
/// Fields read by name by ConfigurationManager; null leaves its default behaviour.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
   public int? Order;
   public bool? HideDefaultButton;
   public Action<ConfigEntryBase>? CustomDrawer;
}
