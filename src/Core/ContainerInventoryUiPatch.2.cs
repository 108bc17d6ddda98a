using System.Collections.Generic;
using HarmonyLib;
using GalneTix.Core;
using GalneTix.Core.ReflectionAccessors;
using UnityEngine;
using UnityEngine.UI;

namespace GalneTix.Core;

[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
internal static class ContainerInventoryUiPatch
{
   private const string WardrobePrefabName = "piece_chest_warderobe";
   /// <summary>
   /// Height reserved above and below the grid. Example: 6 rows with 70 spacing gives 420 + 85 =
   /// 505 panel, 420 viewport.
   /// </summary>
   private const float VerticalPadding = 85f;
   /// <summary>
   /// Floor for the panel height, so one or two rows still leave room for the header buttons.
   /// </summary>
   private const float MinimumHeight = 150f;

   private static InventoryGui? _cachedGui;
   private static InventoryGrid? _cachedGrid;
   private static Container? _lastContainer;

   private static RectTransform? _containerPanel;
   private static RectTransform? _gridViewport;
   private static Scrollbar? _scrollbar;
   private static Graphic[]? _scrollbarGraphics;

   private static readonly string[] HeaderButtonNames =
   {
      "TakeAll", "StackAll", "com.hex.quickstackstorage.ContainerSortButton"
   };

   private static readonly Dictionary<RectTransform, Vector2> ButtonPositions = new();

   private static float _originalPanelHeight;
   private static float _originalViewportHeight;
   private static Vector2 _originalPanelPosition;
   private static Vector2 _originalPanelPivot;
   private static int _lastRows = -1;
   private static bool _layoutModified;

   [HarmonyPostfix]
   private static void Postfix(InventoryGui __instance)
   {
      InventoryGrid? grid = InventoryGuiAccessor.GetContainerGrid(__instance);
      if (grid == null)
      {
         return;
      }

      // Initialize runs every frame but rebuilds only when the GUI or grid instance changed or its
      // cached transforms were lost.
      Initialize(__instance, grid);

      if (_containerPanel == null || _gridViewport == null)
      {
         return;
      }

      Container? container = InventoryGuiAccessor.GetCurrentContainer(__instance);
      if (container == null)
      {
         return;
      }

      // Unsupported containers get the vanilla layout back and the tracking reset, so the next
      // supported chest resets its view.
      string prefabName = Utils.GetPrefabName(container.gameObject);
      if (!Constants.IsSupportedChest(prefabName))
      {
         RestoreLayout();
         RestoreScrollbar();
         _lastContainer = null;
         _lastRows = -1;
         return;
      }

      bool enableCustomCapacity = prefabName == WardrobePrefabName
         ? GalneTixConfigurationSetup.EnableCustomWardrobeCapacity.Value
         : GalneTixConfigurationSetup.EnableCustomChestCapacity.Value;
      bool removeScrollbar = GalneTixConfigurationSetup.RemoveChestScrollBars.Value;

      // Scrollbar removal also needs resizing, since the panel must show every row once scrolling
      // is gone.
      if (enableCustomCapacity || removeScrollbar)
      {
         ResizePanel(grid);
      }
      else
      {
         RestoreLayout();
      }

      UpdateScrollbar(removeScrollbar);

      _lastContainer = container;
   }

   private static void Initialize(InventoryGui gui, InventoryGrid grid)
   {
      if (_cachedGui == gui && _cachedGrid == grid)
      {
         if (_containerPanel != null && _gridViewport != null)
         {
            return;
         }
      }

      // Any previous layout is undone against the old transforms before the references are
      // replaced.
      RestoreLayout();
      RestoreScrollbar();

      _cachedGui = gui;
      _cachedGrid = grid;
      _containerPanel = InventoryGuiAccessor.GetContainer(gui);
      _gridViewport = null;
      _scrollbar = null;
      _scrollbarGraphics = null;

      if (_containerPanel == null)
      {
         return;
      }

      ScrollRect? scrollRect = grid.GetComponentInParent<ScrollRect>();
      if (scrollRect != null)
      {
         _gridViewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.transform as RectTransform;
      }
      else
      {
         _gridViewport = grid.transform as RectTransform;
      }

      _scrollbar = InventoryGridAccessor.GetScrollbar(grid);
      if (_scrollbar != null)
      {
         _scrollbarGraphics = _scrollbar.GetComponentsInChildren<Graphic>(true);
      }

      if (_gridViewport == null)
      {
         return;
      }

      // The original sizes are captured while the layout is still unmodified; RestoreLayout
      // depends on these values.
      CacheOriginalLayout();
      _layoutModified = false;
      _lastContainer = null;
      _lastRows = -1;
   }

   private static void CacheOriginalLayout()
   {
      _originalPanelHeight = _containerPanel!.rect.height;
      _originalViewportHeight = _gridViewport!.rect.height;
      _originalPanelPivot = _containerPanel.pivot;
      _originalPanelPosition = _containerPanel.anchoredPosition;

      ButtonPositions.Clear();
      foreach (string buttonName in HeaderButtonNames)
      {
         if (_containerPanel.Find(buttonName) is RectTransform buttonTransform)
         {
            ButtonPositions[buttonTransform] = buttonTransform.anchoredPosition;
         }
      }
   }

   private static void ResizePanel(InventoryGrid grid)
   {
      Inventory inventory = InventoryGridAccessor.GetInventory(grid);
      if (inventory == null)
      {
         return;
      }

      int rows = InventoryAccessor.GetHeight(inventory);
      if (rows <= 0)
      {
         return;
      }

      float elementSpace = InventoryGridAccessor.GetElementSpace(grid);
      float gridHeight = rows * elementSpace;
      float targetHeight = Mathf.Max(MinimumHeight, gridHeight + VerticalPadding);

      _containerPanel!.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);
      _gridViewport!.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(0f, targetHeight - VerticalPadding));

      UpdateButtonPositions(targetHeight);

      // The view is reset only on the first resize, on a container switch or on a row change, so
      // the per-frame postfix does not keep resetting scroll.
      if (!_layoutModified || _lastContainer != InventoryGuiAccessor.GetCurrentContainer(_cachedGui!) ||
          _lastRows != rows)
      {
         grid.ResetView();
      }

      _lastRows = rows;
      _layoutModified = true;
   }

   /// <summary>
   /// Buttons move by their share of the height change. A top anchor (y = 1) gives 0 offset; a
   /// centred one (0.5) gets half.
   /// </summary>
   private static void UpdateButtonPositions(float panelHeight)
   {
      float height = panelHeight - _originalPanelHeight;
      foreach (KeyValuePair<RectTransform, Vector2> pair in ButtonPositions)
      {
         RectTransform buttonTransform = pair.Key;
         if (buttonTransform == null)
         {
            continue;
         }

         Vector2 originalButtonPosition = pair.Value;
         float anchorCenterY = (buttonTransform.anchorMin.y + buttonTransform.anchorMax.y) * 0.5f;
         float heightOffset = height * (1f - anchorCenterY);

         buttonTransform.anchoredPosition = new Vector2(
            originalButtonPosition.x,
            originalButtonPosition.y + heightOffset);
      }
   }

   private static void UpdateScrollbar(bool removeScrollbar)
   {
      if (_scrollbar == null || _scrollbarGraphics == null)
      {
         return;
      }

      foreach (Graphic graphic in _scrollbarGraphics)
      {
         // Only graphics whose state differs are touched, to avoid redundant per-frame writes.
         if (graphic && graphic.enabled == removeScrollbar)
         {
            graphic.enabled = !removeScrollbar;
         }
      }
   }

   private static void RestoreScrollbar()
   {
      UpdateScrollbar(false);
   }

   private static void RestoreLayout()
   {
      if (!_layoutModified)
      {
         return;
      }

      if (_containerPanel != null)
      {
         _containerPanel.pivot = _originalPanelPivot;
         _containerPanel.anchoredPosition = _originalPanelPosition;
         _containerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _originalPanelHeight);
      }

      if (_gridViewport != null)
      {
         _gridViewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _originalViewportHeight);
      }

      foreach (KeyValuePair<RectTransform, Vector2> pair in ButtonPositions)
      {
         if (pair.Key != null)
         {
            pair.Key.anchoredPosition = pair.Value;
         }
      }

      _layoutModified = false;
      _lastRows = -1;
   }
}
