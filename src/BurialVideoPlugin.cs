using BepInEx;
using HarmonyLib;
using System.IO;
using System.Reflection;
using UnityEngine;
using System.Collections;
using BepInEx.Logging;

namespace ValheimVideoMod
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public class BurialVideoPlugin : BaseUnityPlugin
    {
        // ========== CONFIG ==========
        // Plugin info
        public const string PluginGUID = "com.lorneno.valheim.Globglogabgalab";
        public const string PluginName = "Burial Chamber Video Player";
        public const string PluginVersion = "1.0.0";

        // Harmony instance
        internal static Harmony HarmonyInstance = new Harmony(PluginGUID);

        // Exposed for other scripts
        internal static BurialVideoPlugin Instance;
        public static string VideoPath;
        public static bool AllowSkip = true;
        internal static ManualLogSource PluginLogger => Instance?.Logger;

        // ========== AWAKE ==========
        private void Awake()
        {
            Instance = this;

            // The video is expected next to the plugin assembly
            VideoPath = Path.Combine(Path.GetDirectoryName(Info.Location), "burial_chamber_intro.mp4");

            Logger.LogInfo($"Burial Chamber Video Mod loaded. Looking for: {VideoPath}");

            // A missing file only warns; patches still apply and each playback attempt checks the
            // file again, so a video added later is picked up without a restart.
            if (!File.Exists(VideoPath))
            {
                Logger.LogWarning("burial_chamber_intro.mp4 not found – mod will be inactive until a video is placed.");
            }

            // Apply Harmony patches
            HarmonyInstance.PatchAll();
        }

        internal void RunCoroutine(IEnumerator routine)
        {
            StartCoroutine(routine);
        }
    }

// ---- The Harmony patch that triggers the video ----
[HarmonyPatch]
public static class DungeonVideoPatch
{
    private static bool _videoPlayedThisVisit = false;
    private static bool _wasInCrypt = false;
    private const string CryptEnv = "Crypt";
    private const string DungeonTag = "DG_ForestCrypt";

    // Patch the environment update method, trying the known names on EnvMan first
    // and falling back to Player.
    static MethodBase TargetMethod()
    {
        // Names are tried in order and the first that exists is patched; if none exist this
        // returns null and Harmony has no target to patch.
        var method = AccessTools.Method(typeof(EnvMan), "UpdateEnvironment");
        if (method != null) return method;
        method = AccessTools.Method(typeof(EnvMan), "UpdateEnv");
        if (method != null) return method;
        method = AccessTools.Method(typeof(Player), "UpdateEnvironment");
        if (method != null) return method;
        method = AccessTools.Method(typeof(Player), "UpdateEnv");
        return method;
    }

    public static void Postfix()
    {
        // We don't even need to check the object again – the original method already ran
        // Instead, we track the player and check interior state.

        var player = Player.m_localPlayer;
        if (player == null) return;

        // The flags make one playback per visit: once started, the video cannot start again until
        // a frame reports the player outside, which clears both flags.
        bool isInBurialChamber = IsInBurialChamber(player);

        if (isInBurialChamber && !_videoPlayedThisVisit)
        {
            // Trigger the video
            BurialVideoPlugin.Instance.RunCoroutine(PlayVideoRoutine());
            // Set right after starting the coroutine, not when playback ends, so later frames
            // during preparation do not start a second overlay.
            _videoPlayedThisVisit = true;
            _wasInCrypt = true;
        }
        else if (!isInBurialChamber && _wasInCrypt)
        {
            // Player exited the crypt – reset for second visit
            _wasInCrypt = false;
            _videoPlayedThisVisit = false;
            BurialVideoPlugin.PluginLogger?.LogInfo("Exited Burial Chamber – video trigger reset.");
        }
    }

    /// <summary>
    /// Detect if the player is inside a Burial Chamber.
    /// </summary>
    private static bool IsInBurialChamber(Player player)
    {
        // 1. Check environment name via EnvMan (most reliable)
        if (EnvMan.instance != null)
        {
            var env = EnvMan.instance.GetCurrentEnvironment();
            // A missing environment becomes an empty name, so the Contains checks below run
            // without a null check.
            string envName = env?.m_name ?? "";
            if (envName.Contains(CryptEnv) || envName.Contains(DungeonTag))
                return true;
        }

        // 2. Check if the player is in a dungeon/interior at all
        if (player.InInterior())
        {
            // 3. Check a loaded dungeon generator's gameobject name
            var generator = FindActiveDungeonGenerator();
            // Any interior returns true below whether or not this matches, so this check only
            // decides which path reports the hit, not the result.
            if (generator != null && generator.gameObject.name.Contains(DungeonTag))
                return true;

            // Generic interior – play the video as a fallback (catches custom dungeons)
            BurialVideoPlugin.PluginLogger?.LogInfo("InInterior true, playing video (dungeon detected)");
            // Every interior counts as a burial chamber here, so any indoor dungeon triggers the
            // video.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Find a loaded DungeonGenerator whose name contains DG_ForestCrypt.
    /// </summary>
    private static DungeonGenerator FindActiveDungeonGenerator()
    {
        // Search all dungeon generators currently in the scene
        DungeonGenerator[] generators = Resources.FindObjectsOfTypeAll<DungeonGenerator>();
        // FindObjectsOfTypeAll also returns inactive objects and assets, so a match does not prove
        // the generator is in the player's current location.
        foreach (var gen in generators)
        {
            if (gen.name.Contains(DungeonTag))
                return gen;
        }
        return null;
    }

    // ---- VIDEO PLAYER ----
    private static IEnumerator PlayVideoRoutine()
    {
        string videoPath = BurialVideoPlugin.VideoPath;
        if (!File.Exists(videoPath))
        {
            BurialVideoPlugin.PluginLogger?.LogWarning("[VideoMod] Video file missing – skipping playback.");
            yield break;
        }

        BurialVideoPlugin.PluginLogger?.LogInfo("[VideoMod] Playing Burial Chamber intro video...");

        // Create a fullscreen UI canvas
        GameObject canvasGo = new GameObject("BurialVideoCanvas");
        // Kept across scene loads so the overlay and its coroutine objects are not torn down
        // mid-playback; the Destroy at the end is the only cleanup.
        UnityEngine.Object.DontDestroyOnLoad(canvasGo);

        Canvas canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws the overlay above the game's own screen-space canvases.
        canvas.sortingOrder = 9999;

        // Black background to cover everything
        GameObject bg = new GameObject("VideoBackground");
        bg.transform.SetParent(canvasGo.transform, false);
        var bgImg = bg.AddComponent<UnityEngine.UI.RawImage>();
        bgImg.color = Color.black;
        var bgRect = bg.GetComponent<RectTransform>();
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        // Zero size delta with full-stretch anchors makes the rect fill the whole screen.
        bgRect.sizeDelta = Vector2.zero;

        // RawImage for the video texture
        GameObject videoGo = new GameObject("VideoRender");
        videoGo.transform.SetParent(canvasGo.transform, false);
        UnityEngine.UI.RawImage videoImage = videoGo.AddComponent<UnityEngine.UI.RawImage>();
        var vRect = videoGo.GetComponent<RectTransform>();
        vRect.anchorMin = Vector2.zero;
        vRect.anchorMax = Vector2.one;
        vRect.sizeDelta = Vector2.zero;

        // VideoPlayer component
        UnityEngine.Video.VideoPlayer player = canvasGo.AddComponent<UnityEngine.Video.VideoPlayer>();
        player.playOnAwake = false;
        player.source = UnityEngine.Video.VideoSource.Url;
        player.url = videoPath;
        player.isLooping = false;
        player.skipOnDrop = true;
        // APIOnly leaves the frames in player.texture, which the RawImage displays; no camera or
        // render target is involved.
        player.renderMode = UnityEngine.Video.VideoRenderMode.APIOnly;

        // Wait for video to be prepared
        bool failed = false;
        player.errorReceived += (source, message) => failed = true;
        player.Prepare();
        // Prepare is asynchronous; the texture is only valid once isPrepared is true. A file that
        // cannot be prepared reports an error, which ends the wait and removes the overlay.
        while (!player.isPrepared && !failed)
            yield return null;
        if (failed)
        {
            GameObject.Destroy(canvasGo);
            BurialVideoPlugin.PluginLogger?.LogWarning("[VideoMod] Video could not be prepared – skipping playback.");
            yield break;
        }

        // Assign the video texture
        videoImage.texture = player.texture;

        // Press Space to skip at any time
        bool skipped = false;
        player.Play();

        // isPlaying drops to false when a non-looping clip ends, which ends the loop just as a
        // skip does.
        while (player.isPlaying && !skipped)
        {
            // GetKeyDown is true only on the frame the key goes down, so this is polled once per
            // frame before yielding.
            if (BurialVideoPlugin.AllowSkip && Input.GetKeyDown(KeyCode.Space))
            {
                skipped = true;
                BurialVideoPlugin.PluginLogger?.LogInfo("[VideoMod] Video skipped by player.");
            }
            yield return null;
        }

        // Clean up
        player.Stop();
        GameObject.Destroy(canvasGo);
        BurialVideoPlugin.PluginLogger?.LogInfo("[VideoMod] Video finished.");
    }
}
}
