using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;
using System.Diagnostics;

namespace TelneTor
{
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class TelneTor : BaseUnityPlugin {
    public const string PluginGUID = "com.evnerio.pavers";
    public const string PluginName = "Evnerio's Affordable Pavers";
    public const string PluginVersion = "1.2.0";

    // The name of our cloned paving cart
    private const string PavingCartPrefabName = "PavingCart";

    // The vanilla cart prefab we derive from
    private const string VanillaCartPrefab = "Cart";

    // The exact prefab short-name for stone
    private const string StoneItemName = "Stone";

    private Harmony _harmony;
    private static TelneTor _instance;

    public static ConfigEntry<float> PavingOffsetX;
    public static ConfigEntry<float> PavingOffsetY;
    public static ConfigEntry<float> PavingOffsetZ;
    public static ConfigEntry<float> PavingLevelOffset;
    public static ConfigEntry<float> PavingLevelRadius;
    public static ConfigEntry<float> PavingSmoothRadius;
    public static ConfigEntry<float> PavingPaintRadius;

    [System.Diagnostics.Conditional("DEBUG")]
    private static void DebugLog(string message)
    {
        Jotunn.Logger.LogInfo($"[TelneTor-Debug] {message}");
    }

    private void Awake()
    {
        _instance = this;

        // Bind configuration with detailed descriptions
        PavingLevelRadius = Config.Bind("Paving", "LevelRadius", 1.2f,
            new ConfigDescription("Radius for terrain leveling (when leveling is enabled)",
            new AcceptableValueRange<float>(0.5f, 5f),
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 7 }));

        PavingSmoothRadius = Config.Bind("Paving", "SmoothRadius", 1.2f,
            new ConfigDescription("Radius for terrain smoothing (when leveling is enabled)",
            new AcceptableValueRange<float>(0.5f, 5f),
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 6 }));

        PavingPaintRadius = Config.Bind("Paving", "PaintRadius", 1.2f,
            new ConfigDescription("Radius for texture painting",
            new AcceptableValueRange<float>(0.5f, 5f),
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 5 }));

        PavingOffsetX = Config.Bind("Paving", "OffsetX", 0.0f,
            new ConfigDescription("X-axis offset for paving position (left/right from cart center)",
            new AcceptableValueRange<float>(-2f, 2f),
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 4 }));

        PavingOffsetY = Config.Bind("Paving", "OffsetY", -0.2f,
            new ConfigDescription("Y-axis offset for paving position (vertical from cart center)",
            new AcceptableValueRange<float>(-2f, 2f),
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 3 }));

        PavingOffsetZ = Config.Bind("Paving", "OffsetZ", 0.0f,
            new ConfigDescription("Z-axis offset for paving position (forward/backward from cart center)",
            new AcceptableValueRange<float>(-2f, 2f),
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 2 }));

        PavingLevelOffset = Config.Bind("Paving", "LevelOffset", 0.0f,
            new ConfigDescription("Vertical offset for terrain leveling target height. Positive = raise terrain above stamp, Negative = lower below stamp. Use this to prevent 'digging in' on slopes.",
            new AcceptableValueRange<float>(-1.0f, 1.0f),
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 1 }));

        _harmony = new Harmony(PluginGUID);
        _harmony.PatchAll();

        // Inject the Evnerio's Paver Unity component
        PavingCartRunner.Ensure();

        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaReady;

        RegisterServerRPCs();

        Logger.LogInfo("Evnerio's Affordable Pavers has landed");
    }

    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaReady;
        _harmony?.UnpatchSelf();
    }

    private void RegisterServerRPCs()
    {
        // Wait for the Jotunn/Vanilla prefabs/network setup to ensure ZRoutedRpc exists
        PrefabManager.OnPrefabsRegistered += () =>
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<ZDOID, Vector3, float, bool>(
                    "PavingCart_DoPave",
                    _instance.GlobalRPC_DoPave);

                ZRoutedRpc.instance.Register<ZDOID, Vector3, float, bool>(
                    "PavingCart_DoLevelOnly",
                    _instance.GlobalRPC_DoLevelOnly);

                ZRoutedRpc.instance.Register<Vector3, float, string, bool>(
                    "PavingCart_ExecuteTerrainOp",
                    _instance.RPC_ExecuteTerrainOp);
            }
        };
    }

    /// <summary>
    /// Server-only RPC: broadcast to all clients online.
    /// Ignores the cartZDOID and commands all players to render the physical ground textures.
    /// </summary>
    void GlobalRPC_DoPave(long sender, ZDOID cartZDOID, Vector3 pos, float radius, bool levelingEnabled)
    {
        if (!ZNet.instance.IsServer())
            return;

        // Force the synchronized terrain render command on all clients
        ZRoutedRpc.instance.InvokeRoutedRPC(
            0L,
            "PavingCart_ExecuteTerrainOp",
            pos,
            radius,
            "Paved",
            levelingEnabled);
    }

    /// <summary>
    /// Server-only RPC: broadcast to all clients online for level operation.
    /// Same as GlobalRPC_DoPave but with Dirt material instead of Paved.
    /// </summary>
    void GlobalRPC_DoLevelOnly(long sender, ZDOID cartZDOID, Vector3 pos, float radius, bool levelingEnabled)
    {
        if (!ZNet.instance.IsServer())
            return;

        // Force the synchronized terrain render command on all clients
        ZRoutedRpc.instance.InvokeRoutedRPC(
            0L,
            "PavingCart_ExecuteTerrainOp",
            pos,
            radius,
            "Dirt",
            levelingEnabled);
    }

    /// <summary>
    /// Client-only: Receive the command from the Server and invoke the physical land modification.
    /// </summary>
    void RPC_ExecuteTerrainOp(long sender, Vector3 pos, float radius, string paintName, bool levelingEnabled)
    {
        CreateTerrainPieceLocal(pos, radius, paintName, levelingEnabled);
    }

    /// <summary>
    /// Instantiates a terrain paint stamp locally and applies the configured settings.
    /// </summary>
    void CreateTerrainPieceLocal(Vector3 center, float radius, string paintName, bool levelingEnabled)
    {
        string prefabName = paintName.ToLower() switch
        {
            "dirt" => "mud_road_v2",
            "path" => "path_v2",
            _ => "paved_road_v2"
        };

        GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Logger.LogError($"[CLIENT-TERRAIN] Could not find prefab: {prefabName}");
            return;
        }

        // Instantiate the terrain paint stamp
        GameObject terrainObj = UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
        if (terrainObj == null)
        {
            Logger.LogError($"[CLIENT-TERRAIN] Failed to instantiate terrain piece: {prefabName}");
            return;
        }

        // Apply standard settings
        var terrainComponent = terrainObj.GetComponent<TerrainOp>();
        if (terrainComponent != null)
        {
            var settings = terrainComponent.m_settings;

            if (levelingEnabled)
            {
                settings.m_level = true;
                settings.m_levelRadius = PavingLevelRadius.Value;
                settings.m_levelOffset = PavingLevelOffset.Value;
                settings.m_smooth = true;
                settings.m_smoothRadius = PavingSmoothRadius.Value;
            }
            else
            {
                settings.m_level = false;
                settings.m_smooth = false;
            }
            settings.m_paintRadius = PavingPaintRadius.Value;

            // Directly apply onto the client-present terrain framework
            terrainComponent.OnPlaced();
        }
        else
        {
            Logger.LogWarning($"[CLIENT-TERRAIN] No TerrainOp component found on {prefabName}");
        }

        // Remove decorations (grass/stones/frills) matching server behavior for crisp terrain joint transitions
        ClutterSystem.instance?.ResetGrass(center, radius * 1.5f);
    }

    private void OnVanillaReady()
    {
        // PrefabManager may fire multiple times, only do this once
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaReady;

        try
        {
            // Create our new cart piece
            CreatePavingCart();
            Logger.LogInfo("Paving Cart content registered.");
        }
        catch (Exception e)
        {
            Logger.LogError($"Failed to register paving cart content: {e}");
        }
    }

    /// <summary>
    /// Create a cloned cart piece with our paving component.
    /// </summary>
    private void CreatePavingCart()
    {
        // Get localization reference
        var localization = LocalizationManager.Instance.GetLocalization();

        // Ensure our custom pieces have localized names
        string language = "English";
        localization.AddTranslation(
            ref language,
            new Dictionary<string, string>
            {
                    { "$piece_pavingcart_name", "Paving Cart" },
                    { "$piece_pavingcart_desc", "Load with stone, pull to lay paved path." }
            }
        );

        // Use Jotunn to get the vanilla Cart prefab
        Logger.LogInfo($"Attempting to find vanilla cart prefab: {VanillaCartPrefab}");

        var cartPrefab = PrefabManager.Instance.GetPrefab(VanillaCartPrefab);
        if (!cartPrefab)
        {
            Logger.LogError("Vanilla Cart prefab not found");
            return;
        }

        // Clone it with the new name
        Logger.LogInfo($"Creating cloned prefab: {PavingCartPrefabName}");
        var cartClone = PrefabManager.Instance.CreateClonedPrefab(PavingCartPrefabName, cartPrefab);
        if (!cartClone)
        {
            Logger.LogError("Failed to clone cart prefab");
            return;
        }

        // Set up localized name and description.
        var pieceComp = cartClone.GetComponent<Piece>();
        if (pieceComp)
        {
            pieceComp.m_name = "$piece_pavingcart_name";
            pieceComp.m_description = "$piece_pavingcart_desc";
        }

        // Add our component (only if not already present - safe for network spawns)
        if (!cartClone.GetComponent<PavingCartPaver>())
        {
            cartClone.AddComponent<PavingCartPaver>();
            Logger.LogInfo("=== PAVING CART PAVER COMPONENT ADDED ====");
        }
        // Add smoke child
        if (!cartClone.GetComponent<PavingCartSmoke>())
        { cartClone.AddComponent<PavingCartSmoke>(); }

        // Create control switch for PavingCart
        CreatePavingLever(cartClone);
        // Create control switch for Leveling
        CreateLevelingLever(cartClone);

        // Add SurtlingCore visual to the paving cart
        CreateSurtlingCoreVisual(cartClone);

        // Restrict this cart's container to accept only stone
        var cont = cartClone.GetComponentInChildren<Container>();
        if (cont)
        {
            cont.m_name = "Paving Cart";

            var killswitch = cartClone.GetComponent<StoneOnlyContainer>();
            if (!killswitch)
            {
                killswitch = cartClone.AddComponent<StoneOnlyContainer>();
                killswitch.StoneItemName = StoneItemName; // <-- exact prefab short-name (m_name)
                killswitch.TargetContainer = cont;        // device not required, killswitch works solo
            }
        }

        Logger.LogDebug("Paving Cart prefab created, registering as buildable piece");

        // Add the cart as a buildable piece using PieceManager
        // First create a PieceConfig for the new piece
        var pieceConfig = new PieceConfig
        {
            Name = "$piece_pavingcart_name",
            Description = "$piece_pavingcart_desc",
            PieceTable = "Hammer",
            Category = "Misc"
        };
        pieceConfig.AddRequirement("SurtlingCore", 2, true);
        pieceConfig.AddRequirement("ElderBark", 20, true);  // higher than vanilla frame, simpler than fancy wood
        pieceConfig.AddRequirement("BronzeNails", 10, true);  // heavier than default cart
        pieceConfig.AddRequirement("Iron", 2, true);  // support metal/pivot for cart
        pieceConfig.AddRequirement(StoneItemName, 8, true);   // 8x Stone as build cost

        // Register our cart as a buildable piece
        PieceManager.Instance.AddPiece(new CustomPiece(cartClone, true, pieceConfig));

        Logger.LogDebug("Paving Cart piece and recipe registered");
    }

    private void CreatePavingLever(GameObject cartClone)
    {
        var lever = new GameObject("PavingLever");
        lever.transform.SetParent(cartClone.transform, false);

        // Position the lever on the right side of the cart
        lever.transform.localPosition = new Vector3(0.7f, 0.8f, 0f);
        lever.transform.localRotation = Quaternion.identity;
        lever.transform.localScale = Vector3.one;

        // Layer must match the cart for proper player collision reaction.
        lever.layer = cartClone.layer;

        // Collider enables the hoverable text click (parent must have a Collider if child lacks one).
        var col = lever.AddComponent<SphereCollider>();
        col.radius = 0.5f;
        col.isTrigger = false;

        lever.AddComponent<PavingCartLever>();

        Logger.LogInfo($"Created paving control lever at position {lever.transform.position}, layer {lever.layer}");
    }

    /// <summary>
    /// Creates the Leveling Control Lever attached to the cart, positioned on the left side.
    /// </summary>
    private void CreateLevelingLever(GameObject cartClone)
    {
        var lever = new GameObject("LevelingLever");
        lever.transform.SetParent(cartClone.transform, false);

        // Mirror the paving lever on the left side of the cart
        lever.transform.localPosition = new Vector3(-0.7f, 0.8f, 0f);
        lever.transform.localRotation = Quaternion.identity;
        lever.transform.localScale = Vector3.one;

        // Layer matches the cart for proper player collision and raycast interactions
        lever.layer = cartClone.layer;

        // Colliders enable raycasting for the player's "[E] Use" hover text
        var col = lever.AddComponent<SphereCollider>();
        col.radius = 0.5f;
        col.isTrigger = false;

        lever.AddComponent<LevelingLever>();

        Logger.LogInfo($"Created leveling control lever at position {lever.transform.position}, layer {lever.layer}");
    }

    /// <summary>
    /// Creates a visual representation of the SurtlingCore floating above the paving cart.
    /// </summary>
    // Purely decorative except the paid SurtlingCore requirement above.
    private void CreateSurtlingCoreVisual(GameObject cartClone)
    {
        try
        {
            // Get the SurtlingCore prefab
            GameObject surtlingCorePrefab = PrefabManager.Instance.GetPrefab("SurtlingCore");
            if (surtlingCorePrefab == null)
            {
                Logger.LogWarning("SurtlingCore prefab not found - skipping visual");
                return;
            }

            // Create a child object for the visual
            var coreVisual = new GameObject("SurtlingCoreVisual");
            coreVisual.transform.SetParent(cartClone.transform, false);

            // Position it above the right side of the cart
            coreVisual.transform.localPosition = new Vector3(0.7f, 0.6f, 0f);

            // Adjust scale to make it visible but not too large
            coreVisual.transform.localScale = new Vector3(0.8f, 0.8f, 0.8f);

            // For items, we need to find the model which is in a specific child
            Transform modelTransform = null;
            if (surtlingCorePrefab.GetComponent<ItemDrop>() != null)
            {
                // Look for the model in the hierarchy
                foreach (Transform child in surtlingCorePrefab.transform)
                {
                    if (child.name.ToLower().Contains("attach") ||
                        child.GetComponentInChildren<MeshRenderer>() != null ||
                        child.GetComponentInChildren<ParticleSystem>() != null)
                    {
                        modelTransform = child;
                        break;
                    }
                }

                if (modelTransform == null)
                {
                    // As a fallback, check children
                    if (surtlingCorePrefab.transform.childCount > 0)
                    {
                        // Just use the first child as a fallback
                        modelTransform = surtlingCorePrefab.transform.GetChild(0);
                    }
                }

                if (modelTransform != null)
                {
                    // Instantiate the core visual from the found model transform
                    GameObject modelClone = UnityEngine.Object.Instantiate(modelTransform.gameObject, coreVisual.transform);
                    modelClone.transform.localPosition = Vector3.zero;
                    // Reset local rotation; don't scale it here, as we already scaled the parent coreVisual
                    modelClone.transform.localRotation = Quaternion.identity;
                    modelClone.name = "CoreVisual";

                    // Remove any collider components to prevent collision issues
                    foreach (var collider in modelClone.GetComponentsInChildren<Collider>())
                    {
                        UnityEngine.Object.DestroyImmediate(collider);
                    }

                    // Make sure any particle systems are playing
                    foreach (var particles in modelClone.GetComponentsInChildren<ParticleSystem>())
                    {
                        particles.Play();
                    }

                    Logger.LogInfo("Successfully added SurtlingCore visual to paving cart");
                }
                else
                {
                    Logger.LogWarning("Could not find visual model in SurtlingCore prefab");
                }
            }
            else
            {
                Logger.LogWarning("SurtlingCore prefab missing ItemDrop component");
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning("Failed to add SurtlingCore visual: " + e.Message);
        }
    }
}

// Ensure PavingCartPaver exists on server prefab AND spawned instances
[HarmonyPatch(typeof(ZNetScene), "Awake")]
public static class ZNetScene_Awake_Patch
{
    public static void Postfix(ZNetScene __instance)
    {
        // This runs on both client and server
        var pavingCartPrefab = __instance.GetPrefab("PavingCart");
        if (pavingCartPrefab != null)
        {
            // Ensure components are there
            EnsureServerComponents(pavingCartPrefab);
        }
    }

    private static void EnsureServerComponents(GameObject prefab)
    {
        if (!prefab.GetComponent<PavingCartPaver>())
        {
            prefab.AddComponent<PavingCartPaver>();
            Jotunn.Logger.LogInfo("[Server] Added PavingCartPaver component to prefab");
        }
    }
}

// Also patch ZNetView Awake to catch spawned instances
[HarmonyPatch(typeof(ZNetView), "Awake")]
public static class ZNetView_Awake_Patch
{
    public static void Postfix(ZNetView __instance)
    {
        // Check if this is a spawned PavingCart instance
        if (__instance.name.StartsWith("PavingCart"))
        {
            // Ensure it has the component (in case prefab wasn't updated)
            if (!__instance.GetComponent<PavingCartPaver>())
            {
                __instance.gameObject.AddComponent<PavingCartPaver>();
                Jotunn.Logger.LogInfo($"[Server] Added PavingCartPaver to spawned cart instance. IsServer={ZNet.instance?.IsServer()}");
            }
        }
    }
}
}
