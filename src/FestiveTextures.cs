/*
 * Turns game textures and icon sprites into knitted festive versions. It reads their pixels back
 * from the GPU, recolours each pixel from a stitch pattern and uploads the result as a new texture
 * or sprite. KnitTexture and KnitIcon both copy source pixels into a Color32 array and hand it to
 * Knit. Knit picks a pattern colour per pixel from its stitch cell or mesh region, then multiplies
 * it by a shade taken from the original brightness. RecolorTexture and RecolorIcon instead swap
 * strongly red pixels for a target colour while keeping relative brightness. Finished textures are
 * kept in TextureCache, and atlas pixels are shared through AtlasCache until ReleaseAtlasCache
 * clears it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UglyYuleSweaters
{
    internal static class FestiveTextures
    {
        /// <summary>
        /// The GPU readback in ReadPixels needs a graphics device, which the Null device type (as
        /// in headless runs) does not provide.
        /// </summary>
        internal static bool CanRender => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>
        /// Entries are never removed here; a destroyed texture compares equal to null in Unity, so
        /// the lookups below rebuild it instead of returning it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Whole-atlas pixel copies keyed by atlas instance id, so cutting many icons from one
        /// atlas reads it back only once.
        /// </summary>
        private static readonly Dictionary<int, Color32[]> AtlasCache = new Dictionary<int, Color32[]>();

        private static Color32[] ReadPixels(Texture src) => ReadPixels(src, src.width, src.height);

        /// <summary>
        /// Copies any texture, readable or not, into CPU memory by blitting it to a temporary
        /// ARGB32 render texture of size w by h (scaling if that differs from the source). It then
        /// reads that into a throwaway Texture2D and returns its pixels bottom row first.
        /// </summary>
        private static Color32[] ReadPixels(Texture src, int w, int h)
        {
            var tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // The active render target is saved and restored so the readback does not disturb
            // whatever was bound before.
            var prev = RenderTexture.active;
            Graphics.Blit(src, tmp);
            RenderTexture.active = tmp;
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            var pixels = copy.GetPixels32();
            // The staging texture is only needed for GetPixels32 and is destroyed so repeated
            // calls do not leave textures behind.
            Object.Destroy(copy);
            return pixels;
        }

        private static int StitchSize(int textureWidth, int stitchesAcross)
        {
            // Splits the width into stitchesAcross cells scaled by the PatternScale percentage;
            // e.g. width 1024, 64 stitches and scale 100 give 16 pixels per stitch, and scale 50
            // gives 8.
            int stitch = Mathf.RoundToInt(textureWidth / (float)stitchesAcross * (Plugin.PatternScale.Value / 100f));
            // At least two pixels, so the divisions by stitch in Knit never see zero.
            return Mathf.Max(2, stitch);
        }

        /// <summary>
        /// Rewrites px in place. Each pixel's stitch cell comes from pixel position divided by
        /// stitch (plus offI, offJ), or from the map's PU/PV when those are defined. Its colour
        /// comes from its region byte or the pattern, and its brightness from source luminance
        /// relative to the mean, clamped between minShade and 1.25 and blended in by shadeStrength.
        /// </summary>
        private static void Knit(Color32[] px, int w, int h, FestivePattern pattern, int stitch,
            float minShade, float shadeStrength, MeshMap map = null, bool broadShade = false,
            int offI = 0, int offJ = 0)
        {
            // The mean luminance counts opaque pixels only. Any pixel under half alpha marks the
            // texture as masked, which later lets near-transparent pixels be skipped untouched.
            bool hasMask = false;
            double lumSum = 0;
            int lumCount = 0;
            for (int i = 0; i < px.Length; i++)
            {
                if (px[i].a < 128) { hasMask = true; continue; }
                lumSum += Lum(px[i]);
                lumCount++;
            }
            // With no opaque pixels the mean defaults to 0.5, and the 0.02 floor keeps the shade
            // ratio from blowing up on very dark textures.
            float meanLum = lumCount > 0 ? (float)(lumSum / lumCount) : 0.5f;
            if (meanLum < 0.02f) meanLum = 0.02f;

            byte[] regions = map != null ? map.Regions : null;
            float[] mapU = map != null ? map.PU : null;
            float[] mapV = map != null ? map.PV : null;
            bool flip = Plugin.FlipPatternVertically.Value;
            bool knitted = FestivePatterns.IsKnitted(pattern);
            bool grid = Plugin.DebugUvGrid.Value;

            // For the Santa coat with fur-from-base on, base pixels brighter than 1.45 times the
            // mean become fur; e.g. mean 0.4 puts the cut at 0.58.
            bool furTrim = pattern == FestivePattern.SantaCoat && Plugin.SantaFurFromBase.Value;
            float furCut = meanLum * 1.45f;
            float inv = 1f / stitch;
            var broad = broadShade ? BroadLum(px, w, h, meanLum) : null;

            // The table range starts with the cells that plain pixel division can reach and is
            // widened to every cell the mesh coordinates map to, so CellColor usually hits the
            // table.
            int iMin = offI, iMax = (w - 1) / stitch + offI;
            int jMin = offJ, jMax = (h - 1) / stitch + offJ;
            if (mapU != null)
            {
                for (int i = 0; i < mapU.Length; i++)
                {
                    float u = mapU[i];
                    if (float.IsNaN(u)) continue;
                    // U is shifted by half a cell, the same as in the per-pixel lookup below, so
                    // both give the same cell index.
                    int cu = Mathf.FloorToInt(u + 0.5f), cv = Mathf.FloorToInt(mapV[i]);
                    if (cu < iMin) iMin = cu; if (cu > iMax) iMax = cu;
                    if (cv < jMin) jMin = cv; if (cv > jMax) jMax = cv;
                }
            }
            int tw = iMax - iMin + 1, th = jMax - jMin + 1;
            Color[] table = null;
            // The stitch colour table is only precomputed when it stays within four million cells;
            // otherwise CellColor falls back to computing each stitch directly.
            if ((long)tw * th <= 4_000_000L)
            {
                table = new Color[tw * th];
                for (int j = 0; j < th; j++)
                    for (int i = 0; i < tw; i++)
                        table[j * tw + i] = FestivePatterns.Stitch(pattern, i + iMin, j + jMin);
            }
            // The unsigned comparisons fold the below-range and above-range checks into one; cells
            // outside the table are computed on demand.
            Color CellColor(int ci, int cj) => table != null && (uint)(ci - iMin) < (uint)tw && (uint)(cj - jMin) < (uint)th
                ? table[(cj - jMin) * tw + (ci - iMin)]
                : FestivePatterns.Stitch(pattern, ci, cj);

            // Rows run in parallel, and each iteration writes only pixels of its own row.
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                // The pixel array stores the bottom row first, so unless FlipPatternVertically is
                // on, row counts from the top of the image; pattern cells and the debug grid use
                // this row.
                int row = flip ? y : h - 1 - y;
                int stitchRow = row / stitch;
                // fx and fy are the 0..1 position inside the stitch, which KnitShade uses to shape
                // each stitch.
                float fy = (row % stitch) * inv;
                for (int x = 0; x < w; x++)
                {
                    int pi = y * w + x;
                    var p = px[pi];

                    byte reg = regions != null ? regions[pi] : (byte)0;
                    // Fill and sleeve regions are forced opaque, and ribbing only where nearly
                    // transparent, so the mask test below does not skip them.
                    if (reg == (byte)Region.Fill || reg == (byte)Region.Sleeve || (reg == (byte)Region.Rib && p.a < 8))
                        p.a = 255;
                    // Only masked textures skip near-transparent pixels; a fully opaque texture is
                    // knitted everywhere.
                    if (hasMask && p.a < 8) continue;

                    int cellI = x / stitch + offI;
                    float fx = (x % stitch) * inv;
                    int cellJ = stitchRow + offJ;
                    float localFY = fy;
                    // NaN marks pixels the map did not cover, and these keep the plain division
                    // cell.
                    if (mapU != null && !float.IsNaN(mapU[pi]))
                    {
                        float su = mapU[pi] + 0.5f;
                        cellI = Mathf.FloorToInt(su); fx = su - cellI;
                        cellJ = Mathf.FloorToInt(mapV[pi]); localFY = mapV[pi] - cellJ;
                    }

                    // The debug grid replaces the colour outright and skips shading, keeping
                    // alpha.
                    if (grid) { px[pi] = GridPixel(x, row, w, h, p.a); continue; }

                    Color pc;
                    if (reg == (byte)Region.Hidden)
                    {
                        // Hidden pixels keep their colour but become fully transparent.
                        px[pi] = new Color32(p.r, p.g, p.b, 0);
                        continue;
                    }
                    // Ribbing colour depends only on the stitch column and sleeve colour only on
                    // the row, which gives stripes; other region bytes above Base get their own
                    // region colour.
                    if (reg == (byte)Region.Rib)
                    {
                        pc = FestivePatterns.RibColor(pattern, cellI);
                    }
                    else if (reg == (byte)Region.Fill)
                    {
                        pc = CellColor(cellI, cellJ);
                    }
                    else if (reg == (byte)Region.Sleeve)
                    {
                        pc = FestivePatterns.SleeveColor(pattern, cellJ);
                    }
                    else if (reg > (byte)Region.Base)
                    {
                        pc = FestivePatterns.RegionColor((Region)reg, cellI, cellJ);
                    }
                    else
                    {
                        pc = furTrim && Lum(p) > furCut
                            ? FestivePatterns.Fur
                            : CellColor(cellI, cellJ);
                    }

                    // Broad shade is a smoothed per-area ratio, so pattern colours keep
                    // large-scale lighting without copying fine source detail; otherwise the
                    // pixel's own ratio is used.
                    float shade = broad != null ? broad[pi] : Lum(p) / meanLum;
                    // Example: shade 0.3, minShade 0.5 and strength 0.8 give Lerp(1, 0.5, 0.8) =
                    // 0.6, which knitted patterns then multiply by the stitch shade.
                    float mul = Mathf.Lerp(1f, Mathf.Clamp(shade, minShade, 1.25f), shadeStrength)
                              * (knitted ? FestivePatterns.KnitShade(fx, localFY) : 1f);
                    // Channels are clamped because mul can exceed one, and alpha stays as it is
                    // after the region opacity override.
                    px[pi] = new Color32((byte)Mathf.Clamp(pc.r * mul * 255f, 0, 255),
                                         (byte)Mathf.Clamp(pc.g * mul * 255f, 0, 255),
                                         (byte)Mathf.Clamp(pc.b * mul * 255f, 0, 255), p.a);
                }
            });
        }

        /// <summary>
        /// Builds a smooth luminance-ratio map. The image is split into about 48 by 48 blocks, and
        /// each block's mean opaque luminance is divided by meanLum. Each pixel then bilinearly
        /// blends the four nearest block centres.
        /// </summary>
        private static float[] BroadLum(Color32[] px, int w, int h, float meanLum)
        {
            const int divisor = 48;
            // Blocks are at least one pixel; e.g. width 1000 gives 20-pixel blocks and
            // ceil(1000/20) = 50 columns, so the grid can exceed 48.
            int cw = Mathf.Max(1, w / divisor);
            int ch = Mathf.Max(1, h / divisor);
            int gw = (w + cw - 1) / cw;
            int gh = (h + ch - 1) / ch;
            var sum = new float[gw * gh];
            var cnt = new int[gw * gh];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    if (c.a < 128) continue;
                    int gi = (y / ch) * gw + x / cw;
                    sum[gi] += Lum(c);
                    cnt[gi]++;
                }
            }
            var cell = new float[gw * gh];
            for (int i = 0; i < cell.Length; i++)
                cell[i] = cnt[i] > 0 ? sum[i] / cnt[i] / meanLum : 1f;

            var outv = new float[w * h];
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                // Pixel centres map to block-centre coordinates and are clamped, so pixels past
                // the outer centres take the edge value instead of extrapolating.
                float gy = Mathf.Clamp((y + 0.5f) / ch - 0.5f, 0f, gh - 1f);
                int y0 = (int)gy, y1 = Mathf.Min(gh - 1, y0 + 1);
                float ty = gy - y0;
                for (int x = 0; x < w; x++)
                {
                    float gx = Mathf.Clamp((x + 0.5f) / cw - 0.5f, 0f, gw - 1f);
                    int x0 = (int)gx, x1 = Mathf.Min(gw - 1, x0 + 1);
                    float tx = gx - x0;
                    float top = Mathf.Lerp(cell[y0 * gw + x0], cell[y0 * gw + x1], tx);
                    float bot = Mathf.Lerp(cell[y1 * gw + x0], cell[y1 * gw + x1], tx);
                    outv[y * w + x] = Mathf.Lerp(top, bot, ty);
                }
            });
            return outv;
        }

        /// <summary>
        /// Each glyph is five rows of three bits, top row first, with the highest bit as the
        /// leftmost column. It holds every character a grid label can contain: letters A to P and
        /// the digits of 1 to 16.
        /// </summary>
        private static readonly Dictionary<char, int[]> Font = new Dictionary<char, int[]>
        {
            ['0'] = new[] { 7, 5, 5, 5, 7 }, ['1'] = new[] { 2, 6, 2, 2, 7 },
            ['2'] = new[] { 7, 1, 7, 4, 7 }, ['3'] = new[] { 7, 1, 7, 1, 7 },
            ['4'] = new[] { 5, 5, 7, 1, 1 }, ['5'] = new[] { 7, 4, 7, 1, 7 },
            ['6'] = new[] { 7, 4, 7, 5, 7 }, ['7'] = new[] { 7, 1, 1, 1, 1 },
            ['8'] = new[] { 7, 5, 7, 5, 7 }, ['9'] = new[] { 7, 5, 7, 1, 7 },
            ['A'] = new[] { 2, 5, 7, 5, 5 }, ['B'] = new[] { 6, 5, 6, 5, 6 },
            ['C'] = new[] { 7, 4, 4, 4, 7 }, ['D'] = new[] { 6, 5, 5, 5, 6 },
            ['E'] = new[] { 7, 4, 6, 4, 7 }, ['F'] = new[] { 7, 4, 6, 4, 4 },
            ['G'] = new[] { 7, 4, 5, 5, 7 }, ['H'] = new[] { 5, 5, 7, 5, 5 },
            ['I'] = new[] { 7, 2, 2, 2, 7 }, ['J'] = new[] { 1, 1, 1, 5, 7 },
            ['K'] = new[] { 5, 5, 6, 5, 5 }, ['L'] = new[] { 4, 4, 4, 4, 7 },
            ['M'] = new[] { 5, 7, 7, 5, 5 }, ['N'] = new[] { 6, 5, 5, 5, 5 },
            ['O'] = new[] { 7, 5, 5, 5, 7 }, ['P'] = new[] { 7, 5, 7, 4, 4 },
        };

        /// <summary>
        /// Debug cell fills are chosen by (gx + gy * 2) modulo six, so cells next to each other
        /// across or down never share a colour.
        /// </summary>
        private static readonly Color32[] GridColors =
        {
            new Color32(0xE6, 0x3C, 0x3C, 0xFF), new Color32(0x3C, 0xAA, 0x46, 0xFF),
            new Color32(0x3C, 0x6E, 0xE6, 0xFF), new Color32(0xF0, 0xC8, 0x28, 0xFF),
            new Color32(0xC8, 0x50, 0xDC, 0xFF), new Color32(0x28, 0xC8, 0xD2, 0xFF),
        };

        private const int GridCells = 16;
        /// <summary>
        /// Draws a 16 by 16 labelled grid. Each cell has a 2-pixel black border at its top and left
        /// and a coloured fill. A centred label of column letter and row number is drawn in white
        /// with a black outline.
        /// </summary>
        private static Color32 GridPixel(int x, int rowFromTop, int w, int h, byte alpha)
        {
            int cw = Mathf.Max(1, w / GridCells), ch = Mathf.Max(1, h / GridCells);
            // The Min keeps leftover pixels inside the last cell when the size is not a multiple
            // of 16.
            int gx = Mathf.Min(GridCells - 1, x / cw), gy = Mathf.Min(GridCells - 1, rowFromTop / ch);
            int px = x - gx * cw, py = rowFromTop - gy * ch;
            if (px < 2 || py < 2) return new Color32(0, 0, 0, alpha);
            string label = "ABCDEFGHIJKLMNOP"[gx].ToString() + (gy + 1);
            // Glyphs scale with cell width; e.g. a 1024-wide texture has 64-pixel cells, scale 4
            // and a 16-pixel glyph pitch, so a three-character label is 3 * 16 - 4 = 44 pixels
            // wide and 20 tall.
            int scale = Mathf.Max(1, cw / GridCells);
            int glyphW = 4 * scale, thick = scale, labelW = label.Length * glyphW - thick, labelH = 5 * scale;
            int x0 = (cw - labelW) / 2, y0 = (ch - labelH) / 2;
            int lx = px - x0, ly = py - y0;
            // A band thick pixels wide around the label stays black as its outline.
            if (lx >= -thick && ly >= -thick && lx < labelW + thick && ly < labelH + thick)
            {
                if (lx >= 0 && ly >= 0 && lx < labelW && ly < labelH)
                {
                    // Each glyph slot is four columns wide, and the fourth column (sx of 3) is the
                    // gap between glyphs.
                    int glyph = lx / glyphW, sx = lx % glyphW / scale, sy = ly / scale;
                    if (sx < 3 && Font.TryGetValue(label[glyph], out var rows) && ((rows[sy] >> (2 - sx)) & 1) == 1)
                        return new Color32(255, 255, 255, alpha);
                }
                return new Color32(0, 0, 0, alpha);
            }
            var c = GridColors[(gx + gy * 2) % GridColors.Length];
            return new Color32(c.r, c.g, c.b, alpha);
        }

        /// <summary>
        /// Rec. 601 luma weights, giving a value from 0 to 1.
        /// </summary>
        private static float Lum(Color32 c) => (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;

        /// <summary>
        /// Returns a knitted copy of src, reusing the cached texture when the key matches. With a
        /// region mesh the source is read back larger, then optionally tiled. A region map is
        /// built, and Knit runs with broad shading and a 0.5 shade floor. The result is mipmapped
        /// and, when large enough, compressed.
        /// </summary>
        internal static Texture2D KnitTexture(Texture src, FestivePattern pattern, int stitchesAcross,
            float shadeStrength, SkinnedMeshRenderer regionMesh = null,
            Garment garment = Garment.SantaBelt, string label = null,
            bool tileX2 = false, bool tileY2 = false, bool chestMotifs = true)
        {
            if (src == null) return null;

            // The cache key includes every input read here that changes the result, including the
            // look and debug-grid settings and the mesh identity, so toggling them produces a new
            // texture rather than a stale one.
            string key = $"{src.GetInstanceID()}_{tileX2}_{tileY2}_{chestMotifs}_{pattern}_{stitchesAcross}_{shadeStrength:F2}_{Plugin.DebugUvGrid.Value}_{(regionMesh != null && regionMesh.sharedMesh != null ? regionMesh.sharedMesh.GetInstanceID() : 0)}_{garment}"
                       + $"_{Plugin.FlipPatternVertically.Value}_{Plugin.PatternScale.Value}_{Plugin.SantaFurFromBase.Value}_{Plugin.TextureSize.Value}";
            if (TextureCache.TryGetValue(key, out var cached) && cached != null) return cached;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            int texW = src.width, texH = src.height;
            // The size doubles while twice the tiled size still fits TextureSize. E.g. a 512
            // source with TextureSize 2048 is read at 2048, but with tileX2 it stops at 1024 and
            // tiles to 2048 wide.
            if (regionMesh != null && Mathf.Max(texW, texH) > 64)
            {
                int texMax = Plugin.TextureSize.Value;
                while (Mathf.Max(tileX2 ? texW * 2 : texW, tileY2 ? texH * 2 : texH) * 2 <= texMax)
                { texW *= 2; texH *= 2; }
            }
            var pixels = ReadPixels(src, texW, texH);
            // Each row is repeated mx times across and the whole image my times down, so the
            // pattern grid runs continuously over the copies.
            if (tileX2 || tileY2)
            {
                int mx = tileX2 ? 2 : 1, my = tileY2 ? 2 : 1;
                var tiled = new Color32[texW * mx * texH * my];
                for (int ty = 0; ty < my; ty++)
                    for (int yy = 0; yy < texH; yy++)
                        for (int tx = 0; tx < mx; tx++)
                            System.Array.Copy(pixels, yy * texW, tiled, (ty * texH + yy) * texW * mx + tx * texW, texW);
                pixels = tiled;
                texW *= mx; texH *= my;
            }

            MeshMap map = null;
            // In debug-grid mode no region map is built, so the grid shows the plain pixel layout;
            // a failed build is logged and knitting goes on without regions.
            if (regionMesh != null && !Plugin.DebugUvGrid.Value)
            {
                try { map = MeshRegions.Build(regionMesh, garment, texW, texH, label ?? pattern.ToString()); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Region map failed for {label}: {e.Message}"); }
            }

            // ChestMotifs is a static setting read while knitting; it is off for leg garments or
            // when not requested, and reset to true afterwards even if Knit throws.
            bool chest = chestMotifs && garment != Garment.SantaLegs && garment != Garment.BeachLegs;
            FestivePatterns.ChestMotifs = chest;
            try { Knit(pixels, texW, texH, pattern, StitchSize(texW, stitchesAcross), 0.5f, shadeStrength, map, broadShade: true); }
            finally { FestivePatterns.ChestMotifs = true; }

            var tex = new Texture2D(texW, texH, TextureFormat.RGBA32, true)
            {
                name = $"YD_UglyYule_{pattern}_{texW}x{texH}",
                wrapMode = src.wrapMode,
                filterMode = src.filterMode,
                anisoLevel = src.anisoLevel,
            };
            tex.SetPixels32(pixels);
            // Mipmaps are made before compression, which is only tried at 1024 wide or more with
            // both sides multiples of four; the final Apply drops the CPU-side copy.
            tex.Apply(true, false);
            if (texW >= 1024 && texW % 4 == 0 && texH % 4 == 0 && SystemInfo.SupportsTextureFormat(TextureFormat.DXT5))
                tex.Compress(false);
            tex.Apply(false, true);

            if (regionMesh != null)
                Plugin.Log.LogInfo($"{label}: knitted at {texW}x{texH} (source {src.width}x{src.height}), {tex.format} in {sw.ElapsedMilliseconds} ms");

            TextureCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Knits the region of the atlas covered by the icon into a new standalone sprite with a
        /// centred pivot and the same pixels per unit. Shading uses a 0.2 floor and at least 0.7
        /// strength.
        /// </summary>
        internal static Sprite KnitIcon(Sprite icon, FestivePattern pattern, float shadeStrength,
            float keepTop = 1f)
        {
            if (icon == null || icon.texture == null) return icon;

            var atlas = icon.texture;
            int id = atlas.GetInstanceID();
            if (!AtlasCache.TryGetValue(id, out var atlasPixels))
            {
                atlasPixels = ReadPixels(atlas);
                AtlasCache[id] = atlasPixels;
            }

            var rect = icon.textureRect;
            int x = Mathf.RoundToInt(rect.x), y = Mathf.RoundToInt(rect.y);
            int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
            var pixels = new Color32[w * h];
            // The rect is cut out row by row from the atlas's bottom-first pixel array.
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                    pixels[yy * w + xx] = atlasPixels[(y + yy) * atlas.width + x + xx];

            // Stitches are about a twenty-second of the icon width; e.g. a 128-pixel icon gets
            // stitch 6, w / stitch = 21, so offI is -10 and the pattern is centred horizontally.
            int stitch = Mathf.Max(2, Mathf.RoundToInt(w / 22f));
            Knit(pixels, w, h, pattern, stitch, minShade: 0.2f,
                shadeStrength: Mathf.Max(0.7f, shadeStrength),
                offI: -(w / stitch) / 2, offJ: 7);
            if (keepTop < 1f) CropBelow(pixels, w, h, keepTop);

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = $"YD_UglyYule_{pattern}_icon",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
            sprite.name = tex.name;
            return sprite;
        }

        /// <summary>
        /// Finds the first and last rows, counted from the top, with a pixel whose alpha is above
        /// 16. It clears everything from the keepTop fraction of that span downward and darkens the
        /// two rows just above the cut to 60 percent. E.g. visible rows 10 to 90 with keepTop 0.5
        /// clear row 50 onward and darken rows 48 and 49.
        /// </summary>
        private static void CropBelow(Color32[] px, int w, int h, float keepTop)
        {
            int bottomRow = -1, topRow = 0;
            for (int row = 0; row < h; row++)
            {
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 16) { if (bottomRow < 0) bottomRow = row; topRow = row; break; }
            }
            // A fully transparent icon is left unchanged.
            if (bottomRow < 0) return;
            int cut = bottomRow + Mathf.RoundToInt((topRow - bottomRow) * keepTop);
            for (int row = cut; row < h; row++)
            {
                int y = h - 1 - row;
                for (int x = 0; x < w; x++) px[y * w + x].a = 0;
            }
            for (int row = Mathf.Max(bottomRow, cut - 2); row < cut; row++)
            {
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    px[y * w + x] = new Color32((byte)(c.r * 0.6f), (byte)(c.g * 0.6f), (byte)(c.b * 0.6f), c.a);
                }
            }
        }

        /// <summary>
        /// Replaces each red pixel with target scaled by its luminance relative to the red pixels'
        /// mean, clamped to 0.55 to 1.25 so shading survives; alpha is kept, and without red pixels
        /// nothing changes.
        /// </summary>
        private static void RecolorReds(Color32[] px, Color target)
        {
            double sum = 0; int n = 0;
            for (int i = 0; i < px.Length; i++)
                if (IsRed(px[i])) { sum += Lum(px[i]); n++; }
            if (n == 0) return;
            float meanLum = Mathf.Max(0.02f, (float)(sum / n));
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                if (!IsRed(c)) continue;
                float g = Mathf.Clamp(Lum(c) / meanLum, 0.55f, 1.25f);
                px[i] = new Color32((byte)Mathf.Clamp(target.r * g * 255f, 0, 255),
                                    (byte)Mathf.Clamp(target.g * g * 255f, 0, 255),
                                    (byte)Mathf.Clamp(target.b * g * 255f, 0, 255), c.a);
            }
        }

        /// <summary>
        /// E.g. (200, 100, 90) counts as red, while (200, 150, 90) does not because 1.5 times 150
        /// exceeds 200.
        /// </summary>
        private static bool IsRed(Color32 c) => c.r > 40 && c.r > c.g * 1.5f && c.r > c.b * 1.5f;

        /// <summary>
        /// Cached like KnitTexture under a red_ prefix; the copy keeps the source size, wrap,
        /// filter and aniso settings, gets mipmaps and drops its CPU-side copy.
        /// </summary>
        internal static Texture2D RecolorTexture(Texture src, Color target, string name)
        {
            if (src == null) return null;
            string key = $"red_{src.GetInstanceID()}_{target}";
            if (TextureCache.TryGetValue(key, out var cached) && cached != null) return cached;
            var pixels = ReadPixels(src);
            RecolorReds(pixels, target);
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
            {
                name = name, wrapMode = src.wrapMode, filterMode = src.filterMode, anisoLevel = src.anisoLevel,
            };
            tex.SetPixels32(pixels);
            tex.Apply(true, true);
            TextureCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Cuts the icon from its atlas as KnitIcon does but recolours instead of knitting; the
        /// texture name is the same whatever icon is passed.
        /// </summary>
        internal static Sprite RecolorIcon(Sprite icon, Color target)
        {
            if (icon == null || icon.texture == null) return icon;
            var atlas = icon.texture;
            int id = atlas.GetInstanceID();
            if (!AtlasCache.TryGetValue(id, out var atlasPixels))
            {
                atlasPixels = ReadPixels(atlas);
                AtlasCache[id] = atlasPixels;
            }
            var rect = icon.textureRect;
            int x = Mathf.RoundToInt(rect.x), y = Mathf.RoundToInt(rect.y);
            int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
            var pixels = new Color32[w * h];
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                    pixels[yy * w + xx] = atlasPixels[(y + yy) * atlas.width + x + xx];
            RecolorReds(pixels, target);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "YD_UglyYule_SantaHat_icon",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
            sprite.name = tex.name;
            return sprite;
        }

        /// <summary>
        /// Frees the atlas pixel copies; later icon calls read the atlases back from the GPU again.
        /// </summary>
        internal static void ReleaseAtlasCache() => AtlasCache.Clear();
    }
}
