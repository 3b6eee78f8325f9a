/*
 * Checks the look of the festive items, mostly through a Host built from config text, with or
 * without a graphics device. When it has one, knitted chart textures must replace the base body
 * paint, mesh textures and icons. The chart colours, the stitch scale, the flip, caching and the
 * debug grid are checked directly on FestivePatterns and FestiveTextures. Without a graphics
 * device the stats and set text must still apply while every material and icon stays the base
 * item's own object.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UglyYuleSweaters.Tests
{
    public class LookTests
    {
        /// <summary>
        /// Builds a size-by-size RGBA32 texture with no mipmaps, filled with one colour. Apply
        /// pushes the pixels into the texture so they can be read back.
        /// </summary>
        private static Texture2D Plain(int size, Color32 colour)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels32(Enumerable.Repeat(colour, size * size).ToArray());
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Counts the rows inside the icon's rect that hold at least one pixel with alpha above 16.
        /// Pixels are read row-major with row 0 at the bottom, so the index is y times the full
        /// texture width plus x.
        /// </summary>
        private static int VisibleRows(Sprite icon)
        {
            var px = Host.Pixels(icon.texture);
            var r = icon.textureRect;
            return Enumerable.Range((int)r.y, (int)r.height).Count(y => Enumerable.Range((int)r.x, (int)r.width).Any(x => px[y * icon.texture.width + x].a > 16));
        }

        [Fact]
        public void WakingObjectDB_KnitsTheChartIntoBodyPaintMeshesAndIcons()
        {
            // Hide Parts = brim must hide the hat brims checked at the end of the test.
            using var host = new Host("Hide Parts = brim\n", graphics: true);
            // Items with no pattern get no knitted textures, so they are left out.
            foreach (var def in FestiveItems.All.Where(d => d.Pattern != FestivePattern.None))
            {
                var shared = host.Data(def.PrefabName).m_shared;
                Assert.StartsWith($"YD_UglyYule_{def.Pattern}_icon", shared.m_icons[0].name);
                // Every skinned mesh except the added knit sleeves must show a knitted _MainTex.
                foreach (var r in host.Item(def.PrefabName).GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name != "YD_KnitSleeves"))
                    Assert.StartsWith($"YD_UglyYule_{def.Pattern}_", r.sharedMaterial.GetTexture("_MainTex").name);
                // Chest items paint _ChestTex and leg items paint _LegsTex. An item is checked
                // here only when it has an armour material.
                if (shared.m_armorMaterial != null)
                    Assert.StartsWith($"YD_UglyYule_{def.Pattern}_", shared.m_armorMaterial.GetTexture(def.Slot == Slot.Chest ? "_ChestTex" : "_LegsTex").name);
            }

            // The Tannenbaum chart's green ground now covers the leather's brown body paint.
            bool green(Color32 c) => c.g > c.r && c.g > c.b;
            // Only opaque pixels count, so transparent gaps in the body paint cannot skew the
            // green share.
            var leather = Host.Pixels(host.Data("ArmorLeatherChest").m_shared.m_armorMaterial.GetTexture("_ChestTex")).Where(c => c.a == 255).ToList();
            var knitted = Host.Pixels(host.Data("YD_UglySweaterTannenbaum").m_shared.m_armorMaterial.GetTexture("_ChestTex")).Where(c => c.a == 255).ToList();
            Assert.DoesNotContain(leather, green);
            // More than a third of the knitted pixels must be green, which rules out a light tint
            // over the brown.
            Assert.True(knitted.Count(green) > knitted.Count / 3);

            // Remove Glow clears the fur coat's emission; Hide Parts hides the hats' brims.
            var coat = host.Item("YD_SantaCoat").GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMaterial;
            // Control: the vanilla Fenring chest still has _EMISSION on, so the coat's lack of
            // glow comes from Remove Glow.
            Assert.True(host.Item("ArmorFenringChest").GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMaterial.IsKeywordEnabled("_EMISSION"));
            Assert.False(coat.IsKeywordEnabled("_EMISSION"));
            Assert.Null(coat.GetTexture("_EmissionMap"));
            // The brim is disabled and stays in the hierarchy, so "attach/YuleHatBrim" must still
            // resolve.
            Assert.False(host.Item("YD_KnittedYuleHat").transform.Find("attach").Find("YuleHatBrim").GetComponent<Renderer>().enabled);
            Assert.Contains("YD_KnittedYuleHat: hid part 'YuleHatBrim'", host.Log);
            // The worn-parts log names the base prefab and every renderer part under it.
            Assert.Contains("YD_KnittedYuleHat (HelmetYule) worn parts: YuleHat, YuleHatBrim", host.Log);
        }

        [Fact]
        public void Charts_HaveTheirColoursAtKnownStitches()
        {
            // Fixed stitches pin each chart's colours, so any edit that moves a motif fails here.
            Assert.Equal(FestivePatterns.White, FestivePatterns.Stitch(FestivePattern.Snowflake, 0, 0));
            Assert.Equal(FestivePatterns.Green, FestivePatterns.Stitch(FestivePattern.Snowflake, 1, 1));
            Assert.Equal(FestivePatterns.Red, FestivePatterns.Stitch(FestivePattern.Snowflake, 5, 35));
            // The chest star's middle row with a small star beside it; a repeat lower only small
            // stars tile, so the same column falls between them.
            Assert.Equal(FestivePatterns.White, FestivePatterns.Stitch(FestivePattern.Snowflake, 8, 17));
            Assert.Equal(FestivePatterns.White, FestivePatterns.Stitch(FestivePattern.Snowflake, 11, 17));
            Assert.Equal(FestivePatterns.Red, FestivePatterns.Stitch(FestivePattern.Snowflake, 11, 36 + 17));
            // A negative first coordinate must still land inside the Tartan chart.
            Assert.Equal(FestivePatterns.DarkRed, FestivePatterns.Stitch(FestivePattern.Tartan, -16, 2));
            Assert.Equal(FestivePatterns.White, FestivePatterns.Stitch(FestivePattern.Tartan, 9, 6));
            Assert.Equal(FestivePatterns.Green, FestivePatterns.Stitch(FestivePattern.CandyCane, 9, 0));
        }

        [Fact]
        public void PatternScale_SizesTheStitches_AndFlipTurnsTheChartOver()
        {
            using var host = new Host();
            var grey = new Color32(128, 128, 128, 255);
            // Every call knits a fresh source texture, so changing the config between calls is
            // never hidden by the cache checked at the end.
            Color32[] Knit() => Host.Pixels(FestiveTextures.KnitTexture(Plain(256, grey), FestivePattern.Tartan, 32, 0f));
            var plain = Knit();
            Plugin.PatternScale.Value = 200;
            var big = Knit();
            // The scale goes back to 100 before the flip, so the flipped result differs from plain
            // only by the flip.
            Plugin.PatternScale.Value = 100;
            Plugin.FlipPatternVertically.Value = true;
            var flipped = Knit();

            // Tartan's stitch (5, 5) is green and (2, 2) dark red; a stitch is 8 px, 16 px at 200 %.
            int at = (255 - 44) * 256 + 40;
            Assert.True(plain[at].g > plain[at].r);
            Assert.True(big[at].r > big[at].g);
            // Row y of the flipped result must equal row 255 - y of the plain result.
            Assert.Equal(Enumerable.Range(0, 256).SelectMany(y => plain.Skip((255 - y) * 256).Take(256)), flipped);
            // Rules out a chart that is its own mirror, which would let the flip check pass
            // trivially.
            Assert.NotEqual(plain, flipped);
            // The same source and settings are knitted once.
            var src = Plain(256, grey);
            // The same source object with the same arguments must return the same texture
            // instance.
            Assert.Same(FestiveTextures.KnitTexture(src, FestivePattern.Tartan, 32, 0f), FestiveTextures.KnitTexture(src, FestivePattern.Tartan, 32, 0f));
        }

        [Fact]
        public void TextureMapGrid_PaintsLabelledCells()
        {
            using var host = new Host("[5 - Debug]\nShow Texture Map Grid = true\n");
            // The source alpha is 200, and every expected colour below keeps 200. The grid changes
            // colour only.
            var px = Host.Pixels(FestiveTextures.KnitTexture(Plain(256, new Color32(90, 60, 40, 200)), FestivePattern.Snowflake, 32, 1f));
            // 16 px cells, rows counted from the top: A1's border, ground and the top of its "A",
            // then B1's ground.
            Color32 At(int x, int rowFromTop) => px[(255 - rowFromTop) * 256 + x];
            // x 1 on row 8 lies on A1's edge, which is black.
            Assert.Equal(new Color32(0, 0, 0, 200), At(1, 8));
            Assert.Equal(new Color32(0xE6, 0x3C, 0x3C, 200), At(2, 2));
            Assert.Equal(new Color32(255, 255, 255, 200), At(5, 5));
            Assert.Equal(new Color32(0, 0, 0, 200), At(4, 5));
            // x 18 falls in the second 16 px cell, B1, whose ground is green where A1's is red.
            Assert.Equal(new Color32(0x3C, 0xAA, 0x46, 200), At(18, 2));
        }

        [Fact]
        public void SantaHat_TurnsOnlyItsRedToVelvet()
        {
            // Needs a graphics device, because the velvet recolour works on textures.
            using var host = new Host(graphics: true);
            var hat = host.Item("YD_SantaHat").transform.Find("attach");
            Assert.Equal(FestivePatterns.Velvet, hat.Find("YuleHat").GetComponent<Renderer>().sharedMaterial.GetColor("_Color"));
            var brim = hat.Find("YuleHatBrim").GetComponent<Renderer>().sharedMaterial;
            // The brim keeps a white tint, so only the hat body takes the velvet colour.
            Assert.Equal(Color.white, brim.GetColor("_Color"));
            var before = Host.Pixels(host.Item("HelmetYule").transform.Find("attach").Find("YuleHatBrim").GetComponent<Renderer>().sharedMaterial.GetTexture("_MainTex"));
            var after = Host.Pixels(brim.GetTexture("_MainTex"));
            // Every 7th pixel of the vanilla brim is compared with the same pixel of the Santa
            // brim.
            for (int i = 0; i < before.Length; i += 7)
            {
                var c = before[i];
                // Red-dominant pixels (r over 40 and over 1.5 times both g and b) must become deep
                // red: r at least 109, g at most 13, b at most 20. Every other pixel must be
                // unchanged.
                if (c.r > 40 && c.r > c.g * 1.5f && c.r > c.b * 1.5f) Assert.True(after[i].r >= 109 && after[i].g <= 13 && after[i].b <= 20);
                else Assert.Equal(c, after[i]);
            }
            var icon = host.Data("YD_SantaHat").m_shared.m_icons[0];
            Assert.Equal("YD_UglyYule_SantaHat_icon", icon.name);
            // The set effect reuses the hat's icon sprite.
            Assert.Equal(icon.name, FestiveItems.SetEffect(FestiveSet.Santa).m_icon.name);
        }

        [Fact]
        public void BoardiesIcons_AreCutToTheTopOfTheLegs()
        {
            using var host = new Host(graphics: true);
            int legs = VisibleRows(host.Data("ArmorWolfLegs").m_shared.m_icons[0]);
            // The boardies icon keeps round((legs - 1) * 0.55) rows. For example, 101 visible rows
            // on the wolf legs give 55 on the boardies. The tartan pants are not cut.
            Assert.Equal(Mathf.RoundToInt((legs - 1) * 0.55f), VisibleRows(host.Data("YD_SummerBoardiesKoala").m_shared.m_icons[0]));
            Assert.Equal(legs, VisibleRows(host.Data("YD_FestivePantsTartan").m_shared.m_icons[0]));
        }

        [Fact]
        public void WithNoGraphicsDevice_StatsAndSetDataApply_TheLookStaysVanilla()
        {
            // Without graphics: true there is no graphics device. The coat's base is set to the
            // leather chest.
            using var host = new Host("[4 - Base Armor]\nSanta Coat Base = ArmorLeatherChest\n");
            var coat = host.Data("YD_SantaCoat").m_shared;
            var leather = host.Data("ArmorLeatherChest").m_shared;
            Assert.Equal((4f, "Santa's Coat"), (coat.m_armor, coat.m_name));
            Assert.EndsWith(SetTimers.Describe(FestiveSet.Santa), coat.m_description);
            // The material and icon are the base's own objects, not knitted copies.
            Assert.Same(leather.m_armorMaterial, coat.m_armorMaterial);
            Assert.Same(leather.m_icons[0], coat.m_icons[0]);
            // The coat's attach_skin is empty, while the leather chest has one part there, so part
            // removal still runs without graphics.
            Assert.Equal(0, host.Item("YD_SantaCoat").transform.Find("attach_skin").childCount);
            Assert.Same(host.Item("ArmorWolfLegs").GetComponentsInChildren<Renderer>(true)[0].sharedMaterial,
                host.Item("YD_SantaTrousers").GetComponentsInChildren<Renderer>(true)[0].sharedMaterial);
            // No texture was knitted at all.
            Assert.DoesNotContain(": knitted at", host.Log);
        }
    }
}
