using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UglyYuleSweaters.Tests
{
    public class MeshRegionTests
    {
        // The stand-in body's joints: hips at 1 m, neck at 1.5 m, knees at 0.52 m, ankles at
        // 0.09 m, wrists 0.71 m out; a stitch is 16 mm, so a band of three is 48 mm.
        private const float Hips = 1f, Neck = 1.5f, Knee = 0.52f, Ankle = 0.09f, Wrist = 0.71f, Stitch = 0.016f, Band = 0.048f, Margin = 0.004f;

        private static SkinnedMeshRenderer Worn(Host host, string item) => host.Item(item).GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];

        /// <summary>
        /// Reads the private m_bodyModel field of the player's VisEquipment through Harmony.
        /// </summary>
        private static SkinnedMeshRenderer Body(Host host) => HarmonyLib.Traverse.Create(host.World.Player.GetComponent<VisEquipment>()).Field("m_bodyModel").GetValue<SkinnedMeshRenderer>();

        // The region and wrap coordinates at the centre of each triangle, with its position.
        private static List<(Vector3 P, Region R, float U, float V)> Sample(SkinnedMeshRenderer smr, Garment garment)
        {
            // The region map is 1024 by 1024. A triangle's average UV, scaled by 1024, picks its
            // cell in row-major order with v as the row.
            const int size = 1024;
            var map = MeshRegions.Build(smr, garment, size, size, "test");
            var m = smr.sharedMesh;
            var samples = new List<(Vector3, Region, float, float)>();
            for (int t = 0; t < m.triangles.Length; t += 3)
            {
                int a = m.triangles[t], b = m.triangles[t + 1], c = m.triangles[t + 2];
                float u = (m.uv[a].x + m.uv[b].x + m.uv[c].x) / 3f, v = (m.uv[a].y + m.uv[b].y + m.uv[c].y) / 3f;
                int i = (int)(v * size) * size + (int)(u * size);
                // Each sample records the triangle's centroid, its region from the map, and its
                // wrap coordinates PU and PV.
                samples.Add(((m.vertices[a] + m.vertices[b] + m.vertices[c]) / 3f, (Region)map.Regions[i], map.PU[i], map.PV[i]));
            }
            return samples;
        }

        private static void AllAre(IEnumerable<(Vector3 P, Region R, float U, float V)> samples, Func<Vector3, bool> where, Region region)
        {
            var hits = samples.Where(s => where(s.P)).ToList();
            // Requires at least one matching sample, so a filter that selects no triangles cannot
            // pass by default.
            Assert.NotEmpty(hits);
            Assert.All(hits, s => Assert.Equal(region, s.R));
        }

        [Fact]
        public void WakingObjectDB_CropsTheSweaterAndAddsPuffySleeves()
        {
            using var host = new Host(graphics: true);
            var sweater = Worn(host, "YD_UglySweaterSnowflake");
            var mesh = sweater.sharedMesh;
            var px = Host.Pixels(sweater.sharedMaterial.GetTexture("_MainTex"));
            // The texture is taken to be square, so its side is the square root of the pixel
            // count.
            int size = (int)Math.Sqrt(px.Length);
            for (int t = 0; t < mesh.triangles.Length; t += 3)
            {
                int a = mesh.triangles[t], b = mesh.triangles[t + 1], c = mesh.triangles[t + 2];
                float y = (mesh.vertices[a].y + mesh.vertices[b].y + mesh.vertices[c].y) / 3f;
                int x = (int)((mesh.uv[a].x + mesh.uv[b].x + mesh.uv[c].x) / 3f * size), row = (int)((mesh.uv[a].y + mesh.uv[b].y + mesh.uv[c].y) / 3f * size);
                // Triangle centres more than 4 mm below the hips must be fully transparent and
                // those above fully opaque. The sample row and column come from the triangle's
                // average UV.
                if (Math.Abs(y - Hips) > Margin) Assert.Equal(y < Hips ? 0 : 255, px[row * size + x].a);
            }
            var sleeves = host.Item("YD_UglySweaterSnowflake").transform.Find("attach_skin").Find("YD_KnitSleeves").GetComponent<SkinnedMeshRenderer>();
            // The sleeves use the same bone array object as the body, so they bend with the arms.
            Assert.Same(Body(host).bones, sleeves.bones);
            // The sleeves use the sweater's knitted _ChestTex, so both show the same chart.
            Assert.Same(host.Data("YD_UglySweaterSnowflake").m_shared.m_armorMaterial.GetTexture("_ChestTex"), sleeves.sharedMaterial.GetTexture("_ChestTex"));
            Assert.Contains("YD_UglySweaterSnowflake: added knitted sleeves (22 mm bulk", host.Log);
        }

        [Fact]
        public void Sweater_IsCutAtTheHipsLoweredBySweaterLength_WithRibbing()
        {
            using var host = new Host("Sweater Length = 20\n");
            // Sweater Length 20 moves the cut 0.2 m below the hips, to 0.8 m. The rib then runs
            // from 0.8 to 0.848 m.
            float cut = Hips - 0.2f;
            var sweater = Sample(Worn(host, "ArmorPaddedCuirass"), Garment.Crop);
            AllAre(sweater, p => p.y < cut - Margin, Region.Hidden);
            AllAre(sweater, p => p.y > cut + Margin && p.y < cut + Band - Margin, Region.Rib);
            AllAre(sweater, p => p.y > cut + Band + Margin && p.y < Neck - Band - Margin, Region.Base);
            // The neckline also has a rib band, 48 mm deep below the neck.
            AllAre(sweater, p => p.y > Neck - Band + Margin, Region.Rib);

            // Only arm triangles at shoulder height are kept: at least 0.2 m out from the centre
            // and within 0.1 m of 1.45 m.
            var body = Sample(Body(host), Garment.Crop).Where(s => Math.Abs(s.P.x) > 0.2f && Math.Abs(s.P.y - 1.45f) < 0.1f).ToList();
            // Past the wrist (the hands) is hidden. The last 48 mm inside the wrist is a rib cuff.
            AllAre(body, p => Math.Abs(p.x) > Wrist + Margin, Region.Hidden);
            AllAre(body, p => Math.Abs(p.x) < Wrist - Margin && Math.Abs(p.x) > Wrist - Band + Margin, Region.Rib);
            AllAre(body, p => Math.Abs(p.x) < Wrist - Band - Margin, Region.Base);
        }

        [Fact]
        public void SantaBoots_ReachSantaBootHeight()
        {
            using var host = new Host("Santa Boot Height = 80\n");
            // Santa Boot Height 80 puts the boot top 80% of the way from ankle to knee: 0.09 +
            // 0.43 * 0.8 = 0.434 m. The trim then runs to 0.482 m.
            float top = Ankle + (Knee - Ankle) * 0.8f;
            var trousers = Sample(Worn(host, "ArmorWolfLegs"), Garment.SantaLegs);
            AllAre(trousers, p => p.y < top - Margin, Region.Boot);
            AllAre(trousers, p => p.y > top + Margin && p.y < top + Band - Margin, Region.BootTrim);
            AllAre(trousers, p => p.y > top + Band + Margin, Region.Base);
        }

        [Fact]
        public void Boardies_EndAtTheKneeShiftedByBoardiesLength()
        {
            using var host = new Host("Boardies Length = -10\n");
            // Boardies Length -10 ends the shorts 0.1 m above the knee, at 0.42 m.
            float end = Knee - 0.1f;
            var shorts = Sample(Worn(host, "ArmorWolfLegs"), Garment.BeachLegs);
            AllAre(shorts, p => p.y < end - Margin, Region.Hidden);
            AllAre(shorts, p => p.y > end + Margin, Region.Base);
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 10)]
        public void SantaBelt_HasItsBuckleAndStripeInFront_TurnedBySantaFlipFront(bool flip, int offset)
        {
            using var host = new Host($"Santa Flip Front = {flip}\nSanta Belt Offset = {offset}\n");
            var coat = Worn(host, "ArmorFenringChest");
            // The belt sits at the hips, raised by the offset as a percentage of the coat mesh's
            // full height. An offset of 10 raises it by a tenth of the mesh from lowest to highest
            // vertex.
            float bottom = coat.sharedMesh.vertices.Min(v => v.y), belt = Hips + offset / 100f * (coat.sharedMesh.vertices.Max(v => v.y) - bottom);
            // Flipping the front swaps which side of z counts as the front.
            float front = flip ? -1f : 1f;
            var torso = Sample(coat, Garment.SantaBelt).Where(s => Math.Abs(s.P.x) < 0.2f).ToList();
            bool centre(Vector3 p) => Math.Abs(p.x) < 0.02f;
            // On the belt band, which runs 24 mm either side of the belt line, the front centre
            // strip (within 0.02 m of x = 0) is the buckle.
            AllAre(torso, p => Math.Abs(p.y - belt) < Band / 2 - Margin && p.z * front > 0 && centre(p), Region.Buckle);
            AllAre(torso, p => Math.Abs(p.y - belt) < Band / 2 - Margin && p.z * front < 0, Region.Belt);
            // Above the belt a trim stripe runs down the front centre. The back centre stays plain
            // base.
            AllAre(torso, p => p.y > belt + Band / 2 + Margin && p.z * front > 0 && centre(p), Region.Trim);
            AllAre(torso, p => p.y > belt + Band / 2 + Margin && p.z * front < 0 && centre(p), Region.Base);
            // A 48 mm trim hem runs along the bottom of the coat.
            AllAre(torso, p => p.y < bottom + Band - Margin, Region.Trim);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WrapPatterns_PutsColumnZeroAtTheFrontCentre_AndRowsDownFromTheNeck(bool wrap)
        {
            using var host = new Host($"Wrap Patterns Around Body = {wrap}\n");
            var body = Sample(Body(host), Garment.Plain);
            var torso = body.Where(s => s.P.y > Hips + Margin && s.P.y < Neck - Margin && Math.Abs(s.P.x) < 0.05f).ToList();
            if (!wrap)
            {
                // With wrapping off, no sample gets wrap coordinates; all of them are NaN.
                Assert.All(body, s => Assert.True(float.IsNaN(s.U)));
                return;
            }
            // In front the columns count out from 0 at the centre line, to either side; the back is far round.
            Assert.All(torso.Where(s => s.P.z > 0f), s => Assert.True(Math.Sign(s.U) == Math.Sign(s.P.x) && Math.Abs(s.U) * Stitch < Math.Abs(s.P.x) * 1.1f));
            // Behind the body, every column is more than 10 stitches from column 0.
            Assert.All(torso.Where(s => s.P.z < 0f), s => Assert.True(Math.Abs(s.U) > 10f));
            // Rows count down from the neck in stitches. For example, a point at y 1.26 m is (1.5
            // - 1.26) / 0.016 = 15 rows down, give or take half a row.
            Assert.All(torso, s => Assert.Equal((Neck - s.P.y) / Stitch, s.V, 0.5f));
            // An arm's rows run out from the shoulder.
            Assert.All(body.Where(s => s.P.x > 0.25f && s.P.x < Wrist && Math.Abs(s.P.y - 1.45f) < 0.1f), s => Assert.Equal((s.P.x - 0.2f) / Stitch, s.V, 0.5f));
        }

        [Fact]
        public void PuffySleeves_PushTheArmsOutByTheBulk_HandsLeftOut()
        {
            using var host = new Host();
            var body = Body(host).sharedMesh;
            // A bulk of 22 is expected to move each vertex 0.022 m.
            var sleeves = MeshRegions.PuffySleeves(Body(host), 22, "test");
            Assert.NotEmpty(sleeves.triangles);
            // The sleeves reuse the body's bindposes array object.
            Assert.Same(body.bindposes, sleeves.bindposes);
            for (int i = 0; i < sleeves.vertices.Length; i++)
            {
                // Each sleeve vertex is matched to its body vertex by an identical UV.
                int k = Array.IndexOf(body.uv, sleeves.uv[i]);
                var moved = sleeves.vertices[i] - body.vertices[k];
                // The move from the body vertex must lie along that vertex's normal and measure 22
                // mm.
                Assert.Equal(0.022f, Vector3.Dot(moved, body.normals[k]), 0.0001f);
                // Every sleeve vertex comes from the arm, between 0.1 m out and 5 cm past the
                // wrist. Hands and torso are left out.
                Assert.True(Math.Abs(body.vertices[k].x) < Wrist + 0.05f && Math.Abs(body.vertices[k].x) > 0.1f);
                Assert.Equal(body.boneWeights[k].boneIndex0, sleeves.boneWeights[i].boneIndex0);
            }
            // Given a worn armour mesh in place of the body, it returns null.
            Assert.Null(MeshRegions.PuffySleeves(Worn(host, "ArmorPaddedCuirass"), 22, "test"));
        }
    }
}
