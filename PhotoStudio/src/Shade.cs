/*
 * Bakes a soft contact shadow for the craft into a small alpha texture. The constructor sizes a
 * floor grid around the craft's bounds, builds 32 fixed upward directions and clears the texture.
 * Work must then be called repeatedly with a time budget, each call resuming at the cell where the
 * last one stopped, casting rays against the Default layer and storing one occlusion value per
 * cell. After the last cell, Finish blurs the values, turns them into black texels whose alpha is
 * the strength, uploads them and sets Done; Progress reports the share of cells finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace PhotoStudio
{
    /// <summary>
    /// A grounding shadow under the craft, baked by raycasting and spread across frames: from
    /// each point of a grid on the floor, rays go up through an even set of sky directions, and
    /// the nearer the craft they meet, the darker the point.
    /// </summary>
    internal sealed class Shade
    {
        /// <summary>Sky directions per point — an even, reproducible cross-section of the dome.</summary>
        private readonly Vector3[] directions = new Vector3[Rays];

        /// <summary>
        /// Also the divisor that turns the summed ray values into an average.
        /// </summary>
        private const int Rays = 32;

        /// <summary>Starting a little under the floor kills self-hits without losing contact.</summary>
        private const float Under = 0.06F;

        /// <summary>The grid's size in cells.</summary>
        public readonly int Wide;
        /// <summary>
        /// Cell count along the floor's second axis, which is local Z.
        /// </summary>
        public readonly int Deep;

        /// <summary>The grid span at the zeroed root: lowest corner and size across the floor.</summary>
        public readonly Vector2 Low;
        /// <summary>
        /// Both in the craft's zeroed frame, x mapped to X and y mapped to Z.
        /// </summary>
        public readonly Vector2 Size;

        /// <summary>
        /// Height of the craft's lowest point, taken as the floor level.
        /// </summary>
        private readonly float floor;
        /// <summary>
        /// Ray length that matters: hits farther than this past the floor add no shade.
        /// </summary>
        private readonly float reach;
        private readonly Vector3 origin;
        private readonly Quaternion frame;
        /// <summary>
        /// One occlusion value per cell, row-major with Wide cells per row.
        /// </summary>
        private readonly float[] dark;
        /// <summary>
        /// At most 16 hits per ray are kept when filtering ignored colliders; further hits are
        /// dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Index of the next cell to trace; it carries over between Work calls.
        /// </summary>
        private int next;

        /// <summary>Colliders the rays pass through; null when there are none.</summary>
        private readonly HashSet<Collider> ignored;

        public bool Done { get; private set; }

        /// <summary>The shadow texture, filled in once the work is finished.</summary>
        public Texture2D Picture { get; private set; }

        /// <param name="craft">The craft's bounds in the zeroed frame.</param>
        /// <param name="origin">The craft's position.</param>
        /// <param name="frame">The root's rotation.</param>
        /// <param name="ignored">Colliders the rays pass through, kept as given.</param>
        public Shade(Bounds craft, Vector3 origin, Quaternion frame, Made made, HashSet<Collider> ignored)
        {
            this.origin = origin;
            this.frame = frame;
            // An empty set is stored as null, so Meets takes the single-raycast path.
            this.ignored = ignored != null && ignored.Count > 0 ? ignored : null;
            float across = Mathf.Max(craft.size.x, craft.size.z);
            float tall = craft.size.y;
            // 22% of the craft's larger dimension, held to 1.2..9: a craft 4.5 long and 1.5 tall
            // gives 0.99, raised to 1.2.
            reach = Mathf.Clamp(0.22F * Mathf.Max(tall, across), 1.2F, 9F);

            // Margin around the bounds, so the shadow can spread: with reach 1.2 it is 1.38 on
            // every side.
            float beyond = reach * 0.90F + 0.3F;
            Low = new Vector2(craft.min.x - beyond, craft.min.z - beyond);
            Size = new Vector2(craft.size.x + 2F * beyond, craft.size.z + 2F * beyond);
            // Cell size so the longer side gets about 56 cells; a 7.26×4.76 span yields cells of
            // 0.13, giving Wide 56 and Deep 37, each then held to 8..72.
            float sample = Mathf.Max(Size.x, Size.y) / 56F;
            Wide = Mathf.Clamp(Mathf.CeilToInt(Size.x / sample), 8, 72);
            Deep = Mathf.Clamp(Mathf.CeilToInt(Size.y / sample), 8, 72);
            floor = craft.min.y;
            dark = new float[Wide * Deep];

            // The golden angle, about 2.4 radians, turns each ray from the last so the directions
            // never line up.
            float golden = Mathf.PI * (3F - Mathf.Sqrt(5F));
            for (int ray = 0; ray < Rays; ray++)
            {
                // Equal-area rings on the unit disc lifted onto the hemisphere give unit,
                // cosine-weighted directions, from near straight up for ray 0 to about 7° above
                // the horizon for ray 31.
                float ring = Mathf.Sqrt((ray + 0.5F) / Rays);
                float around = ray * golden;
                float x = ring * Mathf.Cos(around);
                float z = ring * Mathf.Sin(around);
                directions[ray] = new Vector3(x, Mathf.Sqrt(Mathf.Max(0F, 1F - ring * ring)), z);
            }

            Texture2D picture = made.Keep(new Texture2D(Wide, Deep, TextureFormat.RGBA32, false)
            {
                name = "Photo Studio shadow",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            });
            // A fresh Color32 array is all zeros: black with alpha 0.
            Color32[] dawn = new Color32[Wide * Deep];
            this.Picture = picture;
            // Start fully clear, so nothing shows before the work is finished.
            picture.SetPixels32(dawn);
            picture.Apply(updateMipmaps: false);
        }

        /// <summary>Casts rays until the frame spends its milliseconds; true when the work is
        /// finished — smoothed, and applied.</summary>
        public bool Work(float milliseconds)
        {
            if (Done) return true;
            // Budget converted to Stopwatch ticks: 2 ms at 10,000,000 ticks a second is 20,000
            // ticks.
            long deadline = Stopwatch.GetTimestamp() + (long)(milliseconds * 1e-3 * Stopwatch.Frequency);
            while (next < dark.Length)
            {
                // Row-major cell index split into column and row.
                int spot = next % Wide;
                int row = next / Wide;
                // World ray starts: the grid cell's centre, just under the floor, through the
                // root's frame.
                Vector3 start = origin + frame * new Vector3(Low.x + (spot + 0.5F) * Size.x / Wide, floor - Under, Low.y + (row + 0.5F) * Size.y / Deep);
                float seen = 0F;
                for (int ray = 0; ray < Rays; ray++)
                {
                    // Directions are built for the zeroed frame, so they are turned by the root's
                    // rotation like the start point.
                    float meets = Meets(start, frame * directions[ray]);
                    if (meets < 0F) continue;
                    // Distance past the floor level along the ray, as a share of reach: with reach
                    // 1.2, a hit at 0.66 gives 0.5, and 0.25 once squared.
                    float clear = 1F - Mathf.Max(0F, meets - Under) / reach;
                    seen += clear * clear;   // nearer hits shade harder
                }
                // Averaged over all 32 rays, misses counting as 0, so each cell holds 0..1.
                dark[next] = seen / Rays;
                next++;
                // The clock is read only when next reaches a multiple of 8, so a call can overrun
                // its budget by up to eight cells.
                if ((next & 7) == 0 && Stopwatch.GetTimestamp() > deadline) return false;
            }
            Finish();
            return true;
        }

        /// <summary>The nearest meeting along <paramref name="way"/> within the reach, or -1.
        /// Without an exception list the cheap call goes first — nothing of ours to pass through.</summary>
        private float Meets(Vector3 from, Vector3 way)
        {
            if (ignored == null)
            {
                // Layer mask 1 is the Default layer alone; the ray is reach + Under long because
                // it starts Under below the floor.
                return Physics.Raycast(from, way, out RaycastHit direct, reach + Under, 1, QueryTriggerInteraction.Ignore) ? direct.distance : -1F;
            }
            // Hits from RaycastNonAlloc come unsorted, so the nearest one not in the ignored set
            // is searched for.
            int hitCount = Physics.RaycastNonAlloc(from, way, hits, reach + Under, 1, QueryTriggerInteraction.Ignore);
            float nearest = -1F;
            for (int spot = 0; spot < hitCount; spot++)
            {
                if (ignored.Contains(hits[spot].collider)) continue;
                if (nearest < 0F || hits[spot].distance < nearest) nearest = hits[spot].distance;
            }
            return nearest;
        }

        /// <summary>
        /// The ray results, blurred twice with a 3×3 binomial kernel, then faded out over the
        /// three texels nearest the grid's edges, written into the texture.
        /// </summary>
        private void Finish()
        {
            // Two passes swap between two arrays; the second pass writes back into dark, so
            // afterwards source holds the result and the raw ray values are gone.
            float[] source = dark;
            float[] blurred = new float[dark.Length];
            for (int pass = 0; pass < 2; pass++)
            {
                for (int row = 0; row < Deep; row++)
                    for (int spot = 0; spot < Wide; spot++)
                    {
                        float seen = 0F, weight = 0F;
                        for (int down = -1; down <= 1; down++)
                            for (int across = -1; across <= 1; across++)
                            {
                                int sx = spot + across, sy = row + down;
                                if (sx < 0 || sy < 0 || sx >= Wide || sy >= Deep) continue;
                                // A 1-2-1 kernel in both directions: 4 for the centre, 2 for the
                                // sides and 1 for the corners, 16 in all; at the grid's edges,
                                // taps outside are dropped and the weight shrinks with them, so
                                // the border is not pulled toward 0.
                                float tap = (across == 0 ? 2F : 1F) * (down == 0 ? 2F : 1F);
                                seen += source[sy * Wide + sx] * tap;
                                weight += tap;
                            }
                        blurred[row * Wide + spot] = seen / weight;
                    }
                (source, blurred) = (blurred, source);
            }

            Color32[] pixels = new Color32[dark.Length];
            for (int spot = 0; spot < pixels.Length; spot++)
            {
                int column = spot % Wide;
                int row = spot / Wide;
                // Edge fade: 0 on the outermost texel, then 1/3 and 2/3, and full from the fourth
                // texel in.
                float near = Mathf.Clamp01(Mathf.Min(Mathf.Min(column, Wide - 1 - column), Mathf.Min(row, Deep - 1 - row)) / 3F);
                // The exponent makes strong occlusion level off toward full strength; with k at 9,
                // an occlusion of 0.1 gives about 0.59.
                float strength = (1F - Mathf.Exp(-Stage.K("shade", 9F) * source[spot])) * near;
                // Black texels, with alpha carrying the rounded strength in 0..255.
                pixels[spot] = new Color32(0, 0, 0, (byte)Mathf.Clamp(Mathf.RoundToInt(strength * 255F), 0, 255));
            }
            Picture.SetPixels32(pixels);
            Picture.Apply(updateMipmaps: false);
            // Done is set only after the texture is uploaded, so once Work reports true the
            // picture is complete.
            Done = true;
        }

        /// <summary>How far the rays have gone of the grid; 1 once done.</summary>
        public float Progress { get => dark.Length == 0 ? 1F : next / (float)dark.Length; }
    }
}
