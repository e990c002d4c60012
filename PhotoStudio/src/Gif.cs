/*
 * Writes a list of RGB frames as one looping animated GIF file. A single 256-colour palette is
 * built by median cut over a sample of pixels from all frames. Each pixel is then dithered with a
 * fixed 4x4 pattern and mapped to a palette index through a 32x32x32 lookup table. Each frame is
 * turned upside down and its indexes are LZW-compressed into 255-byte sub-blocks. Every frame
 * shares the same palette, the same delay and the full image size.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PhotoStudio
{
    /// <summary>
    /// Animated GIF, written by hand.
    ///
    /// A GIF is 256 colours per frame, so a palette is learned from the frames
    /// themselves and shared by all of them.
    /// </summary>
    static class Gif
    {
        /// <summary>
        /// 4x4 ordered-dither thresholds from 0 to 15; subtracting 8 turns them into offsets from
        /// -8 to 7.
        /// </summary>
        static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>
        /// Keeps a dithered channel within a byte.
        /// </summary>
        static int Clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }

        /// <summary>Each frame is width x height, RGB24, bottom row first.</summary>
        public static void Write(string path, List<byte[]> frames, int width, int height, int delay)
        {
            // Palette must come first, because the lookup table and the header both depend on it.
            byte[] palette = Palette(frames, width * height);
            // Lookup from 15-bit colour to palette index, built once for all frames.
            byte[] near = Nearest(palette);

            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var f = new BinaryWriter(fs))
            {
                // GIF89a signature.
                f.Write(new byte[] { 71, 73, 70, 56, 57, 97 });     // GIF89a
                f.Write((ushort)width);
                f.Write((ushort)height);
                // Flags a global table of 256 entries with 8-bit colour; the size field 7 gives 2
                // to the power 8 entries, matching the 768-byte palette.
                f.Write((byte)0xf7);                                // global table, 256 entries
                f.Write((byte)0);                                   // background
                f.Write((byte)0);                                   // no aspect
                // Always 768 bytes; entries never filled stay black.
                f.Write(palette);

                // Netscape 2.0: loop forever.
                f.Write(new byte[] { 33, 255, 11 });
                f.Write(new byte[] { 78, 69, 84, 83, 67, 65, 80, 69, 50, 46, 48 });
                // A 3-byte sub-block: id 1, then a little-endian loop count of 0 meaning loop
                // forever, then the block terminator.
                f.Write(new byte[] { 3, 1, 0, 0, 0 });

                // One index buffer, reused and overwritten for each frame.
                var indexed = new byte[width * height];

                foreach (var frame in frames)
                {
                    for (int y = 0; y < height; y++)
                    {
                        // GIF is top row first, Unity's readback is the other way up.
                        int src = (height - 1 - y) * width * 3;
                        // With height 480, output row 0 reads source row 479.
                        int dst = y * width;
                        for (int x = 0; x < width; x++)
                        {
                            // Ordered dither, which is a fixed pattern rather than
                            // an error diffused one: in a loop a gradient must not
                            // shimmer from frame to frame.
                            int d = Bayer[(y & 3) * 4 + (x & 3)] - 8;
                            int r = Clamp(frame[src + x * 3] + d);
                            int g = Clamp(frame[src + x * 3 + 1] + d);
                            int b = Clamp(frame[src + x * 3 + 2] + d);
                            // Each channel keeps its top 5 bits; for example r=200, g=100, b=50
                            // with d=0 gives 25*1024+12*32+6 = 25990.
                            indexed[dst + x] = near[(r >> 3) * 1024 + (g >> 3) * 32 + (b >> 3)];
                        }
                    }

                    // Graphic control: no transparency, no disposal, delay in 1/100 s.
                    f.Write(new byte[] { 33, 249, 4, 4 });
                    // Delay is in hundredths of a second, so 4 means 25 frames a second.
                    f.Write((ushort)delay);
                    f.Write((byte)0);       // no transparent colour
                    // Ends the graphic control block.
                    f.Write((byte)0);
                    // Starts an image descriptor placed at 0,0 and covering the whole canvas.
                    f.Write((byte)44);
                    f.Write((ushort)0); f.Write((ushort)0);
                    f.Write((ushort)width); f.Write((ushort)height);
                    f.Write((byte)0);       // no local table, not interlaced

                    // LZW minimum code size 8, so the clear code is 256, the end code is 257 and
                    // codes start at 9 bits.
                    f.Write((byte)8);
                    Compress(indexed, f);
                    // Terminates the frame's data sub-blocks.
                    f.Write((byte)0);
                }

                f.Write((byte)59);  // trailer
            }
        }

        // Median cut over a sample of the whole animation, rather than a uniform
        // grid, which posterises.
        static byte[] Palette(List<byte[]> frames, int perFrame)
        {
            // Takes roughly 240000 pixels whatever the length; for example, 60 frames of 640x480
            // are 18432000 pixels, giving a step of 76.
            int step = Math.Max(1, frames.Count * perFrame / 240000);
            var sample = new List<int>(240016);
            long seen = 0;
            foreach (var f in frames)
                for (int i = 0; i < perFrame; i++)
                {
                    // The count runs across frame boundaries, so the sampling grid carries on from
                    // one frame to the next.
                    if (seen % step == 0) sample.Add((f[i * 3] << 16) | (f[i * 3 + 1] << 8) | f[i * 3 + 2]);
                    seen++;
                }
            int[] c = sample.ToArray();

            var boxes = new List<int[]>();  // {lo, hi, axis, span}
            // Starts with one box holding the whole sample.
            boxes.Add(Box(c, 0, c.Length));

            while (boxes.Count < 256)
            {
                // Splits the box with the widest channel span, among boxes of at least two
                // entries; a span of 0 never wins, so boxes of one colour are never split.
                int pick = -1, best = 0;
                for (int i = 0; i < boxes.Count; i++)
                    if (boxes[i][1] - boxes[i][0] >= 2 && boxes[i][3] > best)
                    {
                        best = boxes[i][3];
                        pick = i;
                    }
                // Nothing left to split, so the palette may end with fewer than 256 colours.
                if (pick < 0) break;

                int lo = boxes[pick][0], hi = boxes[pick][1];
                // Axis 0, 1 and 2 mean red, green and blue, at shifts of 16, 8 and 0.
                int shift = 16 - 8 * boxes[pick][2];
                int n = hi - lo;

                var key = new int[n];
                var vals = new int[n];
                Array.Copy(c, lo, vals, 0, n);
                for (int i = 0; i < n; i++) key[i] = (vals[i] >> shift) & 255;
                // Sorts the box's colours by the chosen channel, and the sorted run is written
                // back into place.
                Array.Sort(key, vals);
                Array.Copy(vals, 0, c, lo, n);

                // Splits at the median by count; lo 0 and hi 7 give boxes of 3 and 4.
                int mid = lo + n / 2;
                boxes[pick] = Box(c, lo, mid);
                boxes.Add(Box(c, mid, hi));
            }

            var palette = new byte[768];
            for (int i = 0; i < boxes.Count; i++)
            {
                long r = 0, g = 0, b = 0;
                int lo = boxes[i][0], hi = boxes[i][1];
                // The Max guards only an empty box, which happens when there are no frames.
                int n = Math.Max(1, hi - lo);
                for (int k = lo; k < hi; k++) { r += (c[k] >> 16) & 255; g += (c[k] >> 8) & 255; b += c[k] & 255; }
                palette[i * 3] = (byte)(r / n);
                palette[i * 3 + 1] = (byte)(g / n);
                palette[i * 3 + 2] = (byte)(b / n);
            }
            return palette;
        }

        static int[] Box(int[] c, int s, int e)
        {
            // Starting span at -1 means an axis whose range is 0 is still chosen.
            int axis = 0, span = -1;
            for (int a = 0; a < 3; a++)
            {
                int shift = 16 - 8 * a;
                int lo = 255, hi = 0;
                for (int i = s; i < e; i++)
                {
                    int v = (c[i] >> shift) & 255;
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }
                if (hi - lo > span) { span = hi - lo; axis = a; }
            }
            // An empty range leaves lo 255 and hi 0, and the Max clamps the resulting negative
            // span to 0.
            return new[] { s, e, axis, Math.Max(span, 0) };
        }

        // Every 5-bit colour to its nearest entry, weighted for the eye rather
        // than by plain distance in the cube.
        static byte[] Nearest(byte[] palette)
        {
            var table = new byte[32768];
            for (int r = 0; r < 32; r++)
                for (int g = 0; g < 32; g++)
                    for (int b = 0; b < 32; b++)
                    {
                        // Each 5-bit step is tested at the middle of its 8-value range.
                        int R = r * 8 + 4, G = g * 8 + 4, B = b * 8 + 4;
                        int best = 0;
                        long bestD = long.MaxValue;
                        for (int i = 0; i < 256; i++)
                        {
                            int dr = R - palette[i * 3], dg = G - palette[i * 3 + 1], db = B - palette[i * 3 + 2];
                            // Green weighs most and red least, by 4, 3 and 2.
                            long d = 2L * dr * dr + 4L * dg * dg + 3L * db * db;
                            if (d < bestD) { bestD = d; best = i; }
                        }
                        // Same packing as the lookup in Write.
                        table[r * 1024 + g * 32 + b] = (byte)best;
                    }
            return table;
        }

        // LZW, which in a GIF is the other half of this file: the compressed stream
        // is what the format is written to carry. Its codes grow one bit each as
        // the dictionary fills, and when it is full the encoder says so itself with
        // a clear code rather than the decoder being left to notice.
        static void Compress(byte[] data, BinaryWriter o)
        {
            // Maps a prefix code and its next byte to the code for the longer string.
            var dict = new Dictionary<int, int>(4096);
            int next = 258;     // 256 is clear, 257 is the end
            int size = 9;

            // GIF data sub-blocks hold at most 255 bytes, each written after a length byte.
            var block = new byte[255];
            int filled = 0;
            // held collects bits not yet written, and bits counts them.
            int bits = 0, held = 0;

            void Put(int code)
            {
                // Codes are packed least significant bit first, as GIF requires.
                held |= code << bits;
                bits += size;
                while (bits >= 8)
                {
                    block[filled++] = (byte)(held & 255);
                    held >>= 8;
                    bits -= 8;
                    // A full sub-block is written with its length byte at once.
                    if (filled == 255)
                    {
                        o.Write((byte)255);
                        o.Write(block, 0, 255);
                        filled = 0;
                    }
                }
            }

            // Opens with a clear code; empty data gives clear, then code 0, then end.
            Put(256);
            int cur = data.Length > 0 ? data[0] : 0;
            for (int i = 1; i < data.Length; i++)
            {
                // The prefix can reach 4095 and shifting it by 8 keeps every pair distinct.
                int k = (cur << 8) | data[i];
                // The string is already known, so it keeps growing.
                if (dict.TryGetValue(k, out int code)) { cur = code; continue; }

                // Writes the longest known prefix.
                Put(cur);
                if (next < 4096)
                {
                    dict[k] = next++;
                    // After code 512 is assigned, next becomes 513 and codes go to 10 bits; width
                    // stops at 12.
                    if (next > (1 << size) && size < 12) size++;
                }
                else
                {
                    // The clear code is written at 12 bits, and then the dictionary starts again
                    // at 9.
                    Put(256);
                    dict.Clear();
                    next = 258;
                    size = 9;
                }
                // The unmatched byte begins the next string.
                cur = data[i];
            }
            // Flushes the final string and then the end code.
            Put(cur);
            Put(257);
            // Pads the last partial byte with zero bits.
            if (bits > 0) { block[filled++] = (byte)(held & 255); if (filled == 255) { o.Write((byte)255); o.Write(block, 0, 255); filled = 0; } }
            // The short final sub-block goes out with its own length, and the caller writes the
            // terminator.
            if (filled > 0) { o.Write((byte)filled); o.Write(block, 0, filled); }
        }
    }
}
