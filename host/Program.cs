// Host example: plays BepInEx's part (it loads the plugins) and the game's (it builds a world of
// placeholder prefabs, runs its frames and passes on the player's input), so the mod can be
// started and used from the console. Commands come from standard input, one a line.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Builds the scene the mod runs in. Build first adds the plugins, then creates prefabs, scene
/// singletons and the local player.
/// </summary>
public static class World
{
    /// <summary>Loads the plugins as BepInEx does, then wakes a new world as the game does.</summary>
    public static void Build()
    {
        Object.DestroyAll();
        var manager = new GameObject("BepInEx_Manager");
        // Collects every BaseUnityPlugin subclass carrying a BepInPlugin attribute, from the
        // Jotunn and TelneTor assemblies.
        var plugins = new[] { typeof(Jotunn.Main).Assembly, typeof(TelneTor.TelneTor).Assembly }
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.IsDefined(typeof(BepInPlugin), false))
            .OrderBy(type => type.GetCustomAttributes(typeof(BepInDependency), false).Length);
        foreach (var plugin in plugins) manager.AddComponent(plugin);

        var prefabs = new GameObject("Prefabs");
        // The parent is inactive, so every prefab created under it is inactive in the hierarchy
        // and its Awake is deferred.
        prefabs.SetActive(false);
        GameObject Prefab(string name) => Child(prefabs, name);

        // A 6 × 3 container (18 slots) and a Vagon, with a visible Body child that the cart tint
        // reaches.
        var cart = Prefab("Cart");
        cart.AddComponent<ZNetView>();
        cart.AddComponent<Piece>().m_name = "Cart";
        var container = cart.AddComponent<Container>();
        container.m_width = 6;
        container.m_height = 3;
        cart.AddComponent<Vagon>();
        AddModel(Child(cart, "Body"), new Color(0.55f, 0.4f, 0.25f));

        AddModel(Prefab("Club"), new Color(0.5f, 0.5f, 0.5f));
        var core = Prefab("SurtlingCore");
        // The item name is a localisation token.
        core.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_surtlingcore";
        var model = Child(core, "model");
        AddModel(model, new Color(1f, 0.5f, 0.1f));
        model.AddComponent<ParticleSystem>();
        model.AddComponent<SphereCollider>();
        Prefab("Stone").AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_stone";
        // Each road prefab paints with radius 1. Because it is positive, CreateTerrainPiece
        // replaces it with the cart's radius.
        foreach (var road in new[] { "paved_road_v2", "mud_road_v2", "path_v2" })
            Prefab(road).AddComponent<TerrainOp>().m_settings.m_paintRadius = 1f;

        new GameObject("ZNet").AddComponent<ZNet>();
        Localization.instance = new Localization();
        // Lets "$item_stone" localise to "Stone" in the inv listing.
        Localization.instance.AddWord("item_stone", "Stone");
        new GameObject("ClutterSystem").AddComponent<ClutterSystem>();
        // Set before any command, because build places the cart relative to this player.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        var scene = new GameObject("ZNetScene");
        // Kept inactive while its prefab list is filled, so the list is complete when activation
        // runs the component's Awake.
        scene.SetActive(false);
        // Enumerating a Transform yields its direct children, so every prefab made above is
        // registered.
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs.transform.Cast<Transform>().Select(t => t.gameObject));
        scene.SetActive(true);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        // With worldPositionStays false the child keeps an identity local transform under its
        // parent.
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static void AddModel(GameObject go, Color color)
    {
        // An empty mesh named after its object, with one Standard material in the given colour,
        // which look prints.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name };
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { color = color } };
    }
}

public static class Program
{
    /// <summary>
    /// Every simulated frame advances 0.05 s, so 20 frames make one second.
    /// </summary>
    public const float FrameSeconds = 0.05f;
    /// <summary>
    /// Pull distance per frame: 0.125 m per 0.05 s is 2.5 m/s.
    /// </summary>
    private const float PullStep = 0.125f;
    private const string Usage = "Commands: build | hover <target> | use <target> [hold] | add <item> <n> | drag <item> <n> | pull <metres> | turn <degrees> | wait <seconds> | inv | look  (targets: cart, PavingLever, LevelingLever)";

    /// <summary>
    /// Null until build. Execute refuses every other command while it is null or destroyed.
    /// </summary>
    public static GameObject Cart;

    public static void Main()
    {
        World.Build();
        // Lists the pieces the plugins registered on the hammer during load, with their localised
        // texts and costs.
        foreach (var piece in PieceManager.Instance.GetPieces("Hammer"))
        {
            var config = piece.PieceConfig;
            Console.WriteLine($"Hammer > {config.Category}: {Localization.instance.Localize(config.Name)} - {Localization.instance.Localize(config.Description)}" +
                $" Cost: {string.Join(", ", config.Requirements.Select(r => $"{r.Amount} {r.Item}"))}");
        }
        Console.WriteLine(Usage);
        string line;
        while ((line = Console.ReadLine()) != null) Execute(line);
    }

    /// <summary>Carries out one command, then lets the game run a frame.</summary>
    public static void Execute(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty line passes this check and reaches Run's default branch, which prints the
        // usage.
        if (args.Length > 0 && args[0] != "build" && !Cart)
        {
            Console.WriteLine("No cart yet: type build");
            return;
        }
        try
        {
            Run(args);
            // One frame runs after every command that completes, so its effects are processed
            // before the next line is read.
            MonoBehaviour.RunFrame(FrameSeconds);
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
        {
            Console.WriteLine(Usage);
        }
    }

    private static void Run(string[] args)
    {
        // Looked up once per command from the first Container under the cart. It is null only
        // before build, which Execute already blocks.
        var inventory = Cart ? Cart.GetComponentInChildren<Container>().GetInventory() : null;
        switch (args.FirstOrDefault())
        {
            case "build":
                // Placed 2 m along world forward from the player, using the PavingCart prefab
                // looked up by name.
                Cart = Object.Instantiate(ZNetScene.instance.GetPrefab("PavingCart"), Player.m_localPlayer.transform.position + Vector3.forward * 2f, Quaternion.identity);
                Console.WriteLine($"Placed {Cart.name} at {Cart.transform.position}");
                break;
            case "hover":
                foreach (var hoverable in Target(args[1]).GetComponents<Hoverable>())
                    Console.WriteLine($"{hoverable.GetHoverName()}: {hoverable.GetHoverText()}");
                break;
            case "use":
                // The hold flag is true only when the third word is "hold".
                bool hold = args.Length > 2 && args[2] == "hold";
                Console.WriteLine($"Interact returned {Target(args[1]).GetComponent<Interactable>().Interact(Player.m_localPlayer, hold, false)}");
                break;
            case "add":
                Console.WriteLine($"AddItem returned {inventory.AddItem(Item(args[1], int.Parse(args[2])))}");
                break;
            case "drag":
                // Appends the item straight to the item list instead of going through AddItem,
                // then calls Changed.
                inventory.GetAllItems().Add(Item(args[1], int.Parse(args[2])));
                inventory.Changed();
                Console.WriteLine($"Dragged {args[2]} {args[1]} into a free slot");
                break;
            case "pull":
                // Steps are metres divided by 0.125, rounded: pull 3 gives 24 steps and 24 frames
                // (1.2 s). A negative distance gives no steps.
                int steps = (int)Math.Round(float.Parse(args[1], CultureInfo.InvariantCulture) / PullStep);
                for (int i = 0; i < steps; i++)
                {
                    // Each step moves along the cart's own forward direction, so turn changes the
                    // heading of later pulls.
                    Cart.transform.position += Cart.transform.rotation * Vector3.forward * PullStep;
                    MonoBehaviour.RunFrame(FrameSeconds);
                }
                Console.WriteLine($"Cart at {Cart.transform.position}");
                break;
            case "turn":
                // Only yaw is kept and changed; pitch and roll are reset to 0.
                Cart.transform.rotation = Quaternion.Euler(0f, Cart.transform.rotation.eulerAngles.y + float.Parse(args[1], CultureInfo.InvariantCulture), 0f);
                Console.WriteLine($"Cart heading {Cart.transform.rotation}");
                break;
            case "wait":
                // wait 1 runs 20 frames.
                int frames = (int)Math.Round(float.Parse(args[1], CultureInfo.InvariantCulture) / FrameSeconds);
                for (int i = 0; i < frames; i++) MonoBehaviour.RunFrame(FrameSeconds);
                break;
            case "inv":
                foreach (var item in inventory.GetAllItems())
                    Console.WriteLine($"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}");
                Console.WriteLine($"{inventory.GetAllItems().Count} stack(s) in {inventory.m_name}");
                break;
            case "look":
                Print(Cart.transform, "");
                // Unity's default for FindObjectsByType skips inactive objects, so prefabs under
                // the inactive parent are not listed.
                foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    Console.WriteLine($"On the ground: {drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack} at {drop.transform.position}");
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }

    /// <summary>
    /// "cart" gives the root. Any other name is looked up among the cart's direct children, and a
    /// missing one throws ArgumentException, which prints the usage.
    /// </summary>
    private static GameObject Target(string name) =>
        name == "cart" ? Cart : Cart.transform.Find(name)?.gameObject ?? throw new ArgumentException(name);

    private static ItemDrop.ItemData Item(string name, int count)
    {
        var prefab = ZNetScene.instance.GetPrefab(name)?.GetComponent<ItemDrop>();
        // A name with an ItemDrop prefab takes that prefab's shared data. Any other name, for
        // example add Wood 5, gets new shared data carrying the raw name "Wood".
        var shared = prefab ? prefab.m_itemData.m_shared : new ItemDrop.ItemData.SharedData { m_name = name };
        return new ItemDrop.ItemData { m_shared = shared, m_stack = count };
    }

    /// <summary>
    /// Prints the tree depth-first, indenting two more spaces per level, with each object's active
    /// flag, local rotation and material colours.
    /// </summary>
    private static void Print(Transform t, string indent)
    {
        var colors = t.gameObject.GetComponents<MeshRenderer>().SelectMany(r => r.sharedMaterials).Select(m => " colour " + m.color);
        Console.WriteLine($"{indent}{t.name} ({(t.gameObject.activeSelf ? "active" : "inactive")}) rotation {t.localRotation}{string.Concat(colors)}");
        foreach (Transform child in t) Print(child, indent + "  ");
    }
}
