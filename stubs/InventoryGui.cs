// Stand-in for the game's inventory screen, which can't be had here: the panel tree is built in code
// with the names and layout roles the plug-in looks for, on a 1920 x 1080 canvas, 70 units a slot.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private RectTransform m_player;
    private RectTransform m_container;
    private InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        var stretch = new[] { new Vector2(0f, 0f), new Vector2(1f, 1f) };
        var centre = new[] { new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f) };
        var bottom = new[] { new Vector2(0.5f, 0f), new Vector2(0.5f, 0f) };
        var top = new[] { new Vector2(0.5f, 1f), new Vector2(0.5f, 1f) };
        RectTransform canvas = Create("Canvas", transform, centre, 0f, 0f, 1920f, 1080f, typeof(Canvas));

        m_player = Create("Player", canvas, centre, 0f, 250f, 600f, 320f);
        Create("Bkg", m_player, stretch, 0f, 0f, 0f, 0f);
        m_playerGrid = Create("PlayerGrid", m_player, centre, 0f, -10f, 560f, 280f, typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_playerGrid.Setup(null);

        // Its top edge 16 below the player panel; the viewport shows four rows and scrolls.
        m_container = Create("Container", canvas, centre, 0f, -108.5f, 600f, 365f);
        m_container.gameObject.SetActive(false);
        Create("Bkg", m_container, stretch, 0f, 0f, 0f, 0f);
        Create("TakeAll", m_container, bottom, -100f, 340f, 120f, 30f);
        Create("StackAll", m_container, bottom, 100f, 340f, 120f, 30f);
        RectTransform scroll = Create("ContainerScroll", m_container, stretch, 0f, 0f, 0f, 0f, typeof(ScrollRect));
        RectTransform viewport = Create("Viewport", scroll, top, 0f, -195f, 560f, 280f);
        scroll.GetComponent<ScrollRect>().viewport = viewport;
        RectTransform scrollbar = Create("Scrollbar", m_container, top, 291f, -195f, 10f, 280f, typeof(Scrollbar), typeof(Graphic));
        Create("Handle", scrollbar, stretch, 0f, 0f, 0f, 0f, typeof(Graphic));
        m_containerGrid = Create("ContainerGrid", viewport, stretch, 0f, 0f, 0f, 0f, typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_containerGrid.Setup(scrollbar.GetComponent<Scrollbar>());
    }

    private static RectTransform Create(string name, Transform parent, Vector2[] anchors, float x, float y, float width, float height, params Type[] components)
    {
        var types = new List<Type>(components) { typeof(RectTransform) };
        var rect = (RectTransform)new GameObject(name, types.ToArray()).transform;
        rect.SetParent(parent);
        rect.anchorMin = anchors[0];
        rect.anchorMax = anchors[1];
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    public void Show(Container container)
    {
        Hide();
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer)
        {
            m_currentContainer.SetInUse(false);
        }

        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>
    /// One frame of the screen.
    /// </summary>
    public void Update()
    {
        UpdateContainer(Player.m_localPlayer);
    }

    /// <summary>
    /// The panel shows while a container is open, its grid filled from the container's inventory.
    /// </summary>
    private void UpdateContainer(Player player)
    {
        if (!m_currentContainer)
        {
            m_currentContainer = null;
            m_container.gameObject.SetActive(false);
            return;
        }

        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private float m_elementSpace = 70f;
    private Scrollbar m_scrollbar;
    private RectTransform m_gridRoot;
    private readonly List<RectTransform> m_elements = new List<RectTransform>();
    private int m_width;
    private int m_height;

    internal void Setup(Scrollbar scrollbar)
    {
        m_scrollbar = scrollbar;
        m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
        m_gridRoot.SetParent(transform);
        m_gridRoot.anchorMin = new Vector2(0f, 1f);
        m_gridRoot.anchorMax = new Vector2(1f, 1f);
        m_gridRoot.pivot = new Vector2(0.5f, 1f);
        m_gridRoot.sizeDelta = Vector2.zero;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_width != inventory.GetWidth() || m_height != inventory.GetHeight())
        {
            CreateElements();
        }
    }

    /// <summary>
    /// One element a slot, the grid centred in the width the root has now.
    /// </summary>
    private void CreateElements()
    {
        foreach (RectTransform element in m_elements)
        {
            Destroy(element.gameObject);
        }

        m_elements.Clear();
        m_width = m_inventory.GetWidth();
        m_height = m_inventory.GetHeight();
        m_gridRoot.sizeDelta = new Vector2(0f, m_height * m_elementSpace);
        float left = (m_gridRoot.rect.width - m_width * m_elementSpace) / 2f;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                var element = (RectTransform)new GameObject("Element", typeof(RectTransform)).transform;
                element.SetParent(m_gridRoot);
                element.anchorMin = new Vector2(0f, 1f);
                element.anchorMax = new Vector2(0f, 1f);
                element.pivot = new Vector2(0f, 1f);
                element.sizeDelta = new Vector2(64f, 64f);
                element.anchoredPosition = new Vector2(left + x * m_elementSpace, -y * m_elementSpace);
                m_elements.Add(element);
            }
        }
    }

    /// <summary>
    /// Scrolls back to the top.
    /// </summary>
    public void ResetView()
    {
        m_gridRoot.anchoredPosition = Vector2.zero;
    }
}
