/*
 * Sets up a photo set around the player's craft and drives the game's own camera around it until
 * closed. Open (editor) or OpenInFlight checks the scene, then Begin or BeginFlight switches off
 * the game's cameras, lights and other renderers and records each change in the scene ledger; both
 * finish in Common, which creates the root object, the backdrop camera and the first set. Each
 * frame the caller runs Steer, which moves only the aim targets, then Place, which eases the
 * camera toward them and keeps the set's scale, lights, shadow, floor gloss, reflections and depth
 * of field current. Camera hooks reapply the ambient light and lay the floor blur just before
 * drawing. Build swaps the backdrop kind, undoing the look ledger and destroying built; Close
 * undoes look, then scene, and destroys everything made.
 */
using System;
using System.Collections.Generic;
using Highlighting;
using KSP.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace PhotoStudio
{
    // The set itself: a backdrop, lamps, a shadow and a floor put down around the craft, seen by the
    // game's own camera, which orbits the craft while the studio is open. Everything changed in the
    // game's scene is noted in a ledger and put back on closing.
    internal sealed class Stage
    {
        // The game's layers the studio draws or hides.
        private const int Parts = 0;
        private const int Building = 15;
        private const int Crew = 16;
        private const int Eva = 17;
        /// <summary>
        /// Name under which the studio sets its input locks; Others skips locks held under this
        /// name, so the studio's own locks never block its steering.
        /// </summary>
        private const string Lock = "PhotoStudio";

        /// <summary>
        /// Editor lock mask, used as given: Begin sets it under Lock and adds an undo that removes
        /// it.
        /// </summary>
        private const ControlTypes EditorLocks = (ControlTypes)57040923787328UL;
        /// <summary>
        /// Flight lock mask, used as given: Common sets it under Lock when in flight.
        /// </summary>
        private const ControlTypes FlightLocks = (ControlTypes)900719925474098175UL;
        /// <summary>
        /// Bit that Free checks in Steer: mouse orbit and zoom act only while no other lock holder
        /// has it set.
        /// </summary>
        private const ControlTypes CameraMoves = (ControlTypes)1024UL;
        /// <summary>
        /// KeyboardHeld is true only when the other lock holders together cover every bit of this
        /// mask.
        /// </summary>
        private const ulong KeyboardLocks = 319882983748136957UL;

        private GameObject root;
        /// <summary>
        /// Parent of the backdrop, walls and lamps; Place turns it with the heading and scales it
        /// by scaleNow, so the lamps keep their place relative to the camera as it orbits.
        /// </summary>
        private Transform set;
        /// <summary>
        /// Sits at the craft's foot in the frame's orientation and is never turned or scaled, so
        /// the shadow and turntable ring stay fixed under the craft.
        /// </summary>
        private Transform held;
        private Mirror mirror;
        private Renderer shadowShown;
        private Material shadowPaint;
        private Shade shade;
        /// <summary>
        /// Fade from 0 to 1 applied to the shadow once shade is done; Place raises it and Settle
        /// sets it to 1.
        /// </summary>
        private float shadeFade;
        /// <summary>
        /// Kept in made rather than built, so one cube map survives every Build and is destroyed
        /// only by Close.
        /// </summary>
        private Cubemap seen;
        /// <summary>
        /// The heading at the last cube-map render; Place compares headingNow against it to decide
        /// whether the showroom's reflections must be redrawn.
        /// </summary>
        private float seenFrom;
        private float seenAgain;
        private Mesh floor;
        /// <summary>
        /// The showroom floor's vertices in set space and the colours that Gloss rewrites for them
        /// every frame.
        /// </summary>
        private Vector3[] floorAt;
        private Color32[] floorColour;
        private Color floorBase;
        private Material screenPaint;
        private bool closed;
        /// <summary>
        /// World point the craft's bounds are measured from; Follow shifts it with the vessel in
        /// flight.
        /// </summary>
        private Vector3 origin;
        /// <summary>
        /// The craft's bounds in the frame's axes, relative to origin.
        /// </summary>
        private Bounds craft;
        /// <summary>
        /// World point at the middle of the craft's bottom, where the set and held are placed.
        /// </summary>
        private Vector3 foot;
        /// <summary>
        /// Sizes from Measure: across is the larger horizontal side, tall the height, ball half the
        /// box's diagonal (at least 0.5) and room the set's base radius (at least 14).
        /// </summary>
        private float across;
        private float tall;
        private float ball;
        private float room;
        private float roof;
        /// <summary>
        /// Aim targets set by Steer, Aim, Frame and Refit; the ...Now fields below ease toward them
        /// in Place.
        /// </summary>
        private float heading;
        private float pitch;
        private float distance;
        private float height;
        private float headingNow;
        private float pitchNow;
        private float distanceNow;
        private float heightNow;
        private Vessel vessel;
        private Transform rig;
        private Vector3 vesselAt;
        /// <summary>
        /// Time after which Place runs Sweep again.
        /// </summary>
        private float sweepAt;
        /// <summary>
        /// True while BeforeDrawing and JustBeforeDrawing are attached to Unity's camera events;
        /// Close detaches them only then.
        /// </summary>
        private bool hooked;
        /// <summary>
        /// Ambient strengths stored by Surround and read by Probe.
        /// </summary>
        private float allRound;
        private float fromAbove;
        private float fromBelow;
        private SphericalHarmonicsL2 probeMade;
        /// <summary>
        /// False until the first Probe, so BeforeDrawing leaves the ambient alone until a probe
        /// exists.
        /// </summary>
        private bool haveProbe;
        /// <summary>
        /// When false, the white set also turns the eye's post-processing off.
        /// </summary>
        public static bool ProcessWhite;
        private CommandBuffer backdropDraw;
        private Texture2D backdropPicture;
        /// <summary>
        /// The eye's post-processing behaviours, found once by Unprocessed and cached.
        /// </summary>
        private Behaviour[] processing;

        // The blurred reflection on the showroom floor: a grid laid over the screen and cast down on
        // the floor each frame.
        private const int HazeAcross = 96;
        /// <summary>
        /// The blur grid has 96 by 54 cells, so 97 by 55 vertices; the ratio matches a 16:9 screen.
        /// </summary>
        private const int HazeUp = 54;
        private Mesh hazeFloor;
        private Renderer hazeShown;
        private Vector3[] hazeAt;
        private Color32[] hazeColour;
        private Bounds hazeBounds;
        /// <summary>
        /// Radius, in set units, of the floor the blur may cover; HazeAt drops points beyond it.
        /// </summary>
        private float hazeRadius;
        /// <summary>
        /// Half, quarter and eighth size copies of the backdrop camera's picture; the command
        /// buffer shrinks through them and grows back into hazeHalf.
        /// </summary>
        private RenderTexture hazeHalf;
        private RenderTexture hazeQuarter;
        private RenderTexture hazeEighth;
        private CommandBuffer hazeDraw;
        private Material hazePaint;
        private Keystone.ILens lens;

        /// <summary>
        /// Only the eye is set here; everything else is set up by Begin or BeginFlight, which Open
        /// and OpenInFlight call at once.
        /// </summary>
        private Stage(Camera eye)
        {
            Eye = eye;
        }

        public Camera Eye { get; }
        public Camera Back { get; private set; }  // the backdrop's own camera, drawn before the eye
        /// <summary>
        /// Backdrop kind, always clamped to 0–4: 0 white, 1 green, 3 your picture, 4 outdoors, and
        /// 2 or any other value the showroom.
        /// </summary>
        public int Kind { get; private set; }
        public int SetLayer { get; private set; }
        /// <summary>
        /// True while the shadow is still being worked out; Place works it a little each frame
        /// until then.
        /// </summary>
        public bool Shading { get { return shade != null && !shade.Done; } }
        /// <summary>
        /// The set's up direction: world up in the editor, where frame stays identity, and away
        /// from the body in flight.
        /// </summary>
        private Vector3 Up { get { return frame * Vector3.up; } }
        public bool InFlight { get; private set; }

        /// <summary>
        /// The editor ship's parts, or in flight the vessel's parts; null when neither exists,
        /// which every caller checks.
        /// </summary>
        private List<Part> CraftParts
        {
            get
            {
                if (!InFlight)
                {
                    if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) { return null; }
                    return EditorLogic.fetch.ship.parts;
                }
                if (vessel == null) { return null; }
                return vessel.parts;
            }
        }

        /// <summary>
        /// scene holds undo steps for the whole session and is restored last in Close; look holds
        /// those tied to one set, such as post-processing, and is restored at each Build.
        /// </summary>
        private readonly Ledger scene = new Ledger(), look = new Ledger();
        private readonly Made made = new Made();   // outlives the set
        private Made built = new Made();           // this set's backdrop, floor and lamps

        /// <summary>
        /// Renderers of the current set, rebuilt by each Build and handed out through Backdrop.
        /// </summary>
        private readonly List<Renderer> backdrop = new List<Renderer>();
        /// <summary>
        /// Rotation of the set's axes in the world; identity in the editor, built from the local up
        /// and camera direction in flight.
        /// </summary>
        private Quaternion frame = Quaternion.identity;
        private float scaleNow = 1;
        /// <summary>
        /// Time after which Place refits the craft; -1 means nothing is pending.
        /// </summary>
        private float dirtyAt = -1;
        /// <summary>
        /// Broad ambient lobes as direction and strength, directions in set space with the key-side
        /// swap already applied.
        /// </summary>
        private readonly List<KeyValuePair<Vector3, float>> lobes = new List<KeyValuePair<Vector3, float>>();
        /// <summary>
        /// NaN forces the next Probe to rebuild regardless of how far the set has turned.
        /// </summary>
        private float probedAt = float.NaN;
        private Color aboveTint = Color.white;
        private Color belowTint = Color.white;
        /// <summary>
        /// Starts at -1 so the first fit never matches a real screen aspect.
        /// </summary>
        private float backdropAspect = -1;
        private CameraEvent hazeWhen = CameraEvent.AfterForwardAlpha;

        /// <summary>
        /// Returns the open stage, or null with why set to a sentence for the player. In flight it
        /// hands over to OpenInFlight; otherwise it needs a non-empty editor ship, no part held,
        /// the studio's shaders and an editor camera. If Begin throws, Close runs at once so the
        /// changes noted so far are undone, and the exception's message goes into why.
        /// </summary>
        public static Stage Open(int kind, out string why)
        {
            if (HighLogic.LoadedSceneIsFlight) { return OpenInFlight(kind, out why); }
            why = null;
            if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null || EditorLogic.fetch.ship == null)
            {
                why = "The studio opens in the assembly building, the hangar, or in flight.";
                return null;
            }
            if (EditorLogic.fetch.ship.parts.Count == 0)
            {
                why = "There is no craft to photograph yet.";
                return null;
            }
            if (EditorLogic.SelectedPart != null)
            {
                why = "Put down the part you are holding first.";
                return null;
            }
            if (!Shaders.Ready)
            {
                why = "This game has none of " + Shaders.Missing + ", which the studio is drawn with.";
                return null;
            }
            Camera eye = EditorCamera.Instance != null && EditorCamera.Instance.cam != null ? EditorCamera.Instance.cam : Camera.main;
            if (eye == null)
            {
                why = "The editor's camera cannot be found.";
                return null;
            }
            Stage stage = new Stage(eye);
            try { stage.Begin(kind); }
            catch (Exception e)
            {
                Debug.LogException(e);
                stage.Close();
                why = "The studio could not be set up (" + e.Message + "); everything is as it was.";
                return null;
            }
            return stage;
        }

        /// <summary>
        /// Finds the mod by that name and returns the value of its first setting keyed "on" that is
        /// a toggle; false if there is no such mod or setting.
        /// </summary>
        public static bool CinemaCameraOn
        {
            get
            {
                Keystone.Mod mod = Keystone.Kit.Find("Cinema Camera");
                if (mod != null)
                {
                    foreach (Keystone.Setting setting in mod.Settings)
                    {
                        if (setting.Key != "on") { continue; }
                        Keystone.Toggle on = setting as Keystone.Toggle;
                        if (on != null) { return on.Value; }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Refuses the map view, camera modes other than Flight, missing shaders and a running
        /// Cinema Camera. The stage gets the active vessel and the flight camera's transform as
        /// rig, so Pose moves the rig rather than the eye. Setup failures are handled as in Open.
        /// </summary>
        private static Stage OpenInFlight(int kind, out string why)
        {
            why = null;
            Vessel flown = FlightGlobals.ActiveVessel;
            if (flown == null || FlightCamera.fetch == null || FlightCamera.fetch.mainCamera == null)
            {
                why = "There is no craft being flown.";
                return null;
            }
            if (MapView.MapIsEnabled)
            {
                why = "Leave the map first.";
                return null;
            }
            if (CameraManager.Instance != null && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
            {
                why = "The studio opens from the camera outside the craft.";
                return null;
            }
            if (!Shaders.Ready)
            {
                why = "This game has none of " + Shaders.Missing + ", which the studio is drawn with.";
                return null;
            }
            if (CinemaCameraOn)
            {
                why = "Switch Cinema Camera off first: both would move the camera.";
                return null;
            }
            Stage stage = new Stage(FlightCamera.fetch.mainCamera) { InFlight = true, vessel = flown, rig = FlightCamera.fetch.transform };
            try { stage.BeginFlight(kind); }
            catch (Exception e)
            {
                Debug.LogException(e);
                stage.Close();
                why = "The studio could not be set up (" + e.Message + "); everything is as it was.";
                return null;
            }
            return stage;
        }

        private void BeginFlight(int kind)
        {
            Kind = Mathf.Clamp(kind, 0, 4);
            FitBackdrop(true);
            NoHaze();
            // Up points away from the body's centre at the craft's centre of mass, so the floor
            // lies level under the craft.
            Vector3 up = ((Vector3)FlightGlobals.getUpAxis(vessel.mainBody, vessel.CoMD)).normalized;
            // The camera's forward flattened onto the level plane; if the camera looks straight up
            // or down this is near zero, so the body's own up axis and then world forward are
            // tried instead.
            Vector3 ahead = Vector3.ProjectOnPlane(Eye.transform.forward, up);
            if (ahead.sqrMagnitude < 0.0001f) { ahead = Vector3.ProjectOnPlane(vessel.mainBody.transform.up, up); }
            if (ahead.sqrMagnitude < 0.0001f) { ahead = Vector3.ProjectOnPlane(Vector3.forward, up); }
            // The frame's z axis faces where the camera was looking, so headings are measured from
            // the player's own view.
            frame = Quaternion.LookRotation(ahead.normalized, up);
            vesselAt = vessel.transform.position;
            // origin must be set before Measure, which measures every corner relative to it.
            origin = vesselAt;
            // OpenInFlight catches this, logs it and closes the stage.
            if (!Measure()) { throw new Exception("nothing of the craft can be seen"); }
            // Pauses only if the game is not already paused, and the undo unpauses only if still
            // paused and still in flight, so a pause the player had set stays as it was.
            if (!FlightDriver.Pause)
            {
                FlightDriver.SetPause(true, false);
                scene.Add(delegate { if (FlightDriver.Pause && HighLogic.LoadedSceneIsFlight) { FlightDriver.SetPause(false, false); } });
            }
            FlightCamera flightCamera = FlightCamera.fetch;
            // Both transforms are noted before Pose starts moving them.
            scene.Place(rig);
            scene.Place(Eye.transform);
            scene.Lens(Eye);
            // The flight camera's own update is stopped so it does not move the rig back while the
            // studio poses it.
            if (flightCamera.updateActive)
            {
                flightCamera.DeactivateUpdate();
                scene.Add(delegate { if (FlightCamera.fetch != null) { FlightCamera.fetch.ActivateUpdate(); } });
            }
            foreach (HighlightingSystem highlighting in Eye.GetComponentsInChildren<HighlightingSystem>()) { scene.Enable(highlighting, false); }
            // Cameras that draw to the screen before the eye are switched off, so only the
            // backdrop camera draws behind the eye.
            foreach (Camera other in Camera.allCameras)
            {
                if (other != Eye && other.targetTexture == null && other.depth < Eye.depth) { scene.Enable(other, false); }
            }
            SetLayer = PickLayer(Eye);
            // The eye draws only parts, layer 1, EVA kerbals and the set's own layer.
            scene.Mask(Eye, 1 << Parts | 1 << 1 | 1 << Eva | 1 << SetLayer);
            // Every renderer of other loaded vessels is hidden, so only the flown craft appears.
            foreach (Vessel other in FlightGlobals.VesselsLoaded)
            {
                if (other == null || other == vessel) { continue; }
                foreach (Part part in other.parts)
                {
                    if (part == null) { continue; }
                    foreach (Renderer rend in part.GetComponentsInChildren<Renderer>(true)) { scene.Hide(rend); }
                }
            }
            HideClamps();
            // Common runs last, after the set layer is chosen, because Sweep and the set's
            // building use it.
            Common();
        }

        private void Begin(int kind)
        {
            Kind = Mathf.Clamp(kind, 0, 4);
            FitBackdrop(true);
            NoHaze();
            if (!Measure()) { throw new Exception("nothing of the craft can be seen"); }
            scene.Place(Eye.transform);
            scene.Lens(Eye);
            // The editor driver's vabCamera and sphCamera are switched off for the session.
            if (EditorDriver.fetch != null)
            {
                scene.Enable(EditorDriver.fetch.vabCamera, false);
                scene.Enable(EditorDriver.fetch.sphCamera, false);
            }
            // Behaviours with these type names are found by name and switched off; the projection
            // is reset now and again on restore, so whatever offset they applied does not remain.
            foreach (Behaviour behaviour in Eye.GetComponents<Behaviour>())
            {
                string type = behaviour.GetType().Name;
                if (type == "CameraOffCenter" || type == "EditorCameraOffset") { scene.Enable(behaviour, false); }
            }
            scene.Add(delegate { if (Eye != null) { Eye.ResetProjectionMatrix(); } });
            Eye.ResetProjectionMatrix();
            if (EditorCamera.Instance != null) { scene.Enable(EditorCamera.Instance.highLightingSystem, false); }
            // Other screen cameras are switched off if they draw the building layer at or below
            // the eye's depth, or hang under the eye.
            foreach (Camera other in Camera.allCameras)
            {
                if (other == Eye || other.targetTexture != null) { continue; }
                if ((other.depth <= Eye.depth && (other.cullingMask & 1 << Building) != 0) || other.transform.IsChildOf(Eye.transform))
                {
                    scene.Enable(other, false);
                }
            }
            // The eye clears only depth, so the colour left by the backdrop camera, which draws
            // first, shows behind the craft; the undo puts the old clearing back.
            CameraClearFlags clearing = Eye.clearFlags;
            scene.Add(delegate { if (Eye != null) { Eye.clearFlags = clearing; } });
            Eye.clearFlags = CameraClearFlags.Depth;
            SetLayer = PickLayer(Eye);
            // The building and crew layers are removed from the eye and the set layer added.
            scene.Mask(Eye, Eye.cullingMask & ~(1 << Building | 1 << Crew) | 1 << SetLayer);
            // Renderers with a shadow-receiver shader are hidden so they do not show under the
            // craft.
            foreach (Renderer other in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                Material drawn = other.sharedMaterial;
                if (drawn == null || drawn.shader == null) { continue; }
                if (drawn.shader.name.IndexOf("Shadow Receiver", StringComparison.OrdinalIgnoreCase) >= 0) { scene.Hide(other); }
            }
            HideClamps();
            InputLockManager.SetControlLock(EditorLocks, Lock);
            scene.Add(delegate { InputLockManager.RemoveControlLock(Lock); });
            Common();
        }

        /// <summary>
        /// Shared end of both setups; needs Eye, SetLayer, frame and the measured craft already in
        /// place.
        /// </summary>
        private void Common()
        {
            if (InFlight)
            {
                InputLockManager.SetControlLock(FlightLocks, Lock);
                scene.Add(delegate { InputLockManager.RemoveControlLock(Lock); });
            }
            Sweep();
            NoGlow();
            // Runs before the fog and the ambient and reflection settings are first changed below
            // and in Build.
            scene.Surroundings();
            RenderSettings.fog = false;
            // The shadow distance is noted now because Place changes it each frame; the undo
            // writes it back only if it differs.
            float reach = QualitySettings.shadowDistance;
            scene.Add(delegate { if (QualitySettings.shadowDistance != reach) { QualitySettings.shadowDistance = reach; } });
            // The interface is hidden through the game's event; the undo shows it again only if it
            // is still hidden.
            if (Studio.HideInterface && UIMasterController.Instance != null && UIMasterController.Instance.IsUIShowing)
            {
                GameEvents.onHideUI.Fire();
                scene.Add(delegate { if (UIMasterController.Instance != null && UIMasterController.Instance.IsUIShowing == false) { GameEvents.onShowUI.Fire(); } });
            }
            root = new GameObject("Photo Studio");
            GameObject backObject = new GameObject("Photo Studio backdrop camera");
            backObject.transform.SetParent(root.transform, false);
            Back = backObject.AddComponent<Camera>();
            Back.depth = Eye.depth - 0.5f;   // drawn before the eye, so what it draws comes out behind
            // A solid background and an empty culling mask mean this camera draws only its
            // background colour and command buffers; the showroom widens the mask.
            Back.clearFlags = CameraClearFlags.SolidColor;
            Back.cullingMask = 0;
            Back.allowHDR = Eye.allowHDR;
            Back.allowMSAA = Eye.allowMSAA;
            Back.useOcclusionCulling = false;
            // Forward rendering is needed because the picture backdrop is drawn from a
            // BeforeForwardOpaque command buffer.
            Back.renderingPath = RenderingPath.Forward;
            Back.nearClipPlane = Eye.nearClipPlane;
            mirror = backObject.AddComponent<Mirror>();
            mirror.Eye = Eye;
            // The starting heading keeps the camera on the side it is already on. Example: an eye
            // 10 m along −z from the craft's mid-height axis gives toAxis = (0, y, 10) and
            // atan2(0, 10) = 0°; an eye on the +x side gives −90°, and Place puts the camera back
            // on that same side.
            Vector3 axis = foot + Up * (0.5f * tall);
            Vector3 toAxis = Quaternion.Inverse(frame) * (axis - Eye.transform.position);
            heading = toAxis.sqrMagnitude > 0.01f ? Mathf.Atan2(toAxis.x, toAxis.z) * Mathf.Rad2Deg : 0;
            Build(Kind);
            Frame(true);
            // The eased values start at the targets so the first Place does not swing the camera
            // in.
            headingNow = heading; pitchNow = pitch; distanceNow = distance; heightNow = height;
            scaleNow = ScaleFor(distanceNow, pitchNow, heightNow);
            // BeforeDrawing runs before culling for the eye and backdrop camera; JustBeforeDrawing
            // runs before the eye renders.
            Camera.onPreCull += BeforeDrawing; Camera.onPreRender += JustBeforeDrawing; hooked = true;
            // A zero step makes Place jump straight to the aim instead of easing.
            Place(0);
        }

        /// <summary>
        /// Lays the blur grid for the eye only, using the eye's matrices for the frame about to be
        /// drawn; it does nothing when the set has no blur.
        /// </summary>
        private void JustBeforeDrawing(Camera cam)
        {
            if (closed || cam != Eye || hazeFloor == null) { return; }
            HazeAt(cam);
        }

        // The studio's ambient light and reflections, set again before each of its cameras draws, in
        // case the game changed them since.
        private void BeforeDrawing(Camera cam)
        {
            // Only the studio's two cameras get the studio's lighting; other cameras keep whatever
            // the game set.
            if (closed || cam == null || (cam != Eye && cam != Back)) { return; }
            if (!haveProbe) { return; }
            RenderSettings.ambientMode = AmbientMode.Custom;
            RenderSettings.ambientProbe = probeMade;
            if (seen != null)
            {
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflection = seen;
                RenderSettings.reflectionIntensity = 1;
            }
            RenderSettings.fog = false;
        }

        // Turns off the game's lights that reach the craft or the set.
        private void Sweep()
        {
            // Any enabled light whose culling mask reaches parts, EVA kerbals or the set layer is
            // switched off, except the studio's own lamps under root.
            int lit = 1 << Parts | 1 << Eva | 1 << SetLayer;
            foreach (Light lamp in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (lamp != null && lamp.enabled && (lamp.cullingMask & lit) != 0)
                {
                    if (root == null || !lamp.transform.IsChildOf(root.transform)) { scene.Enable(lamp, false); }
                }
            }
            // Place calls this again every half second, so lights the game turns on later are
            // caught.
            sweepAt = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Hands every current part to scene.NoGlow; Place calls it each frame, so parts added
        /// since opening are covered too.
        /// </summary>
        private void NoGlow()
        {
            List<Part> here = CraftParts;
            if (here == null) { return; }
            foreach (Part one in here) { scene.NoGlow(one); }
        }

        // A layer for the set that no other camera draws and nothing else is on, preferring one
        // without a name.
        private static int PickLayer(Camera eye)
        {
            int[] order = { 3, 6, 7, 30, 29, 25, 22, 14, 13 };
            bool[] taken = new bool[32];
            foreach(Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>()) taken[r.gameObject.layer] = true;
            foreach(Camera c in UnityEngine.Object.FindObjectsOfType<Camera>())
            {
                if (c == eye || !c.enabled) continue;
                for (int i = 0; i < 32; i++) if ((c.cullingMask & (1 << i)) != 0) taken[i] = true;
            }
            foreach(int i in order) if (!taken[i] && string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            foreach(int i in order) if (!taken[i]) return i;
            return 0;
        }

        // The craft's bounds in the set's frame, leaving out launch clamps.
        private bool Measure()
        {
            List<Part> parts = CraftParts;
            if (parts == null) { return false; }
            bool any = false;
            Bounds box = new Bounds();
            Quaternion undone = Quaternion.Inverse(frame);
            foreach (Part part in parts)
            {
                if (part == null) { continue; }
                if (part.Modules.GetModule<LaunchClamp>() != null) { continue; }
                // Skinned meshes use the root bone's matrix because their local bounds are given
                // relative to that bone.
                foreach (Renderer rend in part.FindModelRenderersCached())
                {
                    if (rend == null || !rend.enabled || rend.forceRenderingOff || !rend.gameObject.activeInHierarchy) { continue; }
                    if (part.partRendererBoundsIgnore != null && part.partRendererBoundsIgnore.Contains(rend.name)) { continue; }
                    Bounds local;
                    Matrix4x4 world;
                    SkinnedMeshRenderer skinned = rend as SkinnedMeshRenderer;
                    if (skinned != null)
                    {
                        local = skinned.localBounds;
                        world = skinned.rootBone != null ? skinned.rootBone.localToWorldMatrix : skinned.transform.localToWorldMatrix;
                    }
                    else if (rend is MeshRenderer)
                    {
                        MeshFilter filter = rend.GetComponent<MeshFilter>();
                        if (filter == null || filter.sharedMesh == null) { continue; }
                        local = filter.sharedMesh.bounds;
                        world = rend.transform.localToWorldMatrix;
                    }
                    else { continue; }
                    if (local.size.sqrMagnitude < 1e-8f) { continue; }
                    // The mesh's eight corners in the craft's own frame.
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits of i choose each sign: i = 5 (binary 101) gives the corner at +x,
                        // −y, +z.
                        Vector3 corner = local.center + Vector3.Scale(local.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 point = undone * (world.MultiplyPoint3x4(corner) - origin);
                        if (!any)
                        {
                            box = new Bounds(point, Vector3.zero);
                            any = true;
                        }
                        else box.Encapsulate(point);
                    }
                }
            }
            if (!any) { return false; }
            craft = box;
            // The foot is the middle of the box's bottom face, taken back to the world.
            foot = origin + frame * new Vector3(box.center.x, box.min.y, box.center.z);
            across = Mathf.Max(box.size.x, box.size.z);
            tall = box.size.y;
            ball = Mathf.Max(0.5f, box.extents.magnitude);
            room = Mathf.Max(14, 3.2f * ball);
            return true;
        }

        /// <summary>
        /// Hides every renderer of launch-clamp parts, so the clamps that Measure leaves out are
        /// also not drawn.
        /// </summary>
        private void HideClamps()
        {
            List<Part> parts = CraftParts;
            if (parts == null) { return; }
            foreach (Part part in parts)
            {
                if (part == null || part.Modules.GetModule<LaunchClamp>() == null) { continue; }
                foreach (Renderer rend in part.GetComponentsInChildren<Renderer>(true)) { scene.Hide(rend); }
            }
        }

        /// <summary>
        /// Replaces the current set with a new one of the given kind, keeping the camera's aim and
        /// the craft's measurements.
        /// </summary>
        public void Build(int kind)
        {
            // Undoes the previous set's look changes first, so a kind that keeps post-processing
            // gets it back.
            look.Restore();
            // Destroy takes effect only at the end of the frame, so the old objects are
            // deactivated first to stop them drawing meanwhile.
            if (set != null) { set.gameObject.SetActive(false); UnityEngine.Object.Destroy(set.gameObject); }
            if (held != null) { held.gameObject.SetActive(false); UnityEngine.Object.Destroy(held.gameObject); }
            built.Destroy();
            built = new Made();
            backdrop.Clear();
            shadowShown = null;
            shadowPaint = null;
            shade = null;
            floor = null;
            screenPaint = null;
            Kind = Mathf.Clamp(kind, 0, 4);
            FitBackdrop(true);
            NoHaze();
            // The set starts turned and scaled to the eased values, so it does not jump on the
            // next Place.
            set = new GameObject("Photo Studio set").transform;
            set.SetParent(root.transform, false);
            set.SetPositionAndRotation(foot, frame * Quaternion.Euler(0, headingNow, 0));
            set.localScale = Vector3.one * scaleNow;
            held = new GameObject("Photo Studio by the craft").transform;
            held.SetParent(root.transform, false);
            held.SetPositionAndRotation(foot, frame);
            // Only the showroom uses the mirror and draws scene layers with the backdrop camera;
            // everything else starts with both off.
            mirror.On = false;
            Back.cullingMask = 0;
            switch (Kind)
            {
                case 0: White(); break;
                case 1: Green(); break;
                case 3: YourPicture(); break;
                case 4: Outdoors(); break;
                default: Showroom(); break;
            }
            // Runs after the lamps and backdrop exist so the cube map shows the new set.
            Reflections();
        }

        /// <summary>
        /// A warm-white, soft-shadowed lamp that lights only the craft.
        /// </summary>
        private Light Lamp(string name, Vector3 from, float intensity, bool shadows)
        {
            return Lamp(name, from, intensity, shadows, new Color(1, 0.985f, 0.96f), false);
        }

        // A directional lamp on the set, shining from the given side of the set (right and left
        // swapped when the key light is on the right).
        private Light Lamp(string name, Vector3 from, float intensity, bool shadows, Color colour, bool hard, bool ground = false)
        {
            GameObject lampObject = new GameObject("Photo Studio " + name);
            lampObject.transform.SetParent(set, false);
            // from points from the craft toward the lamp, so the light faces the other way.
            // Near-vertical lamps use forward as their up hint, because a look direction parallel
            // to the up hint has no defined roll.
            Vector3 toward = -Side(from).normalized;
            lampObject.transform.localRotation = Quaternion.LookRotation(toward, Mathf.Abs(toward.y) > 0.95f ? Vector3.forward : Vector3.up);
            Light lamp = lampObject.AddComponent<Light>();
            lamp.type = LightType.Directional;
            lamp.color = colour;
            // Each lamp's strength is multiplied by the player's setting for that lamp name.
            lamp.intensity = intensity * Studio.LampTimes(name);
            // Ground lamps light the set's layer as well, so the set shows their shadows; other
            // lamps light the craft only.
            lamp.cullingMask = ground ? 1 << Parts | 1 << SetLayer : 1 << Parts;
            lamp.shadows = shadows && QualitySettings.shadows != ShadowQuality.Disable
                ? (hard ? LightShadows.Hard : LightShadows.Soft)
                : LightShadows.None;
            lamp.shadowStrength = Studio.SelfShadow;
            lamp.renderMode = LightRenderMode.ForcePixel;
            return lamp;
        }

        // A lighting value, overridden by a knob of that name if one is set.
        internal static float K(string name, float builtIn)
        {
            float knob;
            if (!Knobs.TryGetValue(name, out knob)) { return builtIn; }
            return knob;
        }

        /// <summary>
        /// Stores the ambient strengths and lobes, resets both tints to white and forces a fresh
        /// probe. Callers that want tinted light set the tints afterwards and probe again, as
        /// Looked and Outdoors do.
        /// </summary>
        private void Surround(float all, float above, float below, params KeyValuePair<Vector3, float>[] broad)
        {
            aboveTint = Color.white;
            belowTint = Color.white;
            allRound = all;
            fromAbove = above;
            fromBelow = below;
            lobes.Clear();
            lobes.AddRange(broad);
            probedAt = float.NaN;
            Probe();
        }

        private static KeyValuePair<Vector3, float> Lobe(Vector3 from, float strength)
        {
            return new KeyValuePair<Vector3, float>(Side(from).normalized, strength);
        }

        /// <summary>
        /// With the key light on the right, x is mirrored: (−0.55, 0.62, −0.56) becomes (0.55,
        /// 0.62, −0.56).
        /// </summary>
        private static Vector3 Side(Vector3 from)
        {
            if (!Studio.KeyOnRight) { return from; }
            return new Vector3(-from.x, from.y, from.z);
        }

        // The ambient light, made again whenever the set has turned by half a degree or more.
        private void Probe()
        {
            if (!float.IsNaN(probedAt) && Mathf.Abs(Mathf.DeltaAngle(probedAt, headingNow)) < 0.5f) { return; }
            probedAt = headingNow;
            Quaternion turned = frame * Quaternion.Euler(0, headingNow, 0);
            SphericalHarmonicsL2 probe = new SphericalHarmonicsL2();
            probe.AddAmbientLight(Grey(allRound));
            if (fromAbove > 0) { probe.AddDirectionalLight(Up, Grey(fromAbove) * aboveTint.linear, 1); }
            if (fromBelow > 0) { probe.AddDirectionalLight(-Up, Grey(fromBelow) * belowTint.linear, 1); }
            foreach (KeyValuePair<Vector3, float> lobe in lobes)
            {
                if (lobe.Value > 0) { probe.AddDirectionalLight(turned * lobe.Key, Grey(lobe.Value), 1); }
            }
            RenderSettings.ambientMode = AmbientMode.Custom;
            RenderSettings.ambientProbe = probe;
            probeMade = probe;
            haveProbe = true;
        }

        /// <summary>
        /// Color.linear converts the grey level from gamma to linear space.
        /// </summary>
        private static Color Grey(float shown)
        {
            return new Color(shown, shown, shown).linear;
        }

        /// <summary>
        /// A white cove with a soft shadow. The backdrop camera clears to the same tone, so
        /// anything beyond the cove matches it. LightLook 0 uses the studio lamps below; any other
        /// look goes to Looked.
        /// </summary>
        private void White()
        {
            float got = Studio.WhiteLevel;
            Color tone = new Color(got, got, got, 1);
            Mesh wall = Workshop.Turned(built, Workshop.CoveLine(0, 0.62f * room, 0.38f * room, 1.3f * room, 0, 10, 16), 128, "white cove");
            Material lit = Workshop.Flat(built, Workshop.Solid(built, Color.white), tone, "white");
            backdrop.Add(Workshop.Piece("white cove", set, wall, lit, SetLayer).GetComponent<Renderer>());
            Back.backgroundColor = tone;
            Shadow(Studio.ShadowStrength);
            if (Studio.LightLook == 0)
            {
                Vector3 keyFrom = new Vector3(-0.55f, 0.62f, -0.56f);
                Lamp("key", keyFrom, K("w.key", 1), true);
                Lamp("fill", new Vector3(0.8f, 0.3f, -0.52f), K("w.fill", 0.18f), false);
                Lamp("top", new Vector3(0, 1f, 0.15f), K("w.top", 0.2f), false);
                Lamp("rim left", new Vector3(-0.6f, 0.45f, 0.66f), K("w.rim", 0.18f), false);
                Lamp("rim right", new Vector3(0.6f, 0.45f, 0.66f), K("w.rim", 0.18f), false);
                Surround(K("w.all", 0.34f), K("w.above", 0.2f), K("w.below", 0.3f), Lobe(keyFrom, K("w.lobe", 0.22f)));
            }
            else Looked(0.3f);
            if (!ProcessWhite)
            {
                Unprocessed();
            }
        }

        /// <summary>
        /// A cove painted in the player's screen colour, lit from both sides by strong rims, with
        /// no shadow. screenPaint is kept so Reflections can turn it grey while it renders.
        /// Post-processing is always off on this set.
        /// </summary>
        private void Green()
        {
            Color screen = Studio.ScreenColour;
            screen.a = 1;
            Mesh wall = Workshop.Turned(built, Workshop.CoveLine(0, 0.62f * room, 0.38f * room, 1.3f * room, 0, 10, 16), 128, "green cove");
            screenPaint = Workshop.Flat(built, Workshop.Solid(built, Color.white), screen, "green");
            backdrop.Add(Workshop.Piece("green cove", set, wall, screenPaint, SetLayer).GetComponent<Renderer>());
            Back.backgroundColor = screen;
            Vector3 keyFrom = new Vector3(-0.55f, 0.62f, -0.56f);
            Lamp("key", keyFrom, K("g.key", 0.9f), true);
            Lamp("fill", new Vector3(0.8f, 0.3f, -0.52f), K("g.fill", 0.3f), false);
            Lamp("top", new Vector3(0, 1f, 0.1f), K("g.top", 0.15f), false);
            Lamp("rim left", new Vector3(-0.62f, 0.42f, 0.66f), K("g.rim", 0.65f), false);
            Lamp("rim right", new Vector3(0.62f, 0.42f, 0.66f), K("g.rim", 0.65f), false);
            Surround(K("g.all", 0.3f), K("g.above", 0.12f), K("g.below", 0.04f), Lobe(keyFrom, K("g.lobe", 0.18f)));
            Unprocessed();
        }

        /// <summary>
        /// The player's picture is drawn behind everything by the backdrop camera; the grey
        /// background shows only where the picture does not reach. FitBackdrop runs again here
        /// because the picture is loaded only now.
        /// </summary>
        private void YourPicture()
        {
            Back.backgroundColor = new Color(0.5f, 0.5f, 0.5f, 1);
            backdropPicture = Studio.Backdrop();
            FitBackdrop(true);
            Shadow(Studio.ShadowStrength);
            if (Studio.LightLook == 0)
            {
                Vector3 keyFrom = new Vector3(-0.55f, 0.62f, -0.56f);
                Lamp("key", keyFrom, K("p.key", 1), true);
                Lamp("fill", new Vector3(0.8f, 0.3f, -0.52f), K("p.fill", 0.22f), false);
                Lamp("top", new Vector3(0, 1f, 0.15f), K("p.top", 0.15f), false);
                Lamp("rim left", new Vector3(-0.6f, 0.45f, 0.66f), K("p.rim", 0.22f), false);
                Lamp("rim right", new Vector3(0.6f, 0.45f, 0.66f), K("p.rim", 0.22f), false);
                Surround(K("p.all", 0.32f), K("p.above", 0.18f), K("p.below", 0.08f), Lobe(keyFrom, K("p.lobe", 0.2f)));
            }
            else Looked(0.1f);
            Unprocessed();
        }

        // The player's picture drawn behind everything, filling the screen and cropped to keep its
        // shape; done again when the screen's shape changes.
        private void FitBackdrop(bool anew)
        {
            if (Back == null) { return; }
            float screen = Back.pixelHeight > 0 ? (float)Back.pixelWidth / Back.pixelHeight : 16f / 9f;
            if (!anew && backdropDraw != null && Mathf.Abs(screen - backdropAspect) < 0.001f) { return; }
            backdropAspect = screen;
            if (backdropDraw != null)
            {
                Back.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, backdropDraw);
                backdropDraw.Release();
                backdropDraw = null;
            }
            if (Kind != 3 || backdropPicture == null) { return; }
            float picture = (float)backdropPicture.width / Mathf.Max(1, backdropPicture.height);
            Vector2 scale = picture > screen ? new Vector2(screen / picture, 1) : new Vector2(1, picture / screen);
            Vector2 offset = new Vector2(0.5f * (1 - scale.x), 0.5f * (1 - scale.y));
            backdropDraw = new CommandBuffer { name = "Photo Studio: your picture" };
            backdropDraw.Blit(backdropPicture, BuiltinRenderTextureType.CameraTarget, scale, offset);
            Back.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, backdropDraw);
        }

        // The other lighting looks: hard, from behind, and low sun.
        private void Looked(float roomLight)
        {
            Color warmWhite = new Color(1, 0.985f, 0.96f);
            switch (Studio.LightLook)
            {
                case 1:
                    Lamp("key", new Vector3(-0.62f, 0.62f, -0.48f), K("h.key", 1.35f), true, warmWhite, true);
                    Lamp("fill", new Vector3(0.8f, 0.3f, -0.52f), K("h.fill", 0.08f), false);
                    Surround(roomLight * 0.4f + 0.08f, K("h.above", 0.12f), roomLight * 0.3f);
                    return;
                case 2:
                    Vector3 left = new Vector3(-0.75f, 0.4f, 0.52f);
                    Vector3 right = new Vector3(0.75f, 0.4f, 0.52f);
                    Lamp("key", new Vector3(-0.92f, 0.3f, 0.2f), K("l.key", 0.95f), true);
                    Lamp("rim left", left, K("l.rim", 0.6f), false);
                    Lamp("rim right", right, K("l.rim", 0.6f), false);
                    Surround(roomLight * 0.15f, K("l.above", 0.04f), 0, Lobe(left, K("l.lobe", 0.05f)), Lobe(right, K("l.lobe", 0.05f)));
                    return;
                default:
                    Lamp("key", new Vector3(-0.78f, 0.22f, -0.58f), K("t.key", 1.25f), true, new Color(1, 0.68f, 0.42f), false);
                    Lamp("sky", new Vector3(0.2f, 1, 0.1f), K("t.sky", 0.2f), false, new Color(0.55f, 0.68f, 1), false);
                    Lamp("rim", new Vector3(0.7f, 0.3f, 0.6f), K("t.rim", 0.12f), false, new Color(1, 0.8f, 0.6f), false);
                    Surround(roomLight * 0.5f + 0.1f, K("t.above", 0.16f), roomLight * 0.3f);
                    // Surround reset the tints, so they are set again and the probe is forced to
                    // rebuild with them.
                    aboveTint = new Color(0.62f, 0.74f, 1);
                    belowTint = new Color(1, 0.85f, 0.7f);
                    probedAt = float.NaN;
                    Probe();
                    return;
            }
        }

        /// <summary>
        /// A sky dome and a concrete apron; LightLook 3 gives the evening version.
        /// </summary>
        private void Outdoors()
        {
            bool evening = Studio.LightLook == 3;
            float reach = 3.2f * room;
            List<Vector2> dome = new List<Vector2>();
            // 25 points on a quarter circle of radius 3.2 × room, from the ground (0°) to straight
            // up (90°), which Workshop.Turned sweeps into the dome.
            for (int i = 0; i <= 24; i++)
            {
                float angle = 0.5f * Mathf.PI * i / 24f;
                dome.Add(new Vector2(reach * Mathf.Cos(angle), reach * Mathf.Sin(angle)));
            }
            Texture2D sky = evening
                ? Workshop.Ramp(built, new float[] { 0, 0.08f, 0.35f, 1 }, new Color[] { new Color(1, 0.72f, 0.5f), new Color(0.95f, 0.75f, 0.62f), new Color(0.55f, 0.62f, 0.78f), new Color(0.28f, 0.38f, 0.62f) })
                : Workshop.Ramp(built, new float[] { 0, 0.06f, 0.4f, 1 }, new Color[] { new Color(0.82f, 0.86f, 0.9f), new Color(0.72f, 0.8f, 0.9f), new Color(0.48f, 0.64f, 0.86f), new Color(0.3f, 0.48f, 0.8f) });
            backdrop.Add(Workshop.Piece("sky", set, Workshop.Turned(built, dome, 96, "sky"), Workshop.Flat(built, sky, Color.white, "sky"), SetLayer).GetComponent<Renderer>());
            Mesh ground = Workshop.Floor(built, reach, 30, 96, "apron");
            Vector3[] at = ground.vertices;
            Vector2[] uv = new Vector2[at.Length];
            Color32[] colours = new Color32[at.Length];
            for (int i = 0; i < at.Length; i++)
            {
                // UVs repeat the concrete texture every 4 units of the apron.
                uv[i] = new Vector2(at[i].x / 4f, at[i].z / 4f);
                colours[i] = new Color32(255, 255, 255, 255);
            }
            ground.uv = uv;
            ground.colors32 = colours;
            Shader diffuse = null;
            // The first supported diffuse shader is used, so the apron takes the sun's shadows;
            // the studio's flat shader is the fallback.
            foreach (string name in new string[] { "KSP/Diffuse", "Legacy Shaders/Diffuse", "Diffuse" })
            {
                Shader found = Shader.Find(name);
                if (found != null && found.isSupported) { diffuse = found; break; }
            }
            Material apron = built.Keep(new Material(diffuse != null ? diffuse : Shaders.Flat) { name = "Photo Studio apron" });
            apron.mainTexture = Workshop.Concrete(built);
            if (apron.HasProperty(Workshop.Colour)) { apron.SetColor(Workshop.Colour, Color.white); }
            MeshRenderer apronShown = Workshop.Piece("apron", set, ground, apron, SetLayer).GetComponent<MeshRenderer>();
            apronShown.receiveShadows = true;
            backdrop.Add(apronShown);
            Back.backgroundColor = new Color(0.82f, 0.86f, 0.9f);
            Vector3 sun = evening ? new Vector3(-0.78f, 0.2f, -0.58f) : new Vector3(-0.62f, 0.72f, -0.32f);
            // The sun is a ground lamp, so the apron, which receives shadows, shows the craft's
            // shadow.
            Lamp("sun", sun, K("o.sun", evening ? 1.25f : 1.35f), true, evening ? new Color(1, 0.66f, 0.38f) : new Color(1, 0.96f, 0.88f), false, true);
            Lamp("sky", new Vector3(0.15f, 1, 0.2f), K("o.sky", evening ? 0.2f : 0.14f), false, new Color(0.55f, 0.68f, 1), false);
            Surround(K("o.all", evening ? 0.36f : 0.26f), K("o.above", evening ? 0.3f : 0.26f), K("o.below", 0.14f));
            aboveTint = evening ? new Color(0.86f, 0.78f, 0.86f) : new Color(0.62f, 0.76f, 1);
            belowTint = new Color(0.95f, 0.92f, 0.86f);
            probedAt = float.NaN;
            Probe();
        }

        // Turns the eye's post-processing off for this set.
        private void Unprocessed()
        {
            if (processing == null)
            {
                List<Behaviour> found = new List<Behaviour>();
                foreach (Behaviour behaviour in Eye.GetComponents<Behaviour>())
                {
                    if (behaviour != null && behaviour.GetType().Name == "PostProcessLayer") { found.Add(behaviour); }
                }
                processing = found.ToArray();
            }
            foreach (Behaviour behaviour in processing)
            {
                if (behaviour != null && behaviour.enabled) { look.Enable(behaviour, false); }
            }
        }

        /// <summary>
        /// A dark turned room with a reflecting floor, softbox lights and a turntable ring.
        /// Example: room 14 gives corner 2.8, flat 11.2, and with tall 4 the roof is max(7.7, 7.4)
        /// = 7.7.
        /// </summary>
        private void Showroom()
        {
            float corner = 0.2f * room;
            float flat = room - corner;
            roof = Mathf.Max(0.55f * room, 1.35f * tall + 2);
            List<Vector2> line = Workshop.CoveLine(flat, flat, corner, roof, roof, 0, 12);
            float length = 0;
            for (int i = 1; i < line.Count; i++) { length += Vector2.Distance(line[i], line[i - 1]); }
            // wallFoot and wallTop are fractions of the profile's length, so the wall ramp's stops
            // fall where the quarter-circle corner ends and where the wall reaches the roof.
            float wallFoot = 0.5f * Mathf.PI * corner / length;
            float wallTop = wallFoot + (roof - corner) / length;
            float walls = K("s.walls", 2.2f);
            Texture2D wallShades = Workshop.Ramp(built,
                new float[] { 0, wallFoot, wallFoot + 0.45f * (wallTop - wallFoot), wallTop, 1 },
                new Color[] { new Color(0.03f, 0.031f, 0.034f) * walls, new Color(0.05f, 0.052f, 0.056f) * walls, new Color(0.105f, 0.108f, 0.115f) * walls, new Color(0.045f, 0.046f, 0.05f) * walls, new Color(0.02f, 0.02f, 0.022f) * walls });
            Mesh wallMesh = Workshop.Turned(built, line, 128, "showroom walls");
            backdrop.Add(Workshop.Piece("showroom walls", set, wallMesh, Workshop.Flat(built, wallShades, Color.white, "showroom walls"), SetLayer).GetComponent<Renderer>());

            floorBase = new Color(0.028f, 0.03f, 0.034f) * K("s.floor", 1);
            // The floor and the blur share this radius, 0.4 % more than the flat part of the
            // profile.
            floor = Workshop.Floor(built, flat * 1.004f, 26, 96, "showroom floor");
            floorAt = floor.vertices;
            floorColour = floor.colors32;
            Material floorPaint = Workshop.Blended(built, Workshop.Solid(built, Color.white), "showroom floor");
            backdrop.Add(Workshop.Piece("showroom floor", set, floor, floorPaint, SetLayer).GetComponent<Renderer>());
            // The blur is given the floor's material so it can be drawn just before the floor.
            Haze(floorPaint, flat * 1.004f);

            Texture2D softbox = Workshop.Softbox(built, 128, 96, 0.035f);
            float glow = K("s.glow", 1.6f);
            Material softboxPaint = Workshop.Flat(built, softbox, new Color(glow, glow, glow, 1), "softbox");
            GameObject overhead = Workshop.Piece("overhead softbox", set, Workshop.Card(built, 0.62f * room, 0.42f * room, "overhead softbox"), softboxPaint, SetLayer);
            overhead.transform.localPosition = new Vector3(0, roof - 0.01f * room, 0);
            overhead.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            backdrop.Add(overhead.GetComponent<Renderer>());

            Texture2D strip = Workshop.Softbox(built, 16, 128, 0.12f);
            Material stripPaint = Workshop.Flat(built, strip, new Color(glow, glow, glow, 1), "strip light");
            Material standPaint = Workshop.Flat(built, Workshop.Solid(built, Color.white), new Color(0.025f, 0.025f, 0.028f), "stand");
            float stripWide = 0.035f * room + 0.1f;
            float stripLow = 0.12f * roof;
            float stripHigh = 0.86f * roof;
            // One strip light on each side, 34° off the set's forward axis and 0.72 × room out,
            // with a stand and a foot beneath it.
            foreach (float side in new float[] { -1, 1 })
            {
                float angle = side * 34 * Mathf.Deg2Rad;
                Vector3 at = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (0.72f * room);
                GameObject light = Workshop.Piece("strip light", set, Workshop.Card(built, stripWide, stripHigh - stripLow, "strip light"), stripPaint, SetLayer);
                light.transform.localPosition = at + Vector3.up * (0.5f * (stripLow + stripHigh));
                light.transform.localRotation = Quaternion.LookRotation(at.normalized, Vector3.up);
                backdrop.Add(light.GetComponent<Renderer>());
                GameObject stand = Workshop.Piece("stand", set, Workshop.Box(built, new Vector3(0.012f * room, stripLow, 0.012f * room), "stand"), standPaint, SetLayer);
                stand.transform.localPosition = at + Vector3.up * (0.5f * stripLow);
                backdrop.Add(stand.GetComponent<Renderer>());
                GameObject standFoot = Workshop.Piece("stand foot", set, Workshop.Box(built, new Vector3(0.09f * room, 0.006f * room, 0.09f * room), "stand foot"), standPaint, SetLayer);
                standFoot.transform.localPosition = at + Vector3.up * (0.003f * room);
                backdrop.Add(standFoot.GetComponent<Renderer>());
            }

            // The ring is on held, so it neither turns nor grows with the set. Example: across 4
            // gives inner = max(2.88, 1.2) = 2.88 and outer = 2.88 + max(0.052, 0.035) ≈ 2.93.
            float inner = Mathf.Max(0.62f * across + 0.4f, 1.2f);
            float outer = inner + Mathf.Max(0.018f * inner, 0.035f);
            GameObject ring = Workshop.Piece("turntable ring", held, Workshop.Ring(built, inner, outer, 160, "turntable ring"),
                Workshop.Flat(built, Workshop.Solid(built, Color.white), new Color(0.78f, 0.8f, 0.84f) * K("s.ring", 0.55f), "turntable ring"), SetLayer);
            ring.transform.localPosition = Vector3.up * 0.006f;
            backdrop.Add(ring.GetComponent<Renderer>());

            Back.backgroundColor = floorBase;
            // The backdrop camera now draws the craft and the set, and the mirror is given the
            // floor point and the set's up.
            Back.cullingMask = 1 << Parts | 1 << SetLayer;
            mirror.On = true;
            mirror.Floor = foot;
            mirror.Up = Up;
            Vector3 rimLeft = new Vector3(-0.72f, 0.38f, 0.58f);
            Vector3 rimRight = new Vector3(0.72f, 0.38f, 0.58f);
            Lamp("overhead", new Vector3(0.05f, 1, -0.12f), K("s.top", 0.85f), true);
            Lamp("key", new Vector3(-0.6f, 0.5f, -0.62f), K("s.key", 0.75f), false);
            Lamp("fill", new Vector3(0.8f, 0.25f, -0.55f), K("s.fill", 0.25f), false);
            Lamp("rim left", rimLeft, K("s.rim", 0.62f), false);
            Lamp("rim right", rimRight, K("s.rim", 0.62f), false);
            Surround(K("s.all", 0.12f), K("s.above", 0.24f), 0, Lobe(rimLeft, K("s.lobe", 0.1f)), Lobe(rimRight, K("s.lobe", 0.1f)));
        }

        // The floor's reflection, blurred: the backdrop camera's picture is shrunk and grown again,
        // and shown on a grid that HazeAt lays on the floor under the screen each frame.
        private void Haze(Material over, float radius)
        {
            hazeRadius = radius;
            int columns = HazeAcross + 1;
            int rows = HazeUp + 1;
            hazeAt = new Vector3[columns * rows];
            hazeColour = new Color32[columns * rows];
            Vector2[] uv = new Vector2[columns * rows];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    uv[row * columns + column] = new Vector2(column / (float)HazeAcross, row / (float)HazeUp);
                }
            }
            int[] triangles = new int[HazeAcross * HazeUp * 6];
            int next = 0;
            for (int row = 0; row < HazeUp; row++)
            {
                for (int column = 0; column < HazeAcross; column++)
                {
                    int here = row * columns + column;
                    int right = here + 1;
                    int above = here + columns;
                    int aboveRight = above + 1;
                    triangles[next++] = here;
                    triangles[next++] = aboveRight;
                    triangles[next++] = right;
                    triangles[next++] = here;
                    triangles[next++] = above;
                    triangles[next++] = aboveRight;
                }
            }
            hazeFloor = built.Keep(new Mesh { name = "Photo Studio showroom floor's blur" });
            hazeFloor.MarkDynamic();
            hazeFloor.vertices = hazeAt;
            hazeFloor.uv = uv;
            hazeFloor.colors32 = hazeColour;
            hazeFloor.triangles = triangles;
            // Fixed bounds of 2.2 × radius are set here and again after each update, so culling
            // never depends on where HazeAt moves the vertices.
            hazeBounds = new Bounds(Vector3.zero, new Vector3(2.2f * radius, 1, 2.2f * radius));
            hazeFloor.bounds = hazeBounds;
            // Each step of the chain halves the size again. Example: a 1920 × 1080 backdrop gives
            // 960 × 540, 480 × 270 and 240 × 135; the minimums keep tiny windows valid.
            int wide = Mathf.Max(8, Back.pixelWidth / 2);
            int high = Mathf.Max(8, Back.pixelHeight / 2);
            hazeHalf = built.Keep(new RenderTexture(wide, high, 0, RenderTextureFormat.ARGB32)
                { name = "Photo Studio floor blur 1", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp });
            hazeQuarter = built.Keep(new RenderTexture(Mathf.Max(4, wide / 2), Mathf.Max(4, high / 2), 0, RenderTextureFormat.ARGB32)
                { name = "Photo Studio floor blur 2", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp });
            hazeEighth = built.Keep(new RenderTexture(Mathf.Max(2, wide / 4), Mathf.Max(2, high / 4), 0, RenderTextureFormat.ARGB32)
                { name = "Photo Studio floor blur 3", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp });
            Material paint = Workshop.Blended(built, hazeHalf, "showroom floor's blur");
            hazePaint = paint;
            // One queue below the floor, so the blur is drawn first and the blended floor goes
            // over it.
            paint.renderQueue = over.renderQueue - 1;
            hazeShown = Workshop.Piece("showroom floor's blur", set, hazeFloor, paint, SetLayer).GetComponent<Renderer>();
            backdrop.Add(hazeShown);
            hazeDraw = new CommandBuffer { name = "Photo Studio: the floor's reflection blurred" };
            // After the backdrop camera draws, its picture is shrunk to an eighth and grown back
            // into hazeHalf; bilinear filtering at each step blurs it before the eye shows
            // hazeHalf on the grid.
            hazeDraw.Blit(BuiltinRenderTextureType.CameraTarget, hazeHalf);
            hazeDraw.Blit(hazeHalf, hazeQuarter);
            hazeDraw.Blit(hazeQuarter, hazeEighth);
            hazeDraw.Blit(hazeEighth, hazeQuarter);
            hazeDraw.Blit(hazeQuarter, hazeHalf);
            Back.AddCommandBuffer(hazeWhen, hazeDraw);
        }

        /// <summary>
        /// Removes and releases the blur's command buffer and drops the grid, so JustBeforeDrawing
        /// stops laying it; the textures and mesh go with built.
        /// </summary>
        private void NoHaze()
        {
            if (hazeDraw != null)
            {
                if (Back != null) { Back.RemoveCommandBuffer(hazeWhen, hazeDraw); }
                hazeDraw.Release();
                hazeDraw = null;
            }
            hazeFloor = null;
            hazeShown = null;
            hazeAt = null;
            hazeColour = null;
            hazePaint = null;
        }

        // Lays the blur's grid on the floor where the camera sees it, fading in away from the craft.
        private void HazeAt(Camera cam)
        {
            float gloss = Mathf.Clamp01(Studio.Gloss);
            float deepest = Mathf.Lerp(1, 0.45f, gloss);
            float clear = 0.5f * across + 0.1f;
            float fade = Mathf.Max(1, 1.1f * tall);
            float scale = scaleNow;
            Matrix4x4 projection = cam.projectionMatrix;
            Matrix4x4 toSet = set.worldToLocalMatrix * cam.cameraToWorldMatrix;
            Vector3 eyeAt = toSet.MultiplyPoint3x4(Vector3.zero);
            Vector3 right = toSet.MultiplyVector(new Vector3(1 / projection.m00, 0, 0));
            Vector3 upward = toSet.MultiplyVector(new Vector3(0, 1 / projection.m11, 0));
            Vector3 ahead = toSet.MultiplyVector(new Vector3(projection.m02 / projection.m00, projection.m12 / projection.m11, -1));
            int columns = HazeAcross + 1;
            int rows = HazeUp + 1;
            float reach = hazeRadius * hazeRadius;
            Color32 none = new Color32(255, 255, 255, 0);
            for (int column = 0; column < columns; column++)
            {
                // across here is this column's ray, not the craft's width, which clear already
                // used.
                Vector3 across = ahead + right * (2f * column / HazeAcross - 1);
                int first = -1;
                int last = -1;
                for (int row = 0; row < rows; row++)
                {
                    int index = row * columns + column;
                    Vector3 ray = across + upward * (2f * row / HazeUp - 1);
                    float x = 0;
                    float z = 0;
                    bool onFloor = false;
                    if (eyeAt.y > 0 && ray.y < 0)
                    {
                        float along = -eyeAt.y / ray.y;
                        x = eyeAt.x + ray.x * along;
                        z = eyeAt.z + ray.z * along;
                        onFloor = x * x + z * z <= reach;
                    }
                    if (onFloor)
                    {
                        hazeAt[index] = new Vector3(x, 0, z);
                        float away = Mathf.Sqrt(x * x + z * z) * scale - clear;
                        float shown = deepest * Mathf.SmoothStep(0, 1, Mathf.Clamp01(away / fade));
                        hazeColour[index] = new Color32(255, 255, 255, (byte)Mathf.Clamp(Mathf.RoundToInt(shown * 255), 0, 255));
                        if (first < 0) { first = index; }
                        last = index;
                    }
                    else
                    {
                        // Points off the floor take the column's last hit and zero alpha, so their
                        // triangles collapse and show nothing.
                        hazeAt[index] = last >= 0 ? hazeAt[last] : Vector3.zero;
                        hazeColour[index] = none;
                    }
                }
                // Points below the column's first hit were laid before it was known; stepping by
                // columns from the column's row-0 index moves them onto that hit.
                if (first > column)
                {
                    for (int index = column; index < first; index += columns) { hazeAt[index] = hazeAt[first]; }
                }
            }
            hazeFloor.vertices = hazeAt;
            hazeFloor.colors32 = hazeColour;
            hazeFloor.bounds = hazeBounds;
        }

        // The craft's soft shadow on the floor, worked out a little each frame and faded in when done.
        private void Shadow(float strength)
        {
            if (strength <= 0.001f) { return; }
            HashSet<Collider> ignored = new HashSet<Collider>();
            List<Part> parts = CraftParts;
            if (parts != null)
            {
                foreach (Part part in parts)
                {
                    if (part == null || part.Modules.GetModule<LaunchClamp>() == null) { continue; }
                    foreach (Collider collider in part.GetComponentsInChildren<Collider>(true)) { ignored.Add(collider); }
                }
            }
            if (InFlight)
            {
                foreach (Vessel other in FlightGlobals.VesselsLoaded)
                {
                    if (other == null || other == vessel) { continue; }
                    foreach (Part part in other.parts)
                    {
                        if (part == null) { continue; }
                        foreach (Collider collider in part.GetComponentsInChildren<Collider>(true)) { ignored.Add(collider); }
                    }
                }
            }
            shade = new Shade(craft, origin, frame, built, ignored);
            shadowPaint = Workshop.Blended(built, shade.Picture, "shadow");
            Mesh card = Workshop.Card(built, shade.Size.x, shade.Size.y, "shadow");
            Color32 white = new Color32(255, 255, 255, 255);
            card.colors32 = new Color32[] { white, white, white, white };
            GameObject shown = Workshop.Piece("shadow", held, card, shadowPaint, SetLayer);
            shown.transform.position = origin + frame * new Vector3(shade.Low.x + 0.5f * shade.Size.x, craft.min.y + 0.004f, shade.Low.y + 0.5f * shade.Size.y);
            shown.transform.rotation = frame * Quaternion.Euler(90, 0, 0);
            shadowShown = shown.GetComponent<Renderer>();
            shadeFade = 0;
            SetShadowStrength(0);
        }

        /// <summary>
        /// The player's shadow strength and k are each clamped to 0–1 and multiplied. Example: 0.8
        /// × 0.5 = 0.4, so a tint material gets alpha 0.2, otherwise the colour's alpha is 0.4.
        /// </summary>
        private void SetShadowStrength(float k)
        {
            if (shadowPaint == null) { return; }
            float strength = Mathf.Clamp01(Studio.ShadowStrength) * Mathf.Clamp01(k);
            if (shadowPaint.HasProperty(Workshop.Tint))
            {
                shadowPaint.SetColor(Workshop.Tint, new Color(0.5f, 0.5f, 0.5f, 0.5f * strength));
                return;
            }
            if (shadowPaint.HasProperty(Workshop.Colour)) { shadowPaint.SetColor(Workshop.Colour, new Color(1, 1, 1, strength)); }
        }

        // A cube map of the set seen from the craft, which the craft's surfaces reflect.
        private void Reflections()
        {
            seenFrom = headingNow;
            // Place waits at least a quarter second before redrawing the showroom's reflections
            // again.
            seenAgain = Time.unscaledTime + 0.25f;
            try
            {
                if (seen == null) { seen = made.Keep(new Cubemap(128, TextureFormat.ARGB32, true) { name = "Photo Studio reflections" }); }
                GameObject eyeObject = new GameObject("Photo Studio reflections eye");
                eyeObject.transform.SetParent(root.transform, false);
                Camera eye = eyeObject.AddComponent<Camera>();
                eye.enabled = false;
                eye.cullingMask = 1 << SetLayer;
                eye.clearFlags = CameraClearFlags.SolidColor;
                Color background = Back.backgroundColor;
                Color screen = screenPaint != null ? screenPaint.GetColor(Workshop.Colour) : Color.clear;
                if (screenPaint != null)
                {
                    background = new Color(0.42f, 0.42f, 0.42f);
                    screenPaint.SetColor(Workshop.Colour, background);
                }
                eye.backgroundColor = background;
                eye.nearClipPlane = 0.05f;
                eye.farClipPlane = room * 8;
                eye.allowHDR = false;
                eye.allowMSAA = false;
                eyeObject.transform.position = foot + Up * (0.5f * tall);
                bool shadowWas = shadowShown != null && shadowShown.enabled;
                if (shadowShown != null) { shadowShown.enabled = false; }
                bool hazeWas = hazeShown != null && hazeShown.enabled;
                if (hazeShown != null) { hazeShown.enabled = false; }
                List<Renderer> hidden = new List<Renderer>();
                if (SetLayer == 0 && CraftParts != null)
                {
                    foreach (Part part in CraftParts)
                    {
                        if (part == null) { continue; }
                        foreach (Renderer rend in part.GetComponentsInChildren<Renderer>())
                        {
                            if (rend.forceRenderingOff) { continue; }
                            rend.forceRenderingOff = true;
                            hidden.Add(rend);
                        }
                    }
                }
                RenderTexture active = RenderTexture.active;
                try
                {
                    // Mask 63 sets the six face bits, so all faces are rendered; Apply then
                    // rebuilds the mipmaps.
                    eye.RenderToCubemap(seen, 63);
                    seen.Apply(true, false);
                }
                finally
                {
                    RenderTexture.active = active;
                    foreach (Renderer rend in hidden) { if (rend != null) { rend.forceRenderingOff = false; } }
                    if (shadowShown != null) { shadowShown.enabled = shadowWas; }
                    if (hazeShown != null) { hazeShown.enabled = hazeWas; }
                    if (screenPaint != null) { screenPaint.SetColor(Workshop.Colour, screen); }
                    UnityEngine.Object.Destroy(eyeObject);
                }
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflection = seen;
                RenderSettings.reflectionIntensity = 1;
            }
            catch (Exception e)
            {
                Debug.Log("[Photo Studio] no reflections of the set: " + e.Message);
            }
        }

        // The vertical angle of view of a lens of this focal length on a 24 mm high frame.
        private static float AngleFor(float focal)
        {
            return 2 * Mathf.Atan(12 / Mathf.Max(focal, 1)) * Mathf.Rad2Deg;
        }

        // Chooses pitch, height and distance so that the craft fills the picture.
        public void Frame(bool keepHeading)
        {
            float upright = AngleFor(Studio.Focal) * Mathf.Deg2Rad;
            float aspect = Mathf.Max(0.2f, Eye.aspect);
            float sideways = 2 * Mathf.Atan(Mathf.Tan(0.5f * upright) * aspect);
            float turned = heading * Mathf.Deg2Rad;
            float wide = craft.extents.x * Mathf.Abs(Mathf.Cos(turned)) + craft.extents.z * Mathf.Abs(Mathf.Sin(turned));
            float deep = craft.extents.x * Mathf.Abs(Mathf.Sin(turned)) + craft.extents.z * Mathf.Abs(Mathf.Cos(turned));
            pitch = tall > 1.5f * across ? 5 : 13;
            height = 0.5f * tall;
            float high = 0.5f * tall * Mathf.Cos(pitch * Mathf.Deg2Rad) + deep * Mathf.Sin(pitch * Mathf.Deg2Rad);
            distance = 1.12f * Mathf.Max(high / Mathf.Tan(0.5f * upright), wide / Mathf.Tan(0.5f * sideways)) + deep;
            distance = Mathf.Clamp(distance, MinDistance, MaxDistance);
        }

        /// <summary>
        /// The distance range grows with the craft: ball 5.75 allows about 2.0 to 250 m.
        /// </summary>
        private float MinDistance { get { return Mathf.Max(0.6f, 0.35f * ball); } }
        private float MaxDistance { get { return 40 * ball + 20; } }

        // Mouse and keys turn, tilt, raise and zoom the camera.
        public void Steer()
        {
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (Free(CameraMoves) && (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject()))
            {
                if (Input.GetMouseButton(1))
                {
                    heading += Input.GetAxis("Mouse X") * 3;
                    pitch -= Input.GetAxis("Mouse Y") * 3;
                }
                if (Input.GetMouseButton(2)) { height += Input.GetAxis("Mouse Y") * distance * 0.012f; }
                float wheel = GameSettings.AXIS_MOUSEWHEEL.GetAxis();
                if (wheel != 0) { distance *= Mathf.Exp(-wheel * 1.2f); }
            }
            if (!Studio.Typing())
            {
                if (GameSettings.CAMERA_ORBIT_LEFT.GetKey(true)) { heading += 50 * dt; }
                if (GameSettings.CAMERA_ORBIT_RIGHT.GetKey(true)) { heading -= 50 * dt; }
                if (GameSettings.CAMERA_ORBIT_UP.GetKey(true)) { pitch += 35 * dt; }
                if (GameSettings.CAMERA_ORBIT_DOWN.GetKey(true)) { pitch -= 35 * dt; }
                if (GameSettings.ZOOM_IN.GetKey(true)) { distance *= Mathf.Exp(-1.2f * dt); }
                if (GameSettings.ZOOM_OUT.GetKey(true)) { distance *= Mathf.Exp(1.2f * dt); }
            }
            if (Studio.Turning) { heading += Studio.Spin * dt; }
            pitch = Mathf.Clamp(pitch, -8, 85);
            distance = Mathf.Clamp(distance, MinDistance, MaxDistance);
            height = Mathf.Clamp(height, 0, tall);
        }

        /// <summary>
        /// True when no other lock holder has any bit of what set.
        /// </summary>
        private static bool Free(ControlTypes what)
        {
            return (Others() & (ulong)what) == 0;
        }

        internal static bool KeyboardHeld
        {
            get { return (Others() & KeyboardLocks) == KeyboardLocks; }
        }

        // The input locks set by anything other than the studio or the pause menu.
        private static ulong Others()
        {
            ulong locks = 0;
            foreach (KeyValuePair<string, ulong> one in InputLockManager.lockStack)
            {
                if (one.Key != Lock && one.Key != "gamePause") { locks |= one.Value; }
            }
            return locks;
        }

        public float Heading { get { return heading; } }

        // Sets any of the camera's heading, pitch, distance and height that is not NaN.
        public void Aim(float toHeading, float toPitch, float toDistance, float toHeight, bool now)
        {
            if (!float.IsNaN(toHeading)) { heading = toHeading; }
            if (!float.IsNaN(toPitch)) { pitch = Mathf.Clamp(toPitch, -8, 85); }
            if (!float.IsNaN(toDistance)) { distance = Mathf.Clamp(toDistance, MinDistance, MaxDistance); }
            if (!float.IsNaN(toHeight)) { height = Mathf.Clamp(toHeight, 0, tall); }
            if (now)
            {
                headingNow = heading; pitchNow = pitch; distanceNow = distance; heightNow = height;
                scaleNow = ScaleFor(distanceNow, pitchNow, heightNow);
                Place(0);
            }
        }

        /// <summary>
        /// A one-line readout of the aim, the craft's size, the set's scale and its layer.
        /// </summary>
        public string Where
        {
            get
            {
                return "heading " + heading.ToString("F1") + " pitch " + pitch.ToString("F1") + " distance " + distance.ToString("F2")
                    + " height " + height.ToString("F2") + " (craft " + craft.size.ToString("F2") + ", set scale " + scaleNow.ToString("F2")
                    + ", layer " + SetLayer.ToString() + ")";
            }
        }

        // How much the set must grow so that the camera stays inside it.
        private float ScaleFor(float far, float up, float above)
        {
            float outward = far * Mathf.Cos(up * Mathf.Deg2Rad);
            float upward = above + far * Mathf.Sin(up * Mathf.Deg2Rad);
            float scale = Mathf.Max(1, outward / (0.62f * room));
            if (Kind == 2 && roof > 0) { scale = Mathf.Max(scale, upward / (0.85f * roof)); }
            return scale;
        }

        // Each frame: eases the camera towards where it is aimed and keeps the set, the lights and
        // the shadow up to date.
        public void Place(float dt)
        {
            if (closed) { return; }
            if (dirtyAt >= 0 && Time.unscaledTime > dirtyAt)
            {
                dirtyAt = -1;
                Refit();
            }
            if (InFlight) { Follow(); }
            if (Time.unscaledTime > sweepAt) { Sweep(); }
            NoGlow();
            // Example: at 60 frames a second, ease = 1 − exp(−0.15) ≈ 0.14 of the remaining gap
            // per frame; a zero step gives 1, a jump.
            float ease = dt <= 0 ? 1 : 1 - Mathf.Exp(-9 * dt);
            headingNow += (heading - headingNow) * ease;
            pitchNow += (pitch - pitchNow) * ease;
            // Distance eases in log space, so zooming moves by the same proportion near and far.
            distanceNow = Mathf.Exp(Mathf.Lerp(Mathf.Log(distanceNow), Mathf.Log(distance), ease));
            heightNow += (height - heightNow) * ease;
            float scale = ScaleFor(distanceNow, pitchNow, heightNow);
            // The set grows at once to what the camera needs but shrinks only slowly, and never
            // below what is needed.
            scaleNow = dt <= 0 ? scale : Mathf.Max(scale, scaleNow + (scale - scaleNow) * (1 - Mathf.Exp(-2 * dt)));
            Vector3 up = Up;
            Vector3 target = foot + up * heightNow;
            Quaternion turned = frame * Quaternion.Euler(pitchNow, headingNow, 0);
            Vector3 at = target - turned * Vector3.forward * distanceNow;
            float above = Vector3.Dot(at - foot, up);
            // The camera is lifted to stay above the floor, more for a farther camera: 0.32 at 50
            // m.
            float lowest = 0.12f + 0.004f * distanceNow;
            if (above < lowest) { at += up * (lowest - above); }
            Pose(at, Quaternion.LookRotation(target - at, up));
            Eye.fieldOfView = Mathf.Clamp(AngleFor(Studio.Focal), 1, 120);
            // The far clip only grows, so the whole scaled set and roof fit; the backdrop camera
            // copies the eye's clips so both draw the same depth range.
            float far = scaleNow * room * 3.5f + 2 * roof * scaleNow + 50;
            if (Eye.farClipPlane < far) { Eye.farClipPlane = far; }
            Back.nearClipPlane = Eye.nearClipPlane;
            Back.farClipPlane = Eye.farClipPlane;
            set.SetPositionAndRotation(foot, frame * Quaternion.Euler(0, headingNow, 0));
            set.localScale = Vector3.one * scaleNow;
            // Shadow reach follows the camera, within 15 to 4000, and is written only when it is
            // more than 5 % off. Example: distance 26 and ball 5.7 give 40.3.
            float shadows = Mathf.Clamp(distanceNow + 2.5f * ball, 15, 4000);
            if (Mathf.Abs(QualitySettings.shadowDistance - shadows) > 0.05f * shadows) { QualitySettings.shadowDistance = shadows; }
            Probe();
            if (floor != null) { Gloss(at); }
            // The showroom's reflections are redrawn once the set has turned more than 6° since
            // the last render and the quarter-second wait is over.
            if (Kind == 2 && Mathf.Abs(Mathf.DeltaAngle(headingNow, seenFrom)) > 6 && Time.unscaledTime > seenAgain) { Reflections(); }
            if (shade != null)
            {
                // The shadow is worked three units per frame, then faded in over 0.4 s.
                if (!shade.Done) { shade.Work(3); }
                else if (shadeFade < 1)
                {
                    shadeFade = Mathf.Min(1, shadeFade + (dt <= 0 ? 1 : dt * 2.5f));
                    SetShadowStrength(shadeFade);
                }
            }
            if (Kind == 1 || Kind == 3 || (Kind == 0 && !ProcessWhite)) { Unprocessed(); }
            // Picks up window-size changes for the picture backdrop.
            if (Kind == 3) { FitBackdrop(false); }
            Focus();
        }

        // Depth of field, while the lens is stopped down less than f/16.
        public void Focus()
        {
            Keystone.ILens wanted = Studio.Stop < 15.9f ? Keystone.Lens.Best : null;
            if (wanted != lens)
            {
                if (lens != null) { lens.Off(); }
                lens = wanted;
            }
            if (lens == null) { return; }
            lens.Use(Eye, new Keystone.Look
            {
                focal = Studio.Focal,
                sensorHigh = 24,
                stop = Studio.Stop,
                focus = Mathf.Max(0.1f, Vector3.Distance(Eye.transform.position, foot + Up * heightNow)),
                blur = 1
            });
        }

        // Puts the eye there; in flight by moving the flight camera's rig so that the eye ends up there.
        private void Pose(Vector3 at, Quaternion turned)
        {
            if (rig == null || rig == Eye.transform)
            {
                Eye.transform.SetPositionAndRotation(at, turned);
                return;
            }
            Transform eye = Eye.transform;
            Quaternion inRig = Quaternion.Inverse(rig.rotation) * eye.rotation;
            Vector3 offset = rig.InverseTransformPoint(eye.position);
            rig.rotation = turned * Quaternion.Inverse(inRig);
            rig.position = at - rig.TransformVector(offset);
        }

        // Keeps the set with the craft when the world moves under it in flight.
        private void Follow()
        {
            if (vessel == null) { return; }
            Vector3 now = vessel.transform.position;
            Vector3 moved = now - vesselAt;
            if (moved.sqrMagnitude < 1e-10f) { return; }
            vesselAt = now;
            origin += moved;
            foot += moved;
            if (held != null) { held.position = foot; }
            mirror.Floor = foot;
        }

        // The showroom floor shows more reflection where it is seen at a grazing angle.
        private void Gloss(Vector3 camera)
        {
            float gloss = Mathf.Clamp01(Studio.Gloss);
            float least = 0.02f + 0.22f * gloss;
            Quaternion turned = set.rotation;
            Vector3 up = Up;
            float scale = scaleNow;
            byte red = (byte)(floorBase.r * 255);
            byte green = (byte)(floorBase.g * 255);
            byte blue = (byte)(floorBase.b * 255);
            for (int i = 0; i < floorAt.Length; i++)
            {
                Vector3 point = foot + turned * (floorAt[i] * scale);
                Vector3 toCamera = camera - point;
                float far = toCamera.magnitude;
                float steep = far > 0.0001f ? Mathf.Clamp01(Vector3.Dot(toCamera, up) / far) : 1;
                float grazing = 1 - steep;
                float squared = grazing * grazing;
                float reflected = gloss <= 0 ? 0 : least + (1 - least) * squared * squared * grazing * gloss;
                floorColour[i] = new Color32(red, green, blue, (byte)Mathf.Clamp(Mathf.RoundToInt((1 - reflected) * 255), 0, 255));
            }
            floor.colors32 = floorColour;
        }

        /// <summary>
        /// Each call pushes the refit 0.3 s further on, so a burst of changes leads to one refit.
        /// </summary>
        public void Dirty()
        {
            dirtyAt = Time.unscaledTime + 0.3f;
        }

        // The craft has changed: measures it again and builds the set anew if its size has changed.
        private void Refit()
        {
            Bounds was = craft;
            float ballWas = ball;
            if (!Measure()) { return; }
            HideClamps();
            if (Vector3.Distance(was.center, craft.center) < 0.01f && Vector3.Distance(was.size, craft.size) < 0.01f) { return; }
            Build(Kind);
            distance *= ball / Mathf.Max(ballWas, 0.1f);
            distance = Mathf.Clamp(distance, MinDistance, MaxDistance);
            height = Mathf.Clamp(height, 0, tall);
        }

        /// <summary>
        /// Finishes the shadow at once, with up to 60000 work units, and shows it at full strength.
        /// </summary>
        public void Settle()
        {
            if (shade == null) { return; }
            if (!shade.Done) { shade.Work(60000); }
            shadeFade = 1; SetShadowStrength(1);
        }

        /// <summary>
        /// The live list, emptied and refilled by each Build.
        /// </summary>
        public IList<Renderer> Backdrop { get { return backdrop; } }

        // Takes the set down and puts the game's scene back as it was.
        public void Close()
        {
            if (closed) { return; }
            closed = true;
            if (hooked)
            {
                Camera.onPreCull -= BeforeDrawing;
                Camera.onPreRender -= JustBeforeDrawing;
                hooked = false;
            }
            if (backdropDraw != null)
            {
                if (Back != null) { Back.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, backdropDraw); }
                backdropDraw.Release();
                backdropDraw = null;
            }
            NoHaze();
            if (lens != null)
            {
                try { lens.Off(); }
                catch (Exception e) { Debug.LogException(e); }
                lens = null;
            }
            if (root != null) { root.SetActive(false); }
            if (mirror != null) { mirror.On = false; }
            GL.invertCulling = false;
            try { look.Restore(); }
            catch (Exception e) { Debug.LogException(e); }
            try { scene.Restore(); }
            catch (Exception e) { Debug.LogException(e); }
            if (root != null) { UnityEngine.Object.Destroy(root); }
            built.Destroy();
            made.Destroy();
        }

        /// <summary>
        /// Overrides by name, read by K; a name not present leaves the built-in value.
        /// </summary>
        public static readonly Dictionary<string, float> Knobs = new Dictionary<string, float>();
    }
}
