// Plays the loader's and the game's part, so that each job of the plug-in can be run by typed
// commands, one a line: see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>
    /// Spawned pieces by the id the commands use. Ids are _lastId's decimal text, so the first
    /// piece is "1". No id is handed out twice, since _lastId only grows and destroy leaves it
    /// alone.
    /// </summary>
    private static readonly Dictionary<string, Container> Pieces = new Dictionary<string, Container>();
    private static int _lastId;

    private static void Main()
    {
        // As the loader does: the [BepInPlugin] class of the plug-in's assembly, on a new object.
        Type pluginType = Assembly.Load("GalneTix").GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
        var loader = new GameObject("BepInEx_Manager");
        var plugin = (BaseUnityPlugin)loader.AddComponent(pluginType);
        // These are created after the plug-in component, so the game objects start with its
        // settings bound and its patches already applied.
        new GameObject("_GameMain", typeof(InventoryGui), typeof(MessageHud), typeof(Player));
        Console.WriteLine($"Plug-in started; settings in {plugin.Config.ConfigFilePath}");

        string line;
        // Reading stops at the end of input or at a line that is "quit" once trimmed.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Runs of spaces give no empty words, and a blank line gives none at all and is
            // skipped below.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (words.Length > 0)
                {
                    Run(words, plugin.Config);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                // Bad numbers, missing words and the FormatExceptions that Run and Piece throw for
                // unknown names are reported, and reading goes on; any other exception ends the
                // program.
                Console.WriteLine($"Can't read \"{line}\": {e.Message}");
            }

            // The GUI's Update runs after every line, failed ones too, as a frame would, so a
            // change such as a new size reaches an open panel.
            InventoryGui.instance.Update();
        }

        // Destroying the loader's object lets the plug-in's OnDestroy dispose its settings and
        // remove its patches.
        UnityEngine.Object.Destroy(loader);
    }

    private static void Run(string[] words, ConfigFile config)
    {
        switch (words[0])
        {
            case "place":
                if (!ZNetScene.Prefabs.ContainsKey(words[1]))
                {
                    throw new FormatException($"no prefab {words[1]}; there are {string.Join(", ", ZNetScene.Prefabs.Keys)}");
                }

                // The counter goes up before it is read: with two pieces placed, the next one gets
                // "3".
                Pieces[(++_lastId).ToString()] = ZNetScene.Spawn(words[1]);
                PrintSize(_lastId.ToString());
                break;
            case "add":
                Inventory inventory = Piece(words[1]).GetInventory();
                // The count is optional: "add 1 Wood 3" makes three separate items, and each is
                // placed or reported full on its own.
                int count = words.Length > 3 ? int.Parse(words[3]) : 1;
                var slots = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    var item = new ItemDrop.ItemData { m_name = words[2] };
                    slots.Add(inventory.AddItem(item) ? $"({item.m_gridPos.x}, {item.m_gridPos.y})" : "none, full");
                }

                Console.WriteLine($"{words[2]} went to {string.Join(", ", slots)}");
                break;
            case "take":
                Inventory from = Piece(words[1]).GetInventory();
                ItemDrop.ItemData taken = from.GetItemAt(int.Parse(words[2]), int.Parse(words[3]));
                // RemoveItem runs only when an item was found at that spot, given as x before y.
                Console.WriteLine(taken != null && from.RemoveItem(taken) ? $"took {taken.m_name}" : "nothing there");
                break;
            case "show":
                PrintSize(words[1]);
                foreach (ItemDrop.ItemData item in Piece(words[1]).GetInventory().GetAllItems())
                {
                    Console.WriteLine($"  {item.m_name} at ({item.m_gridPos.x}, {item.m_gridPos.y})");
                }

                break;
            case "open":
                Piece(words[1]).Interact(Player.m_localPlayer, false, false);
                InventoryGui.instance.Update();
                PrintPanel();
                break;
            case "close":
                InventoryGui.instance.Hide();
                break;
            case "set":
                // A setting is matched by its key alone, taking the first match across all
                // sections.
                ConfigDefinition key = config.Keys.FirstOrDefault(definition => definition.Key == words[1])
                    ?? throw new FormatException($"no setting {words[1]}");
                config[key].SetSerializedValue(words[2]);
                // The value is read back after setting, so a value clamped to its range prints as
                // it was stored.
                Console.WriteLine($"{key.Key} = {config[key].GetSerializedValue()}");
                break;
            case "restore":
                // As the settings UI does: the entry's drawer runs while its button is pressed.
                ConfigEntryBase entry = config[config.Keys.First(definition => definition.Key == "RestoreVanillaChestSizes")];
                // The tag is found by its type name and its drawer by reflection, since neither
                // type is referenced here.
                object attributes = entry.Description.Tags.First(tag => tag.GetType().Name == "ConfigurationManagerAttributes");
                var drawer = (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes);
                // The button counts as pressed only for this one drawer call, and clearing it
                // afterwards keeps later draws from restoring again.
                GUILayout.PressedButton = "Restore Vanilla Chest Sizes";
                drawer(entry);
                GUILayout.PressedButton = null;
                Console.WriteLine("Restored vanilla sizes");
                break;
            case "reload":
                // The id now names the instance that Reload returns, and the printed size is what
                // that instance loaded.
                Pieces[words[1]] = ZNetScene.Reload(Piece(words[1]));
                PrintSize(words[1]);
                break;
            case "destroy":
                ZNetScene.Remove(Piece(words[1]));
                Pieces.Remove(words[1]);
                Console.WriteLine($"#{words[1]} removed");
                break;
            default:
                throw new FormatException("unknown command; see README.md");
        }
    }

    private static Container Piece(string id)
    {
        return Pieces.TryGetValue(id, out Container container) ? container : throw new FormatException($"no piece #{id}");
    }

    private static void PrintSize(string id)
    {
        Container container = Piece(id);
        Inventory inventory = container.GetInventory();
        Console.WriteLine($"#{id} {container.m_name}: {inventory.GetWidth()} x {inventory.GetHeight()}");
    }

    private static void PrintPanel()
    {
        Transform panel = InventoryGui.instance.transform.Find("Canvas").Find("Container");
        Rect size = ((RectTransform)panel).rect;
        Rect viewport = ((RectTransform)panel.Find("ContainerScroll").Find("Viewport")).rect;
        Console.WriteLine($"panel {size.width:0.#} x {size.height:0.#}, scale {panel.localScale}, at {panel.localPosition}");
        Console.WriteLine($"viewport {viewport.width:0.#} x {viewport.height:0.#}");
        Console.WriteLine($"TakeAll at {((RectTransform)panel.Find("TakeAll")).anchoredPosition}, StackAll at {((RectTransform)panel.Find("StackAll")).anchoredPosition}");
        // The scrollbar counts as shown when any Graphic under it, inactive ones included, is
        // enabled.
        bool shows = panel.Find("Scrollbar").GetComponentsInChildren<Graphic>(true).Any(graphic => graphic.enabled);
        Console.WriteLine(shows ? "scrollbar shows" : "no scrollbar");
    }
}
