using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the host as a user does and returns what it printed.</summary>
static class Session
{
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "com.evnerio.pavers.cfg");

    /// <summary>Starts the host, places a cart and types the commands.</summary>
    public static string Start(params string[] commands) => Capture(() => World.Build()) + Type(new[] { "build" }.Concat(commands).ToArray());

    public static string Type(params string[] commands) => Capture(() => { foreach (var c in commands) Program.Execute(c); });

    public static string Capture(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    public static ZDO Zdo => Program.Cart.GetComponent<ZNetView>().GetZDO();
}
