// Not a stand-in for any engine type: the stand-in engine's frame loop and the handles a host uses
// to play the engine's part (keys, clicks, the screen, what the GUI shows, the shaders the game has).
// One frame: Update, coroutines waiting a frame, LateUpdate, destruction, the cameras drawn by depth,
// OnGUI (and the host's windows), coroutines waiting for the frame's end, destruction again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static class Engine
    {
        internal static readonly List<UnityEngine.Object> doomed = new List<UnityEngine.Object>();
        static readonly List<Coroutine> waiting = new List<Coroutine>();
        static readonly List<string> shown = new List<string>();
        static readonly List<string> clicks = new List<string>();

        /// <summary>Where the log, sounds and exceptions go.</summary>
        public static TextWriter Out = Console.Out;
        /// <summary>Names Shader.Find finds.</summary>
        public static readonly HashSet<string> Shaders = new HashSet<string>();
        /// <summary>Drawn into a camera's target after it is cleared, for a host that stands in for the scene's geometry.</summary>
        public static Action<Camera, RenderTexture> Painter;
        /// <summary>Drawn in OnGUI after the behaviours, as the game's own windows are.</summary>
        public static event Action Windows;
        /// <summary>The text the GUI showed in the last frame, labels as they are and buttons in [brackets].</summary>
        public static IReadOnlyList<string> Shown => shown;
        public static float FrameTime = 1f / 30;
        /// <summary>True while a coroutine waits to go on.</summary>
        public static bool Busy => waiting.Count > 0;

        internal static void Say(string line) => Out.WriteLine(line);
        internal static void Show(string text) { if (!string.IsNullOrEmpty(text) && !shown.Contains(text)) shown.Add(text); }

        internal static bool Button(string text)
        {
            Show("[" + text + "]");
            int i = clicks.FindIndex(c => text.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            clicks.RemoveAt(i);
            return true;
        }

        /// <summary>A texture's pixels, bottom row first.</summary>
        public static Color32[] Pixels(Texture t) => t.pixels;
        public static void Screen(int width, int height) { UnityEngine.Screen.width = width; UnityEngine.Screen.height = height; }
        public static void Hold(KeyCode key) { if (Input.held.Add(key)) Input.down.Add(key); }
        public static void Release(KeyCode key) { if (Input.held.Remove(key)) Input.up.Add(key); }
        public static void Mouse(int button, bool held) { if (held) Input.buttons.Add(button); else Input.buttons.Remove(button); }
        public static void Axis(string name, float value) => Input.axes[name] = value;
        /// <summary>Clicks the next button drawn whose text starts with this.</summary>
        public static void Click(string label) => clicks.Add(label);
        public static IReadOnlyList<string> Unclicked => clicks;
        public static void Layer(int layer, string name) => LayerMask.names[layer] = name;

        /// <summary>Everything of the last scene destroyed at once, and the input let go.</summary>
        public static void Reset()
        {
            foreach (UnityEngine.Object o in UnityEngine.Object.live.ToArray()) o.gone = true;
            UnityEngine.Object.live.Clear();
            doomed.Clear(); waiting.Clear(); shown.Clear(); clicks.Clear(); Shaders.Clear();
            Input.held.Clear(); Input.down.Clear(); Input.up.Clear(); Input.buttons.Clear(); Input.axes.Clear();
            Camera.onPreCull = null; Camera.onPreRender = null;
            RenderTexture.active = null;
            GL.invertCulling = false;
            Time.timeScale = 1;
            Painter = null; Windows = null;
            Array.Clear(LayerMask.names, 0, 32);
        }

        internal static void Step(Coroutine c)
        {
            waiting.Remove(c);
            if (c.owner == null) return;
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return; }
            if (!more) return;
            c.atEnd = c.routine.Current is WaitForEndOfFrame;
            waiting.Add(c);
        }

        static MonoBehaviour[] Behaving() => UnityEngine.Object.live.OfType<MonoBehaviour>()
            .Where(m => !m.gone && m.enabled && m.gameObject.activeInHierarchy).ToArray();

        static void Each(string message) { foreach (MonoBehaviour m in Behaving()) if (!m.gone && m.enabled) m.Send(message); }

        static void Resume(bool atEnd)
        {
            foreach (Coroutine c in waiting.Where(w => w.atEnd == atEnd).ToArray())
                if (c.owner != null && c.owner.gameObject.activeInHierarchy) Step(c); else waiting.Remove(c);
        }

        static void Bury()
        {
            while (doomed.Count > 0)
            {
                UnityEngine.Object o = doomed[0];
                doomed.RemoveAt(0);
                o.Vanish();
            }
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            shown.Clear();
            Each("Update");
            Resume(false);
            Each("LateUpdate");
            Bury();
            foreach (Camera c in Camera.allCameras.OrderBy(c => c.depth)) if (c.targetTexture == null) c.Render();
            Event.current = new Event { type = EventType.Repaint };
            Each("OnGUI");
            Windows?.Invoke();
            Resume(true);
            Bury();
            Input.down.Clear(); Input.up.Clear();
        }
    }
}
