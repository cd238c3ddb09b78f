using System;
using System.IO;
using System.Linq;
using AlroTec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlroTec.Tests;

// Each test gets a host of its own in a new folder, with the log captured.
public abstract class HostTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "alrotec-tests", Guid.NewGuid().ToString("N"));
    protected readonly GameHost Host;
    protected readonly StringWriter Log = new();
    private readonly TextWriter _out = System.Console.Out;

    protected HostTest()
    {
        System.Console.SetOut(Log);
        Host = new GameHost(Folder);
    }

    protected static string WorldFolder => Path.Combine(GameHost.DataDirectory, GameHost.WorldUID.ToString());

    // A server world with the mods and the plug-in loaded, and its first frames run.
    protected Plugin StartServer()
    {
        Host.StartWorld();
        Host.LoadMods();
        Plugin plugin = Host.Load<Plugin>();
        Host.Frames(0.5f);
        return plugin;
    }

    protected static string Row(string label) => GameHost.PanelRows().FirstOrDefault(r => r.StartsWith(label + ":")) ?? "";

    public void Dispose()
    {
        Host.Dispose();
        System.Console.SetOut(_out);
    }
}
