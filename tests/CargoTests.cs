/*
 * Checks that the paving cart's container takes only stone, and that items slipped in beside its
 * check are dropped back out. Ordinary containers still take any item.
 */
using UnityEngine;
using Xunit;

public class CargoTests
{
    [Fact]
    public void CartTakesStoneAndTurnsOtherItemsAway()
    {
        // Wood is turned away with a center message, and AddItem reports false, so the cart holds
        // zero stacks.
        string output = Session.Start("add Wood 3", "inv");
        Assert.Contains("[Center] ⚠️ Paving Cart only accepts stone materials", output);
        Assert.Contains("AddItem returned False", output);
        Assert.Contains("0 stack(s) in Paving Cart", output);

        output = Session.Type("add Stone 5", "inv");
        Assert.Contains("AddItem returned True", output);
        Assert.Contains("Stone x5", output);
    }

    [Fact]
    public void KillSwitchDropsWhatGotInBesideTheCart()
    {
        string output = Session.Start("add Stone 5", "drag Wood 2", "wait 1", "inv", "look");
        // After a one-second wait, the dragged wood is gone from the cart and lies on the ground
        // at (0.5, 0, 2), leaving only the stone stack.
        Assert.Contains("Stone x5\n1 stack(s) in Paving Cart", output.Replace("\r", ""));
        Assert.Contains("On the ground: Wood x2 at (0.50, 0.00, 2.00)", output);

        // An owner uid one past the local uid can't match the local peer, and in that case the
        // dragged wood is expected to stay as a second stack, with nothing dropped.
        Session.Zdo.m_owner = ZNet.instance.m_uid + 1;
        output = Session.Type("drag Wood 1", "wait 1", "inv", "look");
        Assert.Contains("Wood x1\n2 stack(s) in Paving Cart", output.Replace("\r", ""));
        Assert.DoesNotContain("Wood x1 at", output);
    }

    [Fact]
    public void OtherContainersTakeAnyItem()
    {
        World.Build();
        // A plain Container has no stone filter, so AddItem succeeds and the wood ends up in its
        // items.
        var chest = new GameObject("Chest").AddComponent<Container>();
        var wood = new ItemDrop.ItemData { m_shared = { m_name = "Wood" }, m_stack = 3 };
        Assert.True(chest.GetInventory().AddItem(wood));
        Assert.Contains(wood, chest.GetInventory().GetAllItems());
    }
}
