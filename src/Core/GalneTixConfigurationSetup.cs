/*
 * Binds the BepInEx settings and carries values over from older, unnumbered section names into the
 * current numbered sections. Init must run before Dispose or anything that reads the static
 * entries. It reads each legacy key first and uses that value as the default for the matching new
 * entry. It then drops the legacy entries and saves the file. The capacity entries share
 * ConfigChange, which re-applies sizes through LoadedContainerService.ApplyConfiguration. The
 * scrollbar and top-first entries are not subscribed, so their changes apply only where they are
 * read.
 */
using System;
using BepInEx.Configuration;
using GalneTix.Core.Services;
using UnityEngine;

namespace GalneTix.Core
{
    internal static class GalneTixConfigurationSetup
    {
        private const string GeneralSection = "1 - General";
        private const string ChestSection = "2 - Standard Chest Inventory";
        private const string WardrobeSection = "3 - Wardrobe Inventory";
        private const string CartSection = "4 - Cart Inventory";

        internal static ConfigEntry<bool> EnableCustomCartCapacity;
        internal static ConfigEntry<int> CartColumns;
        internal static ConfigEntry<int> CartRows;
        internal static ConfigEntry<bool> EnableCustomChestCapacity;
        internal static ConfigEntry<bool> EnableCustomWardrobeCapacity;
        internal static ConfigEntry<bool> RemoveChestScrollBars;
        internal static ConfigEntry<bool> EnableTopFirstChestPlacement;
        internal static ConfigEntry<int> Columns;
        internal static ConfigEntry<int> Rows;
        internal static ConfigEntry<int> WardrobeColumns;
        internal static ConfigEntry<int> WardrobeRows;

        internal static void Init(ConfigFile config)
        {
            EnableCustomCartCapacity = config.Bind(
                CartSection,
                "EnableCustomCartCapacity",
                false,
                new ConfigDescription("Enable custom cart capacity.", null, new ConfigurationManagerAttributes { Order = 3 }));
            // Only drops a leftover General-section copy of this key; unlike the chest and
            // wardrobe settings, its value is not carried into the new entry.
            config.Remove(new ConfigDefinition(GeneralSection, "EnableCustomCartCapacity"));
            // BepInEx clamps values outside 1 to 10. The default cart grid is 6 by 3, which gives
            // 18 slots.
            CartColumns = config.Bind(CartSection, "CartColumns", 6, new ConfigDescription("Number of cart inventory columns.", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true }));
            CartRows = config.Bind(CartSection, "CartRows", 3, new ConfigDescription("Number of cart inventory rows.", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 1, HideDefaultButton = true }));

            // These reads must come before the Bind calls below, because their results become the
            // new entries' defaults. For example, an old "Standard Chest Inventory" Columns value
            // of 8 makes 8 the default for "2 - Standard Chest Inventory" Columns. A value already
            // saved under the new key still takes precedence over that default.
            bool oldEnableCustomChestCapacity = ReadOldValue(config, "Standard Chest Inventory", "EnableCustomChestCapacity", false);
            int oldChestColumns = ReadOldValue(config, "Standard Chest Inventory", "Columns", 5);
            int oldChestRows = ReadOldValue(config, "Standard Chest Inventory", "Rows", 6);
            bool oldEnableCustomWardrobeCapacity = ReadOldValue(config, "Wardrobe Inventory", "EnableCustomWardrobeCapacity", false);
            int oldWardrobeColumns = ReadOldValue(config, "Wardrobe Inventory", "WardrobeColumns", 5);
            int oldWardrobeRows = ReadOldValue(config, "Wardrobe Inventory", "WardrobeRows", 10);
            bool oldRemoveChestScrollBars = ReadOldValue(config, "Chest Inventory", "RemoveChestScrollBars", false);
            bool oldEnableTopFirstChestPlacement = ReadOldValue(config, "Chest Inventory", "EnableTopFirstChestPlacement", true);

            EnableCustomChestCapacity = config.Bind(GeneralSection, "EnableCustomChestCapacity", oldEnableCustomChestCapacity, new ConfigDescription("Enable custom chest capacity.", null, new ConfigurationManagerAttributes { Order = 6 }));
            EnableCustomWardrobeCapacity = config.Bind(GeneralSection, "EnableCustomWardrobeCapacity", oldEnableCustomWardrobeCapacity, new ConfigDescription("Enable custom wardrobe capacity.", null, new ConfigurationManagerAttributes { Order = 5 }));
            RemoveChestScrollBars = config.Bind(GeneralSection, "RemoveChestScrollBars", oldRemoveChestScrollBars, new ConfigDescription("Remove scrollbars from supported chest, wardrobe and cart inventories.", null, new ConfigurationManagerAttributes { Order = 3, HideDefaultButton = true }));
            EnableTopFirstChestPlacement = config.Bind(GeneralSection, "EnableTopFirstChestPlacement", oldEnableTopFirstChestPlacement, new ConfigDescription("Insert items at the top of chest inventories instead of the bottom.", null, new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true }));
            // The bool value is never read. The entry exists so the configuration manager can draw
            // its CustomDrawer, a button that calls RestoreVanillaChestSizes.
            config.Bind(GeneralSection, "RestoreVanillaChestSizes", false, new ConfigDescription("Restore supported chests, wardrobes and carts to their original vanilla dimensions.", null, new ConfigurationManagerAttributes { Order = 1, HideDefaultButton = true, CustomDrawer = delegate { if (GUILayout.Button("Restore Vanilla Chest Sizes")) { RestoreVanillaChestSizes(); } } }));

            Columns = config.Bind(ChestSection, "Columns", oldChestColumns, new ConfigDescription("Number of chest inventory columns.", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true }));
            Rows = config.Bind(ChestSection, "Rows", oldChestRows, new ConfigDescription("Number of chest inventory rows.", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 1, HideDefaultButton = true }));
            WardrobeColumns = config.Bind(WardrobeSection, "WardrobeColumns", oldWardrobeColumns, new ConfigDescription("Number of wardrobe inventory columns.", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 2, HideDefaultButton = true }));
            WardrobeRows = config.Bind(WardrobeSection, "WardrobeRows", oldWardrobeRows, new ConfigDescription("Number of wardrobe inventory rows.", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 1, HideDefaultButton = true }));

            // Removal must follow the reads above, or the legacy values would be lost before they
            // were copied. Save then writes the file without the removed keys.
            RemoveOldEntries(config);
            config.Save();

            // Every capacity-related entry routes to the same handler, so a change to any one of
            // them re-applies the whole configuration.
            EnableCustomCartCapacity.SettingChanged += ConfigChange;
            CartColumns.SettingChanged += ConfigChange;
            CartRows.SettingChanged += ConfigChange;
            EnableCustomChestCapacity.SettingChanged += ConfigChange;
            EnableCustomWardrobeCapacity.SettingChanged += ConfigChange;
            Columns.SettingChanged += ConfigChange;
            Rows.SettingChanged += ConfigChange;
            WardrobeColumns.SettingChanged += ConfigChange;
            WardrobeRows.SettingChanged += ConfigChange;
        }

        /// <summary>
        /// Must unsubscribe exactly the handlers Init added. It assumes Init has already assigned
        /// every entry.
        /// </summary>
        internal static void Dispose()
        {
            EnableCustomCartCapacity.SettingChanged -= ConfigChange;
            CartColumns.SettingChanged -= ConfigChange;
            CartRows.SettingChanged -= ConfigChange;
            EnableCustomChestCapacity.SettingChanged -= ConfigChange;
            EnableCustomWardrobeCapacity.SettingChanged -= ConfigChange;
            Columns.SettingChanged -= ConfigChange;
            Rows.SettingChanged -= ConfigChange;
            WardrobeColumns.SettingChanged -= ConfigChange;
            WardrobeRows.SettingChanged -= ConfigChange;
        }

        /// <summary>
        /// An entry already bound under this section and key is reused. Otherwise Bind creates it,
        /// returning the stored value if the file has one and defaultValue if not. Binding here
        /// also makes the legacy key a bound entry that RemoveOldEntry can later drop.
        /// </summary>
        private static T ReadOldValue<T>(ConfigFile config, string section, string key, T defaultValue)
        {
            return config.TryGetEntry(section, key, out ConfigEntry<T> entry)
                ? entry.Value
                : config.Bind(section, key, defaultValue).Value;
        }

        private static void RemoveOldEntries(ConfigFile config)
        {
            RemoveOldEntry(config, "Standard Chest Inventory", "EnableCustomChestCapacity");
            RemoveOldEntry(config, "Standard Chest Inventory", "Columns");
            RemoveOldEntry(config, "Standard Chest Inventory", "Rows");
            RemoveOldEntry(config, "Wardrobe Inventory", "EnableCustomWardrobeCapacity");
            RemoveOldEntry(config, "Wardrobe Inventory", "WardrobeColumns");
            RemoveOldEntry(config, "Wardrobe Inventory", "WardrobeRows");
            RemoveOldEntry(config, "Chest Inventory", "RemoveChestScrollBars");
            RemoveOldEntry(config, "Chest Inventory", "EnableTopFirstChestPlacement");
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
        /// Only the enable flags are turned off. The stored column and row counts stay unchanged,
        /// so switching a flag back on restores the custom size. The flags are captured before any
        /// change so that the final check reflects the original state.
        /// </summary>
        private static void RestoreVanillaChestSizes()
        {
            bool disableChest = EnableCustomChestCapacity.Value;
            bool disableWardrobe = EnableCustomWardrobeCapacity.Value;
            bool disableCart = EnableCustomCartCapacity.Value;

            // Each assignment from true to false raises SettingChanged, which calls
            // ApplyConfiguration. If both chest and cart were enabled, that happens twice.
            if (disableCart)
            {
                EnableCustomCartCapacity.Value = false;
            }
            if (disableChest)
            {
                EnableCustomChestCapacity.Value = false;
            }
            if (disableWardrobe)
            {
                EnableCustomWardrobeCapacity.Value = false;
            }

            // When no flag was on, no SettingChanged event fires, so the sizes are re-applied here
            // directly.
            if (!disableChest && !disableWardrobe && !disableCart)
            {
                LoadedContainerService.ApplyConfiguration();
            }
        }
    }

    /// <summary>
    /// The configuration manager reads these fields by name, so renaming them stops them from
    /// taking effect.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? HideDefaultButton;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
