/*
 * Drives the PhotoStudio plugin through a Game object that runs key chords, clicks, settings
 * changes and frames against engine objects built by Fresh. Each test then reads back what the
 * plugin changed and whether it put it back. Engine.Shown, InputLockManager, Studio's statics and
 * the wrote list are shared static state, which is why parallel runs are switched off for the
 * assembly. Fresh routes the game's report lines into wrote, and Newest picks the last written
 * file with a given ending. The final test checks Ledger on its own: it undoes recorded changes
 * newest first and skips any that something else has overruled since.
 */
using KSP.UI;
using KspHost;
using PhotoStudio;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests;

public class PluginTests
{
    /// <summary>
    /// wrote accumulates across tests; Newest only looks at the last match, so each test must write
    /// before it reads.
    /// </summary>
    static readonly List<string> wrote = new();
    /// <summary>
    /// Each game gets its own temp root named from eight hex digits of a new GUID. The Report hook
    /// keeps the text between the 9-character "  wrote: " prefix and the last "  (", so a line of
    /// the form "  wrote: x.png  (…)" yields "x.png".
    /// </summary>
    static Game Fresh(bool flight = false) => new(Path.Combine(Path.GetTempPath(), "ksp-" + Guid.NewGuid().ToString("N")[..8]), flight)
    { Report = line => { if (line.StartsWith("  wrote: ")) wrote.Add(line[9..line.LastIndexOf("  (")]); } };
    /// <summary>
    /// The prefix match lets "Photo Studio" find every object the studio built.
    /// </summary>
    static Transform[] Named(string name) => Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith(name)).ToArray();
    static T Find<T>(string name) where T : Component => Object.FindObjectsOfType<T>().First(c => c.name == name);
    static string Newest(Game g, string ends) => Path.Combine(g.Root, wrote.Last(f => f.EndsWith(ends)));
    static bool Says(string start) => Engine.Shown.Any(s => s.StartsWith(start));

    [Fact]
    public void OpenAndCloseInTheEditorPutTheGameBack()
    {
        var g = Fresh();
        Camera scenery = Find<Camera>("Scenery camera");
        Light lamp = Find<Light>("Scene light");
        Renderer floor = Find<Renderer>("Floor");
        Part part = EditorLogic.fetch.ship.parts[0];
        int mask = g.Eye.cullingMask;
        Vector3 at = g.Eye.transform.position;
        // Fog is turned into 1 or 0 so that it can be compared in a tuple with the float shadow
        // distance.
        float fog = RenderSettings.fog ? 1 : 0, reach = QualitySettings.shadowDistance;

        g.Run("alt+p");
        Assert.True(InputLockManager.lockStack.ContainsKey("PhotoStudio"));
        // Opening hides the scene's own camera, light and floor and the editor camera, leaving
        // only the studio set.
        Assert.False(scenery.enabled || lamp.enabled || EditorDriver.fetch.vabCamera.enabled || !floor.forceRenderingOff);
        Assert.Equal(CameraClearFlags.Depth, g.Eye.clearFlags);
        Assert.Equal(Part.HighlightType.Disabled, part.highlightType);
        Assert.False(UIMasterController.Instance.IsUIShowing);
        Assert.Single(Named("Photo Studio set"));

        // Escape closes, and holds the pause menu shut until it is let go.
        Engine.Hold(KeyCode.Escape);
        // While Escape is held, only the Escape lock remains, which keeps the pause menu from
        // opening.
        g.Frames(1);
        Assert.Equal(new[] { "PhotoStudio_Escape" }, InputLockManager.lockStack.Keys);
        Engine.Release(KeyCode.Escape);
        // Three frames after the release, every lock and every changed setting is back, including
        // the eye camera's mask, clear flags and position.
        g.Frames(3);
        Assert.Empty(InputLockManager.lockStack);
        Assert.True(scenery.enabled && lamp.enabled && EditorDriver.fetch.vabCamera.enabled && !floor.forceRenderingOff);
        Assert.Equal((mask, CameraClearFlags.Skybox, at), (g.Eye.cullingMask, g.Eye.clearFlags, g.Eye.transform.position));
        Assert.Equal((fog, reach), (RenderSettings.fog ? 1 : 0, QualitySettings.shadowDistance));
        Assert.Equal(Part.HighlightType.OnMouseOver, part.highlightType);
        Assert.True(UIMasterController.Instance.IsUIShowing);
        Assert.Empty(Named("Photo Studio"));
        // No pre-cull handler is left behind once the studio closes.
        Assert.Null(Camera.onPreCull);
    }

    [Fact]
    public void OpeningIsRefusedWithTheReason()
    {
        var g = Fresh();
        // Holding a part refuses the opening before anything is changed.
        EditorLogic.SelectedPart = EditorLogic.fetch.ship.parts[1];
        g.Click("Open the studio");
        Assert.True(Says("Put down the part you are holding first."));
        EditorLogic.SelectedPart = null;
        // Without the flat shader the studio cannot build, and the message names the missing
        // shader.
        Engine.Shaders.Remove("KSP/Unlit");
        g.Run("alt+p");
        Assert.True(Says("This game has none of a flat shader (KSP/Unlit)"));
        // A refused opening leaves no input lock.
        Assert.Empty(InputLockManager.lockStack);
    }

    [Fact]
    public void InFlightACameraChangeClosesAndEverythingComesBack()
    {
        var g = Fresh(flight: true);
        Transform rig = FlightCamera.fetch.transform;
        Vector3 at = rig.position;
        Renderer flea = FlightGlobals.VesselsLoaded[1].parts[0].GetComponentsInChildren<Renderer>()[0];
        g.Click("Open the studio");
        // Opening in flight pauses the game, stops the flight camera's updates, hides the other
        // vessel and moves the camera rig.
        Assert.True(FlightDriver.Pause);
        Assert.False(FlightCamera.fetch.updateActive || Find<Camera>("Camera ScaledSpace").enabled);
        Assert.True(flea.forceRenderingOff);
        Assert.NotEqual(at, rig.position);

        // Any camera mode change closes the studio and restores all of these.
        GameEvents.OnCameraChange.Fire(CameraManager.CameraMode.IVA);
        Assert.False(FlightDriver.Pause || flea.forceRenderingOff);
        Assert.True(FlightCamera.fetch.updateActive && Find<Camera>("Camera ScaledSpace").enabled);
        Assert.Equal(at, rig.position);
        Assert.Empty(InputLockManager.lockStack);
    }

    [Fact]
    public void APictureIsTheChosenMultipleOfTheScreenAndSeeThroughWorksOutItsAlpha()
    {
        var g = Fresh();
        // "three times" gives 1920×1080, three times the screen size.
        g.Run("set:size=three times");
        g.Run("alt+p");
        g.Run("alt+s");
        string plain = Newest(g, ".png");
        Assert.Contains("Kerbal X - white studio - ", plain);
        using (var image = Image.Load<Rgba32>(plain))
        {
            Assert.Equal((1920, 1080), (image.Width, image.Height));
            Assert.Equal(new Rgba32(255, 255, 255), image[5, 5]);        // the white studio
            Assert.Equal(new Rgba32(128, 128, 128), image[960, 540]);    // the craft
        }

        g.Run("set:clear=true");
        g.Run("return");                                                 // without the modifier: nothing
        g.Run("alt+s");
        using (var image = Image.Load<Rgba32>(Newest(g, ".png")))
        {
            // With the clear setting on, the white studio becomes fully transparent while the
            // craft stays opaque.
            Assert.Equal(0, image[5, 5].A);
            Assert.Equal(new Rgba32(128, 128, 128, 255), image[960, 540]);
        }

        // A craft drawn red at 40% over what is behind it comes out plain red, 40% solid.
        Engine.Painter = (camera, into) =>
        {
            // Each channel becomes 0.6 × itself plus red's share; 0.4 × 255 = 102, so the craft is
            // solid red with alpha 102.
            Color32[] p = Engine.Pixels(into);
            for (int i = 0; i < p.Length; i++) p[i] = new Color32((byte)(p[i].r * 0.6f + 102), (byte)(p[i].g * 0.6f), (byte)(p[i].b * 0.6f), 255);
        };
        g.Run("alt+s");
        using (var image = Image.Load<Rgba32>(Newest(g, ".png")))
            Assert.Equal(new Rgba32(255, 0, 0, 102), image[960, 540]);

        // The showroom keeps its background whatever the setting.
        g.Run("alt+3");
        // The showroom shot has 3 bytes per pixel, so it carries no alpha channel even with clear
        // set.
        g.Run("alt+s");
        Assert.Contains("showroom - ", Newest(g, ".png"));
        Assert.Equal(3, Image.Identify(Newest(g, ".png")).PixelType.BitsPerPixel / 8);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheTurntableLoopWritesA36FrameGif(bool flight)
    {
        var g = Fresh(flight);
        g.Run("set:turntable=true");
        g.Run("alt+p");
        g.Click("Turntable loop");
        using var gif = Image.Load<Rgba32>(Newest(g, ".gif"));
        // The loop is 36 frames at 320×180, and frame 9 has the craft's grey at the centre.
        Assert.Equal((36, 320, 180), (gif.Frames.Count, gif.Width, gif.Height));
        Assert.Equal(new Rgba32(128, 128, 128), gif.Frames[9][160, 90]);
        // The flat index i maps to (i % 320, i / 320), so every frame must show the craft's grey
        // somewhere.
        Assert.All(gif.Frames.Cast<ImageFrame<Rgba32>>(), f => Assert.Contains(Enumerable.Range(0, 320 * 180), i => f[i % 320, i / 320] == new Rgba32(128, 128, 128)));
        Assert.True(Studio.Turning);
        Assert.True(Says("Saved: Kerbal X - turntable - "));
    }

    [Theory]
    [InlineData("alt+2", 1, "green cove")]
    [InlineData("alt+3", 2, "showroom walls")]
    [InlineData("alt+4", 3, "key")]
    [InlineData("alt+5", 4, "apron")]
    [InlineData("alt+1", 0, "white cove")]
    public void TheFiveKindsSwitchAndRebuild(string keys, int kind, string piece)
    {
        var g = Fresh();
        // Studio keys do nothing while the studio is closed, so the setting stays unchanged.
        g.Run("alt+4");                     // ignored while the studio is closed
        g.Run("alt+p");
        // For the white case the studio is switched to green first, since choosing the current
        // studio again does not rebuild.
        if (kind == 0) g.Run("alt+2");      // a studio chosen again is not a change
        Transform before = Named("Photo Studio set").Single();
        g.Run(keys);
        // The studio setting stores the index of the chosen kind.
        Assert.Equal(kind, ((Keystone.Choice)g.Settings.Settings.First(s => s.Key == "studio")).Value);
        Transform set = Named("Photo Studio set").Single();
        Assert.NotSame(before, set);
        Assert.Contains(set.GetComponentsInChildren<Transform>(), t => t.name == "Photo Studio " + piece);
        // The white kind is announced as "white studio"; the others by their own name.
        Assert.True(Says(Studio.Studios[kind] == "white" ? "white studio" : Studio.Studios[kind]));
    }

    [Fact]
    public void BackdropPicturesAreListedChosenAndCycled()
    {
        var g = Fresh();
        // A hundred frames let the throttled folder listing run before the studio opens.
        g.Frames(100);                      // the folder is listed again at most every three seconds
        g.Run("set:studio=your picture");
        g.Run("alt+p");
        Assert.True(Says("No pictures yet"));
        Assert.True(Directory.Exists(Studio.BackdropFolder));
        Assert.False(Says("[Next picture"));

        var colours = new[] { new Rgb24(200, 0, 0), new Rgb24(0, 200, 0), new Rgb24(0, 0, 200) };
        for (int i = 0; i < 3; i++)
            using (var image = new Image<Rgb24>(64, 36, colours[i])) image.SaveAsPng(Path.Combine(Studio.BackdropFolder, "abc"[i] + ".png"));
        // The text file is ignored, so only the three PNGs are listed, starting with a.png.
        File.WriteAllText(Path.Combine(Studio.BackdropFolder, "notes.txt"), "not a picture");
        g.Frames(100);
        Assert.True(Says("Picture: a.png"));
        g.Click("Next picture");
        // The chosen picture is kept under the "backdrop" setting.
        Assert.Equal("b.png", g.Settings.Kept("backdrop"));
        g.Run("alt+s");
        using (var image = Image.Load<Rgb24>(Newest(g, ".png")))
            Assert.Equal(colours[1], image[5, 5]);
        g.Click("Next picture");
        // Two more steps go from b to c and then wrap around to a.
        g.Click("Next picture");
        Assert.True(Says("Picture: a.png"));
    }

    [Fact]
    public void ExhibitAnswersItsCommandsAndBackPutsEverythingBack()
    {
        var g = Fresh(flight: true);
        Camera near = Find<Camera>("Camera 00"), far = Find<Camera>("Camera 01"), sky = Find<Camera>("Camera ScaledSpace");
        Renderer tower = Find<Renderer>("tower"), ocean = Find<Renderer>("Ocean");
        // In flight, the exhibit list starts with the active craft.
        Assert.True(Says("[Kerbal X (every craft, the ground taken away)"));

        g.Click("Launch Pad Tower");
        Assert.True(Says("Launch Pad Tower alone, 81 m off; 5 other things hidden"));
        Assert.Equal(0, tower.gameObject.layer);
        Assert.False(ocean.enabled);
        // The near camera's mask drops layers 15 and 4, which hold the tower and the other things.
        Assert.Equal(~(1 << 15 | 1 << 4), near.cullingMask);
        g.Click("black");
        // Only one sky camera existed to switch off.
        Assert.True(Says("a backdrop of black behind Camera 01; 1 cameras of the sky switched off"));
        Assert.False(sky.enabled);
        Assert.Equal((CameraClearFlags.SolidColor, Color.black), (far.clearFlags, far.backgroundColor));
        g.Click("Stop the clock");
        Assert.True(Says("the clock stopped"));
        Assert.Equal(0, Time.timeScale);

        g.Click("Everything back");
        Assert.True(Says("everything as it was"));
        // Everything back restores the tower's layer 15, the masks to −1 (all layers), the sky
        // camera and time scale 1.
        Assert.Equal((15, true, -1, -1, true, CameraClearFlags.Depth, 1f),
            (tower.gameObject.layer, ocean.enabled, near.cullingMask, far.cullingMask, sky.enabled, far.clearFlags, Time.timeScale));

        g.Click("Only the air");
        Assert.True(Says("the ground and the buildings taken away"));
        // Leaving the scene restores the exhibit state without any command.
        g.Leave();                          // a scene change puts it back too
        Assert.Equal((-1, true), (near.cullingMask, ocean.enabled));
    }

    [Fact]
    public void SettingsDefaultBeforeSetupAsRegisteredAndTheirChangesRebuild()
    {
        // Read gathers every setting Studio exposes into one boxed tuple, so two readings compare
        // field by field.
        object Read() => (Studio.Focal, Studio.Stop, Studio.Turning, Studio.Spin, Studio.WhiteLevel, Studio.ShadowStrength, Studio.Gloss,
            Studio.ScreenColour, Studio.HideInterface, Studio.KeyOnRight, Studio.LightLook, Studio.SelfShadow, Studio.LampTimes("rim left"), Studio.LampTimes("bounce"));
        foreach (var f in typeof(Studio).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            if (f.FieldType.Namespace == "Keystone") f.SetValue(null, null);
        object before = Read();
        Studio.Setup();
        Assert.Equal(before, Read());

        var g = Fresh();
        g.Run("alt+p");
        Transform set = Named("Photo Studio set").Single();
        // The rebuild is debounced, so the set is still the old one straight after the change.
        g.Run("set:white=0.8");             // rebuilt a quarter of a second after the last change
        Assert.Same(set, Named("Photo Studio set").Single());
        g.Frames(10);
        Assert.NotSame(set, Named("Photo Studio set").Single());
        // The backdrop camera's red channel matches the new white level to three decimal places.
        Assert.Equal(0.8f, Find<Camera>("Photo Studio backdrop camera").backgroundColor.r, 3);
        g.Run("alt+t");
        Assert.True(Studio.Turning);
        Assert.True(Says("The turntable turns."));
    }

    [Fact]
    public void LedgerRestoresNewestFirstAndSkipsWhatOthersOverruled()
    {
        Fresh();
        Camera camera = new GameObject("camera").AddComponent<Camera>(), gone = new GameObject("gone").AddComponent<Camera>();
        camera.cullingMask = 1;
        Part mine = EditorLogic.fetch.ship.parts[0], theirs = EditorLogic.fetch.ship.parts[1];
        var ledger = new Ledger();
        var order = new List<int>();
        // Enabling a camera that is already enabled records nothing.
        ledger.Enable(camera, true);        // already so: nothing to put back
        Assert.Equal(0, ledger.Count);
        ledger.Mask(camera, 2);
        ledger.Add(() => order.Add(1));
        ledger.Mask(camera, 4);
        // This action throws; Restore goes on with the others regardless.
        ledger.Add(() => throw new InvalidOperationException());
        ledger.Add(() => order.Add(3));
        ledger.NoGlow(mine);
        ledger.NoGlow(theirs);
        // This camera is destroyed before Restore, so its entry is skipped.
        ledger.Mask(gone, 8);
        Transform loose = new GameObject("loose").transform;    // at the scene root
        ledger.Place(loose);
        loose.SetParent(new GameObject("studio").transform, false);
        Object.Destroy(gone.gameObject);
        // Unity destroys objects at the end of the frame, so a frame has to pass before gone
        // really goes.
        Engine.Frame();
        theirs.highlightType = Part.HighlightType.AlwaysOn;     // someone else's since

        ledger.Restore();
        // Undo runs newest first: 3, then the throwing entry, then 1.
        Assert.Equal(new[] { 3, 1 }, order);
        // The two mask changes unwind back to the first value, 1.
        Assert.Equal(1, camera.cullingMask);
        Assert.Null(loose.parent);
        // mine gets its highlight back, while theirs keeps the AlwaysOn that someone else set
        // after the ledger did.
        Assert.Equal((Part.HighlightType.OnMouseOver, Part.HighlightType.AlwaysOn), (mine.highlightType, theirs.highlightType));
        Assert.Equal(0, ledger.Count);
    }
}
