/*
 * Checks how the cart body and its two levers toggle paving and leveling. Each toggle is shown to
 * flip the flag stored in the cart's ZDO and to change the messages, hover text, lever angles and
 * spark effect. Levers sit at -45° when on and -90° when off. The leveling lever works only while
 * paving is on, and hold interactions are refused.
 */
using TelneTor;
using Xunit;

public class ToggleTests
{
    static float LeverAngle(string lever) => Program.Cart.transform.Find(lever).Find("LeverVisual").localRotation.eulerAngles.x;
    static bool SparksOn => Program.Cart.transform.Find("PavingCartSmoke").gameObject.activeSelf;

    [Fact]
    public void UsingTheCartBodyTogglesPavingAndSparks()
    {
        string output = Session.Start("use cart", "hover cart");
        Assert.Contains("[Center] Paving Enabled", output);
        // Paving state lives in the ZDO under "pave_enabled", so every part of the cart reads the
        // same flag.
        Assert.True(Session.Zdo.GetBool("pave_enabled"));
        Assert.True(SparksOn);
        Assert.Contains("Paving Cart: <color=yellow>Paving Cart</color>\n[<color=yellow>Use (E)</color>] Toggle paving (On)", output);
        Assert.Contains("Paving Cart: Paving Cart", output);
        // The hover offers the paving toggle in place of the container's Open prompt.
        Assert.DoesNotContain("Open", output);

        output = Session.Type("use cart");
        Assert.Contains("[Center] Paving Disabled", output);
        // Passing true as the default proves that false was actually stored.
        Assert.False(Session.Zdo.GetBool("pave_enabled", true));
        Assert.False(SparksOn);
    }

    [Fact]
    public void PavingLeverTogglesPavingAndFollowsTheCartBody()
    {
        // On a freshly built cart, paving starts inactive.
        Assert.Contains("Status: <color=red>INACTIVE</color>\n[<color=yellow>E</color>] Turn ON", Session.Start("hover PavingLever"));

        string output = Session.Type("use PavingLever", "hover PavingLever");
        Assert.Contains("Paving activated", output);
        Assert.Contains("ACTIVE</color>\n[<color=yellow>E</color>] Turn OFF", output);
        Assert.True(Session.Zdo.GetBool("pave_enabled"));
        Assert.Equal(-45f, LeverAngle("PavingLever"));

        Session.Type("use cart");
        // Toggling with the cart body moves the paving lever back to -90°, because both follow the
        // shared flag.
        Assert.Equal(-90f, LeverAngle("PavingLever"));
    }

    [Fact]
    public void LevelingLeverTogglesLevelingWhilePaving()
    {
        string output = Session.Start("use cart", "use LevelingLever", "hover LevelingLever");
        Assert.Contains("Leveling disabled - will only paint texture overlay", output);
        Assert.Contains("Mode: Paint Texture Only", output);
        // Turning leveling off stores false under "level_enabled". Reading it with a true default
        // proves the value is really stored.
        Assert.False(Session.Zdo.GetBool("level_enabled", true));
        Assert.False(Program.Cart.GetComponent<PavingCartPaver>().IsLevelingEnabled());
        Assert.Equal(-90f, LeverAngle("LevelingLever"));

        output = Session.Type("use LevelingLever", "hover LevelingLever");
        Assert.Contains("Mode: Level + Smooth + Paint", output);
        Assert.True(Program.Cart.GetComponent<PavingCartPaver>().IsLevelingEnabled());
        Assert.Equal(-45f, LeverAngle("LevelingLever"));
    }

    [Fact]
    public void LevelingLeverRefusesWhilePavingIsOff()
    {
        string output = Session.Start("use LevelingLever", "hover LevelingLever");
        Assert.Contains("[Center] ⚠️ Enable paving first!", output);
        Assert.Contains("Interact returned False", output);
        Assert.Contains("Inactive (enable paving first)", output);
        // The refused toggle leaves "level_enabled" at its true default and the lever at -45°.
        Assert.True(Session.Zdo.GetBool("level_enabled"));
        Assert.Equal(-45f, LeverAngle("LevelingLever"));
    }

    [Fact]
    public void HoldingEChangesNothing()
    {
        string output = Session.Start("use cart hold", "use PavingLever hold");
        // Both hold interactions return false, and paving and sparks stay off.
        Assert.Equal(2, output.Split("Interact returned False").Length - 1);
        Assert.False(Session.Zdo.GetBool("pave_enabled", true));
        Assert.False(SparksOn);
    }
}
