using System;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;

namespace TelneTor
{
public class StoneOnlyContainer : MonoBehaviour
{
    public Container TargetContainer;
    public string StoneItemName = "Stone"; // display/name part of item
    private float _scanTimer;

    /// <summary>
    /// Case-insensitive substring test, so any name containing "stone" passes, and the two exact
    /// comparisons are already covered by it.
    /// </summary>
    public static bool IsStoneItem(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return false;
        // Handles: "Stone", "$Stone", "$item_stone", "Stone1" etc.
        return
            string.Equals(itemName, "Stone", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(itemName, "$Stone", StringComparison.OrdinalIgnoreCase) ||
            itemName.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Update()
    {
        if (!TargetContainer) return;

        // Check on an interval to avoid overhead
        _scanTimer += Time.deltaTime;
        // The timer resets to zero, so leftover time is dropped and scans run at most every 0.75
        // s.
        if (_scanTimer < 0.75f) return;
        _scanTimer = 0f;

        // Only the peer that owns the container removes and drops, so the item drops once
        var znv = TargetContainer.GetComponentInParent<ZNetView>();
        // A container without a ZNetView is scanned on every peer.
        if (znv && !znv.IsOwner()) return;

        var inv = TargetContainer.GetInventory();
        if (inv == null) return;

        // Copy list to avoid modifying while enumerating
        var items = inv.GetAllItems().ToList();

        foreach (var it in items)
        {
            if (it?.m_shared == null || it.m_shared.m_name == null) continue;

            var name = it.m_shared.m_name;
            if (!IsStoneItem(name))
            {
                // Remove disallowed item and drop it back onto the ground near the container
                if (inv.RemoveItem(it, it.m_stack))
                {
                    // The drop point is 0.5 m along world X from the container, whatever the
                    // cart's rotation.
                    Vector3 drop = TargetContainer.transform.position + Vector3.right * 0.5f;
                    ItemDrop.DropItem(it, it.m_stack, drop, Quaternion.identity);
                }
            }
        }
    }
}
}
