/*
 * Tests drive the plug-in through Host.Frame, one input line per frame as the example does, and
 * assert on the console output that each batch of frames logs. GameTest's static constructor
 * redirects the console and loads the plug-in only once, because each load would patch again. Test
 * parallelization is off because every test class shares that one writer and the one loaded
 * plug-in. Each test writes or omits the video beside the plug-in assembly, and Dispose afterwards
 * puts the shared state back.
 */
using System.Buffers.Binary;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in loaded once for the whole run, as the example loads it: each load would patch again.
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// Shared by every test; Frames clears it first, so each call returns only the output of its
    /// own frames.
    /// </summary>
    private static readonly StringWriter Log = new StringWriter();
    protected static readonly BaseUnityPlugin Plugin;
    /// <summary>
    /// Taken before any Frames call clears the writer, so it keeps the messages logged during
    /// loading.
    /// </summary>
    protected static readonly string LoadLog;
    protected static readonly string VideoPath;

    static GameTest()
    {
        // Must come before Host.Load, or the plug-in's loading messages would go to the real
        // console and LoadLog would miss them.
        Console.SetOut(Log);
        Plugin = Host.Load();
        LoadLog = Log.ToString();
        // The same path the plug-in logs as "Looking for:", so writing here is how a test supplies
        // or withholds the clip.
        VideoPath = Path.Combine(Path.GetDirectoryName(Plugin.GetType().Assembly.Location), "burial_chamber_intro.mp4");
    }

    // Frames as the example runs them, one a line; returns what they logged.
    protected static string Frames(params string[] lines)
    {
        Log.GetStringBuilder().Clear();
        foreach (var line in lines) Host.Frame(line);
        return Log.ToString();
    }

    protected static string[] Repeat(string line, int count) => Enumerable.Repeat(line, count).ToArray();

    /// <summary>
    /// Splitting on the text gives one more piece than there are matches: "a X b X" splits on "X"
    /// into three pieces, giving 2.
    /// </summary>
    protected static int Count(string log, string text) => log.Split(text).Length - 1;

    protected static Canvas[] Canvases => Resources.FindObjectsOfTypeAll<Canvas>();

    /// <summary>
    /// AllowSkip is a static field of the plug-in class, so it is set with a null target.
    /// </summary>
    protected static void SetAllowSkip(bool allow) => Plugin.GetType().GetField("AllowSkip").SetValue(null, allow);

    // A one-second clip: an mp4 movie header (mvhd, version 0) with a timescale of 1000 and a duration of 1000.
    protected static void WriteOneSecondVideo()
    {
        // Box layout: size at 0, "mvhd" at 4, version and flags at 8 (left zero, so version 0),
        // then creation and modification times, timescale at 20 and duration at 24. The stub reads
        // this as ceil(1000 × 30 / 1000) = 30 frames.
        var box = new byte[32];
        BinaryPrimitives.WriteInt32BigEndian(box, box.Length);
        "mvhd"u8.CopyTo(box.AsSpan(4));
        BinaryPrimitives.WriteInt32BigEndian(box.AsSpan(20), 1000);
        BinaryPrimitives.WriteInt32BigEndian(box.AsSpan(24), 1000);
        File.WriteAllBytes(VideoPath, box);
    }

    public void Dispose()
    {
        File.Delete(VideoPath);
        SetAllowSkip(true);
        // A frame outside the crypt resets the trigger, so the next test starts as if arriving
        // fresh.
        Frames("Meadows");
    }
}

public class LoadingTests : GameTest
{
    [Fact]
    public void LooksBesideItsAssemblyWarnsOfAMissingVideoAndPatchesTheEnvironmentUpdate()
    {
        Assert.Contains($"Looking for: {VideoPath}", LoadLog);
        Assert.Contains("burial_chamber_intro.mp4 not found", LoadLog);
        // Leaving logs the reset even though no video was found.
        Assert.Contains("Exited Burial Chamber – video trigger reset.", Frames("Crypt", "Meadows"));
    }
}

public class TriggerTests : GameTest
{
    [Fact]
    public void PlaysOncePerVisitAndAgainOnTheNextVisit()
    {
        WriteOneSecondVideo();
        Assert.Empty(Frames("Meadows", "Meadows"));
        // 40 crypt frames are more than the 31 that the overlay test shows this clip needs to
        // finish, so each visit ends its playback before leaving.
        var visit = Repeat("Crypt", 40).Append("Meadows");
        string log = Frames(visit.Concat(visit).ToArray());
        Assert.Equal(2, Count(log, "[VideoMod] Playing Burial Chamber intro video..."));
        Assert.Equal(2, Count(log, "[VideoMod] Video finished."));
        Assert.Equal(2, Count(log, "Exited Burial Chamber – video trigger reset."));
    }

    [Fact]
    public void AnyInteriorCountsAndOnlyWithoutAForestCryptGeneratorLogsTheFallback()
    {
        WriteOneSecondVideo();
        // Any interior counts, even when the environment name is not a crypt.
        var visit = Repeat("Meadows interior", 40).Append("Meadows").ToArray();
        string log = Frames(visit);
        Assert.Equal(1, Count(log, "Playing Burial Chamber intro video"));
        Assert.Contains("InInterior true, playing video (dungeon detected)", log);

        var crypt = new GameObject("DG_ForestCrypt(Clone)");
        crypt.AddComponent<DungeonGenerator>();
        log = Frames(visit);
        // Destroyed before the asserts, so a failing assert cannot leave the generator behind for
        // later tests.
        UnityEngine.Object.Destroy(crypt);
        Assert.Equal(1, Count(log, "Playing Burial Chamber intro video"));
        Assert.DoesNotContain("InInterior true", log);
    }
}

public class OverlayTests : GameTest
{
    [Fact]
    public void ShowsThePlayersTextureFullScreenUntilTheClipEndsThenRemovesAll()
    {
        WriteOneSecondVideo();
        Frames("Crypt");
        var canvas = Assert.Single(Canvases);
        Assert.Equal(("BurialVideoCanvas", RenderMode.ScreenSpaceOverlay, 9999), (canvas.name, canvas.renderMode, canvas.sortingOrder));
        var player = canvas.gameObject.GetComponent<UnityEngine.Video.VideoPlayer>();
        var images = Resources.FindObjectsOfTypeAll<RawImage>();
        Assert.Equal(Color.black, images.Single(i => i.name == "VideoBackground").color);
        Assert.NotNull(player.texture);
        Assert.Same(player.texture, images.Single(i => i.name == "VideoRender").texture);
        Assert.All(images, i => Assert.Equal(Vector2.one, i.gameObject.GetComponent<RectTransform>().anchorMax));

        Assert.DoesNotContain("Video finished.", Frames(Repeat("Crypt", 29)));
        // The first crypt frame is spent preparing, and the 30-frame clip then ends on the 31st.
        Assert.Contains("[VideoMod] Video finished.", Frames("Crypt"));
        Assert.False(player.isPlaying);
        Assert.Empty(Canvases);
        Assert.Empty(Resources.FindObjectsOfTypeAll<RawImage>());
    }

    [Fact]
    public void SpaceSkipsThePlaybackUnlessSkippingIsOff()
    {
        WriteOneSecondVideo();
        SetAllowSkip(false);
        // With skipping off, the space press is ignored and the overlay stays.
        Assert.DoesNotContain("skipped", Frames("Crypt", "Crypt space", "Crypt"));
        Assert.Single(Canvases);

        SetAllowSkip(true);
        // The same playback is still running, so this space press skips it.
        string log = Frames("Crypt space", "Crypt");
        Assert.Contains("[VideoMod] Video skipped by player.", log);
        Assert.Contains("[VideoMod] Video finished.", log);
        Assert.Empty(Canvases);
    }

    [Fact]
    public void AVideoMissingOrUnpreparableIsSkippedWithAWarningAndNoOverlay()
    {
        string log = Frames("Crypt");
        Assert.Contains("[VideoMod] Video file missing – skipping playback.", log);
        Assert.DoesNotContain("Playing", log);
        Assert.Empty(Canvases);

        File.WriteAllText(VideoPath, "no movie header");
        // The Meadows frame resets the trigger that the first crypt frame used, so the next crypt
        // visit tries again and meets the file with no movie header.
        Assert.Contains("[VideoMod] Video could not be prepared", Frames("Meadows", "Crypt", "Crypt"));
        Assert.Empty(Canvases);
    }
}
