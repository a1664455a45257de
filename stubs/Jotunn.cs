// Stand-in for Jotunn, the modding library: a small working replacement of the managers,
// configs and events that the mod uses. It is itself a BepInEx plugin and, as the library
// does, patches ZNetScene.Awake to raise its events and add the mods' prefabs to the scene.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    /// <summary>
    /// Makes both managers and patches ZNetScene.Awake on Awake; the postfix raises
    /// OnVanillaPrefabsAvailable, adds each prefab made through CreateClonedPrefab to the scene's
    /// lists, then raises OnPrefabsRegistered.
    /// </summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private Harmony _harmony;

        private void Awake()
        {
            PrefabManager.Instance = new PrefabManager();
            PieceManager.Instance = new PieceManager();
            _harmony = new Harmony(ModGuid);
            _harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(Main), nameof(ZNetScene_Awake_Postfix)));
        }

        private void OnDestroy() => _harmony.UnpatchSelf();

        /// <summary>The game's prefabs are there: mods make theirs, which then join the scene.</summary>
        private static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            foreach (var prefab in PrefabManager.Instance.Prefabs.Values)
            {
                __instance.m_prefabs.Add(prefab);
                __instance.m_namedPrefabs[prefab.name] = prefab;
            }
            PrefabManager.RaisePrefabsRegistered();
        }
    }

    public static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");

        public static void LogDebug(object data) => Log.LogDebug(data);
        public static void LogInfo(object data) => Log.LogInfo(data);
        public static void LogWarning(object data) => Log.LogWarning(data);
        public static void LogError(object data) => Log.LogError(data);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; }
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private GameObject _holder;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();

        /// <summary>A mod's own prefab first, else the game's.</summary>
        public GameObject GetPrefab(string name) =>
            Prefabs.TryGetValue(name, out var prefab) ? prefab : ZNetScene.instance?.GetPrefab(name);

        /// <summary>Copies baseObj under an inactive holder, so the copy never wakes, and registers it.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObj)
        {
            if (!_holder)
            {
                _holder = new GameObject("PrefabContainer");
                _holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(baseObj, _holder.transform);
            clone.name = name;
            Prefabs[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; internal set; }
        private readonly Dictionary<string, List<CustomPiece>> _tables = new Dictionary<string, List<CustomPiece>>();

        public void AddPiece(CustomPiece customPiece)
        {
            var table = customPiece.PieceConfig.PieceTable;
            if (!_tables.ContainsKey(table)) _tables[table] = new List<CustomPiece>();
            _tables[table].Add(customPiece);
        }

        public List<CustomPiece> GetPieces(string pieceTable) =>
            _tables.TryGetValue(pieceTable, out var pieces) ? pieces : new List<CustomPiece>();
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public CustomLocalization GetLocalization() => new CustomLocalization();
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }

        /// <summary>
        /// fixReference is ignored; Jotunn resolves the prefab's mock references when it is true.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceConfig = pieceConfig;
        }
    }

    /// <summary>Hands its words to the game's Localization.</summary>
    public class CustomLocalization
    {
        /// <summary>
        /// language is ignored and the words go into the game's Localization at once, so
        /// Localization.instance must already be set; Jotunn keeps them per language.
        /// </summary>
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            foreach (var pair in tokenValue) Localization.instance.AddWord(pair.Key.TrimStart('$'), pair.Value);
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    /// <summary>
    /// Nothing reads this attribute here; Jotunn checks it when a client connects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The mod names this namespace but calls none of its extensions.</summary>
    public static class GameObjectExtensions { }
}
