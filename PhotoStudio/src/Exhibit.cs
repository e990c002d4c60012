/*
 * Removes parts of the game's view for photographs and puts them back, and also lists what is in
 * the scene, sets a one-colour backdrop and stops the clock. Each public command returns a short
 * message. The first command snapshots every camera into eyes, and everything else changes
 * cameras, renderers and layers against that snapshot. Renderers it switches off go into hidden
 * and layers it changes go into moved, and ShowAgain undoes both. Back restores the snapshot and
 * forgets it, and it also runs on every scene load request. While something is held back, a
 * Sweeper component repeats the hiding every half second so that renderers which appear later are
 * caught too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PhotoStudio
{
    /// <summary>
    /// The still-life: everything in the frame can be taken away but one thing.
    ///
    /// Layers are taken away camera by camera and renderers are switched off, so
    /// the rest of the world is gone without being moved.
    ///
    /// Each camera leaves its mask, its clear flags, its colour and whether it
    /// was on at all, and all of it is put back as it was.
    /// </summary>
    public static class Exhibit
    {
        /// <summary>
        /// Layer numbers that the masks and HideOthers test against; Scenery and Water are removed
        /// through camera masks, while Parts and Kerbals are handled renderer by renderer.
        /// </summary>
        private const int Scenery = 15, Parts = 0, Kerbals = 17, Water = 4;

        /// <summary>
        /// One camera's settings as they were when Remember first saw it, which Sky and Back
        /// restore.
        /// </summary>
        private sealed class Eye
        {
            public Camera cam;
            public int mask;
            public CameraClearFlags clear;
            public Color back;
            public bool on;
        }

        /// <summary>
        /// Snapshot of every camera, filled only when it is empty, so it keeps the first state seen
        /// until Back clears it.
        /// </summary>
        private static readonly List<Eye> eyes = new List<Eye>();
        /// <summary>
        /// Renderers this class switched off; a renderer is only added while it is enabled, so
        /// repeated sweeps never list it twice.
        /// </summary>
        private static readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// Game objects whose layer Alone changed, paired with the layer to put back.
        /// </summary>
        private static readonly List<KeyValuePair<GameObject, int>> moved = new List<KeyValuePair<GameObject, int>>();
        /// <summary>
        /// Root of the thing Alone keeps; null when nothing is singled out.
        /// </summary>
        private static Transform only;
        /// <summary>
        /// hideParts is set by "nothing", seaToo by "air" and "nothing", and hooked makes sure the
        /// scene-load handler is added once only; only, hideParts and seaToo together decide
        /// whether Sweeper works.
        /// </summary>
        private static bool hideParts, hooked, seaToo;
        /// <summary>
        /// Unscaled time of the next sweep allowed, so it keeps counting while Still holds
        /// timeScale at zero.
        /// </summary>
        private static float nextSweep;
        /// <summary>
        /// Created once by Alone and kept across scenes.
        /// </summary>
        private static Sweeper sweeper;

        /// <summary>
        /// Takes the camera snapshot that every later change is measured against, and ties Back to
        /// scene changes so nothing stays altered into the next scene.
        /// </summary>
        static void Remember()
        {
            // Already holding a snapshot means cameras may be altered now, and recording them
            // again would save the altered state as the original.
            if (eyes.Count > 0) return;
            foreach (var c in Camera.allCameras)
                eyes.Add(new Eye { cam = c, mask = c.cullingMask, clear = c.clearFlags, back = c.backgroundColor, on = c.enabled });
            if (!hooked)
            {
                // Back empties eyes, so the next command after a scene change takes a fresh
                // snapshot of the new scene's cameras.
                GameEvents.onGameSceneLoadRequested.Add(scene => Back());
                hooked = true;
            }
        }

        /// <summary>
        /// Only cameras passing this test have their culling masks changed or can carry the
        /// backdrop.
        /// </summary>
        static bool Local(Camera c) { return c != null && c.name.StartsWith("Camera 0", StringComparison.Ordinal); }

        // Under one of the things the still-life keeps: a renderer counts as the
        // thing if any part of the way up it is one.
        static bool Under(Transform t, Transform root)
        {
            // Walks parent by parent to the top, so the root itself and anything at any depth
            // below it count.
            for (; t != null; t = t.parent) if (t == root) return true;
            return false;
        }

        // Turned off rather than given another layer.
        static void HideOthers()
        {
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                // Disabled renderers are skipped, which covers both those switched off here on an
                // earlier sweep and those off for other reasons, so neither is re-enabled by
                // ShowAgain.
                if (r == null || !r.enabled) continue;
                if (r is ParticleSystemRenderer) continue;
                int layer = r.gameObject.layer;

                var m = r.sharedMaterial;
                // Water is always switched off whenever this runs, in every mode, whether found by
                // its layer or by an ocean shader on another layer.
                if (layer == Water || (m != null && m.shader != null && m.shader.name.IndexOf("Ocean", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    r.enabled = false;
                    hidden.Add(r);
                    continue;
                }

                // In "nothing" mode, scenery, parts and kerbals all go.
                bool turn = hideParts && (layer == Scenery || layer == Parts || layer == Kerbals);
                // With a thing singled out, this replaces the line above: only parts and kerbals
                // are switched off, since scenery is already masked out of the cameras.
                if (only != null) turn = (layer == Parts || layer == Kerbals);

                if (turn)
                {
                    // The kept thing and everything below it stay, including renderers moved onto
                    // Parts by Alone.
                    if (only != null && Under(r.transform, only)) continue;
                    // Volumetric and cloud shaders are left on in every mode.
                    if (m != null && m.shader != null
                        && (m.shader.name.IndexOf("Volum", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.shader.name.IndexOf("Cloud", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    r.enabled = false;
                    hidden.Add(r);
                }
            }
        }

        /// <summary>
        /// Undoes HideOthers and Alone's layer moves; entries whose objects were destroyed
        /// meanwhile are passed over.
        /// </summary>
        static void ShowAgain()
        {
            // Only renderers that this class switched off are re-enabled.
            foreach (var r in hidden) if (r != null) r.enabled = true;
            hidden.Clear();
            foreach (var e in moved) if (e.Key != null) e.Key.layer = e.Value;
            moved.Clear();
        }

        /// <summary>Everything with anything to draw, nearest first.</summary>
        public struct Thing { public string Name, Show; public float Far, Size; }

        /// <summary>
        /// Where things are, the nearest first. Each loaded vessel is its own
        /// thing. A building is a building.
        /// </summary>
        public static List<Thing> Near(int most)
        {
            // Distances are measured from the flight camera if there is one, else the main camera,
            // else the world origin.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            Vector3 from = cam != null ? cam.transform.position : Vector3.zero;
            var all = new List<Thing>();
            if (HighLogic.LoadedSceneIsFlight)
                foreach (var v in FlightGlobals.VesselsLoaded)
                {
                    // Packed vessels are skipped.
                    if (v == null || v.packed) continue;
                    // A vessel is listed under the word "air", which Alone takes to mean the
                    // ground removed and every craft kept; Size is the length of vesselSize taken
                    // as a vector.
                    all.Add(new Thing { Name = "air", Show = v.GetDisplayName() + " (every craft, the ground taken away)", Far = Vector3.Distance((Vector3)v.CoMD, from), Size = v.vesselSize.magnitude });
                }
            foreach (var b in UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>())
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                // The building's box is the union of its enabled renderers' bounds, starting from
                // the first one rather than an empty box at the origin.
                var bb = new Bounds(); bool seen = false;
                foreach (var r in b.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled) continue;
                    if (!seen) { bb = r.bounds; seen = true; }
                    else bb.Encapsulate(r.bounds);
                }
                // A building with nothing enabled to draw is left out.
                if (!seen) continue;
                all.Add(new Thing { Name = b.name, Show = b.name, Far = Vector3.Distance(bb.center, from), Size = bb.size.magnitude });
            }
            // Sorted by straight distance; most of 0 returns an empty list.
            all.Sort((a, c) => a.Far.CompareTo(c.Far));
            // Keeps the nearest entries only, so with most of 5 and 12 things found, indexes 5 to
            // 11 are dropped.
            if (all.Count > most) all.RemoveRange(most, all.Count - most);
            return all;
        }

        /// <summary>
        /// Find the things in the scene whose name contains the word, nearest the
        /// camera first. A named game object's renderers are gathered together and
        /// come out as one thing with its size and how far off it is. This is what
        /// 'Alone' answers to.
        /// </summary>
        public static string Find(string word)
        {
            // A null word is treated as empty, and an empty word groups renderers by their
            // hierarchy root instead of by name.
            word = (word ?? "").Trim();
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            Vector3 from = cam != null ? cam.transform.position : Vector3.zero;

            var boxes = new Dictionary<Transform, Bounds>();
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                Transform top = null;
                // The loop runs all the way to the root, so the last match wins: for a non-empty
                // word that is the highest ancestor whose name holds it, and for an empty word it
                // is the root itself.
                for (Transform at = r.transform; at != null; at = at.parent)
                    if (word.Length == 0 ? at.parent == null
                        : at.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) top = at;
                if (top == null) continue;
                Bounds b;
                // Bounds is a struct, so the grown copy has to be written back into the
                // dictionary.
                if (boxes.TryGetValue(top, out b)) { b.Encapsulate(r.bounds); boxes[top] = b; }
                else boxes[top] = r.bounds;
            }

            // Ordered by squared distance from the camera to the box centre, which gives the same
            // order as plain distance.
            var list = new List<KeyValuePair<Transform, Bounds>>(boxes);
            list.Sort((a, b) => (a.Value.center - from).sqrMagnitude.CompareTo((b.Value.center - from).sqrMagnitude));

            // The count in the heading is every group found, although at most 24 lines follow.
            var sb = new System.Text.StringBuilder(list.Count + " things" + (word.Length > 0 ? " named like '" + word + "'" : "") + ", nearest first:\n");
            Vessel v = HighLogic.LoadedSceneIsFlight ? FlightGlobals.ActiveVessel : null;
            // Away from the middle of the body, and round it: up the radius, east
            // across the body's axis and north across that.
            Vector3d up = Vector3d.up, east = Vector3d.right, north = Vector3d.forward;
            // Offsets are given in flight only, from the active vessel's centre of mass; up points
            // away from the body, east is up crossed with the body's axis, and north is east
            // crossed with up.
            if (v != null)
            {
                up = FlightGlobals.getUpAxis(v.mainBody, v.CoMD);
                east = Vector3d.Cross(up, v.mainBody.transform.up).normalized;
                north = Vector3d.Cross(east, up);
            }
            // Lists at most 24 entries.
            for (int i = 0; i < list.Count && i < 24; i++)
            {
                var b = list[i].Value;
                sb.Append(list[i].Key.name).Append(" | ");
                if (v != null)
                {
                    // Double precision is used for the offset, which is then projected onto each
                    // of the three axes.
                    Vector3d r = (Vector3d)b.center - v.CoMD;
                    sb.Append("east ").Append(Vector3d.Dot(r, east).ToString("F0"))
                      .Append(" north ").Append(Vector3d.Dot(r, north).ToString("F0"))
                      .Append(" up ").Append(Vector3d.Dot(r, up).ToString("F0")).Append(" | ");
                }
                sb.Append((b.center - from).magnitude.ToString("F0")).Append(" m off | ")
                  .Append(b.size.x.ToString("F0")).Append(" x ")
                  .Append(b.size.y.ToString("F0")).Append(" x ")
                  .Append(b.size.z.ToString("F0"))
                  .Append(" m | layer ")
                  .Append(list[i].Key.gameObject.layer)
                  .Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only what answers to the word, along with whatever is its own and
        /// attached to it. An empty word clears it.
        /// </summary>
        public static string Alone(string what)
        {
            // Each call starts from everything shown, so a new word replaces the old one rather
            // than adding to it.
            what = (what ?? "").Trim();
            Remember();
            // Restores renderers and layers before anything is searched, so what was hidden by the
            // last call can be found again.
            ShowAgain();
            only = null;
            hideParts = false;
            seaToo = false;
            // Masks go back to the snapshot on scene cameras only; Sky's backdrop and enabled
            // states are left alone.
            foreach (var e in eyes)
                if (e.cam != null && Local(e.cam)) e.cam.cullingMask = e.mask;

            // An empty word stops here, with all three flags cleared, so Sweeper does nothing.
            if (what.Length == 0) return "everything shown";

            // Sweeper is needed for every non-empty word, since each sets only, hideParts or
            // seaToo.
            if (sweeper == null)
            {
                var go = new GameObject("PhotoStudio exhibit");
                // DontDestroyOnLoad keeps the sweeper alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(go);
                sweeper = go.AddComponent<Sweeper>();
            }

            // All of the things, or only the ground taken away and everything else
            // left just as it is.
            if (what == "air" || what == "nothing")
            {
                // The match is exact and case-sensitive, so "Air" is treated as a name to look
                // for, not as this mode.
                foreach (var e in eyes)
                    if (e.cam != null && Local(e.cam))
                        e.cam.cullingMask = e.mask & ~(1 << Scenery) & ~(1 << Water);
                // "air" keeps parts and kerbals, and "nothing" switches them off as well.
                hideParts = what == "nothing";
                // Setting seaToo keeps Sweeper working in "air" mode even though nothing is
                // singled out.
                seaToo = true;
                HideOthers();
                return what == "air" ? "the ground and the buildings taken away"
                                     : "everything solid taken away";
            }

            // What the word means is the piece nearest the camera whose name holds it.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            Vector3 here = cam != null ? cam.transform.position : Vector3.zero;

            Transform top = null;
            float best = float.MaxValue;
            // The chosen thing is the one owning the enabled renderer whose bounds centre is
            // nearest the camera, not the nearest whole object.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                // A prop is made of renderers, propeller, frame, wings, and its only
                // name across all of them is the one on its root.
                Transform t = null;
                // As in Find, the highest ancestor whose name holds the word wins, so the root of
                // a prop whose name matches is kept with all its pieces.
                for (Transform at = r.transform; at != null; at = at.parent)
                    if (at.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0) t = at;
                if (t == null) continue;
                float d = (r.bounds.center - here).sqrMagnitude;
                // best stays squared until the reply takes its square root.
                if (d < best) { best = d; top = t; }
            }
            // Nothing matched: every flag is already cleared and masks are restored, so the scene
            // is left fully shown.
            if (top == null) return "nothing here is named like '" + what + "' (see Find)";
            only = top;

            // Scenery is its own layer and the cameras are told to leave it out, so
            // whatever of the thing is on it is given another layer while it is kept.
            foreach (var r in top.GetComponentsInChildren<Renderer>(true))
                if (r.gameObject.layer == Scenery)
                {
                    // Recorded as Scenery because only objects found on that layer reach this
                    // line; inactive children are included so they stay visible if switched on
                    // later.
                    moved.Add(new KeyValuePair<GameObject, int>(r.gameObject, Scenery));
                    r.gameObject.layer = Parts;
                }

            // Masks are narrowed only after the kept parts have been moved off Scenery.
            foreach (var e in eyes)
                if (e.cam != null && Local(e.cam))
                    e.cam.cullingMask = e.mask & ~(1 << Scenery) & ~(1 << Water);

            HideOthers();
            // The hidden count includes water switched off by HideOthers.
            return top.name + " alone, " + Mathf.Sqrt(best).ToString("F0") + " m off; " + hidden.Count + " other things hidden";
        }

        /// <summary>
        /// A backdrop of one colour: the scene's camera that draws first clears to
        /// it, and the cameras behind it are switched off. An empty colour puts the
        /// sky back as it was.
        /// </summary>
        public static string Sky(string colour)
        {
            // Named colours are matched case-insensitively after trimming.
            colour = (colour ?? "").Trim().ToLowerInvariant();
            Remember();
            // Enabled state, clear flags and colour are reset to the snapshot first, so a second
            // call replaces the first backdrop rather than adding to it; culling masks are left as
            // Alone set them.
            foreach (var e in eyes)
            {
                if (e.cam == null) continue;
                e.cam.enabled = e.on;
                e.cam.clearFlags = e.clear;
                e.cam.backgroundColor = e.back;
            }
            // The snapshot is kept, so Alone's changes still stand.
            if (colour.Length == 0) return "the sky as it is";

            Color c;
            if (colour == "grey" || colour == "gray") c = new Color(0.5f, 0.5f, 0.5f);
            else if (colour == "black") c = Color.black;
            else if (colour == "white") c = Color.white;
            else if (colour == "blue") c = new Color(0.25f, 0.45f, 0.8f);
            else
            {
                // Otherwise three comma-separated numbers in Unity's 0 to 1 range, read with the
                // invariant culture, so "0.2,0.2,0.2" is a dark grey; parts beyond the third are
                // ignored, and a part that is not a number makes float.Parse throw.
                var bits = colour.Split(',');
                // Fewer than three parts gives this message and leaves the restored sky as it is.
                if (bits.Length < 3) return "a colour is grey, black, white, blue or r,g,b";
                c = new Color(
                    float.Parse(bits[0], CultureInfo.InvariantCulture),
                    float.Parse(bits[1], CultureInfo.InvariantCulture),
                    float.Parse(bits[2], CultureInfo.InvariantCulture));
            }

            // The scene's camera that draws first.
            Camera first = null;
            // Among scene cameras that were originally on, the one with the lowest depth draws
            // first, and it takes the backdrop.
            foreach (var e in eyes)
                if (e.cam != null && e.on && Local(e.cam))
                    if (first == null || e.cam.depth < first.depth) first = e.cam;
            if (first == null) return "no camera of the scene's to give a backdrop";

            int off = 0;
            // Any other originally-enabled camera drawing even earlier onto the screen is switched
            // off; for example, with the scene camera at depth 0 and others at -1 and -2, both are
            // switched off and off is 2, while cameras drawing into a texture keep running.
            foreach (var e in eyes)
                if (e.cam != null && e.on && e.cam.depth < first.depth && e.cam.targetTexture == null)
                {
                    e.cam.enabled = false;
                    off++;
                }

            // A solid colour clear replaces whatever those switched-off cameras used to draw
            // behind the scene.
            first.clearFlags = CameraClearFlags.SolidColor;
            first.backgroundColor = c;
            return "a backdrop of " + colour + " behind " + first.name + "; " + off + " cameras of the sky switched off";
        }

        /// <summary>
        /// Puts everything back: renderers, layers, every camera setting and the clock; it runs by
        /// itself whenever a scene load is requested.
        /// </summary>
        public static string Back()
        {
            ShowAgain();
            only = null;
            hideParts = false;
            seaToo = false;
            foreach (var e in eyes)
            {
                if (e.cam == null) continue;
                e.cam.cullingMask = e.mask;
                e.cam.clearFlags = e.clear;
                e.cam.backgroundColor = e.back;
                e.cam.enabled = e.on;
            }
            // Forgetting the snapshot makes the next command take a fresh one from the cameras as
            // they are now.
            eyes.Clear();
            // Starts the clock again only if Still stopped it.
            if (wasScale >= 0f)
            {
                Time.timeScale = wasScale;
                wasScale = -1f;
            }
            return "everything as it was";
        }

        /// <summary>
        /// The time scale saved by Still, or -1 while the clock is not held stopped.
        /// </summary>
        static float wasScale = -1f;

        /// <summary>
        /// The clock, stopped and started again, because a scene that moves looks
        /// wrong no matter how still the camera is.
        /// </summary>
        public static string Still(string on)
        {
            // Only the exact word "on" stops the clock, and any other text, null included, starts
            // it.
            bool stop = (on ?? "").Trim() == "on";
            // A second "on" keeps the first saved scale instead of saving zero; for example, at
            // scale 1 this saves 1 and sets 0, and a later "off" sets 1 again and clears the saved
            // value back to -1.
            if (stop && wasScale < 0f)
            {
                wasScale = Time.timeScale;
                Time.timeScale = 0f;
            }
            else if (!stop && wasScale >= 0f)
            {
                Time.timeScale = wasScale;
                wasScale = -1f;
            }
            return stop ? "the clock stopped" : "the clock going";
        }

        /// <summary>
        /// A sweep over the whole scene every half second, which catches what
        /// arrives later without anyone asking. It only runs when something is
        /// being held back.
        /// </summary>
        private sealed class Sweeper : MonoBehaviour
        {
            /// <summary>
            /// LateUpdate runs once the frame's ordinary updates are done, so renderers created
            /// during them are caught in the same frame.
            /// </summary>
            void LateUpdate()
            {
                if (only == null && !hideParts && !seaToo) return;
                // Unscaled time keeps sweeping while the clock is stopped.
                if (Time.unscaledTime < nextSweep) return;
                // The next sweep is allowed half a second from now.
                nextSweep = Time.unscaledTime + 0.5f;
                HideOthers();
            }
        }
    }
}
