/*
 * Per-pixel region bytes and PU/PV stitch coordinates read by Knit, plus texel counts.
 */
namespace UglyYuleSweaters
{
    internal class MeshMap
    {
        public byte[] Regions;
        public float[] PU, PV;
        public int TorsoTexels;
        public int MirroredTexels;
        public int FrontTexels;
        public int FrontBackTexels;
    }
}
