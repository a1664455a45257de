/*
 * Exercises stamping as the cart is pulled: stone-paid paved stamps, level-only stamps, paint-only
 * stamps, configured ranges and offsets, and the server entry points with their throttle. Stamps
 * parses printed stamp lines into "prefab (position)" strings. StampObjects counts the TerrainOp
 * clones actually present in the scene, so both printed and spawned results can be checked.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TelneTor;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class PavingTests
{
    static string[] Stamps(string output) =>
        Regex.Matches(output, @"Stamp (\w+)\(Clone\) at (\([^)]*\))").Select(m => $"{m.Groups[1]} {m.Groups[2]}").ToArray();

    static TerrainOp[] StampObjects(string prefab) =>
        Object.FindObjectsByType<TerrainOp>(FindObjectsSortMode.None).Where(op => op.name == prefab + "(Clone)").ToArray();

    [Fact]
    public void PullingSpendsStoneOnPavedStampsThenLevelsOnly()
    {
        string output = Session.Start("add Stone 2", "use cart", "pull 4", "inv");
        // Pulling 4 m lays one stamp per metre from z 3 to z 6. The two stones pay for the first
        // two as paved stamps, the rest fall back to mud, and the inventory ends empty.
        Assert.Equal(new[]
        {
            "paved_road_v2 (0.00, -0.20, 3.00)", "paved_road_v2 (0.00, -0.20, 4.00)",
            "mud_road_v2 (0.00, -0.20, 5.00)", "mud_road_v2 (0.00, -0.20, 6.00)",
        }, Stamps(output));
        Assert.Contains("level True r1.20 offset 0.00, smooth True r1.20, paint r1.20", output);
        // Grass is cleared out to 1.80 m, wider than the 1.20 m paint radius.
        Assert.Contains("Grass cleared at (0.00, -0.20, 6.00) within 1.80 m", output);
        Assert.Contains("0 stack(s) in Paving Cart", output);
    }

    [Fact]
    public void NoStampWhilePavingIsOffOrUnderAMetre()
    {
        // The 3 m pulled while paving is off lays nothing, and 0.875 m after switching on is under
        // a metre, so both stones stay.
        string output = Session.Start("add Stone 2", "pull 3", "use cart", "pull 0.875", "inv");
        Assert.Empty(Stamps(output));
        Assert.Contains("Stone x2", output);
    }

    [Fact]
    public void LevelingOffStampsPaintOnly()
    {
        string output = Session.Start("use cart", "use LevelingLever", "pull 1", "wait 1");
        // With leveling off, the level and smooth radii drop to zero while the paint radius stays
        // 1.20.
        Assert.Contains("Stamp mud_road_v2(Clone) at (0.00, -0.20, 3.00): level False r0.00 offset 0.00, smooth False r0.00, paint r1.20", output);

        Program.Cart.GetComponent<PavingCartPaver>().ApplyLevelOnlyGlobal(new Vector3(0f, 0f, 10f), 1f);
        Assert.Equal(2, StampObjects("mud_road_v2").Length);
        // The global level-only call adds a second mud stamp, and it too has level and smooth off.
        Assert.All(StampObjects("mud_road_v2"), op => Assert.False(op.m_settings.m_level || op.m_settings.m_smooth));
    }

    [Fact]
    public void EditedSettingsApplyAtTheNextStartWithinTheirRanges()
    {
        try
        {
            World.Build();
            // The file exists only after a first build, so the edits take effect at the second
            // start.
            string text = File.ReadAllText(Session.ConfigPath)
                .Replace("LevelRadius = 1.2", "LevelRadius = 2").Replace("SmoothRadius = 1.2", "SmoothRadius = 3")
                .Replace("PaintRadius = 1.2", "PaintRadius = 9").Replace("LevelOffset = 0", "LevelOffset = 0.5")
                .Replace("OffsetX = 0", "OffsetX = 1").Replace("OffsetZ = 0", "OffsetZ = -7");
            File.WriteAllText(Session.ConfigPath, text);

            string output = Session.Start("use cart", "pull 1");
            // PaintRadius 9 comes out as 5 and is rewritten to the file. The stamp lands at z 1
            // rather than the z 3 of an unoffset stamp, so OffsetZ -7 is also held inside its
            // range.
            Assert.Contains("Stamp mud_road_v2(Clone) at (1.00, -0.20, 1.00): level True r2.00 offset 0.50, smooth True r3.00, paint r5.00", output);
            Assert.Contains("PaintRadius = 5", File.ReadAllText(Session.ConfigPath));

            output = Session.Type("turn 90", "pull 1");
            // The offset turns with the cart: after a 90° turn, the 1 m sideways offset shows up
            // as x -1.
            Assert.Contains("Stamp mud_road_v2(Clone) at (-1.00, -0.20, 2.00)", output);
        }
        finally
        {
            File.Delete(Session.ConfigPath);
        }
    }

    [Fact]
    public void ServerEntryPointStampsWithoutSpendingStoneTheOwnerPaid()
    {
        // Waiting 1.1 s first lets the server-side throttle accept a stamp.
        Session.Start("add Stone 1", "wait 1.1");
        Program.Cart.GetComponent<PavingCartPaver>().ApplyPaveGlobal(new Vector3(0f, 0f, 10f), 1.5f);
        var paved = Assert.Single(StampObjects("paved_road_v2"));
        Assert.Equal(1.5f, paved.m_settings.m_levelRadius);
        // The entry point stamps at the radius it is given, and the stone in the cart is left
        // untouched.
        Assert.Contains("Stone x1", Session.Type("inv"));
    }

    [Fact]
    public void ServerThrottleDropsStampsTooSoonOrTooNear()
    {
        Session.Start("wait 1.1");
        var paver = Program.Cart.GetComponent<PavingCartPaver>();
        paver.ApplyLevelOnlyGlobal(new Vector3(0f, 0f, 10f), 1f);
        // The second call comes right after the first, so it is dropped even though it is 10 m
        // away.
        paver.ApplyLevelOnlyGlobal(new Vector3(0f, 0f, 20f), 1f);
        Assert.Single(StampObjects("mud_road_v2"));

        Session.Type("wait 1.1");
        paver.ApplyLevelOnlyGlobal(new Vector3(0f, 0f, 11.5f), 1f);
        // After another wait, z 11.5 is 1.5 m from the last stamp and is still dropped, while z
        // 12.5 at 2.5 m is accepted.
        Assert.Single(StampObjects("mud_road_v2"));
        paver.ApplyLevelOnlyGlobal(new Vector3(0f, 0f, 12.5f), 1f);
        Assert.Equal(2, StampObjects("mud_road_v2").Length);
    }
}
