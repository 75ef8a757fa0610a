/*
 * Turns items and named drawings into card pictures, keeping one Slot per key so each picture is
 * asked for once and callers poll its Picture or Failed fields. ForItem first looks for the game's
 * own upgrade texture on the calling thread. Otherwise it queues a Job naming candidate PNG files
 * with a drawing as fallback, and ForDrawing queues a drawing alone. Ask starts one background
 * thread that runs Make on each waiting Job and hands it over through the Done queue under the
 * Gate lock. Advance, called on the main thread, where Unity textures must be created, turns the
 * finished pixels into textures through Finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using UnityEngine;

namespace AllInOneHost.Ui
{
    /// <summary>
    /// The cards' pictures. An upgrade takes the game's own texture from its
    /// prefab; another item reads the game's cached icon files; what has
    /// neither is painted by the program itself. Files are read and
    /// pictures painted on a background thread, and the finished ones are
    /// turned into textures on the main thread by <see cref="Advance"/>.
    /// </summary>
    internal static class Shelf
    {
        /// <summary>
        /// Side in pixels that every PNG read from a file is shrunk to, whatever its own size.
        /// </summary>
        private const int Small = 64;
        /// <summary>
        /// Most program-drawn pictures Advance turns into textures in one call; file pictures are
        /// limited to one per call instead.
        /// </summary>
        private const int DrawnPerFrame = 8;

        /// <summary>
        /// Handed out at once and filled in later, so a caller keeps the reference and sees Picture
        /// appear, or Failed set, after some frames.
        /// </summary>
        internal sealed class Slot
        {
            internal Texture2D Picture;
            /// <summary>
            /// True for a picture painted by the program; Make also sets it when a file-backed job
            /// falls back to its drawing, which changes how Advance paces it.
            /// </summary>
            internal bool Own;
            internal volatile bool Failed;
            internal Icon Instead;  // what shows until the picture is ready
            internal bool Game;     // the game's own art
            internal float Luminance = -1f; // see Drawings.Luminance
            /// <summary>
            /// In texture coordinates; the whole texture unless Upgraded picks a centred square out
            /// of a game texture.
            /// </summary>
            internal Rect Piece = new Rect(0, 0, 1, 1); // which part of the texture the card shows
        }
        /// <summary>
        /// Keyed "item:" plus the item name or "drawn:" plus the drawing; no shown code removes an
        /// entry, so a failed picture stays failed.
        /// </summary>
        private static readonly Dictionary<string, Slot> Slots = new Dictionary<string, Slot>(StringComparer.Ordinal);
        private static readonly Queue<Job> Waiting = new Queue<Job>();
        private static readonly Queue<Job> Done = new Queue<Job>();
        private static readonly object Gate = new object();
        /// <summary>
        /// Read and written only under Gate, so Ask starts a new thread only after the previous one
        /// has decided to stop.
        /// </summary>
        private static bool working;
        /// <summary>
        /// Mirrors Done.Count so Advance can return without taking the lock; volatile because the
        /// worker thread writes it.
        /// </summary>
        private static volatile int ready;
        /// <summary>
        /// Words too common to tell one item's textures from another's.
        /// </summary>
        private static readonly HashSet<string> Plain = new HashSet<string>(StringComparer.Ordinal)
            { "item", "upgrade", "player" };

        /// <summary>
        /// An item's picture. The files are tried in order, and the first one
        /// this reader can read is the card; the drawing is the fallback.
        /// </summary>
        internal static Slot ForItem(Item item, string drawing, Icon instead)
        {
            // No item gives no slot, and nothing is cached for it.
            if (item == null) return null;
            Slot slot;
            string key = "item:" + item.name;
            // A slot still loading, or one that failed, is returned as it is, so nothing is queued
            // twice.
            if (Slots.TryGetValue(key, out slot)) return slot;
            slot = new Slot { Instead = instead };
            // Stored before any work, so a second call while the picture loads gets the same slot.
            Slots[key] = slot;

            // Upgraded sets Picture itself, so no job is queued for it.
            if (Upgraded(item, slot)) return slot; // the game's own painting of it

            var files = new List<string>(2);
            try
            {
                string prefab = item.prefab == null ? null : item.prefab.PrefabName;
                if (!string.IsNullOrEmpty(prefab))
                {
                    // Both folders are worked out once and kept in the static fields below.
                    if (baked == null) baked = Application.streamingAssetsPath.TrimEnd('/') + "/BakedIcons/Items/";
                    if (cached == null) cached = Path.Combine(Path.Combine(Path.Combine(Application.persistentDataPath, "Cache"), "Icons"), "Items");
                    // The baked file is named by the Hash128 of "name|prefab"; it is tried before
                    // the cached file named after the lowercase prefab.
                    files.Add(baked + Hash128.Compute(item.name + "|" + prefab) + ".png");
                    files.Add(Path.Combine(cached, prefab.ToLowerInvariant() + ".png"));
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pictures] " + item.name + ": " + e.Message); }

            // Queued even with no files; if the drawing is also missing, Make leaves Pixels null
            // and Finish marks the slot Failed.
            Ask(new Job { Slot = slot, Files = files.ToArray(), Drawing = Drawings.Of(drawing) });
            return slot;
        }

        private static string baked, cached;

        /// <summary>
        /// An upgrade's picture from the game itself: of the textures on its
        /// prefab, the one whose name (or its material's) says "upgrade" and
        /// shares the most words with the item's name. The card shows its
        /// centred square.
        /// </summary>
        private static bool Upgraded(Item item, Slot slot)
        {
            try
            {
                // Only the two upgrade types can use a game texture; every other item returns
                // false here.
                if (item.itemType != SemiFunc.itemType.item_upgrade && item.itemType != SemiFunc.itemType.player_upgrade) return false;
                GameObject prefab = item.prefab == null ? null : item.prefab.Prefab;
                if (prefab == null) return false;

                var words = new List<string>(4);
                // For an item named "Item Upgrade Player Energy" the words are lowercase "item",
                // "upgrade", "player", "energy"; Plain drops three, leaving only "energy".
                foreach (string word in item.name.ToLowerInvariant().Split(' '))
                    if (word.Length >= 3 && !Plain.Contains(word)) words.Add(word);
                if (words.Count == 0) return false;

                Texture2D best = null;
                // A texture has to score above 6. "upgrade" plus one item word gives Score 4, so 8
                // or 9, which passes; "upgrade" alone gives at most 3; one word with a penalty
                // gives 2, so at most 5, and fails.
                int bestScore = 6;
                // The true argument also searches inactive children.
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material == null) continue;
                        foreach (string property in material.GetTexturePropertyNames())
                        {
                            var texture = material.GetTexture(property) as Texture2D;
                            if (texture == null) continue;
                            int byTexture = Score(texture.name, words);
                            int byMaterial = Score(material.name, words);
                            // Doubling and adding one when the texture's own name scores at least
                            // as well as its material's lets the texture name win ties; strict >
                            // keeps the first of equal scores.
                            int score = Math.Max(byTexture, byMaterial) * 2 + (byTexture >= byMaterial ? 1 : 0);
                            if (score > bestScore) { bestScore = score; best = texture; }
                        }
                    }
                }
                if (best == null)
                {
                    HostPlugin.Journal.LogInfo("[pictures] " + item.name + ": no upgrade picture of the game found, the drawn card shows");
                    return false;
                }

                float width = best.width, height = best.height;
                // For a 512x256 texture the piece is x 0.25, width 0.5, full height: the middle
                // square. A square texture keeps the whole.
                slot.Piece = width > height ? new Rect((1f - height / width) * 0.5f, 0f, height / width, 1f)
                    : height > width ? new Rect(0f, (1f - width / height) * 0.5f, 1f, width / height)
                    : new Rect(0f, 0f, 1f, 1f);
                slot.Game = true;
                // The game's own texture is used directly, and Own stays false for it.
                slot.Picture = best;
                HostPlugin.Journal.LogInfo("[pictures] " + item.name + ": the game's own picture '" + best.name + "' (" + best.width + "x" + best.height + ")");
                return true;
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[pictures] " + item.name + ": " + e.Message);
                return false;
            }
        }

        // How well a texture or material name fits: nothing without "upgrade",
        // three for each of the item's words it holds, less for maps that are
        // not the colour.
        private static int Score(string name, List<string> words)
        {
            // No name, no score.
            if (string.IsNullOrEmpty(name)) return 0;
            var letters = new StringBuilder(name.Length);
            // Keeps only letters and digits in lowercase, so "Upgrade_Energy-Albedo" becomes
            // "upgradeenergyalbedo" and matches words across separators.
            foreach (char c in name) if (char.IsLetterOrDigit(c)) letters.Append(char.ToLowerInvariant(c));
            string flat = letters.ToString();
            int score = flat.Contains("upgrade") ? 1 : 0;
            // Without "upgrade" the item's words count for nothing.
            if (score == 0) return 0;
            foreach (string word in words) if (flat.Contains(word)) score += 3;
            // Taken off once, however many of these words appear.
            if (flat.Contains("normal") || flat.Contains("mask") || flat.Contains("rough") || flat.Contains("metal")) score -= 2;
            return score;
        }

        /// <summary>
        /// Returns null without caching when the drawing is unknown, so a later call tries again.
        /// </summary>
        internal static Slot ForDrawing(string drawing, Icon instead)
        {
            Drawings.Layer[] layers = Drawings.Of(drawing);
            if (layers == null) return null;
            Slot slot;
            string key = "drawn:" + drawing;
            if (Slots.TryGetValue(key, out slot)) return slot;
            // Own from the start, so Advance paces it with the other drawn pictures.
            slot = new Slot { Instead = instead, Own = true };
            Slots[key] = slot;
            // Nothing to read from a file: only the drawing.
            Ask(new Job { Slot = slot, Files = new string[0], Drawing = layers });
            return slot;
        }

        private static void Ask(Job job)
        {
            // Enqueueing and checking working share the lock with Work's empty check, so a job
            // can't be left behind by a thread that has just stopped.
            lock (Gate)
            {
                Waiting.Enqueue(job);
                if (working) return;
                working = true;
            }
            // The thread is started outside the lock, after this call has claimed the working
            // flag.
            var thread = new Thread(Work);
            thread.IsBackground = true;
            // Below normal priority so file reading and painting give way to the game.
            thread.Priority = System.Threading.ThreadPriority.BelowNormal;
            thread.Name = "AIO pictures";
            thread.Start();
        }

        /// <summary>
        /// Puts the finished ones into the slots. None when nothing came in.
        /// A picture read from a file is the only one in its frame; drawn
        /// ones go up to <see cref="DrawnPerFrame"/> at a time.
        /// </summary>
        internal static void Advance()
        {
            // A lock-free early return; ready can lag the queue by a job, and the next call
            // catches up.
            if (ready == 0) return;
            int used = 0;
            while (true)
            {
                Job job;
                lock (Gate)
                {
                    // An empty queue also clears ready, so later calls take the fast path.
                    if (Done.Count == 0) { ready = 0; return; }
                    job = Done.Peek();
                    // A file picture is left for a later call once anything was finished in this
                    // one; failed jobs have no pixels and are taken regardless.
                    if (job.Pixels != null && !job.Slot.Own && used > 0) return;
                    Done.Dequeue();
                    ready = Done.Count;
                }
                Finish(job);
                // After a file picture or a failed job nothing more is done this call, so at most
                // one file texture is built per call.
                if (!job.Slot.Own) return;
                if (++used >= DrawnPerFrame) return;
            }
        }

        private static void Finish(Job job)
        {
            if (job.Note != null) HostPlugin.Journal.LogWarning("[pictures] " + job.Note);
            // No pixels means every file was missing or unreadable and there was no drawing, or
            // Make threw.
            if (job.Pixels == null) { job.Slot.Failed = true; return; }
            try
            {
                // Mipmapped and trilinear so the small picture stays smooth when drawn at other
                // sizes.
                var texture = new Texture2D(job.Side, job.Side, TextureFormat.RGBA32, true);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear;
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.SetPixels32(job.Pixels);
                // Builds the mipmaps and drops the readable CPU copy of the pixels.
                texture.Apply(true, true);
                // Luminance is set before Picture, so code that sees the picture also sees its
                // brightness.
                job.Slot.Luminance = job.Luminance;
                job.Slot.Picture = texture;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pictures] texture: " + e.Message); job.Slot.Failed = true; }
        }

        // One background thread at a time works the queue, and ends when it is empty.
        private sealed class Job
        {
            /// <summary>
            /// Pixels, Side, Luminance, Note and sometimes Slot.Own are written on the worker
            /// thread and read on the main thread after the job passes through Done under Gate.
            /// </summary>
            internal Slot Slot;
            internal string[] Files;
            internal Drawings.Layer[] Drawing;
            internal Color32[] Pixels;
            internal int Side;
            internal string Note;
            internal float Luminance = -1f;
        }
        private static void Work()
        {
            while (true)
            {
                Job job;
                lock (Gate)
                {
                    // With nothing left the thread clears working and frees the PNG buffers, which
                    // only this thread touches.
                    if (Waiting.Count == 0) { working = false; Png.Release(); return; }
                    job = Waiting.Dequeue();
                }
                try { Make(job); }
                catch (Exception e) { job.Note = e.GetType().Name + ": " + e.Message; job.Pixels = null; }
                lock (Gate) { Done.Enqueue(job); ready = Done.Count; }
            }
        }

        private static void Make(Job job)
        {
            // Files are tried in order; a missing one is skipped, an unreadable one leaves its
            // Note and the next is tried.
            foreach (string path in job.Files)
            {
                if (!File.Exists(path)) continue;
                if (Png.Read(path, Small, out job.Pixels, out job.Luminance)) { job.Side = Small; return; }
                job.Note = Path.GetFileName(path) + " is not a picture this reader knows (8-bit RGB or RGBA, not interlaced)";
            }
            if (job.Drawing != null)
            {
                // The painted picture also carries its luminance.
                job.Pixels = Drawings.Paint(job.Drawing, out job.Luminance);
                job.Side = Drawings.Size;
                // Marks the fallback as drawn, so Advance paces it with other drawn pictures.
                job.Slot.Own = true;
            }
        }

        /// <summary>
        /// A PNG reader without any library, shrinking the picture straight to
        /// the size it will be drawn at. Only non-interlaced 8-bit colour and
        /// colour with alpha are read; anything else is refused.
        /// </summary>
        private static class Png
        {
            /// <summary>
            /// Grown when needed and reused from one read to the next; Release empties them.
            /// </summary>
            private static byte[] file = new byte[0];
            private static byte[] packed = new byte[0];
            private static byte[] raw = new byte[0];

            internal static void Release()
            {
                file = new byte[0]; packed = new byte[0]; raw = new byte[0];
            }

            private static int Big(byte[] b, int at)
            {
                // Reads a big-endian 32-bit value; one with the top bit set comes out negative,
                // which the chunk loop refuses.
                return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
            }

            internal static bool Read(string path, int side, out Color32[] pixels, out float luminance)
            {
                pixels = null; luminance = -1f;
                int length;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long size = stream.Length;
                    // The cap stops a bad file telling the program to take everything.
                    if (size < 33 + 24 || size > 64 * 1024 * 1024) return false;
                    length = (int)size;
                    // The buffer can be longer than this file, so length, not file.Length, bounds
                    // everything below.
                    if (file.Length < length) file = new byte[length];
                    int read = 0;
                    while (read < length)
                    {
                        int got = stream.Read(file, read, length - read);
                        if (got <= 0) return false;
                        read += got;
                    }
                }

                var magic = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
                // The standard 8-byte PNG signature.
                for (int i = 0; i < 8; i++) if (file[i] != magic[i]) return false;

                int width = 0, height = 0, bpp = 0;
                int packedUsed = 0;
                int at = 8;
                bool sawHeader = false;
                // Each chunk is 4 bytes of length, 4 of type, its data and a 4-byte CRC, which is
                // not checked: 12 plus the length.
                while (at + 12 <= length)
                {
                    int size = Big(file, at);
                    if (size < 0 || at + 12 + size > length) return false;
                    int kind = Big(file, at + 4);
                    int start = at + 8;
                    // The header holds width, height, bit depth at 8, colour type at 9 (6 is RGBA,
                    // 2 is RGB) and interlace at 12.
                    if (kind == 0x49484452) // IHDR
                    {
                        width = Big(file, start); height = Big(file, start + 4);
                        byte depth = file[start + 8], color = file[start + 9], interlace = file[start + 12];
                        if (depth != 8 || interlace != 0 || (color != 6 && color != 2)) return false;
                        // The 8192 cap keeps the raw buffer size below, at most 8192 times 32769
                        // bytes, within an int.
                        if (width < 1 || height < 1 || width > 8192 || height > 8192) return false;
                        bpp = color == 6 ? 4 : 3;
                        sawHeader = true;
                    }
                    else if (kind == 0x49444154) // IDAT
                    {
                        // IDAT chunks are joined in order into one compressed stream; the buffer
                        // at least doubles when it grows.
                        if (packed.Length < packedUsed + size)
                        {
                            var bigger = new byte[Math.Max(packedUsed + size, packed.Length * 2)];
                            Buffer.BlockCopy(packed, 0, bigger, 0, packedUsed);
                            packed = bigger;
                        }
                        Buffer.BlockCopy(file, start, packed, packedUsed, size);
                        packedUsed += size;
                    }
                    else if (kind == 0x49454E44) break;
                    at += 12 + size;
                }
                // At least three bytes are needed, since two of them are the zlib header skipped
                // below.
                if (!sawHeader || packedUsed < 3) return false;

                int stride = width * bpp;
                // Each row starts with a filter byte: 100 RGBA pixels give a stride of 400 and 401
                // bytes a row.
                int need = height * (stride + 1);
                if (raw.Length < need) raw = new byte[need];

                // PNG's compressed data is a DEFLATE stream behind two bytes of header.
                using (var source = new MemoryStream(packed, 2, packedUsed - 2, false))
                using (var inflate = new DeflateStream(source, CompressionMode.Decompress))
                {
                    // Exactly need bytes are read, so the zlib checksum after the data is never
                    // read or checked.
                    int done = 0;
                    while (done < need)
                    {
                        int got = inflate.Read(raw, done, need - done);
                        // Data that ends early refuses the file.
                        if (got <= 0) return false;
                        done += got;
                    }
                }

                if (!Unfilter(raw, width, height, bpp)) return false;
                pixels = Shrink(raw, width, height, bpp, side, out luminance);
                return true;
            }

            /// <summary>
            /// Undoes PNG's row filters in place, top row first and left to right, because each
            /// filter adds bytes already restored to the left and above.
            /// </summary>
            private static bool Unfilter(byte[] b, int width, int height, int bpp)
            {
                int stride = width * bpp;
                for (int y = 0; y < height; y++)
                {
                    int row = y * (stride + 1), start = row + 1, above = start - (stride + 1);
                    byte kind = b[row];
                    for (int i = 0; i < stride; i++)
                    {
                        // Left means the same channel one pixel back, bpp bytes; off the edge it
                        // counts as 0, as does the row above on the first row.
                        int left = i >= bpp ? b[start + i - bpp] : 0;
                        int up = y > 0 ? b[above + i] : 0;
                        int upleft = y > 0 && i >= bpp ? b[above + i - bpp] : 0;
                        int add;
                        switch (kind)
                        {
                            case 0: add = 0; break;
                            case 1: add = left; break;
                            case 2: add = up; break;
                            // The average rounds down, as PNG's Average filter does.
                            case 3: add = (left + up) / 2; break;
                            case 4:
                                int p = left + up - upleft;
                                int da = Math.Abs(p - left), db = Math.Abs(p - up), dc = Math.Abs(p - upleft);
                                // The Paeth choice, preferring left, then up, then upper-left when
                                // distances tie.
                                add = da <= db && da <= dc ? left : (db <= dc ? up : upleft);
                                break;
                            default: return false;
                        }
                        // The byte cast wraps the sum modulo 256, which PNG's filters rely on.
                        b[start + i] = (byte)(b[start + i] + add);
                    }
                }
                return true;
            }

            /// <summary>
            /// Box-averages each block of source pixels into one output pixel, weighting colours by
            /// alpha so transparent pixels don't darken the edges.
            /// </summary>
            private static Color32[] Shrink(byte[] b, int width, int height, int bpp, int side, out float luminance)
            {
                int stride = width * bpp;
                var result = new Color32[side * side];
                double sumR = 0, sumG = 0, sumA = 0, sumB = 0;
                for (int y = 0; y < side; y++)
                {
                    // Blocks come from integer division: width 300 to side 64 gives columns 0 to
                    // 4, then 4 to 9, so blocks are 4 or 5 wide; width 32 to side 64 gives
                    // one-pixel blocks, each used twice.
                    int y0 = y * height / side, y1 = Math.Max(y0 + 1, (y + 1) * height / side);
                    for (int x = 0; x < side; x++)
                    {
                        int x0 = x * width / side, x1 = Math.Max(x0 + 1, (x + 1) * width / side);
                        double r = 0, g = 0, bl = 0, alpha = 0; int count = 0;
                        for (int yy = y0; yy < y1 && yy < height; yy++)
                        {
                            // The + 1 skips the filter byte at the start of each row.
                            int point = yy * (stride + 1) + 1;
                            for (int xx = x0; xx < x1 && xx < width; xx++)
                            {
                                int p = point + xx * bpp;
                                double a = bpp == 4 ? b[p + 3] / 255.0 : 1.0;
                                r += b[p] * a; g += b[p + 1] * a; bl += b[p + 2] * a; alpha += a; count++;
                            }
                        }
                        sumR += r; sumG += g; sumB += bl; sumA += alpha;
                        byte outA = (byte)Math.Round(count > 0 ? alpha / count * 255.0 : 0.0);
                        // Dividing by the summed alpha undoes the weighting; a fully transparent
                        // block comes out black with alpha 0.
                        byte outR = alpha > 0 ? (byte)Math.Round(r / alpha) : (byte)0;
                        byte outG = alpha > 0 ? (byte)Math.Round(g / alpha) : (byte)0;
                        byte outB = alpha > 0 ? (byte)Math.Round(bl / alpha) : (byte)0;
                        // Rows are written bottom-up, since PNG stores the top row first and
                        // Texture2D's first row is its bottom.
                        result[(side - 1 - y) * side + x] = new Color32(outR, outG, outB, outA);
                    }
                }
                // Luminance is that of the alpha-weighted mean colour of the whole picture; a
                // fully transparent one gets -1, the same as unknown.
                luminance = sumA > 0 ? Drawings.Luminance(sumR / sumA / 255.0, sumG / sumA / 255.0, sumB / sumA / 255.0) : -1f;
                return result;
            }
        }
    }
}
