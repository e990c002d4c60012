/*
 * Registers the studio's settings with Keystone once per game, and runs one MonoBehaviour in the
 * editor and flight scenes that opens and closes a Stage, passes it input in Update and placement
 * in LateUpdate, and rebuilds it when a setting changes. Game events close the stage when the
 * scene, the vessel or the camera changes under it. Pictures and turntable loops run as coroutines
 * that share the shooting flag and wait for the end of a frame before grabbing it. Backdrop images
 * come from a folder that is listed again at most every three seconds, and their textures are kept
 * by path. The static properties give each setting's default until Setup has run, so other code
 * can read them at any time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Keystone;
using KSP.UI.Screens;
using UnityEngine;

namespace PhotoStudio
{
	/// <summary>
	/// 	The craft, in a photographer's studio: the settings, the camera,
	/// 	the lights, the picture's size and the shutter.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.FlightAndEditor, false)]
	public sealed class Studio : MonoBehaviour
	{
		/// <summary>
		/// Passed to Kit.Register as the mod's version.
		/// </summary>
		public const string Version = "0.3.0";

		/// <summary>The studios, by their settings name.</summary>
		public static readonly string[] Studios =
		{ "white", "green screen", "showroom", "your picture", "outdoors" };

		/// <summary>
		/// Kept parallel to Studios and indexed by kind.Value and stage.Kind for messages and
		/// picture names, so both arrays must keep the same order and length as the Choice built
		/// from Studios, or Named[kind.Value] goes out of range.
		/// </summary>
		static readonly string[] Named =
		{ "white studio", "green screen", "showroom", "your picture", "outdoors" };

		/// <summary>The lighting, by its settings name.</summary>
		static readonly string[] Looks = { "soft", "hard", "low-key", "sunset" };

		/// <summary>The pictures' sizes: the screen's, twice, three times, four times.</summary>
		static readonly string[] Sizes = { "the screen's", "twice", "three times", "four times" };

		/// <summary>
		/// Static, so Setup builds these once and every Studio instance in later scenes shares
		/// them; only the event subscriptions made in Awake belong to one instance.
		/// </summary>
		static Mod mod;
		/// <summary>
		/// Each setting stays null until Setup runs; the properties below then fall back on the
		/// same defaults the settings are registered with.
		/// </summary>
		static Choice kind, size;
		static Slider focal, stop, spin;
		static Slider white, shadow, gloss;
		static Toggle turning, clear, hide;
		static Choice side, look;
		static Tint screen;

		// How strong the lamps are, against their own listed strength (1 by default).
		static Slider keyBy, fillBy, rimBy, selfShadow;

		/// <summary>
		/// 	How strong one of the studio's lamps is, against its own listed strength
		/// 	(1 by default); 1 for anything a settings does not touch.
		/// </summary>
		public static float LampTimes(string name)
		{
			// Matching is exact and case-sensitive, apart from the "rim" prefix. For example,
			// "sun" gives keyBy, "rim left" gives rimBy, and "bounce" matches nothing and gives 1.
			// The name must not be null, because StartsWith is called on it once the first two
			// tests fail.
			Slider s = name == "key" || name == "sun" ? keyBy
				: name == "fill" || name == "sky" ? fillBy
				: name.StartsWith("rim") || name == "top" || name == "overhead" ? rimBy
				: null;
			// Also 1 before Setup has made the sliders.
			return s == null ? 1f : s.Value;
		}

		/// <summary>
		/// The craft's own shadow darkness, 0 for none to 1 for black; 0.75 matches the slider's
		/// default.
		/// </summary>
		public static float SelfShadow => selfShadow == null ? 0.75f : selfShadow.Value;

		/// <summary>The lens's focal length, in mm (50 by default).</summary>
		public static float Focal => focal == null ? 50f : focal.Value;

		/// <summary>The lens's f-number, for depth of field (16 by default: everything sharp).</summary>
		public static float Stop => stop == null ? 16f : stop.Value;

		/// <summary>
		/// False before Setup, as the toggle's default is.
		/// </summary>
		public static bool Turning => turning != null && turning.Value;

		/// <summary>
		/// Turntable speed in degrees a second; a negative value turns the other way.
		/// </summary>
		public static float Spin => spin == null ? 8f : spin.Value;

		/// <summary>The white backdrop's brightness (1 by default: the screen's own white).</summary>
		public static float WhiteLevel => white == null ? 1f : white.Value;

		/// <summary>How dark the white studio's soft shadow is (0.75 by default).</summary>
		public static float ShadowStrength => shadow == null ? 0.75f : shadow.Value;

		/// <summary>How glossy the showroom floor is (0 matt to 1 a mirror; 0.75 by default).</summary>
		public static float Gloss => gloss == null ? 0.75f : gloss.Value;

		/// <summary>
		/// The same colour the Tint is registered with, used until Setup runs.
		/// </summary>
		public static Color ScreenColour => screen == null ? new Color(0f, 0.694f, 0.251f) : screen.Value;

		/// <summary>
		/// Uses || so that a missing toggle counts as true, which matches the toggle's default.
		/// </summary>
		public static bool HideInterface => hide == null || hide.Value;

		/// <summary>Which side the key light comes from (0: left; 1: right).</summary>
		public static bool KeyOnRight => side != null && side.Value == 1;

		/// <summary>The lighting's look, by settings (from 0.2.0; 0: soft, 1: hard, 2: low-key, 3: sunset).</summary>
		public static int LightLook => look == null ? 0 : look.Value;
		/// <summary>
		/// Set in Awake and cleared in OnDestroy only while it still names that instance, so an
		/// older instance destroyed after a newer one has woken does not clear the newer one.
		/// </summary>
		public static Studio Running { get; private set; }

		/// <summary>The studio's keys, as shown in the game's settings.</summary>
		static void Keys(Mod mod)
		{
			// The Key label is worked out once, at Setup, from the platform the game is running
			// on.
			mod.Uses(KeyCode.P, true, "the studio, in the editors and in flight; in it, with " + Key + " still held: "
								   + "S takes the picture, 1 to 5 the studio, T the turntable");
		}

		/// <summary>
		/// Does nothing when the settings are already registered and Kit still finds them under the
		/// same name; otherwise it registers the mod again and builds every setting afresh. Awake
		/// calls it in every scene.
		/// </summary>
		public static void Setup()
		{
			if (mod != null && Kit.Find("Photo Studio") == mod)
				return;
			mod = Kit.Register("Photo Studio", Version, "The craft you are building, in a photographer's studio: a white cyclorama, a green screen or a showroom. A camera that goes round it, a turntable, and pictures larger than the screen. In the assembly building and the hangar.");

			// Any exception from Keys is dropped, so the settings below are still registered.
			try { Keys(mod); } catch (Exception) { }
			// The choice's index, 0 to 4, follows Studios and Named; Update also sets it from the
			// modifier with 1 to 5.
			kind = mod.Choice("studio", "Studio", 0, Studios,
				"White: a seamless white floor and wall with a soft shadow under the craft, lit as products are photographed. "
				+ "Green screen: one even chroma green, no shadow on it, for keying. "
				+ "Showroom: a dark room, a polished floor that reflects the craft, a softbox overhead and strip lights behind. "
				+ "Your picture (0.2.0): a picture of your own behind the craft, its soft shadow under it: PNG or JPG files put in GameData/PhotoStudio/PluginData/Backdrops. "
				+ "Outdoors (0.2.0): on a concrete apron under the open sky in sunshine, the craft's shadow cast by the sun.");
			mod.Heading("Camera");
			// The default comes first, then the range: 50 mm, adjustable from 18 to 200, shown
			// with no decimals.
			focal = mod.Slider("focal", "Lens", 50f, 18f, 200f, " mm", 0,
				"The focal length, as on a camera with film 24 mm high: a short lens sees wide and exaggerates depth, a long one flattens it. 50 to 100 mm is what product photographers use.");
			// The top of the range is the same as the default, so by default the lens is stopped
			// all the way down and everything is sharp.
			stop = mod.Slider("stop", "Aperture  f /", 16f, 1.4f, 16f, "", 1,
				"The lens's f-number, for depth of field: at 16 everything is sharp; open the lens wider (smaller numbers) and what is nearer or further than the craft is blurred, more the closer the camera and the longer the lens. Done by Keystone's lens (on Windows only where TUFX is installed); the craft is kept in focus.");
			side = mod.Choice("side", "Key light from the", 0, new[] { "left", "right" },
				"Which side of the picture the main light comes from (and its shadows fall away from); the other lights go round with it.");
			look = mod.Choice("look", "The light", 0, Looks,
				"(0.2.0) In the white studio, your picture and outdoors. "
				+ "Soft: a large soft key with fill, top and rim lights, as products are photographed. "
				+ "Hard: one small strong light high to the side and little fill, as bright sun. "
				+ "Low-key: the key from the side and a little behind, no fill, strong lights from behind drawing the outline, the rest dark. "
				+ "Sunset: a low warm key from the side and blue light from the sky above (outdoors: the sun low and warm).");
			// The lamps' strengths, against their own listed strength, among the advanced settings.
			Fine(true);
			// Fine(true) before these four and Fine(false) after them put only these sliders in
			// the advanced view.
			keyBy = mod.Slider("keylight", "Key light", 1f, 0.25f, 2f, "x", 2,
				"How strong the main light is (outdoors, the sun), against as each light has it.");
			fillBy = mod.Slider("filllight", "Fill light", 1f, 0f, 3f, "x", 2,
				"How strong the soft light filling the shadows is (outdoors, the sky's), against as each light has it: 0, none, the hardest look.");
			rimBy = mod.Slider("rimlight", "Rim and top lights", 1f, 0f, 3f, "x", 2,
				"How strong the lights from behind and above that pick out the craft's edges are, against as each light has it.");
			selfShadow = mod.Slider("selfshadow", "How dark the craft's own shadows are", 0.75f, 0f, 1f, "", 2,
				"How dark the shadows the lights cast on the craft itself are: 0, none; 1, black.");
			Fine(false);
			turning = mod.Toggle("turntable", "Turntable", false,
				"The craft turns slowly, as on a photographer's turntable: the camera, the lights and the set stay as they are.");
			// The range runs evenly either side of nought, so each direction has the same top
			// speed.
			spin = mod.Slider("spin", "Turntable speed", 8f, -40f, 40f, " ° a second", 1,
				"How fast the turntable turns; less than nought, the other way.");
			mod.Heading("Pictures");
			// Defaults to index 1, twice the screen. TakeNow passes size.Value + 1, so index 0
			// gives 1 and index 3 gives 4.
			size = mod.Choice("size", "Size", 1, Sizes,
				"How large a picture is, against the screen's size: twice is twice as wide and twice as high. (At most 8192 pixels on its longer side.)");
			clear = mod.Toggle("clear", "See-through background", false,
				"In the white studio and before the green screen: the picture has no background, only the craft (and in the white studio its shadow, as a see-through shade), for putting onto anything. Drawn without the game's post-processing.");
			mod.Heading("The studios");
			white = mod.Slider("white", "White backdrop", 1f, 0.6f, 1f, "", 2,
				"How bright the white studio's backdrop is: 1 is as white as the screen can show; less is a light grey, which parts a white craft from it more.");
			shadow = mod.Slider("shadow", "Shadow under the craft", 0.75f, 0f, 1f, "", 2,
				"How dark the soft shadow on the white studio's floor is.");
			screen = mod.Tint("screen", "Screen colour", new Color(0f, 0.694f, 0.251f),
				"The green screen's colour: chroma green to begin with (#00B140). Chroma blue is #0047BB.");
			gloss = mod.Slider("gloss", "Showroom floor gloss", 0.75f, 0f, 1f, "", 2,
				"How much the showroom's floor reflects: nought is matt, one is a mirror-like lacquer.");
			hide = mod.Toggle("hide", "Put the game's interface away", true,
				"While the studio is open the editor's own panels and buttons are put away (the studio closes with Option-P, Alt-P elsewhere, and the settings window opens with the modifier key and K as always).");
		}

		// The fine settings, only behind Keystone's advanced view; where Keystone
		// lacks it, they are shown with the rest.
		static void Fine(bool fine)
		{
			// An exception is dropped, so if Advanced cannot run, the fine sliders are shown with
			// the rest.
			try { if (fine) Advanced(mod); else Simple(mod); } catch (Exception) { }
		}

		// Kept apart and not inlined, so that a Keystone without Advanced and Simple
		// fails only inside Fine's try.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static void Advanced(Mod page) => page.Advanced();

		/// <summary>
		/// Kept apart like Advanced, for the same reason.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static void Simple(Mod page) => page.Simple();

		/// <summary>
		/// Setup must come first, because everything after it uses the static settings. A studio
		/// change rebuilds at once through Changed; look changes go through Rebuild, which waits a
		/// moment. Settings that are not subscribed here are read through the static properties
		/// whenever they are needed.
		/// </summary>
		void Awake()
		{
			Setup();
			Running = this;
			// The settings window draws this instance's Panel.
			mod.Panel = Panel;
			kind.Changed += Changed;
			white.Changed += Rebuild;
			shadow.Changed += Rebuild;
			screen.Changed += Rebuild;
			side.Changed += Rebuild;
			look.Changed += Rebuild;
			// Checked for null one by one, matching the null checks in the properties above.
			foreach (Slider s in new[] { keyBy, fillBy, rimBy, selfShadow })
				if (s != null) s.Changed += Rebuild;
			// Each handler added here is removed again in OnDestroy.
			GameEvents.onEditorRestart.Add(Restarted);
			GameEvents.onEditorShipModified.Add(Modified);
			GameEvents.onEditorLoad.Add(Loaded);
			GameEvents.onGameSceneLoadRequested.Add(Leaving);
			GameEvents.onVesselChange.Add(VesselChanged);
			GameEvents.onVesselWillDestroy.Add(VesselGoing);
			GameEvents.OnMapEntered.Add(MapEntered);
			GameEvents.OnCameraChange.Add(CameraChanged);
		}

		/// <summary>
		/// Close runs first so the stage can undo its changes to the scene. The escape lock is
		/// lifted so that the pause key is not left locked. The static settings are unsubscribed so
		/// they stop calling a destroyed instance.
		/// </summary>
		void OnDestroy()
		{
			Close();
			if (escaping)
			{
				escaping = false;
				InputLockManager.RemoveControlLock(EscapeLock);
			}
			if (kind != null) kind.Changed -= Changed;
			if (white != null) white.Changed -= Rebuild;
			if (shadow != null) shadow.Changed -= Rebuild;
			if (screen != null) screen.Changed -= Rebuild;
			if (side != null) side.Changed -= Rebuild;
			if (look != null) look.Changed -= Rebuild;
			foreach (Slider s in new[] { keyBy, fillBy, rimBy, selfShadow })
				if (s != null) s.Changed -= Rebuild;
			GameEvents.onEditorRestart.Remove(Restarted);
			GameEvents.onEditorShipModified.Remove(Modified);
			GameEvents.onEditorLoad.Remove(Loaded);
			GameEvents.onGameSceneLoadRequested.Remove(Leaving);
			GameEvents.onVesselChange.Remove(VesselChanged);
			GameEvents.onVesselWillDestroy.Remove(VesselGoing);
			GameEvents.OnMapEntered.Remove(MapEntered);
			GameEvents.OnCameraChange.Remove(CameraChanged);
			// Delegate equality compares both the target and the method, so a Panel that a newer
			// instance has already put in place is left alone.
			if (mod != null && mod.Panel == (Action)Panel)
				mod.Panel = null;
			if (Running == this) Running = null;
		}

		/// <summary>
		/// 	The editor starting afresh: the studio closes, and opens again a
		/// 	moment later if there is a craft to photograph.
		/// </summary>
		void Restarted()
		{
			// With the studio closed, a restart does not open it.
			if (stage == null)
				return;
			Close();
			// Update reopens the studio once this time has passed, and only if the editor's ship
			// then has parts.
			reopenAt = Time.unscaledTime + 0.8f;
		}

		/// <summary>
		/// Passes any change to the craft on to the open stage.
		/// </summary>
		void Modified(ShipConstruct ship)
		{
			if (stage != null)
				stage.Dirty();
		}

		/// <summary>
		/// Same as Modified, for a craft loaded into the editor.
		/// </summary>
		void Loaded(ShipConstruct ship, CraftBrowserDialog.LoadType how)
		{
			if (stage != null)
				stage.Dirty();
		}

		/// <summary>
		/// Clears any pending reopen so it cannot fire in the scene being loaded.
		/// </summary>
		void Leaving(GameScenes to)
		{
			reopenAt = -1f;
			Close();
		}

		/// <summary>
		/// Only a stage that is in flight closes; the editor fires no vessel changes that matter
		/// here.
		/// </summary>
		void VesselChanged(Vessel to)
		{
			if (stage != null && stage.InFlight)
			{
				Close();
				Tell("The studio is closed: another craft is being flown.", 4f);
			}
		}

		/// <summary>
		/// Closes only when the vessel being destroyed is the one being flown.
		/// </summary>
		void VesselGoing(Vessel going)
		{
			if (stage != null && stage.InFlight && going == FlightGlobals.ActiveVessel)
				Close();
		}

		void MapEntered()
		{
			if (stage != null && stage.InFlight)
				Close();
		}

		/// <summary>
		/// Any camera mode other than Flight closes a flight stage.
		/// </summary>
		void CameraChanged(CameraManager.CameraMode to)
		{
			if (stage != null && stage.InFlight && to != CameraManager.CameraMode.Flight)
				Close();
		}

		/// <summary>
		/// Builds the new studio at once and names it; this runs when kind.Value changes, whether
		/// from the panel or from the modifier with a number key.
		/// </summary>
		void Changed()
		{
			if (stage != null)
			{
				stage.Build(kind.Value);
				Tell(Named[kind.Value], 4f);
			}
		}

		/// <summary>
		/// A quarter-second debounce: every change pushes rebuildAt later, so a slider being
		/// dragged causes a single Build in LateUpdate once it has been still for 0.25 s.
		/// </summary>
		void Rebuild()
		{
			if (stage != null)
				rebuildAt = Time.unscaledTime + 0.25f;
		}

		/// <summary>
		/// Returns "open" on success or when the studio is already open; otherwise it returns
		/// Stage.Open's reason and also shows it.
		/// </summary>
		public string Open()
		{
			if (stage != null) return "open";
			string why;
			stage = Stage.Open(kind.Value, out why);
			if (stage == null)
			{
				Tell(why, 4f);
				return why;
			}
			// Asks for the shutter clips now, so they are loaded by the time the first picture is
			// taken.
			AskShutters();
			Tell(Named[kind.Value] + ": right button to turn, wheel to come nearer, middle button to raise.  "
				 + Key + "-1, 2, 3: the studios; " + Key + "-T: turntable; " + Key + "-" + Shutter + ": a picture; " + Key + "-P: close.", 8f);
			return "open";
		}

		/// <summary>
		/// The field is cleared before s.Close runs, so any event that Close sets off finds no
		/// stage and returns early instead of closing it twice.
		/// </summary>
		public void Close()
		{
			if (stage == null) return;
			Stage s = stage;
			stage = null;
			s.Close();
		}

		/// <summary>
		/// Labels only: Update accepts Return, keypad Enter and S on every platform, whatever
		/// Shutter says.
		/// </summary>
		static string Key => Application.platform == RuntimePlatform.OSXPlayer ? "Option" : "Alt";
		static string Shutter => Application.platform == RuntimePlatform.WindowsPlayer ? "S" : "Return";

		/// <summary>
		/// hint is drawn on screen until hintUntil; said outlives it and is shown in the panel
		/// while the studio is closed.
		/// </summary>
		string said = "", hint = "";
		float hintUntil;

		/// <summary>
		/// A null text is stored as "", so later Length and concatenation calls are fine.
		/// </summary>
		void Tell(string text, float seconds = 4f)
		{
			said = text ?? "";
			hint = said;
			hintUntil = Time.unscaledTime + seconds;
		}

		/// <summary>True while a text box or an editor's own boxes have the keyboard (the studio's own).</summary>
		public static bool Typing()
			=> GUIUtility.keyboardControl != 0
			|| (Running != null && Running.stage != null ? Stage.KeyboardHeld : InputLockManager.IsAllLocked(ControlTypes.KEYBOARDINPUT))
			|| (UnityEngine.EventSystems.EventSystem.current != null
				&& UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null
				&& (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent("TMP_InputField") != null
					|| UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>() != null));

		// Escape closes the studio, and the game's pause menu stays shut until
		// Escape is let go.
		const string EscapeLock = "PhotoStudio_Escape";
		/// <summary>
		/// True from an Escape press that closed the studio until the key is let go; while it is
		/// true, EscapeLock holds the PAUSE control lock.
		/// </summary>
		bool escaping;

		Stage stage;
		string lastPicture;
		bool shooting;
		/// <summary>
		/// A value of -1 means nothing is pending; otherwise it is the unscaled time after which
		/// LateUpdate rebuilds or Update reopens.
		/// </summary>
		float rebuildAt = -1f, reopenAt = -1f;

		void Update()
		{
			// Runs before the scene test, so the lock is lifted in any scene as soon as the pause
			// key is neither held nor just released.
			if (escaping && !GameSettings.PAUSE.GetKey(true) && !GameSettings.PAUSE.GetKeyUp(true))
			{
				escaping = false;
				InputLockManager.RemoveControlLock(EscapeLock);
			}
			if (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight)
				return;
			// The scene test is repeated here because the editor may have been left after the
			// reopen was set.
			if (reopenAt >= 0f && Time.unscaledTime > reopenAt && HighLogic.LoadedSceneIsEditor)
			{
				reopenAt = -1f;
				if (stage == null && EditorLogic.fetch != null && EditorLogic.fetch.ship != null && EditorLogic.fetch.ship.parts.Count > 0)
					Open();
				else if (stage == null)
					Tell("The studio closed: the editor started afresh.", 4f);
			}
			// Escape closes the studio, and the PAUSE lock stops the same press from opening the
			// pause menu. Returning here ends the frame's handling before anything else can use
			// the key.
			if (stage != null && GameSettings.PAUSE.GetKeyDown(true) && !Typing())
			{
				escaping = true;
				InputLockManager.SetControlLock(ControlTypes.PAUSE, EscapeLock);
				Close();
				Tell("The studio is closed.", 4f);
				return;
			}
			// Read once, then used both for opening and closing and for the shortcuts below.
			bool held = GameSettings.MODIFIER_KEY.GetKey(true);
			// The modifier with P opens or closes the studio; it works whether or not the studio
			// is open.
			if (held && Input.GetKeyDown(KeyCode.P) && !Typing())
			{
				if (stage == null)
					Open();
				else
				{
					Close();
					Tell("The studio is closed.", 4f);
				}
			}
			if (stage == null)
				return;
			// Checked only every 15th frame, which keeps the Cinema Camera lookup off most frames.
			if (stage.InFlight && Time.frameCount % 15 == 0 && Stage.CinemaCameraOn)
			{
				Close();
				Tell("The studio closed: Cinema Camera was switched on.", 4f);
				return;
			}
			// Ignored while a text field has the keyboard, so typing an S or a number in a box
			// does nothing here.
			if (held && !Typing())
			{
				if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.S))
					Shoot();
				if (Input.GetKeyDown(KeyCode.Alpha1)) kind.Value = 0;
				if (Input.GetKeyDown(KeyCode.Alpha2)) kind.Value = 1;
				if (Input.GetKeyDown(KeyCode.Alpha3)) kind.Value = 2;
				if (Input.GetKeyDown(KeyCode.Alpha4)) kind.Value = 3;
				if (Input.GetKeyDown(KeyCode.Alpha5)) kind.Value = 4;
				if (Input.GetKeyDown(KeyCode.T))
				{
					turning.Value = !turning.Value;
					Tell(turning.Value ? "The turntable turns." : "The turntable stops.", 4f);
				}
			}
			// Any fault in Steer closes the studio instead of repeating the same exception on
			// every frame.
			try
			{
				stage.Steer();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				Close();
				Tell("The studio closed after a fault (" + e.Message + "); everything is as it was.", 4f);
			}
		}

		/// <summary>
		/// Runs after Update, so a pending rebuild and the stage's placement use this frame's
		/// input. Unscaled time keeps the rebuild delay and the movement working while the game
		/// clock is stopped.
		/// </summary>
		void LateUpdate()
		{
			if (stage == null)
				return;
			if (rebuildAt >= 0f && Time.unscaledTime > rebuildAt)
			{
				// Clears the pending time first, so a Build that throws is not tried again on
				// every frame.
				rebuildAt = -1f;
				stage.Build(kind.Value);
			}
			try
			{
				stage.Place(Time.unscaledDeltaTime);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				Close();
				Tell("The studio closed after a fault (" + e.Message + "); everything is as it was.", 4f);
			}
		}

		// The shutter's click, from the mod's own clips through Keystone's sounds.
		UnityEngine.AudioSource shutter;
		/// <summary>
		/// Static: after the first failure, no further clicks are tried for the rest of the game,
		/// in any scene.
		/// </summary>
		static bool shutterGone;

		/// <summary>The clips' names, asked for at the studio's opening.</summary>
		static readonly string[] Shutters = { "shutter-1", "shutter-2", "shutter-3" };
		/// <summary>
		/// Random.Range with ints leaves out the upper bound, so this picks index 0, 1 or 2.
		/// </summary>
		void Click()
		{
			if (shutterGone) return;
			try { PlayClip(Shutters[UnityEngine.Random.Range(0, Shutters.Length)]); }
			catch (Exception) { shutterGone = true; }
		}

		/// <summary>The clips asked for once the studio opens: by the time a picture is taken they have been heard.</summary>
		static void AskShutters()
		{
			// Any failure here also turns the clicks off.
			if (shutterGone) return;
			try { AskEach(); }
			catch (Exception) { shutterGone = true; }
		}

		/// <summary>
		/// The callbacks do nothing; the calls are only there to have the clips loaded ahead of
		/// time.
		/// </summary>
		static void AskEach()
		{
			foreach (string name in Shutters)
				Sounds.Get("PhotoStudio", name, clip => { });
		}


		/// <summary>Plays one shutter clip once it is loaded, through a sound source made on first use.</summary>
		void PlayClip(string name)
		{
			// The callback may run after this component is gone, and Unity's overloaded == reports
			// a destroyed object as null. The source is made on first use, with spatialBlend 0 so
			// it plays flat rather than placed in the scene.
			Sounds.Get("PhotoStudio", name, clip =>
			{
				if (clip == null || this == null) return;
				if (shutter == null)
				{
					shutter = gameObject.AddComponent<UnityEngine.AudioSource>();
					shutter.playOnAwake = false;
					shutter.spatialBlend = 0f;
					shutter.dopplerLevel = 0f;
				}
				// Varies the pitch by up to 3% either way, so repeated clicks do not sound the
				// same.
				shutter.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
				shutter.PlayOneShot(clip, GameSettings.UI_VOLUME);
			});
		}


		/// <summary>
		/// 	Turntable loop: the craft turned once round, a small picture every
		/// 	ten degrees, written as a GIF that loops; written on another thread
		/// 	so the game is not held.
		/// </summary>
		public void Loop()
		{
			// Shares the shooting flag with Shoot, so a picture and a loop never run at once.
			if (stage == null || shooting) return;
			StartCoroutine(Looping());
		}

		/// <summary>
		/// Remembers the heading and the turntable setting and stops the turntable, so each frame
		/// is at a known angle; both are put back afterwards. The width is half the screen, kept
		/// between 160 and 640: a 1920-wide screen gives 640, an 800-wide screen gives 400.
		/// </summary>
		IEnumerator Looping()
		{
			shooting = true;
			float from = stage.Heading;
			bool turned = turning.Value;
			turning.Value = false;
			int width = Mathf.Clamp(Screen.width / 2, 160, 640), height = 0;
			var frames = new List<byte[]>(36);
			string ship = CraftName(), path = null;
			Tell("Making the loop: turning the craft once round...", 60f);
			// 36 frames, one every 10 degrees: for example, frame 9 is drawn at from + 90.
			for (int i = 0; i < 36 && stage != null; i++)
			{
				stage.Aim(from + 360f * i / 36, float.NaN, float.NaN, float.NaN, true);
				// Waits one frame and then its end, so the new heading has been drawn before it is
				// grabbed.
				yield return null;
				yield return new WaitForEndOfFrame();
				// The stage may have been closed while waiting.
				if (stage == null) break;
				try
				{
					stage.Settle();
					frames.Add(Picture.Grab(stage, width, out height));
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					break;
				}
			}
			if (stage != null) stage.Aim(from, float.NaN, float.NaN, float.NaN, true);
			turning.Value = turned;
			// Only a complete set of 36 frames is written; a loop cut short by a closed stage or
			// an exception is dropped.
			if (frames.Count == 36 && height > 0)
			{
				Directory.CreateDirectory(Picture.Folder);
				string name = KSPUtil.SanitizeFilename((string.IsNullOrEmpty(ship) ? "Craft" : ship)
					+ " - turntable - " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
				path = Picture.Folder + name + ".gif";
				Tell("Making the loop: writing the GIF...", 60f);
				// Copies the values into locals for the worker lambda, because path is reassigned
				// below.
				string to = path;
				int w = width, h = height;
				// The writing runs on the thread pool and the coroutine checks it every frame, so
				// the game keeps running meanwhile.
				var writing = Task.Run(() => Gif.Write(to, frames, w, h, 8));
				while (!writing.IsCompleted) yield return null;
				if (writing.IsFaulted)
				{
					Debug.LogException(writing.Exception);
					path = null;
				}
			}
			// Cleared on every path that reaches this line, before the result is reported.
			shooting = false;
			if (path != null)
			{
				lastPicture = path;
				Tell("Saved: " + Path.GetFileName(path) + "  (in the game's Screenshots folder)", 6f);
				Debug.Log("[Photo Studio] loop saved: " + path);
			}
			else
				Tell("The loop could not be made.", 6f);
		}

		/// <summary>The pictures' folder inside GameData: what you put there is shown behind the craft.</summary>
		public static string BackdropFolder
			=> Path.Combine(KSPUtil.ApplicationRootPath, "GameData/PhotoStudio/PluginData/Backdrops");

		static List<string> backdropList = new List<string>();
		/// <summary>
		/// Starts far in the past, so the first call always lists the folder.
		/// </summary>
		static float backdropListed = -100f;
		static readonly Dictionary<string, Texture2D> backdropLoaded = new Dictionary<string, Texture2D>();

		/// <summary>The pictures you have put into the backdrops folder, by name (taken again at most every three seconds).</summary>
		public static List<string> Backdrops()
		{
			// Within three seconds of the last listing, the same list object is returned.
			if (Time.unscaledTime - backdropListed < 3f)
				return backdropList;
			backdropListed = Time.unscaledTime;
			var list = new List<string>();
			try
			{
				// Creates the folder on first use, so the user has somewhere to put pictures.
				if (!Directory.Exists(BackdropFolder))
					Directory.CreateDirectory(BackdropFolder);
				foreach (string path in Directory.GetFiles(BackdropFolder))
				{
					string ext = Path.GetExtension(path).ToLowerInvariant();
					if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
						list.Add(path);
				}
			}
			catch (Exception) { }
			// Sorted case-insensitively by full path, so the order that NextBackdrop cycles
			// through stays stable.
			list.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
			return backdropList = list;
		}

		/// <summary>The chosen picture's path, or the first, or null.</summary>
		public static string BackdropPath()
		{
			List<string> list = Backdrops();
			if (list.Count == 0) return null;
			// The choice is stored by file name only, so it still matches when the root path
			// differs.
			string chosen = mod == null ? null : mod.Kept("backdrop");
			foreach (string path in list)
				if (string.Equals(Path.GetFileName(path), chosen, StringComparison.OrdinalIgnoreCase))
					return path;
			// When nothing matches the stored name, the first file alphabetically is used.
			return list[0];
		}

		/// <summary>The chosen picture as a texture, read once and kept (null: none to show, or a folder that cannot be read).</summary>
		public static Texture2D Backdrop()
		{
			string path = BackdropPath();
			if (path == null) return null;
			// The texture != null test also catches a texture Unity has destroyed, which is then
			// loaded again.
			if (backdropLoaded.TryGetValue(path, out Texture2D texture) && texture != null) return texture;
			try
			{
				// A 2x2 placeholder; LoadImage resizes it to the image, and true marks it
				// non-readable once it has been uploaded.
				texture = new Texture2D(2, 2, TextureFormat.RGB24, false)
				{
					name = "Photo Studio backdrop " + Path.GetFileName(path),
					wrapMode = TextureWrapMode.Clamp,
				};
				if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
				{
					// A file that is not a readable image has its placeholder destroyed, and
					// nothing is cached.
					Destroy(texture);
					return null;
				}
				// Entries are never removed, so each picture is read from disk once per game.
				backdropLoaded[path] = texture;
				return texture;
			}
			catch (Exception e)
			{
				Debug.Log("[Photo Studio] the picture " + path + " could not be read: " + e.Message);
				return null;
			}
		}

		/// <summary>The next picture (cycling), built in.</summary>
		void NextBackdrop()
		{
			// If the current path is not in a fresh list, IndexOf gives -1, and (-1 + 1) % n
			// starts again at 0. With three pictures, index 2 wraps to 0.
			List<string> list = Backdrops();
			if (list.Count == 0) return;
			int at = list.IndexOf(BackdropPath());
			string next = list[(at + 1) % list.Count];
			mod.Keep("backdrop", Path.GetFileName(next));
			// Rebuilds at once with the stage's own kind, so the new picture shows.
			if (stage != null) stage.Build(stage.Kind);
			Tell("Your picture: " + Path.GetFileName(next), 3f);
		}

		public void Shoot()
		{
			// Ignored while a picture or a loop is already being made.
			if (stage == null || shooting) return;
			StartCoroutine(Shooting());
		}

		/// <summary>
		/// Clicks and shows the message before waiting, so the sound and the text come at the
		/// press. The finally block clears shooting even if Took throws.
		/// </summary>
		IEnumerator Shooting()
		{
			shooting = true;
			Click();
			Tell("Taking the picture...", 30f);
			yield return new WaitForEndOfFrame();
			try
			{
				Took(TakeNow());
			}
			finally
			{
				shooting = false;
			}
		}

		string TakeNow()
		{
			if (stage == null) return null;
			// Kinds 0 and 1, the white studio and the green screen, are the only ones that can be
			// shot without their background; the panel explains this for the others.
			bool bare = clear.Value && stage.Kind < 2;
			string name = CraftName();
			try
			{
				stage.Settle();
				// size.Value + 1 is the multiple of the screen's size passed to Picture.Take, so
				// the "twice" choice (index 1) passes 2.
				return Picture.Take(stage, size.Value + 1, bare, name, Named[stage.Kind]);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				Tell("The picture could not be taken: " + e.Message, 8f);
				return null;
			}
		}

		/// <summary>
		/// 	The craft's displayed name (localised) for a picture's name; ""
		/// 	when there is none.
		/// </summary>
		static string CraftName()
		{
			// In flight, the active vessel's name is used; in the editor, the ship's name.
			if (HighLogic.LoadedSceneIsFlight)
				return FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.GetDisplayName() : "";
			return EditorLogic.fetch == null || EditorLogic.fetch.ship == null ? "" : Shown(EditorLogic.fetch.ship.shipName);
		}

		/// <summary>The name as the game shows it, localised (as it is when empty).</summary>
		static string Shown(string name)
			=> string.IsNullOrEmpty(name) ? name : KSP.Localization.Localizer.Format(name);

		/// <summary>
		/// A null path means TakeNow failed and has already said why.
		/// </summary>
		void Took(string path)
		{
			if (path == null) return;
			lastPicture = path;
			Tell("Saved: " + Path.GetFileName(path) + "  (in the game's Screenshots folder)", 6f);
			Debug.Log("[Photo Studio] picture saved: " + path);
		}

		/// <summary>
		/// Made lazily inside OnGUI, because GUI.skin can only be used there.
		/// </summary>
		static GUIStyle style;
		void OnGUI()
		{
			// Draws only on Repaint events and only while the hint is live. The alpha is the
			// seconds left, clamped to 0 to 1, so the text fades over its last second: with 0.5 s
			// left, the shadow is drawn at 0.3 and the text at 0.46.
			if (stage == null && Time.unscaledTime > hintUntil) return;
			if (Event.current.type != EventType.Repaint || Time.unscaledTime > hintUntil || string.IsNullOrEmpty(hint))
				return;
			if (style == null)
				style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = false };
			float a = Mathf.Clamp01(hintUntil - Time.unscaledTime);
			// A full-width band 24 pixels high, whose top is 44 pixels above the bottom of the
			// screen.
			Rect rect = new Rect(0f, Screen.height - 44f, Screen.width, 24f);
			Color was = GUI.color;
			GUI.color = new Color(0f, 0f, 0f, 0.6f * a);
			// A dark copy one pixel down and to the right, drawn first as a drop shadow, keeps the
			// text readable on a white backdrop.
			GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), hint, style);
			GUI.color = new Color(1f, 1f, 1f, 0.92f * a);
			GUI.Label(rect, hint, style);
			GUI.color = was;
		}

		/// <summary>
		/// Drawn by Keystone's settings window; outside the editor and flight it shows only a note.
		/// </summary>
		void Panel()
		{
			GUILayout.Space(4f);
			if (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight)
			{
				GUILayout.Label("The studio opens in the assembly building, the hangar, and in flight.", Host.Small);
				return;
			}
			GUILayout.BeginHorizontal();
			if (stage == null)
			{
				if (GUILayout.Button("Open the studio  (" + Key + "-P)"))
					Open();
			}
			else
			{
				if (GUILayout.Button("Close the studio"))
				{
					Close();
					Tell("The studio is closed.", 4f);
				}
				if (GUILayout.Button("Frame the craft"))
					stage.Frame(true);
				if (GUILayout.Button(shooting ? "Taking..." : "Take a picture"))
					Shoot();
				if (GUILayout.Button(new GUIContent("Turntable loop",
					"The craft turned once round, a small picture at every tenth of a turn, written as a GIF that loops (three seconds round), for a mod's page or a message.")))
					Loop();
			}
			GUILayout.EndHorizontal();
			// Your own picture behind the craft: the folder and the one to use.
			if (stage != null && stage.Kind == 3)
			{
				// Listed through the three-second cache, so drawing the panel on every frame does
				// not read the folder each time.
				List<string> pictures = Backdrops();
				GUILayout.BeginHorizontal();
				GUILayout.Label(pictures.Count == 0
					? "No pictures yet: put PNG or JPG files in GameData/PhotoStudio/PluginData/Backdrops."
					: "Picture: " + Path.GetFileName(BackdropPath() ?? ""), Host.Small);
				GUILayout.FlexibleSpace();
				// Shown only when there is more than one picture to cycle through.
				if (pictures.Count > 1 && GUILayout.Button("Next picture", GUILayout.Width(100f)))
					NextBackdrop();
				GUILayout.EndHorizontal();
			}
			// The help text appears only while the studio is open; the notes below are added to it
			// as they apply.
			string ways = stage == null ? ""
				: "Right button: turn round the craft and up and down. Wheel: nearer and further. Middle button: raise and lower the view. " + Key + "-1 to 5: the white studio, the green screen, the showroom, your picture, outdoors. " + Key + "-T: the turntable. " + Key + "-" + Shutter + ": a picture. " + Key + "-P or Escape: close.";
			if (stage != null && stage.Shading)
				ways += "\nWorking out the shadow under the craft...";
			// These notes appear when the see-through setting is on but the current studio ignores
			// it.
			if (stage != null && clear.Value && stage.Kind == 2)
				ways += "\n(The showroom's pictures always have their background: its floor's reflection is part of the picture.)";
			if (stage != null && clear.Value && stage.Kind >= 3)
				ways += "\n(With your picture behind the craft, or outdoors, the pictures have their background: see-through is for the white studio and the green screen.)";
			if (!string.IsNullOrEmpty(lastPicture))
				ways += "\nLast picture: " + Path.GetFileName(lastPicture);
			// While the studio is closed, the last message stays in the panel, such as the reason
			// an Open failed.
			if (!string.IsNullOrEmpty(said) && stage == null)
				ways += (ways.Length > 0 ? "\n" : "") + said;
			if (ways.Length > 0)
				GUILayout.Label(ways, Host.Small);
			// Anything, alone: the flight scene only, while the studio is not
			// open; the rest of the scene is taken away from the game's own cameras.
			if (HighLogic.LoadedSceneIsFlight && stage == null)
				AloneControls();
		}

		// Anything, alone: the near things to pick, the rest of the scene taken
		// away, what is behind it, and the clock held.
		List<Exhibit.Thing> near = new List<Exhibit.Thing>();
		string aloneSaid = "";
		/// <summary>
		/// The next unscaled time at which the list of near things is fetched again.
		/// </summary>
		float nextNear;

		void AloneControls()
		{
			GUILayout.Space(8f);
			GUILayout.Label("<b>Anything in the game, alone</b>", Host.Rich);
			GUILayout.Label("A building, a tower, one lamp, a craft, smoke or cloud: everything else is taken away from the game's own cameras, and it is looked at where it stands. Take pictures as ever (the game's screenshot key).", Host.Small);
			// Exhibit.Near is asked again at most every three seconds, so panel redraws do not
			// repeat the search on every frame.
			if (Time.unscaledTime > nextNear)
			{
				nextNear = Time.unscaledTime + 3f;
				near = Exhibit.Near(8);
			}
			foreach (Exhibit.Thing thing in near)
			{
				// Distances under 1000 m are shown in whole metres, others in kilometres to one
				// decimal: 850 gives "850 m" and 2345 gives "2.3 km".
				if (GUILayout.Button(thing.Show + "   (" + (thing.Far < 1000f ? thing.Far.ToString("F0") + " m"
					: (thing.Far / 1000f).ToString("F1") + " km") + " off, " + thing.Size.ToString("F0") + " m across)",
					GUILayout.ExpandWidth(true)))
					aloneSaid = Exhibit.Alone(thing.Name);
			}
			GUILayout.BeginHorizontal();
			if (GUILayout.Button(new GUIContent("Only the air",
					"No ground or buildings: the craft, clouds, smoke and flames stay.")))
				aloneSaid = Exhibit.Alone("air");
			if (GUILayout.Button(new GUIContent("Nothing solid",
					"Nor the craft: only what is in the air, clouds, smoke, flames.")))
				aloneSaid = Exhibit.Alone("nothing");
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			GUILayout.Label("Behind it", GUILayout.Width(70f));
			foreach (string colour in new[] { "the sky", "grey", "black", "white", "blue" })
				if (GUILayout.Button(colour))
					aloneSaid = Exhibit.Sky(colour == "the sky" ? "" : colour);
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			// The label and the argument both depend on the same test: with the clock stopped the
			// button passes "off", and otherwise "on".
			if (GUILayout.Button(new GUIContent(Time.timeScale == 0f ? "Set the clock going" : "Stop the clock",
					"One moment, held, to be looked at from several sides (the picture goes on being drawn).")))
				aloneSaid = Exhibit.Still(Time.timeScale == 0f ? "off" : "on");
			if (GUILayout.Button("Everything back"))
				aloneSaid = Exhibit.Back();
			GUILayout.EndHorizontal();
			// Each Exhibit call's reply stays shown under the controls until the next call
			// replaces it.
			if (aloneSaid.Length > 0)
				GUILayout.Label(aloneSaid, Host.Small);
		}
	}
}
