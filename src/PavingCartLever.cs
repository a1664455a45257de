/*
 * Gives players an on/off lever for the paving cart. The state is kept in the cart's networked ZDO
 * under "pave_enabled", and a missing value counts as off. Awake gathers the parent components and
 * a lever mesh, building one from the Club prefab if none exists, and Start poses it from the
 * stored flag. Interact broadcasts the flipped value by RPC and rotates the lever locally. Update
 * polls the ZDO every frame so levers on all clients follow whoever toggled it. The leveling lever
 * reads this same flag before it will act.
 */
using UnityEngine;

namespace TelneTor
{
    public class PavingCartLever : MonoBehaviour, Interactable, Hoverable
    {
        private PavingCartPaver _paver;
        private PavingCartSmoke _smoke;
        private ZNetView _znv;
        private Transform _leverVisual;
        /// <summary>
        /// False matches the ZDO default for "pave_enabled", so an unset flag causes no rotation in
        /// Update.
        /// </summary>
        private bool _lastKnownState = false;

        void Awake()
        {
            _paver = GetComponentInParent<PavingCartPaver>();
            _smoke = GetComponentInParent<PavingCartSmoke>();
            _znv = GetComponentInParent<ZNetView>();
            
            // CreateLeverVisual names its object LeverVisual, so a visual built once is found here
            // on later lookups.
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
            if (_znv && _znv.IsValid())
            {
                bool currentState = _znv.GetZDO().GetBool("pave_enabled", false);
                _lastKnownState = currentState;
                UpdateLeverRotation(currentState);
            }
        }
        
        /// <summary>
        /// -45 degrees around X marks on and -90 marks off; without a visual nothing happens.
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
            if (!_znv || !_znv.IsValid()) return;
            
            // Picks up values written through the RPC by any peer, including this player's own
            // toggle, since Interact leaves _lastKnownState untouched.
            bool currentState = _znv.GetZDO().GetBool("pave_enabled", false);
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
                return "🔧 Paving Control";
            }
            
            bool currentState = _znv.GetZDO().GetBool("pave_enabled", false);
            string status = currentState ? "ACTIVE" : "INACTIVE";
            string color = currentState ? "green" : "red";
            
            // When off, the text shows INACTIVE in red with "Turn ON"; when on, ACTIVE in green
            // with "Turn OFF".
            return $"🔧 <color=yellow>Paving Control</color>\nStatus: <color={color}>{status}</color>\n[<color=yellow>E</color>] Turn {(currentState ? "OFF" : "ON")}";
        }

        public string GetHoverName()
        {
            return "Paving Control";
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
            
            // Refusing held interactions keeps one key press to a single toggle.
            if (hold)
            {
                return false;
            }
            
            bool currentState = _znv.GetZDO().GetBool("pave_enabled", false);
            bool newState = !currentState;
            
            // The ZDO is not written here: the flipped value goes to every peer under this RPC
            // name, and the local rotation gives feedback before the ZDO catches up.
            _znv.InvokeRPC(ZNetView.Everybody, "RPC_PavingCart_SetEnabled", newState);
            UpdateLeverRotation(newState);
            
            if (newState)
            {
                user.Message(MessageHud.MessageType.Center, "🛠️ Paving activated - pull cart to create stone paths");
            }
            else
            {
                user.Message(MessageHud.MessageType.Center, "⏹️ Paving deactivated");
            }
            
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
        
        /// <summary>
        /// Built the same way as the leveling lever's visual, but posed at -90 degrees because
        /// paving defaults to off. If the Club data is missing, _leverVisual stays null.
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
                fallbackLever.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                
                MeshFilter clubMesh = clubPrefab.GetComponentInChildren<MeshFilter>();
                MeshRenderer clubRenderer = clubPrefab.GetComponentInChildren<MeshRenderer>();
                
                if (clubMesh && clubRenderer)
                {
                    MeshFilter leverMeshFilter = fallbackLever.AddComponent<MeshFilter>();
                    MeshRenderer leverMeshRenderer = fallbackLever.AddComponent<MeshRenderer>();
                    
                    leverMeshFilter.mesh = clubMesh.sharedMesh;
                    leverMeshRenderer.sharedMaterials = clubRenderer.sharedMaterials;
                    
                    Jotunn.Logger.LogInfo("Successfully used Club model for paving lever");
                    
                    _leverVisual = fallbackLever.transform;
                }
                else
                {
                    Jotunn.Logger.LogWarning("Could not find Club mesh components - lever will be invisible");
                }
            }
            else
            {
                Jotunn.Logger.LogWarning("Could not find Club prefab - lever will be invisible");
            }
        }
    }
}
