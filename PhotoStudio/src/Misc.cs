/*
 * Keeps the promise to leave the game as it was, and takes the pictures. Ledger records a
 * setting's earlier value as a put-back action before changing it, and replays those actions
 * newest first. Picture renders a Stage's cameras into offscreen targets and writes PNG files or
 * raw RGB bytes; it relies on the Stage's cameras, its backdrop renderers and Focus, which it
 * calls before and after every draw. Made destroys every object handed to it, and Shaders picks
 * the first supported shader from each list of fallbacks. Ledger.Restore and Made.Destroy both
 * empty their lists, so a second call does nothing until new entries arrive.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PhotoStudio
{
    // ---- the ledger: every setting we change, and what it was first ------------------------------
    // Photo Studio's one promise that is not about pictures: close it, and the game is exactly as it
    // was. Every ledger reads and writes a setting anyone else may also write — playback and the
    // other mods, too — so an entry carries the value it first saw, and only gives back a value it
    // still holds. Someone who overruled us meanwhile is not ours to overrule in return.
    internal sealed class Ledger
    {
        /// <summary>
        /// Put-back actions in the order they were recorded; each one keeps the earlier value in
        /// its closure.
        /// </summary>
        readonly List<System.Action> undo = new List<System.Action>();

        public int Count { get { return undo.Count; } }

        /// <summary>
        /// Only stored here; Restore runs it later. Entries are never merged, so a setting recorded
        /// twice gets both entries.
        /// </summary>
        public void Add(System.Action putBack) { undo.Add(putBack); }

        // Latest first, so what changed last is put back first. One winning attempt may throw
        // (something in the game objects already destroyed, say); the rest are still owed.
        public void Restore()
        {
            // Walking backwards leaves a setting changed twice on its first value: a mask changed
            // A to B to C records put-backs to A, then to B, and B runs first, then A.
            for (int i = undo.Count - 1; i >= 0; i--) {
                try { undo[i](); }
                catch (System.Exception e) { Debug.Log("[Photo Studio] could not put something back: " + e.Message); }
            }
            // Cleared even when some entries threw.
            undo.Clear();
        }

        public void Enable(Behaviour thing, bool value)
        {
            // No entry is added when the value already matches, so Restore never writes a value
            // that was not changed here.
            if (thing == null || thing.enabled == value) return;
            bool was = thing.enabled;
            // The null check uses Unity's overloaded comparison, so a component destroyed in the
            // meantime is skipped.
            Add(delegate { if (thing != null) thing.enabled = was; });
            thing.enabled = value;
        }

        public void Hide(Renderer thing)
        {
            if (thing == null || thing.forceRenderingOff) return;       // already out of the picture
            // The entry exists only when forceRenderingOff was false, so putting it back always
            // means setting it to false.
            Add(delegate { if (thing != null) thing.forceRenderingOff = false; });
            thing.forceRenderingOff = true;     // skipped, not disabled: effects still anchored on it keep running
        }

        public void NoGlow(Part part)
        {
            if (part == null) return;
            // Only a type that is not already Disabled gets an entry, and the put-back runs only
            // while the type is still Disabled, so a type someone else set in the meantime is left
            // alone.
            if (part.highlightType != Part.HighlightType.Disabled) {
                Part.HighlightType was = part.highlightType;
                Add(delegate { if (part != null && part.highlightType == Part.HighlightType.Disabled) part.SetHighlightType(was); });
                part.highlightType = Part.HighlightType.Disabled;
            }
            // An active highlight is switched off with no ledger entry of its own; only the
            // highlight type is recorded.
            if (part.HighlightActive) part.SetHighlight(false, false);
        }

        public void Mask(Camera camera, int mask)
        {
            // cullingMask is a bit field of layers; an equal mask adds no entry.
            if (camera == null || camera.cullingMask == mask) return;
            int was = camera.cullingMask;
            Add(delegate { if (camera != null) camera.cullingMask = was; });
            camera.cullingMask = mask;
        }

        public void Lens(Camera camera)
        {
            if (camera == null) return;
            // Nothing is changed here: the call only records the values, so field of view or clip
            // planes changed after it come back together on Restore.
            float angle = camera.fieldOfView, near = camera.nearClipPlane, far = camera.farClipPlane;
            Add(delegate {
                if (camera != null) { camera.fieldOfView = angle; camera.nearClipPlane = near; camera.farClipPlane = far; }
            });
        }

        public void Place(Transform thing)
        {
            if (thing == null) return;
            // Like Lens, this only records, so it must be called before the transform is moved or
            // reparented.
            Transform parent = thing.parent;
            bool atRoot = parent == null;
            Vector3 at = thing.localPosition;
            Quaternion turned = thing.localRotation;
            Add(delegate {
                if (thing == null) return;
                // worldPositionStays false applies the stored local values in the original
                // parent's space (the scene root's, if it had none); if that parent is gone, they
                // are applied under whatever parent the transform has now.
                if ((atRoot || parent != null) && thing.parent != parent) thing.SetParent(parent, false);
                thing.localPosition = at; thing.localRotation = turned;
            });
        }

        // Where surroundings change without warning: the panels turn the room on. Reflections in
        // particular live under RenderSettings, so the loop — which draws through us — would take
        // the station in if it were left.
        public void Surroundings()
        {
            // Takes a snapshot of every ambient, reflection and fog setting and changes none of
            // them; the put-back writes them all back without checking their current values.
            AmbientMode mode = RenderSettings.ambientMode;
            Color flat = RenderSettings.ambientLight, sky = RenderSettings.ambientSkyColor, equator = RenderSettings.ambientEquatorColor, ground = RenderSettings.ambientGroundColor;
            float intensity = RenderSettings.ambientIntensity;
            // SphericalHarmonicsL2 is a struct, so this holds a copy of the probe, not a live
            // reference.
            SphericalHarmonicsL2 probe = RenderSettings.ambientProbe;
            Cubemap reflection = RenderSettings.customReflection;
            DefaultReflectionMode reflectionMode = RenderSettings.defaultReflectionMode;
            float reflectionIntensity = RenderSettings.reflectionIntensity;
            bool fog = RenderSettings.fog;
            Add(delegate {
                RenderSettings.ambientMode = mode;
                RenderSettings.ambientLight = flat; RenderSettings.ambientSkyColor = sky;
                RenderSettings.ambientEquatorColor = equator; RenderSettings.ambientGroundColor = ground;
                RenderSettings.ambientIntensity = intensity; RenderSettings.ambientProbe = probe;
                RenderSettings.customReflection = reflection; RenderSettings.defaultReflectionMode = reflectionMode;
                RenderSettings.reflectionIntensity = reflectionIntensity; RenderSettings.fog = fog;
            });
        }

        public void ShadowReach(float metres)
        {
            // A tolerance of 0.01 m treats nearly equal distances as already set, so float noise
            // adds no entry.
            if (Mathf.Abs(QualitySettings.shadowDistance - metres) < 0.01f) return;
            float was = QualitySettings.shadowDistance;
            Add(delegate { QualitySettings.shadowDistance = was; });
            QualitySettings.shadowDistance = metres;
        }
    }

    // ---- the picture -------------------------------------------------------------------------
    internal static class Picture
    {
        public static string Folder
        {
            // Where the game puts its own screenshots, so they all gather in one place.
            get { return KSPUtil.ApplicationRootPath + "Screenshots" + System.IO.Path.DirectorySeparatorChar; }
        }

        // Past this a render target is refused outright, so a picture asked to be bigger than the
        // machine can make is scaled down, never something that simply fails.
        static int Most { get { return Mathf.Min(8192, SystemInfo.maxTextureSize); } }

        public static string Take(Stage stage, int times, bool clear, string craftName, string studioName)
        {
            // Each side is the screen's side times the factor; a factor of 0 or less counts as 1.
            int width = Screen.width * Mathf.Max(1, times);
            int height = Screen.height * Mathf.Max(1, times);
            // Example: a 1920x1080 screen at 5 gives 9600x5400; against a limit of 8192 the fit is
            // 8192/9600 ≈ 0.853, giving 8192x4608.
            if (Mathf.Max(width, height) > Most) {
                // Scaled together, so the part of the builder that spills past the visible spot is
                // the same in the picture as on screen.
                float fit = (float)Most / Mathf.Max(width, height);
                // Flooring keeps both sides at or under the limit.
                width = Mathf.FloorToInt(width * fit);
                height = Mathf.FloorToInt(height * fit);
            }
            // In the extra resolution, edges are smoothed the way the game smooths edges: with
            // multisampling, less of it the bigger the picture.
            int antiAliasing = width * height <= 1100000 ? 8 : width * height <= 4200000 ? 4 : width * height <= 17000000 ? 2 : 1;
            // In the tiers above, 1920x1080 (about 2.07 million pixels) gets 4 samples, 3840x2160
            // (8.3 million) gets 2, and 8192x4608 (37.7 million) gets 1. Sampling drops to 1 only
            // when both the game's quality setting and the camera refuse it.
            if (QualitySettings.antiAliasing == 0 && !stage.Eye.allowMSAA) antiAliasing = 1;
            Texture2D picture = null;
            RenderTexture target = null, read = null;
            // Kept for the finally, because Read changes the active target.
            RenderTexture was = RenderTexture.active;
            try {
                target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { antiAliasing = antiAliasing, name = "Photo Studio picture" };
                target.Create();
                // Where the picture is read from: straight, or through one smoothing pass first.
                read = antiAliasing > 1 ? new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { name = "Photo Studio picture, read" } : target;
                if (antiAliasing > 1) read.Create();
                if (!clear) {
                    // Backdrop camera first, then the scene camera over it into the same target;
                    // the opaque result is read as RGB24.
                    Draw(stage.Back, target);
                    Draw(stage.Eye, target, stage);     // a rebuilt draw distance is re-cut for this picture's own proportions (its edges and its shadows reach)
                    picture = Read(target, read, TextureFormat.RGB24);
                } else
                    picture = Cut(stage, target, read);
                byte[] file = picture.EncodeToPNG();
                System.IO.Directory.CreateDirectory(Folder);
                // The name is sanitised after it is put together, so both the craft name and the
                // studio name pass through it; the timestamp is to the second.
                string name = KSPUtil.SanitizeFilename((string.IsNullOrEmpty(craftName) ? "Craft" : craftName) + " - " + studioName + (clear ? " (clear)" : "") + " - " + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                string path = Folder + name + ".png";
                // The first repeat gets " 2", then " 3", and so on.
                for (int n = 2; System.IO.File.Exists(path); n++) path = Folder + name + " " + n + ".png";  // never overwrite one we already took
                System.IO.File.WriteAllBytes(path, file);
                return path;
            } finally {
                // Runs on success and on a throw. read is skipped when it is target itself, so
                // that texture is released only once.
                RenderTexture.active = was;
                if (picture != null) Object.Destroy(picture);
                if (read != null && read != target) { read.Release(); Object.Destroy(read); }
                if (target != null) { target.Release(); Object.Destroy(target); }
            }
        }

        // A picture of the spot at a width the screen does not have, for the loop the studio records
        // of itself. Full scenery every time, and smoothed: the loop is something kept and watched.
        public static byte[] Grab(Stage stage, int width, out int height)
        {
            // Height keeps the screen's proportions: width 640 on a 1920x1080 screen gives
            // 640*1080/1920 = 360. It is at least 2, and a screen width of 0 counts as 1.
            height = Mathf.Max(2, Mathf.RoundToInt((float)(width * Screen.height) / Mathf.Max(1, Screen.width)));
            // Always 8 samples unless both the quality setting and the camera refuse them; there
            // are no size tiers here, unlike Take.
            int antiAliasing = QualitySettings.antiAliasing == 0 && !stage.Eye.allowMSAA ? 1 : 8;
            RenderTexture was = RenderTexture.active;
            RenderTexture target = null, read = null;
            Texture2D picture = null;
            try {
                target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { antiAliasing = antiAliasing, name = "Photo Studio loop" };
                target.Create();
                read = antiAliasing > 1 ? new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { name = "Photo Studio loop, read" } : target;
                if (antiAliasing > 1) read.Create();
                Draw(stage.Back, target);
                Draw(stage.Eye, target, stage);
                picture = Read(target, read, TextureFormat.RGB24);
                return picture.GetRawTextureData();      // flat RGB, packed — the loop only needs the picture, not something to be stored
            } finally {
                RenderTexture.active = was;
                if (picture != null) Object.Destroy(picture);
                if (read != null && read != target) { read.Release(); Object.Destroy(read); }
                if (target != null) { target.Release(); Object.Destroy(target); }
            }
        }

        // One camera into one target. Given a stage, its lens is fitted to the target for the draw
        // and fitted back afterwards.
        static void Draw(Camera camera, RenderTexture into, Stage lensFor = null)
        {
            // The camera's own target is put back afterwards, so a camera that was drawing to the
            // screen goes on doing so.
            RenderTexture was = camera.targetTexture;
            try {
                camera.targetTexture = into;
                if (lensFor != null) lensFor.Focus();
                camera.Render();
            } finally {
                camera.targetTexture = was;
                if (lensFor != null) lensFor.Focus();
            }
        }

        static Texture2D Read(RenderTexture drawn, RenderTexture flat, TextureFormat format)
        {
            if (flat != drawn) Graphics.Blit(drawn, flat);      // smooths (Blit changes the active target; the caller remembered and puts it back)
            var picture = new Texture2D(flat.width, flat.height, format, false);
            // ReadPixels copies from the active render target. The texture is never Applied,
            // because callers only encode or read its pixels on the CPU.
            RenderTexture.active = flat;
            picture.ReadPixels(new Rect(0, 0, flat.width, flat.height), 0, 0, false);
            return picture;
        }

        // The camera's trick turned: where it clears to a colour, this one draws the craft again on
        // black and again on white. What is the same in both was there at full strength, and what
        // changes with the ground was seen through — so there is nothing left of the room and the
        // sky to be seen through.
        static Texture2D Cut(Stage stage, RenderTexture drawn, RenderTexture flat)
        {
            Camera camera = stage.Eye;
            var hidden = new List<Renderer>();
            var stripped = new List<Behaviour>();
            // Clear flags, colour and HDR are kept for the finally.
            CameraClearFlags was = camera.clearFlags;
            Color wasColour = camera.backgroundColor;
            bool wasHDR = camera.allowHDR;
            Color32[] onBlack, onWhite, cut;
            try {
                // The backdrop is taken out of this camera, and post-processing with it: either
                // would paint the ground into the picture, and nothing it touches would ever be
                // seen through.
                foreach (Renderer r in stage.Backdrop)
                    if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
                // Only renderers and behaviours that were enabled are switched off and listed, so
                // the finally re-enables exactly those.
                foreach (Behaviour b in camera.GetComponents<Behaviour>())
                    if (b != null && b.enabled && b.GetType().Name == "PostProcessLayer") { b.enabled = false; stripped.Add(b); }  // reached by name, not type: the Unity that KSP ships has no such type to name
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.allowHDR = false;        // the clear colours are compared below, and above 1 they would be clipped
                camera.backgroundColor = new Color(0, 0, 0, 1);
                // First draw, on pure black.
                Draw(camera, drawn, stage);
                Texture2D black = Read(drawn, flat, TextureFormat.RGBA32);
                onBlack = black.GetPixels32();
                Object.Destroy(black);
                // Second draw with the same scene and lens, on pure white; the difference is only
                // coverage if the two frames are otherwise identical.
                camera.backgroundColor = new Color(1, 1, 1, 1);
                Draw(camera, drawn, stage);
                Texture2D white = Read(drawn, flat, TextureFormat.RGBA32);
                onWhite = white.GetPixels32();
                Object.Destroy(white);
            } finally {                         // the picture is taken either way, so the light and the effects go back either way
                camera.clearFlags = was;
                camera.backgroundColor = wasColour;
                camera.allowHDR = wasHDR;
                foreach (Behaviour b in stripped) if (b != null) b.enabled = true;
                foreach (Renderer r in hidden) if (r != null) r.enabled = true;
            }

            // Built after the camera has been put back, so the pixel arithmetic runs with the
            // camera as it was.
            cut = new Color32[onBlack.Length];
            for (int i = 0; i < cut.Length; i++) {
                // The two draws, kept from each: what the craft added when drawn on black, and how
                // much of the ground each pixel let through, read from the difference between the
                // two. The colour is then divided back by the coverage, so the file holds plain,
                // not premultiplied, colour.
                Color32 alone = onBlack[i], standing = onWhite[i];
                // Example: red at 40% strength reads (102,0,0) on black and (255,153,153) on
                // white, so graded = 153 + 153 + 153 = 459.
                int graded = (standing.r - alone.r) + (standing.g - alone.g) + (standing.b - alone.b);  // each channel moves by the pixel's own transparency, so the third of the grade is that transparency
                int visible = 255 - (graded + 1) / 3;       // what was behind read back, rounded up;
                // With that pixel, (459+1)/3 = 153, so visible = 102, and Up gives back 255: red
                // at alpha 102. Ground showing fully through grades 765, which gives visible 0.
                if (visible <= 0) cut[i] = new Color32(0, 0, 0, 0);     // fully see-through
                else {
                    // visible goes above 255 when the white draw came out darker than the black
                    // one (a negative grade), so it is capped.
                    if (visible > 255) visible = 255;
                    cut[i] = new Color32(Up(alone.r, visible), Up(alone.g, visible), Up(alone.b, visible), (byte)visible);
                }
            }
            // Not Applied: the caller only encodes it to PNG.
            var picture = new Texture2D(flat.width, flat.height, TextureFormat.RGBA32, false);
            picture.SetPixels32(cut);
            return picture;
        }

        // What the craft added over black, divided back by how solid the pixel was, rounded.
        static byte Up(byte over, int solid)
        {
            // Adding solid/2 before the divide rounds to nearest: Up(102, 102) is (26010 + 51) /
            // 102 = 255. solid is at least 1, because Cut calls this only when visible is above 0.
            int added = (over * 255 + solid / 2) / solid;
            return (byte)(added > 255 ? 255 : added);       // the divide can overshoot; clipped, as the file stores no more than a byte
        }
    }

    // ---- tidying up ---------------------------------------------------------------------------
    // Everything the studio builds for itself lives under one owner, so closing it gives back
    // exactly every light, camera and material this mod added and not one more.
    internal sealed class Made
    {
        /// <summary>
        /// Everything handed to Keep, in the order it was kept.
        /// </summary>
        readonly List<Object> things = new List<Object>();

        /// <summary>
        /// Returns its argument, so an object can be made and kept in one expression; null is
        /// passed through and not recorded.
        /// </summary>
        public T Keep<T>(T thing) where T : Object
        {
            if (thing != null) things.Add(thing);
            return thing;
        }

        // Newest first: things are usually built on top of what went before them.
        public void Destroy()
        {
            for (int i = things.Count - 1; i >= 0; i--) {
                Object t = things[i];
                // Entries already destroyed elsewhere compare equal to null under Unity's overload
                // and are skipped.
                if (t == null) continue;
                RenderTexture r = t as RenderTexture;
                // A render texture gives up its GPU memory at once, while Object.Destroy takes
                // effect later in the frame.
                if (r != null) r.Release();
                Object.Destroy(t);
            }
            things.Clear();
        }
    }

    // ---- the shaders, checked rather than trusted ----------------------------------------------
    internal static class Shaders
    {
        /// <summary>
        /// Static, so the cached shaders are shared by every studio opened while the assembly is
        /// loaded.
        /// </summary>
        static Shader flat, blended;
        static bool looked;

        public static Shader Flat { get { Look(); return flat; } }

        public static Shader Blended { get { Look(); return blended; } }

        public static bool Ready
        {
            get { Look(); return flat != null && blended != null; }
        }

        // The first of each list that is found and supported. Shaders that come with the game may
        // not be loaded yet, so they are looked for on first use, and again while any is missing.
        static void Look()
        {
            // Returns early only once both are found; while either is missing, every property read
            // searches by name again.
            if (looked && flat != null && blended != null) return;
            looked = true;
            flat = First("KSP/Unlit", "Unlit/Texture", "Unlit/Transparent Cutout");
            blended = First("KSP/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended");
            // Names each missing shader for a message; empty once both are found.
            Missing = (flat == null ? "a flat shader (KSP/Unlit) " : "") + (blended == null ? "a see-through shader (KSP/Particles/Alpha Blended)" : "");
        }

        static Shader First(params string[] names)
        {
            foreach (string name in names) {
                Shader s = Shader.Find(name);
                // A shader that is found but not supported on this graphics device is passed over
                // for the next name.
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        /// <summary>
        /// Written only by Look, so it is current only after Flat, Blended or Ready has been read.
        /// </summary>
        public static string Missing = "";
    }
}
