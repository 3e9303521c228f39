// The start: plays the host's part. It loads the plug-in as the loader does, then runs one game frame
// for each line of standard input: "<environment name> [interior] [space]".
using System.Reflection;
using BepInEx;
using UnityEngine;

Host.Load();
string line;
while ((line = Console.ReadLine()) != null)
    Host.Frame(line);

public static class Host
{
    public static BaseUnityPlugin Load()
    {
        // As the loader does: the class marked BepInPlugin in the plug-in's assembly, added to a GameObject.
        var type = Assembly.Load("BurialVideoPlugin").GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin)));
        var plugin = (BaseUnityPlugin)new GameObject("PluginManager").AddComponent(type);
        EnvMan.instance = new EnvMan();
        Player.m_localPlayer = new Player();
        return plugin;
    }

    public static void Frame(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Player.m_localPlayer.m_inInterior = words.Contains("interior");
        EnvMan.instance.UpdateEnvironment(words.FirstOrDefault() ?? "");
        Engine.Frame(words.Contains("space") ? new[] { KeyCode.Space } : new KeyCode[0]);
    }
}
