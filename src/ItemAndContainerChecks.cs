using HarmonyLib;
using UnityEngine;

namespace TelneTor
{
// Item validation
[HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[] { typeof(ItemDrop.ItemData) })]
public static class Inventory_AddItem_Patch
{
    // Returning false skips vanilla AddItem and hands __result back to the caller; returning true
    // lets vanilla AddItem run unchanged.
    static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only check inventories that might be our paving cart
        Container container = (__instance.m_name == "Paving Cart") ? FindContainerForInventory(__instance) : null;

        // The cheap inventory-name test runs first, so the scene-wide container search only
        // happens for inventories named "Paving Cart", and the owning object's name must also
        // match.
        if (container == null || !container.gameObject.name.StartsWith("PavingCart"))
            return true; // allow vanilla behavior

        Jotunn.Logger.LogDebug($"Trying to add item: {item.m_shared.m_name}");

        if (!StoneOnlyContainer.IsStoneItem(item.m_shared.m_name))
        {
            // Block insertion
            Player.m_localPlayer?.Message(
            MessageHud.MessageType.Center,
            "⚠️ Paving Cart only accepts stone materials",
            0,
            null
            );
            // Tells the caller the item was not added, so it stays where it came from.
            __result = false;
            return false;
        }

        return true;
    }

    // Scans every Container in the scene and matches by reference to the inventory. Returns null
    // when no container owns it.
    static Container FindContainerForInventory(Inventory inventory)
    {
        // Find the Container in the scene that owns this specific inventory
        Container[] allContainers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
        foreach (var container in allContainers)
        {
            if (container.GetInventory() == inventory)
            {
                return container;
            }
        }
        return null;
    }
}

// Replace container hover text with the paver's
[HarmonyPatch(typeof(Container), "GetHoverText")]
public static class Container_GetHoverText_Patch
{
    static bool Prefix(Container __instance, ref string __result)
    {
        // Only suppress the default "Open" for your paver cart clone
        if (!__instance.gameObject.name.StartsWith("PavingCart"))
            return true;

        // Find our custom paver and ask it for the hover text
        var paver = __instance.GetComponentInParent<PavingCartPaver>();
        // Without a PavingCartPaver up the hierarchy, the vanilla hover text is kept.
        if (!paver)
            return true;
        __result = paver.GetHoverText();
        return false; // suppress vanilla Container hover
    }
}

// Display correct name duiring construction
[HarmonyPatch(typeof(Vagon), "GetHoverName")]
public static class Vagon_GetHoverName_Patch
{
    static void Postfix(Vagon __instance, ref string __result)
    {
        // Only change names for our paving cart instances
        if (__instance && __instance.gameObject && __instance.gameObject.name.StartsWith("PavingCart"))
        {
            // When Localization.instance is null, the fixed English name is used instead of the
            // localized key.
            if (Localization.instance != null)
                __result = Localization.instance.Localize("$piece_pavingcart_name");
            else
                __result = "Paving Cart"; // fallback
        }
    }
}
}
