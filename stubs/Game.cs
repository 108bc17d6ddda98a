// Stand-in for the game's own classes, which can't be had here: not the game, only the members that
// the plug-in, example/ and the other stand-ins call, with plain behaviour written from those
// callers. Private fields keep the names that the plug-in reaches by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public string m_name;
        public int m_stack = 1;
        public Vector2i m_gridPos;
    }
}

public class Inventory
{
    private readonly string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    /// <summary>
    /// The first free slot, from the top row down when TopFirst says so, else from the bottom row
    /// up; false when the inventory is full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool topFirst = TopFirst(item);
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return AddItem(item, x, y);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A slot outside the grid or taken is refused, so a saved item that lies there is lost.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null)
        {
            return false;
        }

        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }

        Changed();
        return true;
    }

    // Not inlined, so that a patch of it takes effect in optimised builds too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TopFirst(ItemDrop.ItemData item)
    {
        return false;
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }
}

/// <summary>
/// The networked data of one object: each write makes DataRevision grow.
/// </summary>
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private bool m_ownedHere = true;

    public uint DataRevision { get; private set; }

    public void Set(string name, int value)
    {
        m_values[name] = value;
        DataRevision++;
    }

    public void Set(string name, string value)
    {
        m_values[name] = value;
        DataRevision++;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return m_values.TryGetValue(name, out object value) ? (int)value : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return m_values.TryGetValue(name, out object value) ? (string)value : defaultValue;
    }

    public bool IsOwner()
    {
        return m_ownedHere;
    }

    /// <summary>
    /// Whether this peer owns the object; another peer's object is only shown here.
    /// </summary>
    public void SetOwner(bool ownedHere)
    {
        m_ownedHere = ownedHere;
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }
}

public class Container : MonoBehaviour
{
    private const string ItemsKey = "items";

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_inUse;
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height) { m_onChanged = OnContainerChanged };
        Load();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }

        InventoryGui.instance.Show(this);
        return true;
    }

    internal void SetInUse(bool inUse)
    {
        m_inUse = inUse;
    }

    /// <summary>
    /// Puts the saved items back at their saved slots, unless the data is the one last seen.
    /// </summary>
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision)
        {
            return false;
        }

        m_lastRevision = zdo.DataRevision;
        m_loading = true;
        m_inventory.GetAllItems().Clear();
        foreach (string saved in zdo.GetString(ItemsKey).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] fields = saved.Split(',');
            var item = new ItemDrop.ItemData { m_name = fields[0], m_stack = int.Parse(fields[1]) };
            m_inventory.AddItem(item, int.Parse(fields[2]), int.Parse(fields[3]));
        }

        m_loading = false;
        return true;
    }

    private void Save()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ItemsKey, string.Join(";", m_inventory.GetAllItems().Select(item => $"{item.m_name},{item.m_stack},{item.m_gridPos.x},{item.m_gridPos.y}")));
        m_lastRevision = zdo.DataRevision;
    }

    private void OnContainerChanged()
    {
        if (!m_loading)
        {
            Save();
        }
    }

    /// <summary>
    /// The piece is removed; the scene destroys it right after.
    /// </summary>
    private void OnDestroyed()
    {
        m_inventory.GetAllItems().Clear();
    }
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake()
    {
        m_localPlayer = this;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        Console.WriteLine(text);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

/// <summary>
/// The game's prefabs, and spawning, unloading and removing pieces as the game does.
/// </summary>
public static class ZNetScene
{
    public static readonly IReadOnlyDictionary<string, Vector2i> Prefabs = new Dictionary<string, Vector2i>
    {
        ["piece_chest_wood"] = new Vector2i(5, 2),
        ["piece_chest"] = new Vector2i(6, 4),
        ["piece_chest_blackmetal"] = new Vector2i(8, 4),
        ["piece_chest_grausten"] = new Vector2i(7, 3),
        ["piece_chest_private"] = new Vector2i(3, 2),
        ["piece_chest_barrel"] = new Vector2i(6, 2),
        ["piece_chest_warderobe"] = new Vector2i(4, 5),
        ["piece_chest_treasure"] = new Vector2i(2, 2),
        ["Cart"] = new Vector2i(6, 3)
    };

    /// <summary>
    /// Spawns a piece with new data, or with the given saved data. The fields are set before Awake
    /// runs; a cart's Container sits on a child and uses the root's ZNetView.
    /// </summary>
    public static Container Spawn(string prefab, ZDO zdo = null)
    {
        Vector2i size = Prefabs[prefab];
        var root = new GameObject(prefab + "(Clone)");
        root.SetActive(false);
        ZNetView netView = root.AddComponent<ZNetView>();
        netView.m_zdo = zdo ?? new ZDO();
        GameObject holder = root;
        if (prefab == "Cart")
        {
            holder = new GameObject("Container");
            holder.transform.SetParent(root.transform);
        }

        Container container = holder.AddComponent<Container>();
        container.m_name = prefab;
        container.m_width = size.x;
        container.m_height = size.y;
        container.m_rootObjectOverride = holder == root ? null : netView;
        root.SetActive(true);
        return container;
    }

    /// <summary>
    /// The piece leaves the loaded area and comes back from its saved data.
    /// </summary>
    public static Container Reload(Container container)
    {
        GameObject root = Root(container);
        ZDO zdo = root.GetComponent<ZNetView>().GetZDO();
        UnityEngine.Object.Destroy(root);
        return Spawn(Utils.GetPrefabName(root), zdo);
    }

    public static void Remove(Container container)
    {
        container.SendMessage("OnDestroyed");
        UnityEngine.Object.Destroy(Root(container));
    }

    private static GameObject Root(Container container)
    {
        return container.m_rootObjectOverride ? container.m_rootObjectOverride.gameObject : container.gameObject;
    }
}
