// The start: does the host's part. It loads the plug-in as the loader does into a stand-in server
// world (with --headless, a dedicated server), runs frames for a few seconds, prints the panel's
// rows and unloads the plug-in.
using System.IO;
using System.Linq;
using BepInEx;

bool headless = args.Contains("--headless");
using var host = new GameHost(Path.Combine(Path.GetTempPath(), "alrotec-example"));
host.StartWorld(server: true, headless: headless);
host.LoadMods();
BaseUnityPlugin plugin = host.Load<AlroTec.Plugin>();
host.Frames(5f);
System.Console.WriteLine(headless ? "Dedicated server: no panel" : "Panel:");
foreach (string row in GameHost.PanelRows()) System.Console.WriteLine("  " + row);
host.Unload(plugin);
System.Console.WriteLine("Data folder: " + GameHost.DataDirectory);
foreach (string file in Directory.GetFiles(GameHost.DataDirectory, "*", SearchOption.AllDirectories).Order()) System.Console.WriteLine("  " + Path.GetRelativePath(GameHost.DataDirectory, file));
