// Stand-in for the game that loads the mod: the pieces of its world that the mod touches.
// One process is the world's server and every object's owner; network calls run their
// handlers in this process, terrain stamps and grass clearing are printed, not drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Gives the mod the game's types as plain classes: a Container makes its Inventory on Awake,
/// ZNetView and ZRoutedRpc keep their handlers in an RpcTable, and ZNetScene looks prefabs up by
/// name.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Humanoid : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[{type}] {msg}");
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
        }
    }

    /// <summary>Lays amount of the item on the ground at position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        go.transform.localRotation = rotation;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemData { m_shared = item.m_shared, m_stack = amount };
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly int _slots;
    public string m_name;
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        _slots = width * height;
    }

    /// <summary>Stacks onto an item of the same name, else takes a free slot; false when full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = _items.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name);
        if (stack != null) stack.m_stack += item.m_stack;
        else if (_items.Count < _slots) _items.Add(item);
        else return false;
        Changed();
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    /// <summary>Takes amount off the item's stack; the whole item leaves when amount covers it.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item)) return false;
        if (amount >= item.m_stack) _items.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    /// <summary>Takes up to amount of the named item across its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    public void Changed() => m_onChanged?.Invoke();
}

public class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => $"{m_name}\n[E] Open";

    public string GetHoverName() => m_name;
}

public class Vagon : MonoBehaviour, Hoverable
{
    public string m_name = "Cart";
    public float m_hoverOffset = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    public string GetHoverText() => GetHoverName();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
}

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public float m_levelOffset;
        public bool m_smooth;
        public float m_smoothRadius;
        public float m_paintRadius;
    }

    /// <summary>Applies the stamp to the ground; here it prints it.</summary>
    public void OnPlaced()
    {
        var s = m_settings;
        Console.WriteLine(FormattableString.Invariant(
            $"Stamp {name} at {transform.position}: level {s.m_level} r{s.m_levelRadius:F2} offset {s.m_levelOffset:F2}, smooth {s.m_smooth} r{s.m_smoothRadius:F2}, paint r{s.m_paintRadius:F2}"));
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    private void Awake() => instance = this;

    public void ResetGrass(Vector3 center, float radius) =>
        Console.WriteLine(FormattableString.Invariant($"Grass cleared at {center} within {radius:F2} m"));
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => _words[key] = text;

    /// <summary>Replaces each $token that has a word; others stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => _words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_uid = 1;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public class ZDO
{
    private static uint s_nextId;
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public ZDOID m_uid;
    public long m_owner;

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID { UserID = owner, ID = ++s_nextId };
    }

    public bool GetBool(string name, bool defaultValue = false) => _values.TryGetValue(name, out var v) ? (bool)v : defaultValue;
    public void Set(string name, bool value) => _values[name] = value;
}

/// <summary>Calls the registered handler of a network call in this process, the only peer.</summary>
internal class RpcTable
{
    private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();

    public void Register(string name, Delegate handler) => _handlers[name] = handler;

    public void Invoke(string name, object[] parameters)
    {
        if (_handlers.TryGetValue(name, out var handler))
            handler.DynamicInvoke(new object[] { ZNet.instance.m_uid }.Concat(parameters).ToArray());
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private ZDO _zdo;
    private RpcTable _rpcs;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        _rpcs = new RpcTable();
        if (ZNet.instance) _zdo = new ZDO(ZNet.instance.m_uid);
    }

    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.m_owner == ZNet.instance.m_uid;
    public ZDO GetZDO() => _zdo;

    public void Register<T>(string name, Action<long, T> f) => _rpcs.Register(name, f);
    /// <summary>
    /// The target is ignored, as is targetPeerID in InvokeRoutedRPC, and the sender passed to the
    /// handler is always this process's id; the game delivers to the named peer.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters) => _rpcs.Invoke(method, parameters);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly RpcTable _rpcs = new RpcTable();

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => _rpcs.Register(name, f);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => _rpcs.Invoke(methodName, parameters);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;
}
