using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches and the plug-in's static state are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalneTix.Tests
{
    /// <summary>
    /// Each test starts the plug-in as the loader does and drives the game stand-in as the game
    /// does. The stand-in's screen puts the player panel's bottom at y = 90 on a
    /// 1920 x 1080 canvas, 70 units a slot.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Worked out as 90 - 16 = 74: the expected world y of the chest panel's top edge, 16 units
        /// under the player panel's bottom.
        /// </summary>
        private const float PanelTop = 90f - 16f;
        /// <summary>
        /// Half of the 1080 canvas height puts the bottom edge at -540; with a 16-unit margin this
        /// gives -524, the lowest the panel's bottom corner may reach.
        /// </summary>
        private const float CanvasBottom = -540f + 16f;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder and config
        /// file.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Every container a test places; Reload swaps in the new instance so Dispose destroys the
        /// object that still exists.
        /// </summary>
        private readonly List<Container> _pieces = new List<Container>();
        private readonly GameObject _game;
        private GameObject _loader;
        private ConfigFile _config;

        public PluginTests()
        {
            // ConfigPath expects the file under this folder, so the folder must be current before
            // Start writes the config.
            Directory.SetCurrentDirectory(_folder);
            Start();
            _game = new GameObject("_GameMain", typeof(InventoryGui), typeof(MessageHud), typeof(Player));
        }

        public void Dispose()
        {
            foreach (Container piece in _pieces)
            {
                // A container with a root override sits under that root, so the whole root object
                // is destroyed rather than just the container.
                Object.Destroy(piece.m_rootObjectOverride ? piece.m_rootObjectOverride.gameObject : piece.gameObject);
            }

            Object.Destroy(_game);
            Object.Destroy(_loader);
            // Recursive delete also removes the BepInEx/config tree written during the test.
            Directory.Delete(_folder, true);
        }

        private string ConfigPath => Path.Combine(_folder, "BepInEx", "config", "GalneTix.cfg");

        private static RectTransform Panel => (RectTransform)InventoryGui.instance.transform.Find("Canvas").Find("Container");

        private static RectTransform Viewport => (RectTransform)Panel.Find("ContainerScroll").Find("Viewport");

        private static Graphic[] ScrollbarGraphics => Panel.Find("Scrollbar").GetComponentsInChildren<Graphic>(true);

        private void Start()
        {
            _loader = new GameObject("BepInEx_Manager");
            // Adding the component is how the loader starts the plug-in; its ConfigFile is kept
            // for Entry and Set.
            _config = ((GalneTixPlugin)_loader.AddComponent(typeof(GalneTixPlugin))).Config;
        }

        private ConfigEntryBase Entry(string key)
        {
            // Matches on key only and ignores the section, so each key used by the tests must be
            // unique across sections; First throws if the key is absent.
            return _config[_config.Keys.First(definition => definition.Key == key)];
        }

        private void Set(string key, object value)
        {
            // Setting BoxedValue raises the entry's SettingChanged event, which lets tests check
            // that the plug-in reacts at once, without a restart.
            Entry(key).BoxedValue = value;
        }

        private Container Place(string prefab, ZDO zdo = null)
        {
            Container container = ZNetScene.Spawn(prefab, zdo);
            _pieces.Add(container);
            return container;
        }

        private Container Reload(Container container)
        {
            // Reload returns a different Container, so the old reference is stale afterwards.
            Container reloaded = ZNetScene.Reload(container);
            _pieces[_pieces.IndexOf(container)] = reloaded;
            return reloaded;
        }

        private static string Size(Container container)
        {
            // Formatted width then height, e.g. "6x4" for a 6-wide, 4-high inventory.
            return $"{container.GetInventory().GetWidth()}x{container.GetInventory().GetHeight()}";
        }

        private static Vector2i AddItem(Container container)
        {
            // The inventory chooses the slot, and the returned grid position shows which row
            // placement picked.
            var item = new ItemDrop.ItemData { m_name = "wood" };
            Assert.True(container.GetInventory().AddItem(item));
            return item.m_gridPos;
        }

        private static void Open(Container container)
        {
            container.Interact(Player.m_localPlayer, false, false);
            // One Update runs a GUI frame, so the open panel's layout is applied before any
            // assertion.
            InventoryGui.instance.Update();
        }

        private static Vector3[] Corners(RectTransform rect)
        {
            var corners = new Vector3[4];
            // Unity fills the corners in the order bottom-left, top-left, top-right, bottom-right;
            // tests read [0].y as the bottom and [1].y as the top.
            rect.GetWorldCorners(corners);
            return corners;
        }

        private static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a throwing action never leaves later tests writing into
                // the capture buffer.
                Console.SetOut(console);
            }

            // An empty result means the action printed nothing, which is how the tests check that
            // no warning appeared.
            return output.ToString();
        }

        [Fact]
        public void StartWritesTheSettingsAndPatchesTheGameUntilDestroyed()
        {
            Assert.Contains("Rows = 6", File.ReadAllText(ConfigPath));
            Assert.True(Harmony.HasAnyPatches("GalneTix"));
            Container chest = Place("piece_chest");

            // After the loader is destroyed the patches are gone, so enabling custom capacity
            // leaves the chest at its vanilla 6x4.
            Object.Destroy(_loader);

            Assert.False(Harmony.HasAnyPatches("GalneTix"));
            Set("EnableCustomChestCapacity", true);
            Assert.Equal("6x4", Size(chest));
        }

        [Fact]
        public void StartMovesSettingsFromTheOldLayout()
        {
            // Stops the first plug-in instance so the file can be replaced before a second start
            // reads it.
            Object.Destroy(_loader);
            File.WriteAllText(
                ConfigPath,
                "[Standard Chest Inventory]\nColumns = 8\nRows = 7\nEnableCustomChestCapacity = true\n"
                + "[Chest Inventory]\n# a comment\nEnableTopFirstChestPlacement = false\n"
                + "[1 - General]\nEnableCustomCartCapacity = true\n[Other]\nKeep = 1\n");

            Start();

            Assert.Equal("8x7", Size(Place("piece_chest")));
            string text = File.ReadAllText(ConfigPath);
            Assert.DoesNotContain("[Standard Chest Inventory]", text);
            Assert.DoesNotContain("[Chest Inventory]", text);
            Assert.Contains("EnableTopFirstChestPlacement = False", text);
            // Exactly one match means the value moved from the old layout was merged with the
            // existing key, not duplicated.
            Assert.Single(Regex.Matches(text, "EnableCustomCartCapacity ="));
            Assert.Contains("Keep = 1", text);
        }

        [Fact]
        public void ChestWardrobeAndCartTakeTheirConfiguredSizeAndOtherContainersKeepTheirs()
        {
            Set("EnableCustomChestCapacity", true);
            Set("Columns", 8);
            Set("Rows", 7);
            Set("EnableCustomWardrobeCapacity", true);
            Set("WardrobeColumns", 6);
            Set("WardrobeRows", 9);
            Set("EnableCustomCartCapacity", true);
            Set("CartColumns", 7);
            Set("CartRows", 5);

            Assert.Equal("8x7", Size(Place("piece_chest_wood")));
            Assert.Equal("6x9", Size(Place("piece_chest_warderobe")));
            Assert.Equal("7x5", Size(Place("Cart")));
            // The treasure chest is not a supported kind, so it keeps its own 2x2.
            Assert.Equal("2x2", Size(Place("piece_chest_treasure")));
        }

        [Fact]
        public void SizeAndItemsAreKeptAcrossAReload()
        {
            Set("EnableCustomChestCapacity", true);
            Set("Columns", 10);
            Set("Rows", 10);
            Container chest = Place("piece_chest");
            // Slot (9, 9) is the last cell of the 10x10 grid, so it only survives a reload if the
            // size is kept as well.
            chest.GetInventory().AddItem(new ItemDrop.ItemData { m_name = "gem" }, 9, 9);

            chest = Reload(chest);

            Assert.Equal("10x10", Size(chest));
            Assert.Equal("gem", chest.GetInventory().GetItemAt(9, 9).m_name);
        }

        [Fact]
        public void ShrinkWaitsWithAWarningUntilEnoughItemsAreTakenOut()
        {
            Set("EnableCustomChestCapacity", true);
            Set("Columns", 10);
            Set("Rows", 10);
            Container chest = Place("piece_chest");
            // With 16 items and Rows later set to 1, only 10 slots remain, so the shrink cannot be
            // applied yet.
            for (int i = 0; i < 16; i++)
            {
                AddItem(chest);
            }

            Set("Rows", 1);

            Assert.Equal("10x10", Size(chest));
            // An interaction with the second flag set prints nothing; the warning comes only when
            // the chest is actually opened.
            Assert.Equal(string.Empty, Output(() => chest.Interact(Player.m_localPlayer, true, false)));
            Assert.Contains("Chest cannot shrink until enough items are removed.", Output(() => Open(chest)));
            List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems();
            // Removing down to exactly 10 items fills the 10x1 grid, which lets the pending shrink
            // go through.
            while (items.Count > 10)
            {
                chest.GetInventory().RemoveItem(items[0]);
            }

            Assert.Equal("10x1", Size(chest));
            Assert.All(items, item => Assert.Equal(0, item.m_gridPos.y));
            Assert.Equal(string.Empty, Output(() => Open(chest)));
        }

        [Fact]
        public void SettingChangeResizesLoadedContainersAndMovesItemsInside()
        {
            Container chest = Place("piece_chest");
            // In the vanilla 6x4 grid, column 5 is valid; the default custom 5x6 has only columns
            // 0 to 4, so the axe has to move, and it lands at (0, 0).
            chest.GetInventory().AddItem(new ItemDrop.ItemData { m_name = "axe" }, 5, 3);

            Set("EnableCustomChestCapacity", true);

            Assert.Equal("5x6", Size(chest));
            Assert.Equal("axe", chest.GetInventory().GetItemAt(0, 0).m_name);
            Assert.Equal("axe", Reload(chest).GetInventory().GetItemAt(0, 0).m_name);
        }

        [Fact]
        public void ContainersOfAnotherPeerAreLeftAlone()
        {
            var zdo = new ZDO();
            // Marks the record as owned by another peer, and the plug-in must not resize
            // containers it does not own.
            zdo.SetOwner(false);
            Container chest = Place("piece_chest", zdo);

            Set("EnableCustomChestCapacity", true);

            Assert.Equal("6x4", Size(chest));
        }

        [Fact]
        public void RestoreButtonPutsSupportedContainersBackToVanilla()
        {
            Set("EnableCustomChestCapacity", true);
            Set("EnableCustomCartCapacity", true);
            Set("CartColumns", 9);
            Container chest = Place("piece_chest");
            Container cart = Place("Cart");
            // Nine columns with the cart's default 3 rows.
            Assert.Equal("9x3", Size(cart));

            // As the settings UI does: the entry's drawer runs while its button is pressed.
            ConfigEntryBase entry = Entry("RestoreVanillaChestSizes");
            // The single tag is the settings-UI attribute object; its CustomDrawer field is read
            // by reflection, as the settings UI reads it.
            object attributes = entry.Description.Tags.Single();
            var drawer = (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes);
            // Without a pressed button the drawer changes nothing, so the chest stays at the
            // custom 5x6.
            drawer(entry);
            Assert.Equal("5x6", Size(chest));
            // The GUILayout button with this label reports pressed during the next drawer call.
            GUILayout.PressedButton = "Restore Vanilla Chest Sizes";
            drawer(entry);
            GUILayout.PressedButton = null;

            Assert.Equal("6x4", Size(chest));
            Assert.Equal("6x3", Size(cart));
            // Restoring also switches the chest option off, so the custom size does not come back
            // on the next setting change.
            Assert.Equal(false, Entry("EnableCustomChestCapacity").BoxedValue);
        }

        [Fact]
        public void NewItemsGoToTheTopOfSupportedChestsWhileTheSettingIsOn()
        {
            Container chest = Place("piece_chest");
            Container treasure = Place("piece_chest_treasure");

            // With top-first placement on by default, the supported chest fills row 0, while the
            // unsupported 2x2 treasure chest gets row 1.
            Assert.Equal(0, AddItem(chest).y);
            Assert.Equal(1, AddItem(treasure).y);
            Set("EnableTopFirstChestPlacement", false);
            // With the setting off, the chest falls back to its vanilla 6x4 and the item lands in
            // the bottom row, 3.
            Assert.Equal(3, AddItem(chest).y);
        }

        [Fact]
        public void PanelFitsTheWholeGridOfASupportedContainerAndIsPutBackForAnother()
        {
            Set("EnableCustomChestCapacity", true);
            Set("Columns", 10);
            Set("Rows", 10);

            Open(Place("piece_chest"));

            Assert.Equal(PanelTop, Corners(Panel)[1].y, 3);
            Assert.True(Corners(Panel)[0].y >= CanvasBottom - 0.01f);
            // The viewport must be wide enough to show all 10 columns at 70 units each without
            // horizontal scrolling.
            Assert.True(Viewport.rect.width >= 10 * 70f);
            // The TakeAll button keeps a fixed 25-unit offset from the panel's height after the
            // resize.
            Assert.Equal(25f, Panel.rect.height - ((RectTransform)Panel.Find("TakeAll")).anchoredPosition.y, 3);
            // The open panel follows a setting change before the next frame.
            Set("Rows", 5);
            // Five rows at 70 units plus 85 units of surrounding chrome gives 435.
            Assert.Equal(5 * 70f + 85f, Panel.rect.height, 3);

            Open(Place("piece_chest_treasure"));

            // For an unsupported container the panel's vanilla size, position and scale are all
            // put back, including any scale-down applied earlier.
            Assert.Equal(600f, Panel.rect.width);
            Assert.Equal(365f, Panel.rect.height);
            Assert.Equal(-108.5f, Panel.localPosition.y);
            Assert.Equal(1f, Panel.localScale.x);
        }

        [Fact]
        public void ScrollbarRemovalHidesItAndScalesThePanelToShowEveryRow()
        {
            Set("EnableCustomChestCapacity", true);
            Set("Rows", 10);
            Set("RemoveChestScrollBars", true);

            Open(Place("piece_chest"));

            // The true flag includes inactive children, so every scrollbar graphic must be
            // disabled.
            Assert.All(ScrollbarGraphics, graphic => Assert.False(graphic.enabled));
            // Without a scrollbar, all 10 rows (700 units) must fit in the viewport, while the
            // next check still keeps the panel inside the canvas.
            Assert.True(Viewport.rect.height >= 10 * 70f);
            Assert.True(Corners(Panel)[0].y >= CanvasBottom - 0.01f);
            Set("RemoveChestScrollBars", false);
            // A frame runs so the panel re-applies its layout before the scrollbar graphics are
            // checked again.
            InventoryGui.instance.Update();
            Assert.All(ScrollbarGraphics, graphic => Assert.True(graphic.enabled));
        }
    }
}
