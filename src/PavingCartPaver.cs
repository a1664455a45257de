/*
 * Drives a cart that paves or levels the ground behind it while it is switched on and moving. The
 * paving and leveling toggles are stored in the cart's ZDO. Interact flips paving through an RPC
 * sent to every peer: each peer updates its local flag and smoke, and only the owner writes the
 * stored value. Each frame the owner measures how far the cart has moved since its last stamp.
 * Every CheckEveryMeters it spends stones from the cart's container and sends a routed pave
 * request, or sends a level-only request when stones are short. On the server, Server_TerrainOp
 * throttles requests by time and distance, then spawns a road prefab sized to the cart's radius
 * and clears the grass there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TelneTor
{
    // Paving behaviour of the paving cart
    public class PavingCartPaver : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Default for the paving toggle, used wherever the ZDO has no stored value yet.
        /// </summary>
        public bool StartEnabled;

        /// <summary>
        /// Owner-side spacing between stamps, measured in cart travel. With the host's 0.125 m per
        /// 0.05 s frame (2.5 m/s), the owner sends a request about every 0.4 s.
        /// </summary>
        public float CheckEveryMeters = 1.0f;
        public float PaveRadius       = 1.2f;
        public int   StonesPerStamp   = 1;
        public string StoneItemName   = "Stone";
        /// <summary>
        /// Grass is cleared over PaveRadius times this scale: 1.2 × 1.05 = 1.26 m.
        /// </summary>
        public float ClutterClearScale = 1.05f;
        
        /// <summary>
        /// Zero means no operation has been accepted yet, and Server_TerrainOp then skips its
        /// distance rule.
        /// </summary>
        private Vector3 lastOperationPosition = Vector3.zero;

        private ZNetView _znv; 
        private float lastOperationTime = 0f;
        private const float OPERATION_COOLDOWN = 1.0f; // Prevent rapid operations
        private const float MIN_DISTANCE = 2.0f; // Minimum distance between operations
        private Container _container;
        private PavingCartSmoke _smoke;
        /// <summary>
        /// The cart position at the last stamp, or while paving is off. Zero is treated as "unset".
        /// </summary>
        private Vector3 _lastStampPos;
        private bool _enabled = false;
        private bool _levelingEnabled; // Separate toggle for leveling behavior
        private bool _serverInitialized = false;
        private bool _rpcsRegistered = false;

        private const string ZDOKeyEnabled = "pave_enabled";
        private const string ZDOKeyLevelingEnabled = "level_enabled";

        private Vagon _vagon;

        /// <summary>
        /// Calls to this method are dropped unless the DEBUG symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugLog(string message)
        {
            Jotunn.Logger.LogInfo("[PavingCart-Debug] " + message);
        }

        void Awake()
        {
            _znv      = GetComponent<ZNetView>();
            _container= GetComponentInChildren<Container>(); // Stone container
            // The smoke component may be missing; UpdateVisuals tolerates that with a
            // null-conditional call.
            _smoke    = GetComponent<PavingCartSmoke>();
            

            // Setup runs in a coroutine because ZNet and a valid ZDO may not exist yet when Awake
            // runs.
            StartCoroutine(DelayedInitialization());
        }
        
        void Start()
        {
            ApplyCartTint();
        }
        
        private IEnumerator DelayedInitialization()
        {
            // Polls once per frame. If the view never becomes valid, the coroutine keeps waiting
            // and the RPCs are never registered.
            while (ZNet.instance == null)
            {
                yield return null;
            }
                
            while (_znv == null || !_znv.IsValid())
            {
                _znv = GetComponent<ZNetView>();
                yield return null;
            }
            
            // Handlers are registered before the stored state is read, so a toggle RPC arriving
            // from here on is handled.
            RegisterRPCs();
            
            // The owner writes StartEnabled and leveling on only where no state is stored yet, so a
            // saved toggle state is kept.
            if (_znv.IsOwner())
            {
                // Set the cart's toggle state
                _znv.GetZDO().Set(ZDOKeyEnabled, _znv.GetZDO().GetBool(ZDOKeyEnabled, StartEnabled));
                // Set default leveling state
                _znv.GetZDO().Set(ZDOKeyLevelingEnabled, _znv.GetZDO().GetBool(ZDOKeyLevelingEnabled, true));
            }
            
            // Every peer, owner or not, reads both flags back from the ZDO. A non-owner gets the
            // stored value, or the same defaults the owner uses.
            _enabled = _znv.GetZDO().GetBool(ZDOKeyEnabled, StartEnabled);
            _levelingEnabled = _znv.GetZDO().GetBool(ZDOKeyLevelingEnabled, true);
            UpdateVisuals();
        }
        
        /// <summary>
        /// Walks each renderer's ancestors up to the cart root and skips anything under a core or
        /// lever object. Other renderers get the tint, metallic 0.2 and smoothness (or glossiness)
        /// 0.3.
        /// </summary>
        private void ApplyCartTint()
        {
            try
            {
                var renderers = GetComponentsInChildren<MeshRenderer>();
                var tint = new Color(1.9f, 1.8f, 1.95f, 1f); // Bright silver tint

                int skippedCount = 0;
                int appliedCount = 0;
                foreach (var renderer in renderers)
                {
                    // Skip only core visual components, not the main cart body
                    var current = renderer.transform;
                    bool shouldSkip = false;
                    
                    // Stops at the cart root, so the names of objects above the cart never cause a
                    // skip.
                    while (current != null && current != transform)
                    {
                        if (current.name == "SurtlingCoreVisual" ||
                            current.name == "CoreVisual")
                        {
                            shouldSkip = true;
                            break;
                        }
                        else if (current.name == "PavingLever" ||
                                 current.name == "LeverVisual" ||
                                 current.name == "FallbackLeverVisual")
                        {
                            // Skip lever components so they keep their original colors
                            shouldSkip = true;
                            break;
                        }
                        current = current.parent;
                    }
                    
                    if (shouldSkip)
                    {
                        skippedCount++;
                        continue;
                    }
                    
                    // Unity's materials property gives this renderer its own material instances,
                    // so the tint does not reach other objects that share the same material.
                    var materials = renderer.materials;
                    bool applied = false;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        var material = materials[i];
                        
                        if (material.HasProperty("_Color"))
                        {
                            material.color = tint;
                            applied = true;
                        }
                        if (material.HasProperty("_MainColor"))
                        {
                            material.SetColor("_MainColor", tint);
                            applied = true;
                        }
                        if (material.HasProperty("_TintColor"))
                        {
                            material.SetColor("_TintColor", tint);
                            applied = true;
                        }
                        
                        // Add metallic/reflective properties if supported
                        if (material.HasProperty("_Metallic"))
                        {
                            material.SetFloat("_Metallic", 0.2f);
                            applied = true;
                        }
                        // Only one of Smoothness and Glossiness is set, whichever the shader has
                        // first in this order.
                        if (material.HasProperty("_Smoothness"))
                        {
                            material.SetFloat("_Smoothness", 0.3f);
                            applied = true;
                        }
                        else if (material.HasProperty("_Glossiness"))
                        {
                            material.SetFloat("_Glossiness", 0.3f);
                            applied = true;
                        }
                    }
                    
                    // The edited array is written back, and the renderer counted, only when at
                    // least one property matched.
                    if (applied)
                    {
                        renderer.materials = materials;
                        appliedCount++;
                    }
                }
                
                Jotunn.Logger.LogInfo($"PavingCart: Applied bright silver tint to {appliedCount} renderers, skipped {skippedCount} components");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"PavingCart: Error applying tint: {ex.Message}");
            }
        }
        
        private void RegisterRPCs()
        {
            if (_znv == null || !_znv.IsValid())
            {
                return;
            }
            
            // Guards against registering the same RPC names twice on this view.
            if (_rpcsRegistered)
            {
                return;
            }
            
            _znv.Register<bool>("RPC_PavingCart_SetEnabled", RPC_SetEnabled);
            _znv.Register<bool>("RPC_PavingCart_SetLevelingEnabled", RPC_SetLevelingEnabled);
            
            _rpcsRegistered = true;
        }
        
        /// <summary>
        /// Runs on every peer because Interact sends it to everybody. Only the owner writes the
        /// ZDO, so the stored value has a single writer.
        /// </summary>
        private void RPC_SetEnabled(long sender, bool on)
        {
            _enabled = on;
            if (_znv.IsOwner())
            {
                _znv.GetZDO().Set(ZDOKeyEnabled, on);
            }
            UpdateVisuals();
        }

        
        private void RPC_SetLevelingEnabled(long sender, bool on)
        {
            _levelingEnabled = on;
            if (_znv.IsOwner())
            {
                _znv.GetZDO().Set(ZDOKeyLevelingEnabled, on);
            }
        }
        
        /// <summary>
        /// Reads the stored ZDO value rather than _levelingEnabled. When the view is not valid it
        /// returns true, matching the default used elsewhere.
        /// </summary>
        public bool IsLevelingEnabled()
        {
            if (_znv == null || !_znv.IsValid())
            {
                return true; // Default to leveling enabled
            }
            return _znv.GetZDO().GetBool(ZDOKeyLevelingEnabled, true);
        }
        
        /// <summary>
        /// Server-only entry points; on a client both return without doing anything.
        /// </summary>
        public void ApplyPaveGlobal(Vector3 pos, float radius)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            ApplyPave(pos, radius);
        }
        
        public void ApplyLevelOnlyGlobal(Vector3 pos, float radius)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            ApplyLevelOnly(pos, radius);
        }
        
        void OnEnable()
        {
        }
        
        /// <summary>
        /// Only sets the flag that stops Update from calling it again.
        /// </summary>
        private void InitializeServerSide()
        {
            _serverInitialized = true;
        }
        
        /// <summary>
        /// The smoke is shown exactly while paving is on.
        /// </summary>
        private void UpdateVisuals()
        {
            _smoke?.SetActive(_enabled);
        }

        public string GetHoverText()
        {
            return $"<color=yellow>Paving Cart</color>\n[<color=yellow>Use (E)</color>] Toggle paving ({(_enabled ? "On" : "Off")})";
        }

        public string GetHoverName()
        {
            return "Paving Cart";
        }

        /// <summary>
        /// Caches the first Vagon found under the cart. With no Vagon the offset is 0.
        /// </summary>
        public float GetHoverOffset()
        {
            if (_vagon == null)
                _vagon = GetComponentInChildren<Vagon>();
                
            if (_vagon == null)
                return 0f;
                
            return _vagon.m_hoverOffset;
        }

        /// <summary>
        /// A held use returns false, so only a tap toggles. The new state is the negation of the
        /// stored ZDO value, not of the local flag: stored false sends true to everyone.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (_znv == null || !_znv.IsValid())
            {
                return false;
            }
            
            if (hold)
            {
                return false;
            }
            
            
            bool currentState = _znv.GetZDO().GetBool(ZDOKeyEnabled, StartEnabled);
            bool newState = !currentState;
            
            _znv.InvokeRPC(ZNetView.Everybody, "RPC_PavingCart_SetEnabled", newState);
            
            user.Message(MessageHud.MessageType.Center, newState ? "Paving Enabled" : "Paving Disabled");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        void Update()
        {
            if (_znv == null || !_znv.IsValid())
            {
                return;
            }

            // Lazy-initialize if server-side isn't ready when Awake() ran
            if (ZNet.instance != null && ZNet.instance.IsServer() && !_serverInitialized)
            {
                InitializeServerSide();
            }
            
            // Only the owner stamps, so one peer spends stones and sends requests for each cart.
            if (!_znv.IsOwner())
            {
                return;
            }

            Vector3 pos = transform.position;

            // While paving is off the reference point follows the cart, so switching on does not
            // immediately stamp for distance travelled while off.
            if (!_enabled)
            {
                _lastStampPos = pos;
                return;
            }
            
            // Initialize _lastStampPos on first enabled update
            if (_lastStampPos == Vector3.zero)
            {
                _lastStampPos = pos;
            }

            // With CheckEveryMeters at 1, a cart that has moved 0.75 m returns here with no stamp.
            if (Vector3.Distance(pos, _lastStampPos) < CheckEveryMeters)
            {
                return;
            }

            // Back up so the front wheels paint what we stand on
            Vector3 pavingOffset = new Vector3(
                TelneTor.PavingOffsetX.Value, 
                TelneTor.PavingOffsetY.Value, 
                TelneTor.PavingOffsetZ.Value
            );
            // The offset comes from config and is in the cart's local space, so it turns with the
            // cart.
            Vector3 paintPos = pos + transform.rotation * pavingOffset;

            // Always operate, but consume from cargo if stones are available
            if (HasStones(StonesPerStamp))
            {
                // TryConsumeStone counts again before removing anything. If it fails after
                // HasStones passed, this stamp only levels.
                if (TryConsumeStone(StonesPerStamp))
                {
                    SendPave(paintPos, PaveRadius);
                }
                else
                {
                    SendLevelOnly(paintPos, PaveRadius);
                }
            }
            else
            {
                // With too few stones the cart still works the ground, through the level-only
                // request.
                SendLevelOnly(paintPos, PaveRadius);
            }

            // The next spacing check starts from the cart position, not from the offset paint
            // position.
            _lastStampPos = pos;
        }

        /// <summary>
        /// Sums the stacks of every item whose name passes IsStoneItem. Stacks of 3 and 2 give 5,
        /// which covers a request for 1.
        /// </summary>
        private bool HasStones(int amount)
        {
            if (_container == null)
            {
                return false;
            }

            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            List<ItemDrop.ItemData> allItems = inventory.GetAllItems();

            // Only count valid stone items
            List<ItemDrop.ItemData> stoneItems = allItems.Where(item =>
            {
                if (item.m_shared?.m_name == null) return false;
                return StoneOnlyContainer.IsStoneItem(item.m_shared.m_name);
            }).ToList();

            int totalStones = stoneItems.Sum(item => item.m_stack);

            return totalStones >= amount;
        }

        private bool TryConsumeStone(int amount)
        {
            if (_container == null)
            {
                Jotunn.Logger.LogWarning("PavingCart: No container for stone consumption");
                return false;
            }

            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                Jotunn.Logger.LogWarning("PavingCart: No inventory for stone consumption");
                return false;
            }

            List<ItemDrop.ItemData> stoneItems = inventory.GetAllItems()
                .Where(item =>
                {
                    if (item.m_shared?.m_name == null) return false;
                    return StoneOnlyContainer.IsStoneItem(item.m_shared.m_name);
                })
                .ToList();

            int totalAvailable = stoneItems.Sum(item => item.m_stack);
            if (totalAvailable < amount)
            {
                return false;
            }

            // Remove stone in deterministic order
            int remainingToRemove = amount;
            // Sorted by name so the same kinds of stone are used up first on every peer.
            var orderedStones = stoneItems.OrderBy(i => i.m_shared.m_name).ToList();
            foreach (var stone in orderedStones)
            {
                // With the default amount of 1 and a stack of 3, the first stack gives up 1 and
                // the loop ends.
                if (remainingToRemove <= 0) break;

                int toRemove = Math.Min(remainingToRemove, stone.m_stack);
                inventory.RemoveItem(stone.m_shared.m_name, toRemove);
                remainingToRemove -= toRemove;
            }

            // Raises the change on the container's inventory once, after all removals.
            _container.m_inventory.Changed();
            // True only when the full amount came out. Example: 2 requested, 2 removed, 0 left.
            return remainingToRemove == 0;
        }
        
        /// <summary>
        /// Routes a pave request to the server with the leveling toggle attached. Target 0
        /// addresses the server.
        /// </summary>
        void SendPave(Vector3 worldPos, float radius)
        {
            if (_znv == null || !_znv.IsValid())
            {
                return;
            }

            // The request carries the cart's ZDO id with the position, radius and the leveling
            // flag read from the ZDO.
            var zdoid = _znv.GetZDO().m_uid;
            bool levelingEnabled = _znv.GetZDO().GetBool(ZDOKeyLevelingEnabled, true);
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "PavingCart_DoPave", zdoid, worldPos, radius, levelingEnabled);
            }
        }

        /// <summary>
        /// Server side: stamps paved road. The owner has already spent the stones before sending
        /// the request.
        /// </summary>
        void ApplyPave(Vector3 center, float radius)
        {
            // Safety check: Only apply terrain operations on server
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning("ApplyPave called on client - ignoring");
                return;
            }
                

            // Use shared terrain operation with paved prefab
            Server_TerrainOp(center, radius, "Paved");
        }
        
        /// <summary>
        /// Accepts a request only when at least 1 s has passed and it is at least 2 m from the last
        /// accepted one. Example: a request at t=10 at z=5 is accepted; one at t=10.6 is dropped on
        /// time; one at t=11.2 only 1.5 m away is dropped on distance; one 2.5 m away is accepted.
        /// </summary>
        private void Server_TerrainOp(Vector3 center, float radius, string paintName)
        {
            // Enhanced cooldown and distance checking
            float currentTime = Time.time;
            float timeSinceLastOp = currentTime - lastOperationTime;
            float distanceFromLast = Vector3.Distance(center, lastOperationPosition);
            
            // Check both time and distance cooldowns
            if (timeSinceLastOp < OPERATION_COOLDOWN)
            {
                return;
            }
            
            if (distanceFromLast < MIN_DISTANCE && lastOperationPosition != Vector3.zero)
            {
                return;
            }
            
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            
            // Both throttle values change only for an accepted request. They belong to this cart's
            // component, so each cart is throttled separately.
            lastOperationTime = currentTime;
            lastOperationPosition = center;
            
            CreateTerrainPiece(center, radius, paintName);
        }
        
        
        private void CreateTerrainPiece(Vector3 center, float radius, string paintName)
        {
            // Spawn OUR TerrainOp-based road pieces, not Valheim's
            string prefabName = "paved_road_v2"; // Default
            // Matching ignores case: "Paved" gives paved_road_v2 and "Dirt" gives mud_road_v2. Any
            // other name also falls back to paved_road_v2.
            switch (paintName.ToLower())
            {
                case "dirt":
                    prefabName = "mud_road_v2";
                    break;
                case "path":
                    prefabName = "path_v2";
                    break;
                case "paved":
                default:
                    prefabName = "paved_road_v2";
                    break;
            }
            
            GameObject roadPrefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (roadPrefab == null)
            {
                Jotunn.Logger.LogError($"Could not find prefab: {prefabName}");
                return;
            }
            
            // The piece is placed at the paint position with no rotation.
            GameObject terrainPiece = UnityEngine.Object.Instantiate(roadPrefab, center, Quaternion.identity);
            if (terrainPiece == null)
            {
                Jotunn.Logger.LogError($"Failed to instantiate terrain piece: {prefabName}");
                return;
            }
            
            
            TerrainOp terrainOp = terrainPiece.GetComponent<TerrainOp>();
            if (terrainOp != null)
            {
                // Set the cart's desired radius
                TerrainOp.Settings settings = terrainOp.m_settings;
                // Leveling and smoothing both follow the cart's toggle, and both radii take the
                // cart's radius.
                bool levelingEnabled = IsLevelingEnabled();
                settings.m_level = levelingEnabled;
                settings.m_levelRadius = radius;
                settings.m_smooth = levelingEnabled;
                settings.m_smoothRadius = radius;
                // The paint radius is replaced only when the prefab already paints. The host's
                // road prefabs have 1, which becomes 1.2; a prefab with 0 keeps 0.
                if (settings.m_paintRadius > 0) settings.m_paintRadius = radius;
            }
                        
            // Clear the grass under the paved road (slightly larger scale)
            float clutterRadius = radius * ClutterClearScale;
            
            ClutterSystem.instance?.ResetGrass(center, clutterRadius);
        }
        
        /// <summary>
        /// Sends a level-only request to the server through the same routed path as SendPave.
        /// </summary>
        void SendLevelOnly(Vector3 worldPos, float radius)
        {
            if (_znv == null || !_znv.IsValid())
            {
                return;
            }

            var zdoid = _znv.GetZDO().m_uid;
            bool levelingEnabled = _znv.GetZDO().GetBool(ZDOKeyLevelingEnabled, true);
            
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "PavingCart_DoLevelOnly", zdoid, worldPos, radius, levelingEnabled);
            }
        }

        /// <summary>
        /// The level-only path also spawns a road piece, the mud one, so leveling follows the same
        /// throttle and terrain settings as paving.
        /// </summary>
        void ApplyLevelOnly(Vector3 center, float radius)
        {
            // Safety check: Only apply terrain operations on server
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning("ApplyLevelOnly called on client - ignoring");
                return;
            }
                
            // Use shared terrain operation with dirt prefab
            Server_TerrainOp(center, radius, "Dirt");
        }
    }
    
    // Runner for coroutines
    public class PavingCartRunner : MonoBehaviour
    {
        /// <summary>
        /// A single shared runner. Ensure creates it once and DontDestroyOnLoad keeps it across
        /// scene loads.
        /// </summary>
        private static PavingCartRunner _instance;
        
        public static void Ensure()
        {
            if (_instance != null) return;
            
            var go = new GameObject("PavingCartRunner");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<PavingCartRunner>();
        }
        
        public static Coroutine Run(IEnumerator routine)
        {
            // Returns null and starts nothing until Ensure has created the runner.
            if (_instance == null) return null;
            return _instance.StartCoroutine(routine);
        }
    }
}
