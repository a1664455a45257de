/*
 * Verifies what building the world does once the mod loads: configuration is bound and completed,
 * Harmony patches and the coroutine runner exist, and both routed calls stamp terrain. It also
 * checks that the cart is registered as a hammer piece with its parts, materials and wrapped
 * container. Other checks cover how Awake patches add a missing paver and how item names are
 * judged to be stone.
 */
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TelneTor;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LoadingTests
{
    [Fact]
    public void LoadingTheModBindsPatchesAndRegistersItsCalls()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Session.ConfigPath));
        // The config is written before World.Build so that binding reads 2.5 instead of the
        // default, and the finally block deletes it so later tests start from defaults.
        File.WriteAllText(Session.ConfigPath, "[Paving]\nLevelRadius = 2.5\n");
        try
        {
            string output = Session.Capture(() => World.Build());

            Assert.Equal(2.5f, TelneTor.TelneTor.PavingLevelRadius.Value);
            // Counting non-comment "key = value" lines shows binding filled the file out to seven
            // settings, the pre-set radius included.
            Assert.Equal(7, File.ReadAllLines(Session.ConfigPath).Count(line => !line.StartsWith("#") && line.Contains(" = ")));
            Assert.True(Harmony.HasAnyPatches(TelneTor.TelneTor.PluginGUID));
            Assert.Contains("has landed", output);

            // Exactly one runner object exists after the build.
            Assert.Single(Object.FindObjectsByType<PavingCartRunner>(FindObjectsSortMode.None));
            bool ran = false;
            IEnumerator Routine() { ran = true; yield break; }
            Assert.NotNull(PavingCartRunner.Run(Routine()));
            // ran is already true when Run returns, so the routine's first step executes during
            // the call itself.
            Assert.True(ran);

            output = Session.Capture(() =>
            {
                // Each call passes an empty ZDOID, a position, a radius and a flag. The output
                // shows the pave call stamps paved_road_v2 and the level-only call stamps
                // mud_road_v2.
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "PavingCart_DoPave", new ZDOID(), Vector3.zero, 1f, true);
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "PavingCart_DoLevelOnly", new ZDOID(), Vector3.zero, 1f, true);
            });
            Assert.Contains("Stamp paved_road_v2(Clone)", output);
            Assert.Contains("Stamp mud_road_v2(Clone)", output);
        }
        finally
        {
            File.Delete(Session.ConfigPath);
        }
    }

    [Fact]
    public void PavingCartIsAHammerPieceAndBuildsWithItsParts()
    {
        Session.Start();

        // Exactly one piece is registered on the Hammer, and its requirements are read back in
        // order as "amount item" pairs.
        var piece = Assert.Single(PieceManager.Instance.GetPieces("Hammer")).PieceConfig;
        Assert.Equal("Misc", piece.Category);
        Assert.Equal("Paving Cart", Localization.instance.Localize(piece.Name));
        Assert.Equal("Load with stone, pull to lay paved path.", Localization.instance.Localize(piece.Description));
        Assert.Equal("2 SurtlingCore, 20 ElderBark, 10 BronzeNails, 2 Iron, 8 Stone",
            string.Join(", ", piece.Requirements.Select(r => $"{r.Amount} {r.Item}")));

        var cart = Program.Cart.transform;
        Assert.NotNull(cart.GetComponent<PavingCartPaver>());
        // The smoke child starts inactive, and ToggleTests expects it to switch on with paving.
        Assert.False(cart.Find("PavingCartSmoke").gameObject.activeSelf);
        var clubMesh = ZNetScene.instance.GetPrefab("Club").GetComponent<MeshFilter>().sharedMesh;
        foreach (var lever in new[] { "PavingLever", "LevelingLever" })
        {
            var visual = cart.Find(lever).Find("LeverVisual");
            // Both levers reuse the Club prefab's mesh itself rather than a copy, tinted to a red
            // channel of 0.5.
            Assert.Same(clubMesh, visual.GetComponent<MeshFilter>().sharedMesh);
            Assert.Equal(0.5f, visual.GetComponent<MeshRenderer>().sharedMaterials[0].color.r);
        }
        Assert.Equal(1f, cart.Find("SurtlingCoreVisual").Find("CoreVisual").GetComponent<MeshRenderer>().sharedMaterials[0].color.r);
        Assert.Null(cart.Find("SurtlingCoreVisual").GetComponentInChildren<Collider>());
        Assert.Equal(1.9f, cart.Find("Body").GetComponent<MeshRenderer>().sharedMaterials[0].color.r);
        // The stock Cart body keeps 0.55 while the paving cart's body reads 1.9, so the tint lands
        // on the paving cart's own material.
        Assert.Equal(0.55f, ZNetScene.instance.GetPrefab("Cart").transform.Find("Body").GetComponent<MeshRenderer>().sharedMaterials[0].color.r);
        Assert.Same(cart.GetComponent<Container>(), cart.GetComponent<StoneOnlyContainer>().TargetContainer);
    }

    [Fact]
    public void AwakePatchesGiveAPavingCartWithoutAPaverOne()
    {
        World.Build();
        var prefab = ZNetScene.instance.GetPrefab("PavingCart");
        // With the paver stripped from the registered prefab, creating a new ZNetScene is enough
        // to put one back during its Awake.
        Object.DestroyImmediate(prefab.GetComponent<PavingCartPaver>());
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        Assert.NotNull(prefab.GetComponent<PavingCartPaver>());

        var spawned = new GameObject("PavingCart(Clone)");
        spawned.AddComponent<ZNetView>();
        // A bare object named "PavingCart(Clone)" gets a paver as soon as a ZNetView is added,
        // matching on the clone name.
        Assert.NotNull(spawned.GetComponent<PavingCartPaver>());
    }

    [Fact]
    public void OnlyNamesContainingStoneAreStone()
    {
        // Matching ignores case and accepts "stone" anywhere in the name, as "Cobblestone" shows,
        // while empty and null names are rejected.
        foreach (var name in new[] { "Stone", "$item_stone", "STONE1", "Cobblestone" })
            Assert.True(StoneOnlyContainer.IsStoneItem(name), name);
        foreach (var name in new[] { "Wood", "$item_flint", "", null })
            Assert.False(StoneOnlyContainer.IsStoneItem(name), name);
    }
}
