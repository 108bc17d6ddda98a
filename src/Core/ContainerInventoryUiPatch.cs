/*
 * Resizes the container inventory panel so a supported chest, cart or wardrobe grid fits its full
 * width and rows, and keeps the panel below the player inventory and inside the root canvas. It
 * can also hide the grid scrollbar. The UpdateContainer postfix caches the panel, viewport,
 * scrollbar and header buttons once per InventoryGui and grid, remembers their original layout,
 * and puts it back when the container is unsupported or both options are off. Scrollbar removal
 * scales the panel down until every row fits. Otherwise the panel height is capped and the grid
 * scrolls. Separate Container patches restore saved sizes on Awake and Load, register and
 * unregister loaded containers, reapply the configured capacity for the owner, and warn on
 * interaction while a shrink is pending.
 */
using System.Collections.Generic;
using GalneTix.Core.ReflectionAccessors;
using GalneTix.Core.Services;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalneTix.Core
{
    /// <summary>
    /// This runs after every UpdateContainer call, so the layout is reapplied each refresh; the
    /// cached references and the last-state fields keep repeated calls from resetting the scroll
    /// view.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class ContainerInventoryUiPatch
    {
        private const string WardrobePrefabName = "piece_chest_warderobe";
        /// <summary>
        /// Panel height beyond the grid viewport. With element space 70 and 4 rows, the viewport
        /// wants 280 and the panel 365.
        /// </summary>
        private const float VerticalPadding = 85f;
        /// <summary>
        /// Floor for the panel height. With element space 50, one row gives 50 + 85 = 135, which is
        /// raised to 150.
        /// </summary>
        private const float MinimumHeight = 150f;
        /// <summary>
        /// Margin kept between the panel and the player inventory's bottom edge, and between the
        /// panel and the canvas edges.
        /// </summary>
        private const float PanelGap = 16f;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, in Unity's bottom-left, top-left, top-right,
        /// bottom-right order. Several methods overwrite it, including GetBottomInParent, so each
        /// caller reads its corners before the next fill.
        /// </summary>
        private static readonly Vector3[] PanelCorners = new Vector3[4];

        /// <summary>
        /// Direct children of the container panel that move with the resize. Names that are not
        /// found are skipped. UpdateButtonPositions sends "TakeAll" toward the left edge and every
        /// other button toward the right.
        /// </summary>
        private static readonly string[] HeaderButtonNames =
        {
            "TakeAll",
            "StackAll",
            "com.hex.quickstackstorage.ContainerSortButton"
        };

        /// <summary>
        /// Unmodified anchored positions, refilled whenever the layout is cached. Button moves are
        /// always computed from these values, so repeated resizes do not add up.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> ButtonPositions = new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Initialize compares this field and _cachedGrid with the incoming instances; a new
        /// instance triggers a restore and a fresh cache.
        /// </summary>
        private static InventoryGui _cachedGui;
        private static InventoryGrid _cachedGrid;
        /// <summary>
        /// Container shown at the last resize. A different container forces grid.ResetView in
        /// ResizePanel.
        /// </summary>
        private static Container _lastContainer;
        private static RectTransform _containerPanel;
        private static RectTransform _gridViewport;
        private static Scrollbar _scrollbar;
        private static Graphic[] _scrollbarGraphics;
        private static RectTransform _scrollbarRect;
        /// <summary>
        /// These original-layout fields are captured by CacheOriginalLayout. They are the base for
        /// the sizing maths and the values RestoreLayout writes back.
        /// </summary>
        private static Vector2 _originalScrollbarPosition;
        private static Vector2 _originalScrollbarSize;
        private static Vector2 _originalViewportPosition;
        /// <summary>
        /// Horizontal gap between the viewport's right edge and the scrollbar. It is also part of
        /// the width reserved for the scrollbar.
        /// </summary>
        private const float ScrollbarGap = 6f;
        private static float _originalPanelHeight;
        private static float _originalViewportHeight;
        private static float _originalPanelWidth;
        private static float _originalViewportWidth;
        private static Vector2 _originalPanelPosition;
        private static Vector2 _originalPanelPivot;
        private static Vector3 _originalPanelScale;
        /// <summary>
        /// Set once ResizePanel has applied a layout. While false, RestoreLayout does nothing and
        /// RefreshLayout never resizes.
        /// </summary>
        private static bool _layoutModified;
        /// <summary>
        /// The -1 sentinels make the first resize after a reset count as a change, so the view is
        /// reset.
        /// </summary>
        private static int _lastRows = -1;
        private static float _lastViewportHeight = -1f;

        /// <summary>
        /// Reapplies ResizePanel with the cached grid outside UpdateContainer. It only acts when a
        /// layout is already applied, the panel is active and a container is open. It does not
        /// recheck the config toggles, so it follows whatever the last postfix chose.
        /// </summary>
        internal static void RefreshLayout()
        {
            if (!_layoutModified || _cachedGui == null || _cachedGrid == null ||
                _containerPanel == null || !_containerPanel.gameObject.activeInHierarchy ||
                InventoryGuiAccessor.GetCurrentContainer(_cachedGui) == null)
            {
                return;
            }

            ResizePanel(_cachedGrid);
        }

        /// <summary>
        /// Flow: find the container grid, cache references, skip unsupported chests after undoing
        /// any changes, then resize or restore depending on the config, and finally set scrollbar
        /// visibility.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            InventoryGrid grid = InventoryGuiAccessor.GetContainerGrid(__instance);
            if (grid == null)
            {
                return;
            }

            // This may restore the old layout and recache if the gui or grid instance changed
            // since the last call.
            Initialize(__instance, grid);
            if (_containerPanel == null || _gridViewport == null)
            {
                return;
            }

            Container container = InventoryGuiAccessor.GetCurrentContainer(__instance);
            if (container == null)
            {
                return;
            }

            string prefabName = Constants.GetPrefabName(container);
            if (!Constants.IsSupportedChest(prefabName))
            {
                RestoreLayout();
                RestoreScrollbar();
                _lastContainer = null;
                _lastRows = -1;
                return;
            }

            // Chooses a capacity toggle: the wardrobe prefab uses its own, the cart prefab uses
            // the cart toggle, and every other supported prefab uses the chest toggle.
            bool customCapacity = prefabName == WardrobePrefabName
                ? GalneTixConfigurationSetup.EnableCustomWardrobeCapacity.Value
                : prefabName == Constants.CartPrefab
                    ? GalneTixConfigurationSetup.EnableCustomCartCapacity.Value
                    : GalneTixConfigurationSetup.EnableCustomChestCapacity.Value;
            bool removeScrollbar = GalneTixConfigurationSetup.RemoveChestScrollBars.Value;
            // Scrollbar removal alone still needs a resize, because that mode scales the panel
            // until all rows fit.
            if (customCapacity || removeScrollbar)
            {
                ResizePanel(grid);
            }
            else
            {
                RestoreLayout();
            }

            // Called on both branches, so turning the option off re-enables the scrollbar
            // graphics.
            UpdateScrollbar(removeScrollbar);
            _lastContainer = container;
        }

        /// <summary>
        /// Called on every postfix; it returns early while the same gui and grid are cached with a
        /// panel and viewport.
        /// </summary>
        private static void Initialize(InventoryGui gui, InventoryGrid grid)
        {
            if (_cachedGui == gui && _cachedGrid == grid &&
                _containerPanel != null && _gridViewport != null)
            {
                return;
            }

            // Restoring happens before the fields are overwritten, because RestoreLayout writes
            // the old originals onto the old transforms.
            RestoreLayout();
            RestoreScrollbar();
            _cachedGui = gui;
            _cachedGrid = grid;
            _containerPanel = InventoryGuiAccessor.GetContainer(gui);
            _gridViewport = null;
            _scrollbar = null;
            _scrollbarGraphics = null;
            _scrollbarRect = null;
            if (_containerPanel == null)
            {
                return;
            }

            // The viewport is the enclosing ScrollRect's viewport, or the ScrollRect itself if it
            // has none. With no ScrollRect, the grid's own transform is used.
            ScrollRect scrollRect = grid.GetComponentInParent<ScrollRect>();
            if (scrollRect != null)
            {
                _gridViewport = scrollRect.viewport != null
                    ? scrollRect.viewport
                    : scrollRect.transform as RectTransform;
            }
            else
            {
                _gridViewport = grid.transform as RectTransform;
            }

            _scrollbar = InventoryGridAccessor.GetScrollbar(grid);
            if (_scrollbar != null)
            {
                // includeInactive is true, so graphics on inactive children are toggled as well.
                _scrollbarGraphics = _scrollbar.GetComponentsInChildren<Graphic>(true);
                _scrollbarRect = _scrollbar.transform as RectTransform;
            }

            // With no viewport, nothing is cached and the postfix returns before any resize.
            if (_gridViewport == null)
            {
                return;
            }

            // Fresh originals make this instance unmodified with no container history.
            CacheOriginalLayout();
            _layoutModified = false;
            _lastContainer = null;
            _lastRows = -1;
        }

        /// <summary>
        /// Records sizes, positions, pivot and scale straight from the live transforms, so it must
        /// run while the layout is still unmodified. Initialize restores first to make sure of
        /// that.
        /// </summary>
        private static void CacheOriginalLayout()
        {
            _originalPanelHeight = _containerPanel.rect.height;
            _originalViewportHeight = _gridViewport.rect.height;
            _originalPanelWidth = _containerPanel.rect.width;
            _originalViewportWidth = _gridViewport.rect.width;
            _originalViewportPosition = _gridViewport.anchoredPosition;
            if (_scrollbarRect != null)
            {
                _originalScrollbarPosition = _scrollbarRect.anchoredPosition;
                _originalScrollbarSize = _scrollbarRect.sizeDelta;
            }

            _originalPanelPivot = _containerPanel.pivot;
            _originalPanelPosition = _containerPanel.anchoredPosition;
            _originalPanelScale = _containerPanel.localScale;
            ButtonPositions.Clear();
            foreach (string buttonName in HeaderButtonNames)
            {
                // Transform.Find with a plain name searches only the panel's direct children.
                if (_containerPanel.Find(buttonName) is RectTransform button)
                {
                    ButtonPositions[button] = button.anchoredPosition;
                }
            }
        }

        /// <summary>
        /// Computes the target panel size from the inventory's width and height, then fits the
        /// scale and position between the player inventory and the canvas edges. It sizes the
        /// viewport, buttons and scrollbar to match, and rebuilds or resets the grid only when
        /// something relevant changed.
        /// </summary>
        private static void ResizePanel(InventoryGrid grid)
        {
            Inventory inventory = InventoryGridAccessor.GetInventory(grid);
            if (inventory == null)
            {
                return;
            }

            // Zero or negative rows leave the current layout untouched.
            int rows = InventoryAccessor.GetHeight(inventory);
            if (rows <= 0)
            {
                return;
            }

            float elementSpace = InventoryGridAccessor.GetElementSpace(grid);
            int columns = InventoryAccessor.GetWidth(inventory);
            // No width is reserved when scrollbars are removed or there is no scrollbar. Otherwise
            // the bar's width plus the 6 gap is reserved.
            float reservedScrollbarWidth = GalneTixConfigurationSetup.RemoveChestScrollBars.Value
                || _scrollbarRect == null
                    ? 0f
                    : _scrollbarRect.rect.width + ScrollbarGap;
            // Example: original panel 590 and viewport 510 give chrome 80. With 8 columns at space
            // 70 and a reserved width of 16, the target is 560 + 80 + 20 + 16 = 676, above 590, so
            // 676 is used. The original width is the floor.
            float horizontalChrome = _originalPanelWidth - _originalViewportWidth;
            float desiredWidth = Mathf.Max(
                _originalPanelWidth,
                columns * elementSpace + horizontalChrome + 20f + reservedScrollbarWidth);
            // Captured before any resize, so the grid layout is rebuilt only when the viewport
            // width really changes.
            float viewportWidthBeforeResize = _gridViewport.rect.width;
            float desiredViewportHeight = rows * elementSpace;
            float desiredHeight = Mathf.Max(MinimumHeight, desiredViewportHeight + VerticalPadding);
            RectTransform panelParent = _containerPanel.parent as RectTransform;
            // A "Bkg" child, if present, is the visible outline. Its extra height and width beyond
            // the panel are counted as chrome, clamped at zero.
            RectTransform background = _containerPanel.Find("Bkg") as RectTransform;
            RectTransform visualRoot = background != null ? background : _containerPanel;
            float backgroundBottomChrome = Mathf.Max(
                0f,
                visualRoot.rect.height - _containerPanel.rect.height);
            float backgroundHorizontalChrome = Mathf.Max(
                0f,
                visualRoot.rect.width - _containerPanel.rect.width);
            RectTransform player = InventoryGuiAccessor.GetPlayer(_cachedGui);
            // Defaults when there is no player panel: the original scale, no horizontal limits,
            // and no position correction later.
            float maximumTop = 0f;
            bool hasPlayerPanel = panelParent != null && player != null;
            Vector3 fittedScale = _originalPanelScale;
            float maximumLeft = float.NegativeInfinity;
            float maximumRight = float.PositiveInfinity;
            if (hasPlayerPanel)
            {
                // Takes the lowest bottom edge, in the container panel's parent space, among the
                // player panel, its active background and the visible player grid area.
                float lowestPlayerInventoryBottom = GetBottomInParent(player, panelParent);
                if (player.Find("Bkg") is RectTransform playerBackground
                    && playerBackground.gameObject.activeInHierarchy)
                {
                    lowestPlayerInventoryBottom = Mathf.Min(
                        lowestPlayerInventoryBottom,
                        GetBottomInParent(playerBackground, panelParent));
                }

                InventoryGrid playerGrid = InventoryGuiAccessor.GetPlayerGrid(_cachedGui);
                if (playerGrid != null)
                {
                    RectTransform visibleRoot = InventoryGridAccessor.GetGridRoot(playerGrid);
                    RectMask2D mask = playerGrid.GetComponent<RectMask2D>();
                    ScrollRect scrollRect = playerGrid.GetComponent<ScrollRect>();
                    // When an active mask clips the player grid, the visible area is the
                    // ScrollRect viewport or the grid transform, not the grid root, whose content
                    // can reach past the mask.
                    if (mask != null && mask.isActiveAndEnabled)
                    {
                        visibleRoot = scrollRect != null && scrollRect.viewport != null
                            ? scrollRect.viewport
                            : playerGrid.transform as RectTransform;
                    }

                    if (visibleRoot != null)
                    {
                        lowestPlayerInventoryBottom = Mathf.Min(
                            lowestPlayerInventoryBottom,
                            GetBottomInParent(visibleRoot, panelParent));
                    }
                }

                // The container's visible top edge is placed this far below the lowest player
                // inventory edge.
                maximumTop = lowestPlayerInventoryBottom - PanelGap;
                Canvas sourceCanvas = _containerPanel.GetComponentInParent<Canvas>();
                RectTransform targetCanvas = sourceCanvas != null ? sourceCanvas.rootCanvas.transform as RectTransform : null;
                if (targetCanvas != null)
                {
                    // The root canvas corners are converted into parent space. They give the
                    // lowest allowed bottom (the higher of the two bottom corners plus the gap)
                    // and the left and right limits.
                    targetCanvas.GetWorldCorners(PanelCorners);
                    float minimumBottom = Mathf.Max(
                        panelParent.InverseTransformPoint(PanelCorners[0]).y,
                        panelParent.InverseTransformPoint(PanelCorners[3]).y) + PanelGap;
                    float availableHeight = maximumTop - minimumBottom;
                    maximumLeft = panelParent.InverseTransformPoint(PanelCorners[0]).x + PanelGap;
                    maximumRight = panelParent.InverseTransformPoint(PanelCorners[3]).x - PanelGap;
                    float availableWidth = maximumRight - maximumLeft;
                    // This only ever shrinks, capped at 1. Example: available width 600, target
                    // 676 plus background chrome 24 at scale 1 gives 600 / 700 ≈ 0.857.
                    float widthScale = Mathf.Min(
                        1f,
                        Mathf.Max(1f, availableWidth)
                            / ((desiredWidth + backgroundHorizontalChrome)
                                * Mathf.Max(0.001f, _originalPanelScale.x)));

                    // With no scrollbar, every row must be visible, so the scale may shrink
                    // further for height, never above widthScale. Example: available height 400
                    // against a scaled height of 385 gives a ratio above 1, so widthScale stands.
                    if (GalneTixConfigurationSetup.RemoveChestScrollBars.Value)
                    {
                        float scaledPanelHeight = (desiredHeight + backgroundBottomChrome)
                            * Mathf.Max(0.001f, _originalPanelScale.y);
                        float heightScale = Mathf.Min(
                            widthScale,
                            Mathf.Max(1f, availableHeight) / scaledPanelHeight);
                        fittedScale = new Vector3(
                            _originalPanelScale.x * heightScale,
                            _originalPanelScale.y * heightScale,
                            _originalPanelScale.z);
                    }
                    else
                    {
                        // With the scrollbar kept, the scale follows width only. The height is
                        // then capped to the available space, converted back to unscaled units,
                        // with a floor of 86, and the grid scrolls.
                        fittedScale = new Vector3(
                            _originalPanelScale.x * widthScale,
                            _originalPanelScale.y * widthScale,
                            _originalPanelScale.z);
                        float availableVisiblePanelHeight = availableHeight
                            / Mathf.Max(0.001f, fittedScale.y);
                        desiredHeight = Mathf.Min(
                            desiredHeight,
                            Mathf.Max(86f, availableVisiblePanelHeight - backgroundBottomChrome));
                    }
                }
            }

            // The scale is set before the sizes, so the world corners read below reflect both.
            _containerPanel.localScale = fittedScale;
            _containerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, desiredWidth);
            _containerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desiredHeight);
            if (hasPlayerPanel)
            {
                // The offsets are measured in parent space and applied to localPosition. Right
                // overflow is checked first, so a panel wider than the space stays aligned to the
                // right limit.
                visualRoot.GetWorldCorners(PanelCorners);
                // Corner 1 is top-left, so this moves the visual root's top edge to maximumTop.
                float visualTop = panelParent.InverseTransformPoint(PanelCorners[1]).y;
                Vector3 correctedPosition = _containerPanel.localPosition;
                correctedPosition.y += maximumTop - visualTop;
                float visualLeft = panelParent.InverseTransformPoint(PanelCorners[0]).x;
                float visualRight = panelParent.InverseTransformPoint(PanelCorners[3]).x;
                if (visualRight > maximumRight)
                {
                    correctedPosition.x -= visualRight - maximumRight;
                }
                else if (visualLeft < maximumLeft)
                {
                    correctedPosition.x += maximumLeft - visualLeft;
                }

                _containerPanel.localPosition = correctedPosition;
            }
            // The viewport narrows by the reserved width and shifts left by half of it. This keeps
            // the freed strip on the right, where PositionScrollbar places the bar.
            _gridViewport.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal,
                desiredWidth - horizontalChrome - reservedScrollbarWidth);
            _gridViewport.anchoredPosition = new Vector2(
                _originalViewportPosition.x - reservedScrollbarWidth * 0.5f,
                _originalViewportPosition.y);
            // The viewport height follows the final, possibly capped panel height, never below
            // zero.
            _gridViewport.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                Mathf.Max(0f, desiredHeight - VerticalPadding));
            UpdateButtonPositions(desiredHeight, desiredWidth);
            PositionScrollbar();

            // Avoids rebuilding the grid on every UpdateContainer call when the width is
            // unchanged.
            if (!Mathf.Approximately(
                viewportWidthBeforeResize,
                _gridViewport.rect.width))
            {
                InventoryGridAccessor.RebuildLayout(grid);
            }

            // ResetView runs on the first resize, when the container changes, and when the row
            // count or viewport height changes. Otherwise the scroll position survives repeated
            // refreshes.
            bool containerChanged = !_layoutModified ||
                                    _lastContainer != InventoryGuiAccessor.GetCurrentContainer(_cachedGui) ||
                                    _lastRows != rows ||
                                    !Mathf.Approximately(_lastViewportHeight, _gridViewport.rect.height);
            if (containerChanged)
            {
                grid.ResetView();
            }

            _lastRows = rows;
            _lastViewportHeight = _gridViewport.rect.height;
            _layoutModified = true;
        }

        /// <summary>
        /// Aligns the scrollbar with the viewport's right edge in the scrollbar parent's space. Its
        /// height is the viewport's top-right y minus its bottom-right y. Pivot offsets place its
        /// left edge 6 units right of the viewport and its bottom at the viewport bottom. With
        /// pivot 0.5 and width 10, the centre lands at right + 6 + 5.
        /// </summary>
        private static void PositionScrollbar()
        {
            if (_scrollbarRect == null)
            {
                return;
            }

            RectTransform parent = _scrollbarRect.parent as RectTransform;
            if (parent == null)
            {
                return;
            }

            _gridViewport.GetWorldCorners(PanelCorners);
            Vector3 viewportTopRight = parent.InverseTransformPoint(PanelCorners[3]);
            float viewportHeight = parent.InverseTransformPoint(PanelCorners[2]).y - viewportTopRight.y;
            _scrollbarRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewportHeight);
            Vector3 scrollbarPosition = _scrollbarRect.localPosition;
            scrollbarPosition.x = viewportTopRight.x
                + ScrollbarGap
                + _scrollbarRect.pivot.x * _scrollbarRect.rect.width;
            scrollbarPosition.y = viewportTopRight.y + _scrollbarRect.pivot.y * viewportHeight;
            _scrollbarRect.localPosition = scrollbarPosition;
        }

        /// <summary>
        /// Uses the lower of the two bottom corners, so a rotated rect still reports its lowest
        /// point. Overwrites PanelCorners.
        /// </summary>
        private static float GetBottomInParent(RectTransform rect, RectTransform parent)
        {
            rect.GetWorldCorners(PanelCorners);
            return Mathf.Min(
                parent.InverseTransformPoint(PanelCorners[0]).y,
                parent.InverseTransformPoint(PanelCorners[3]).y);
        }

        /// <summary>
        /// Vertical move is heightDelta × (1 − anchor centre y): a top-anchored button stays put,
        /// and a 100 growth moves a centre-anchored one up 50. Horizontal move is widthDelta ×
        /// (destination − anchor centre x): with centre anchors and 86 extra width, "TakeAll" moves
        /// 43 left and the others 43 right.
        /// </summary>
        private static void UpdateButtonPositions(float panelHeight, float panelWidth)
        {
            float heightDelta = panelHeight - _originalPanelHeight;
            foreach (KeyValuePair<RectTransform, Vector2> entry in ButtonPositions)
            {
                RectTransform button = entry.Key;
                if (button == null)
                {
                    continue;
                }

                Vector2 originalPosition = entry.Value;
                float anchorCenterY = (button.anchorMin.y + button.anchorMax.y) * 0.5f;
                float topButtonOffset = heightDelta * (1f - anchorCenterY);
                float anchorCenterX = (button.anchorMin.x + button.anchorMax.x) * 0.5f;
                float destinationCenterX = button.name == "TakeAll" ? 0f : 1f;
                button.anchoredPosition = new Vector2(
                    originalPosition.x + (panelWidth - _originalPanelWidth) * (destinationCenterX - anchorCenterX),
                    originalPosition.y + topButtonOffset);
            }
        }

        /// <summary>
        /// Only the Graphic components are switched, and only those not already in the wanted
        /// state; the scrollbar object itself stays active.
        /// </summary>
        private static void UpdateScrollbar(bool removeScrollbar)
        {
            if (_scrollbar == null || _scrollbarGraphics == null)
            {
                return;
            }

            foreach (Graphic graphic in _scrollbarGraphics)
            {
                if (graphic != null && graphic.enabled == removeScrollbar)
                {
                    graphic.enabled = !removeScrollbar;
                }
            }
        }

        private static void RestoreScrollbar()
        {
            UpdateScrollbar(false);
        }

        /// <summary>
        /// Writes back the cached pivot, scale, position and sizes. The grid layout is rebuilt
        /// after the viewport width is restored and before its height. The sentinels are then
        /// cleared so the next resize resets the view.
        /// </summary>
        private static void RestoreLayout()
        {
            if (!_layoutModified)
            {
                return;
            }

            if (_containerPanel != null)
            {
                _containerPanel.pivot = _originalPanelPivot;
                _containerPanel.localScale = _originalPanelScale;
                _containerPanel.anchoredPosition = _originalPanelPosition;
                _containerPanel.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Horizontal,
                    _originalPanelWidth);
                _containerPanel.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical,
                    _originalPanelHeight);
            }

            if (_gridViewport != null)
            {
                _gridViewport.anchoredPosition = _originalViewportPosition;
                _gridViewport.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Horizontal,
                    _originalViewportWidth);
                InventoryGridAccessor.RebuildLayout(_cachedGrid);
                _gridViewport.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical,
                    _originalViewportHeight);
            }

            if (_scrollbarRect != null)
            {
                _scrollbarRect.sizeDelta = _originalScrollbarSize;
                _scrollbarRect.anchoredPosition = _originalScrollbarPosition;
            }

            foreach (KeyValuePair<RectTransform, Vector2> entry in ButtonPositions)
            {
                if (entry.Key != null)
                {
                    entry.Key.anchoredPosition = entry.Value;
                }
            }

            _layoutModified = false;
            _lastRows = -1;
            _lastViewportHeight = -1f;
        }
    }

    /// <summary>
    /// The prefix restores saved dimensions before Awake's body runs. The postfix registers only
    /// supported containers.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Container __instance)
        {
            ContainerService.RestoreSavedDimensions(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            if (!Constants.IsSupportedContainer(__instance))
            {
                return;
            }

            LoadedContainerService.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class ContainerLoadPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Container __instance)
        {
            if (!Constants.IsSupportedContainer(__instance))
            {
                return;
            }

            // Skips when the ZDO revision matches the last loaded revision or the container is in
            // use. Otherwise the saved capacity is restored before the original Load reads the
            // items.
            if (ContainerAccessor.GetNetView(__instance).GetZDO().DataRevision
                    == ContainerAccessor.GetLastRevision(__instance)
                || ContainerAccessor.GetInUse(__instance))
            {
                return;
            }

            ContainerService.RestoreSavedCapacity(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Container __instance, bool __result)
        {
            // Only after a successful load. Every supported container is registered, but only the
            // valid, owning view with valid item positions initializes and then applies the
            // configured capacity, in that order.
            if (!Constants.IsSupportedContainer(__instance) || !__result)
            {
                return;
            }

            LoadedContainerService.Register(__instance);
            if (!ContainerService.HasValidItemPositions(__instance))
            {
                return;
            }

            ZNetView netView = ContainerAccessor.GetNetView(__instance);
            if (netView == null || !netView.IsValid() || !netView.IsOwner())
            {
                return;
            }

            ContainerService.InitializeSavedCapacity(__instance);
            ContainerService.ApplyConfiguredCapacity(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "OnContainerChanged")]
    internal static class ContainerChangedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            if (!Constants.IsSupportedContainer(__instance))
            {
                return;
            }

            ZNetView netView = ContainerAccessor.GetNetView(__instance);
            if (netView == null || !netView.IsValid() || !netView.IsOwner())
            {
                return;
            }

            // When the contents change, the owner retries a pending shrink by applying the
            // configured capacity again.
            if (ContainerService.HasPendingShrink(__instance))
            {
                ContainerService.ApplyConfiguredCapacity(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class ContainerInteractPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Container __instance, bool hold)
        {
            // Hold interactions are ignored. The message does not block the interaction, and
            // nothing is shown when MessageHud.instance is null.
            if (hold || !Constants.IsSupportedContainer(__instance))
            {
                return;
            }

            if (!ContainerService.HasPendingShrink(__instance))
            {
                return;
            }

            MessageHud.instance?.ShowMessage(
                MessageHud.MessageType.Center,
                "Chest cannot shrink until enough items are removed.");
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class ContainerOnDestroyedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            // Runs for every destroyed container, without the supported check used before
            // Register.
            LoadedContainerService.Unregister(__instance);
        }
    }
}
