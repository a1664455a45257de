/*
 * Lets a player switch terrain leveling on the paving cart with a lever. The shared on/off flag
 * lives in the cart's networked ZDO under "level_enabled", and a missing value counts as on. Awake
 * finds the paver, the network view and a lever mesh, building one from the Club prefab when no
 * child visual exists. Start then poses the mesh from the stored flag. Interact flips the flag by
 * RPC only while "pave_enabled" is set, and Update polls the ZDO every frame so levers on all
 * clients follow a toggle made by anyone.
 */
using UnityEngine;

namespace TelneTor
{
    public class LevelingLever : MonoBehaviour, Interactable, Hoverable
    {
        private PavingCartPaver _paver;
        private ZNetView _znv;
        private Transform _leverVisual;
        /// <summary>
        /// Starts true to match the ZDO default for "level_enabled", so an unset flag never looks
        /// like a change in Update.
        /// </summary>
        private bool _lastKnownState = true;

        void Awake()
        {
            // Parent lookups include this object itself, so the lever works whether these
            // components sit on it or on the cart above it.
            _paver = GetComponentInParent<PavingCartPaver>();
            _znv = GetComponentInParent<ZNetView>();
            
            // LeverVisual is tried first, and CreateLeverVisual builds its object under that same
            // name, so a mesh built once is found by later lookups.
            _leverVisual = transform.Find("LeverVisual");
            
            if (_leverVisual == null)
            {
                _leverVisual = transform.Find("FallbackLeverVisual");
            }
            
            if (_leverVisual == null)
            {
                CreateLeverVisual();
            }
        }
        
        void Start()
        {
            // Skipped while the network view is missing or invalid; Update applies the pose later,
            // once the ZDO value differs from the cached one.
            if (_znv && _znv.IsValid())
            {
                bool currentState = _znv.GetZDO().GetBool("level_enabled", true);
                _lastKnownState = currentState;
                UpdateLeverRotation(currentState);
            }
        }
        
        /// <summary>
        /// Active poses the lever at -45 degrees around X and inactive at -90; without a visual the
        /// call does nothing.
        /// </summary>
        private void UpdateLeverRotation(bool isActive)
        {
            if (_leverVisual == null) return;
            if (isActive)
            {
                _leverVisual.localRotation = Quaternion.Euler(-45f, 0f, 0f);
            }
            else
            {
                _leverVisual.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            }
        }
        
        void Update()
        {
            // Polling picks up toggles written through the RPC by any peer. Interact never updates
            // _lastKnownState, so its own toggle is applied again here once the ZDO changes, which
            // leaves the same pose.
            if (!_znv || !_znv.IsValid()) return;
            
            bool currentState = _znv.GetZDO().GetBool("level_enabled", true);
            if (currentState != _lastKnownState)
            {
                _lastKnownState = currentState;
                UpdateLeverRotation(currentState);
            }
        }

        public string GetHoverText()
        {
            if (!_paver || !_znv || !_znv.IsValid())
            {
                return "⚙️ Leveling Control";
            }
            
            bool pavingEnabled = _znv.GetZDO().GetBool("pave_enabled", false);
            bool levelingEnabled = _znv.GetZDO().GetBool("level_enabled", true);
            
            // Leveling only takes effect while paving runs, so the hover text shows it inactive
            // and offers no key prompt until "pave_enabled" is set.
            if (!pavingEnabled)
            {
                return "⚙️ <color=yellow>Leveling Control</color>\n<color=grey>Inactive (enable paving first)</color>";
            }
            
            string levelingStatus = levelingEnabled ? "ACTIVE" : "INACTIVE";
            string levelingColor = levelingEnabled ? "green" : "red";
            // With leveling on, the text shows ACTIVE in green and mode "Level + Smooth + Paint";
            // with it off, INACTIVE in red and "Paint Texture Only".
            string paintingMode = levelingEnabled ? "Level + Smooth + Paint" : "Paint Texture Only";
            
            return $"⚙️ <color=yellow>Leveling Control</color>\nStatus: <color={levelingColor}>{levelingStatus}</color>\nMode: {paintingMode}\n[<color=yellow>E</color>] {(levelingEnabled ? "Disable" : "Enable")} Leveling";
        }

        public string GetHoverName()
        {
            return "Leveling Control";
        }
        
        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!_paver || !_znv || !_znv.IsValid())
            {
                return false;
            }
            
            // Held interactions are refused, so one press of the use key flips the flag once
            // instead of on every repeat.
            if (hold)
            {
                return false;
            }
            
            bool pavingEnabled = _znv.GetZDO().GetBool("pave_enabled", false);
            if (!pavingEnabled)
            {
                user.Message(MessageHud.MessageType.Center, "⚠️ Enable paving first!");
                return false;
            }
            
            bool currentState = _znv.GetZDO().GetBool("level_enabled", true);
            bool newState = !currentState;
            
            // This method does not write the ZDO itself; it sends the flipped value to every peer
            // under this RPC name and rotates the lever locally for immediate feedback.
            _znv.InvokeRPC(ZNetView.Everybody, "RPC_PavingCart_SetLevelingEnabled", newState);
            UpdateLeverRotation(newState);
            
            if (newState)
            {
                user.Message(MessageHud.MessageType.Center, "🔨 Leveling enabled - will modify terrain height");
            }
            else
            {
                user.Message(MessageHud.MessageType.Center, "🎨 Leveling disabled - will only paint texture overlay");
            }
            
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
        
        /// <summary>
        /// Builds a child named LeverVisual that shares the Club prefab's mesh and materials,
        /// scaled to 0.8 and posed at -45 degrees to match the default on state. If the prefab or
        /// its mesh components are absent, _leverVisual stays null and rotation calls do nothing.
        /// </summary>
        private void CreateLeverVisual()
        {
            var clubPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Club");
            
            if (clubPrefab)
            {
                GameObject fallbackLever = new GameObject("LeverVisual");
                fallbackLever.transform.SetParent(transform, false);
                
                fallbackLever.transform.localScale = new Vector3(0.8f, 0.8f, 0.8f);
                fallbackLever.transform.localPosition = Vector3.zero;
                fallbackLever.transform.localRotation = Quaternion.Euler(-45f, 0f, 0f);
                
                MeshFilter clubMesh = clubPrefab.GetComponentInChildren<MeshFilter>();
                MeshRenderer clubRenderer = clubPrefab.GetComponentInChildren<MeshRenderer>();
                
                if (clubMesh && clubRenderer)
                {
                    MeshFilter leverMeshFilter = fallbackLever.AddComponent<MeshFilter>();
                    MeshRenderer leverMeshRenderer = fallbackLever.AddComponent<MeshRenderer>();
                    
                    // Assigning sharedMaterials reuses the prefab's materials instead of creating
                    // per-instance copies.
                    leverMeshFilter.mesh = clubMesh.sharedMesh;
                    leverMeshRenderer.sharedMaterials = clubRenderer.sharedMaterials;
                    
                    Jotunn.Logger.LogInfo("Successfully used Club model for leveling lever");
                    
                    _leverVisual = fallbackLever.transform;
                }
                else
                {
                    Jotunn.Logger.LogWarning("Could not find Club mesh components - leveling lever will be invisible");
                }
            }
            else
            {
                Jotunn.Logger.LogWarning("Could not find Club prefab - leveling lever will be invisible");
            }
        }
    }
}
