// Stand-in for the game's own classes that the plug-in reads: only what it calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name;
}

public class EnvMan
{
    public static EnvMan instance;
    private EnvSetup m_currentEnv;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    // Runs each frame with the name of the environment the game is in. Not inlined, so that a caller
    // compiled before a patch still reaches the patched body.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvironment(string name)
    {
        m_currentEnv = new EnvSetup { m_name = name };
    }
}

public class Player
{
    public static Player m_localPlayer;
    public bool m_inInterior;

    public bool InInterior() => m_inInterior;
}

public class DungeonGenerator : MonoBehaviour { }
