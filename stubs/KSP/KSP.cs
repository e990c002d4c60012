// Stand-in for Kerbal Space Program (Assembly-CSharp, with the Highlighting system): the scene,
// game events, input locks, key bindings, the editor's craft and the flight scene's vessels and
// cameras. Only the members the plug-in calls, plus the few setters a host needs to build a scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, FlightAndEditor = 11 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7 }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire() { foreach (OnEvent e in handlers.ToArray()) e(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire(T data) { foreach (OnEvent e in handlers.ToArray()) e(data); }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T a, U b);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire(T a, U b) { foreach (OnEvent e in handlers.ToArray()) e(a, b); }
}

public static class GameEvents
{
    public static EventVoid onEditorRestart = new EventVoid(), onHideUI = new EventVoid(), onShowUI = new EventVoid(), OnMapEntered = new EventVoid();
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType> onEditorLoad = new EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType>();
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static EventData<Vessel> onVesselChange = new EventData<Vessel>(), onVesselWillDestroy = new EventData<Vessel>();
    public static EventData<CameraManager.CameraMode> OnCameraChange = new EventData<CameraManager.CameraMode>();
}

[Flags]
public enum ControlTypes : ulong { None = 0, KEYBOARDINPUT = 1UL << 2, PAUSE = 1UL << 50 }

public static class InputLockManager
{
    public static Dictionary<string, ulong> lockStack = new Dictionary<string, ulong>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = (ulong)locks; return locks; }
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
    public static bool IsAllLocked(ControlTypes locks)
        => ((ulong)locks & lockStack.Values.Aggregate(0UL, (a, b) => a | b)) == (ulong)locks && locks != ControlTypes.None;
}

public class KeyBinding
{
    readonly KeyCode primary;
    public KeyBinding(KeyCode primary) { this.primary = primary; }
    public bool GetKey(bool ignoreInputLock = false) => Input.GetKey(primary);
    public bool GetKeyDown(bool ignoreInputLock = false) => Input.GetKeyDown(primary);
    public bool GetKeyUp(bool ignoreInputLock = false) => Input.GetKeyUp(primary);
}

public class AxisBinding
{
    readonly string axis;
    public AxisBinding(string axis) { this.axis = axis; }
    public float GetAxis() => Input.GetAxis(axis);
}

public static class GameSettings
{
    public static KeyBinding MODIFIER_KEY = new KeyBinding(KeyCode.LeftAlt), PAUSE = new KeyBinding(KeyCode.Escape);
    public static KeyBinding CAMERA_ORBIT_LEFT = new KeyBinding(KeyCode.LeftArrow), CAMERA_ORBIT_RIGHT = new KeyBinding(KeyCode.RightArrow);
    public static KeyBinding CAMERA_ORBIT_UP = new KeyBinding(KeyCode.UpArrow), CAMERA_ORBIT_DOWN = new KeyBinding(KeyCode.DownArrow);
    public static KeyBinding ZOOM_IN = new KeyBinding(KeyCode.KeypadPlus), ZOOM_OUT = new KeyBinding(KeyCode.KeypadMinus);
    public static AxisBinding AXIS_MOUSEWHEEL = new AxisBinding("Mouse ScrollWheel");
    public static float UI_VOLUME = 1;
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
    public static string SanitizeFilename(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })) name = name.Replace(c, '_');
        return name;
    }
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d up => new Vector3d(0, 1, 0);
    public static Vector3d right => new Vector3d(1, 0, 0);
    public static Vector3d forward => new Vector3d(0, 0, 1);
    public Vector3d normalized { get { double m = Math.Sqrt(Dot(this, this)); return m > 1e-12 ? new Vector3d(x / m, y / m, z / m) : new Vector3d(); } }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public class PartModule : MonoBehaviour { }
public class LaunchClamp : PartModule { }

public class PartModuleList
{
    readonly Part part;
    public PartModuleList(Part part) { this.part = part; }
    public T GetModule<T>() where T : PartModule => part.GetComponent<T>();
}

public class Part : MonoBehaviour
{
    public enum HighlightType { Disabled, OnMouseOver, AlwaysOn }
    public HighlightType highlightType = HighlightType.OnMouseOver;
    public List<string> partRendererBoundsIgnore = new List<string>();
    public PartModuleList Modules;
    public bool HighlightActive { get; private set; }
    public Part() { Modules = new PartModuleList(this); }
    public void SetHighlightType(HighlightType type) => highlightType = type;
    public void SetHighlight(bool active, bool recursive) => HighlightActive = active;
    public List<Renderer> FindModelRenderersCached() => GetComponentsInChildren<Renderer>(true).ToList();
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    public string shipName = "";
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public static Part SelectedPart;
    public ShipConstruct ship;
}

public class VABCamera : MonoBehaviour { }
public class SPHCamera : MonoBehaviour { }

public class EditorDriver : MonoBehaviour
{
    public static EditorDriver fetch;
    public VABCamera vabCamera;
    public SPHCamera sphCamera;
}

public class EditorCamera : MonoBehaviour
{
    public static EditorCamera Instance;
    public Camera cam;
    public Highlighting.HighlightingSystem highLightingSystem;
}

public class CelestialBody : MonoBehaviour { }

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public CelestialBody mainBody;
    public Vector3d CoMD;
    public Vector3 vesselSize;
    public bool packed;
    public string vesselName = "";
    public string GetDisplayName() => vesselName;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
    public static Vector3d getUpAxis(CelestialBody body, Vector3d position) => (position - (Vector3d)body.transform.position).normalized;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public bool updateActive = true;
    public void ActivateUpdate() => updateActive = true;
    public void DeactivateUpdate() => updateActive = false;
}

public static class FlightDriver
{
    public static bool Pause { get; private set; }
    public static void SetPause(bool pauseState, bool displayMessage) => Pause = pauseState;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, IVA }
    public static CameraManager Instance;
    public CameraMode currentCameraMode;
}

public class DestructibleBuilding : MonoBehaviour { }

namespace Highlighting
{
    public class HighlightingSystem : MonoBehaviour { }
}

namespace KSP.Localization
{
    public static class Localizer
    {
        // Tags would be looked up in the game's dictionary; plain text comes back as it is.
        public static string Format(string template, params object[] list) => template;
    }
}

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance;
        public bool IsUIShowing { get; private set; } = true;
        void Awake()
        {
            Instance = this;
            GameEvents.onHideUI.Add(() => IsUIShowing = false);
            GameEvents.onShowUI.Add(() => IsUIShowing = true);
        }
    }
}

namespace KSP.UI.Screens
{
    public class CraftBrowserDialog
    {
        public enum LoadType { Normal, Merge }
    }
}
