using System;
using UnityEngine;

namespace UglyYuleSweaters
{
    /// <summary>Stitch charts for the festive gear. Each chart repeats every 36 ranks: a zigzag band at the top and the bottom, and a middle zone of 21 rows holding the motif, with one larger chest motif where it fits.</summary>
    internal static class FestivePatterns
    {
        // The zone repeat.
        private const int Period = 36;
        private const int ZoneTop = 7;
        private const int ZoneRows = 21;
        internal const int RowPeriod = 36;

        internal static readonly Color Red = new Color(0.72f, 0.07f, 0.09f);
        internal static readonly Color DarkRed = new Color(0.42f, 0.03f, 0.05f);
        internal static readonly Color Green = new Color(0.05f, 0.4f, 0.16f);
        internal static readonly Color DarkGreen = new Color(0.03f, 0.24f, 0.1f);
        internal static readonly Color White = new Color(0.95f, 0.93f, 0.88f);
        internal static readonly Color Gold = new Color(0.98f, 0.76f, 0.18f);
        internal static readonly Color Teal = new Color(0.02f, 0.55f, 0.58f);
        internal static readonly Color Navy = new Color(0.05f, 0.1f, 0.33f);
        internal static readonly Color SurfBlue = new Color(0.08f, 0.38f, 0.86f);
        internal static readonly Color Sand = new Color(0.96f, 0.84f, 0.5f);
        internal static readonly Color Trunk = new Color(0.45f, 0.27f, 0.12f);
        internal static readonly Color Leaf = new Color(0.2f, 0.72f, 0.22f);

        /// <summary>
        /// A modulo that never returns a negative result, so negative columns and ranks still land
        /// inside the repeat; Mod(-1, 36) is 35 where -1 % 36 is -1.
        /// </summary>
        private static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }

        // One character of a small motif at (col, rowFromTop); '.' outside the motif.
        private static char Motif(string[] motif, int col, int rowFromTop)
        {
            // Rows and columns outside the chart, including negative ones, read as '.', so callers
            // can index freely without bounds checks.
            if (rowFromTop < 0 || rowFromTop >= motif.Length) return '.';
            string row = motif[rowFromTop];
            if (col < 0 || col >= row.Length) return '.';
            return row[col];
        }

        private static bool Zigzag(int i, int r)
        {
            // True on two diagonals four stitches apart; with r running 0 to 2 this draws the V of
            // the zigzag.
            return Mod(i + r, 4) == 0 || Mod(i - r, 4) == 0;
        }

        // A 7-row band: solid edges, a plain row inside each, a zigzag in the middle three.
        private static Color Band(int i, int r, Color a, Color b)
        {
            // Ranks 0 and 6 are the solid edges, 1 and 5 the plain rows; only ranks 2 to 4 reach
            // the zigzag, as 0 to 2.
            if (r == 0 || r == 6) return a;
            if (r == 1 || r == 5) return b;
            return Zigzag(i, r - 2) ? a : b;
        }

        // The 21-row middle zone: the chest motif near the centre column, the small motif tiled beside it.
        private static Color Zone(int i, int j, string[] hero, string[] small, int smallPeriod,
            Func<char, Color?> ink, Color bg, bool mirrorHero = true, int heroTop = -1)
        {
            // The chest motif is drawn only in the first repeat, j from 0 to 35; every other
            // repeat shows the small motif alone.
            int rank = Mod(j, Period);
            // Columns are measured from the middle column, so half-width art is drawn symmetric on
            // both sides.
            int col = Mathf.Abs(i);
            bool chest = ChestMotifs && j >= 0 && j < Period && hero != null;
            int heroWide = 0;

            // The chest motif, only once: heroTop defaults to the motif centred vertically in the zone,
            // or the caller passes a zone-relative top row.
            if (chest)
            {
                // Mirrored art spans one row length minus the shared middle column; unmirrored art
                // counts half its row length on each side.
                foreach (string row in hero) heroWide = Mathf.Max(heroWide, mirrorHero ? row.Length - 1 : row.Length / 2);
                // Centres the motif in the 21-row zone that starts at rank 7; a 19-row motif gets
                // top row 7 + (21 - 19) / 2 = 8.
                int heroTopRow = heroTop >= 0 ? heroTop : ZoneTop + (ZoneRows - hero.Length) / 2;
                // The motif is kept one column wider than itself, so a column of plain ground
                // separates it from the tiled small motifs.
                if (col <= heroWide + 1)
                {
                    int r = rank - heroTopRow;
                    // Unmirrored art is shifted by heroWide so its middle lands on column 0;
                    // negative i reads its left half.
                    int c = mirrorHero ? col : i + heroWide;   // unmirrored art is centred on the middle column
                    if (r >= 0 && r < hero.Length && c >= 0 && c < hero[r].Length)
                    {
                        Color? heroHit = ink(hero[r][c]);
                        if (heroHit.HasValue) return heroHit.Value;
                    }
                    return bg;   // off-motif: the ground
                }
            }

            // The tiling starts after the chest gap, so small motifs never overlap the chest
            // motif; with heroWide 9 it starts at column 11.
            int gapW = chest ? heroWide + 2 : 0;
            // The -1 leaves a blank column before each small motif, since Motif treats -1 as '.';
            // a period of 12 with a 9-wide motif leaves 3 blank columns.
            int phase = Mod(col - gapW, smallPeriod) - 1;
            // The small motif is centred in the zone the same way as the chest motif; a 9-row
            // motif gets top row 13.
            int top = ZoneTop + (ZoneRows - small.Length) / 2;
            Color? hit = ink(Motif(small, phase, rank - top));
            return hit ?? bg;
        }

        internal static Color Stitch(FestivePattern pattern, int i, int j)
        {
            switch (pattern)
            {
                case FestivePattern.Snowflake: return SnowflakeChart(i, j);
                case FestivePattern.Tannenbaum: return TannenbaumChart(i, j);
                case FestivePattern.CandyCane: return CandyCaneChart(i, j);
                case FestivePattern.Tartan: return TartanChart(i, j);
                case FestivePattern.Snowman: return SnowmanChart(i, j);
                case FestivePattern.Reindeer: return ReindeerChart(i, j);
                case FestivePattern.BondiSanta: return BondiSantaChart(i, j);
                case FestivePattern.Koala: return KoalaChart(i, j);
                case FestivePattern.Boardies: return BoardiesChart(i, j);
                case FestivePattern.SantaCoat: return SantaCoatChart(i, j);
                // Every value not listed above, SantaTrousers among them, falls through to the
                // trousers chart.
                default: return SantaTrousersChart(i, j);
            }
        }

        /// <summary>Snowman: white/red zigzag bands, the snowman on the chest over navy.</summary>
        private static Color SnowmanChart(int i, int j)
        {
            int rank = Mod(j, Period);
            // Ranks 0 to 6 and 28 to 34 are the two zigzag bands, rank 35 is a single row of
            // ground, and ranks 7 to 27 hold the 21-row zone.
            if (rank < 7) return Band(i, rank, White, Red);
            if (rank >= 28 && rank < 35) return Band(i, rank - 28, White, Red);
            if (rank >= 35) return Navy;
            return Zone(i, j, HeroSnowman, Snowman11, 14, SnowmanInk, Navy);
        }

        /// <summary>
        /// Characters that map to null are left as the ground colour by Zone.
        /// </summary>
        private static Color? SnowmanInk(char c)
        {
            switch (c)
            {
                case 'k': return Coal;
                case 'w': return White;
                case 'o': return Carrot;
                case 'g': return Green;
                default: return null;
            }
        }

        /// <summary>Reindeer: white/green bands, the reindeer once over dark red. White 'x', red 'r', coal 'k'.</summary>
        private static Color ReindeerChart(int i, int j)
        {
            int rank = Mod(j, Period);
            if (rank < 7) return Band(i, rank, White, Green);
            if (rank >= 28 && rank < 35) return Band(i, rank - 28, White, Green);
            if (rank >= 35) return DarkRed;
            return Zone(i, j, HeroReindeer, Reindeer17, 20,
                c => c == 'x' ? White : c == 'r' ? Red : c == 'k' ? Coal : null, DarkRed);
        }

        /// <summary>Snowflake: white/green bands, the star once over red. White 'x' and '#'.</summary>
        private static Color SnowflakeChart(int i, int j)
        {
            int rank = Mod(j, Period);
            if (rank < 7) return Band(i, rank, White, Green);
            if (rank >= 28 && rank < 35) return Band(i, rank - 28, White, Green);
            if (rank >= 35) return Red;
            return Zone(i, j, HeroSnowflake, Snowflake9, 12, c => (c == 'x' || c == '#') ? White : null, Red);
        }

        /// <summary>Tannenbaum: red/white bands, the tree once. '*' gold, '#' white, 'r' red, tree green.</summary>
        private static Color TannenbaumChart(int i, int j)
        {
            int rank = Mod(j, Period);
            if (rank < 7) return Band(i, rank, Red, White);
            if (rank >= 28 && rank < 35) return Band(i, rank - 28, Red, White);
            if (rank >= 35) return Green;
            return Zone(i, j, HeroTree, Tree9, 12, c => c == '*' || c == 'g' ? Gold : c == '#' || c == 'x' ? White : c == 'r' ? Red : (c == 't' || c == '|') ? DarkRed : null, Green);
        }

        private static Color CandyCaneChart(int i, int j)
        {
            // Diagonal stripes three stitches wide in a repeat of 8: even stripes white, stripe 3
            // green, stripes 1, 5 and 7 red. C# division truncates toward zero, so negative i + j
            // gives wider stripes near zero.
            int d = Mod((i + j) / 3, 8);
            return Mod(d, 2) == 0 ? White : (d == 3 ? Green : Red);
        }

        /// <summary>Tartan: red and green checks with white stripes and dark-green overchecks. Repeats every 16 both ways.</summary>
        private static Color TartanChart(int i, int j)
        {
            int u = Mod(i, 16);
            int v = Mod(j, 16);
            // The first four columns and ranks of each 16 make the red stripes; where both cross,
            // the square turns dark red.
            bool inU = u < 4;
            bool inV = v < 4;
            if (inU && inV) return DarkRed;
            if (inU || inV) return Red;
            if (u == 9 || v == 9) return White;
            if ((u >= 11 && u < 14) || (v >= 11 && v < 14)) return DarkGreen;
            return Green;
        }

        /// <summary>Bondi Santa: the kangaroo in a Santa hat on teal.</summary>
        private static Color? BondiInk(char c)
        {
            switch (c)
            {
                case 'r': return Red;
                case 'w': return White;
                case 'k': return Roo;
                case 'l': return RooBelly;
                case 'e':
                case 'n': return Coal;
                case 'd': return RooEar;
                case 's': return Board;
                case 'b': return Red;
                default: return null;
            }
        }

        private static Color BondiSantaChart(int i, int j)
        {
            int rank = Mod(j, Period);
            // This chart has single red and white rows at the repeat edges instead of zigzag
            // bands; the zone is widened to ranks 2 to 33.
            if (rank == 0 || rank == 35) return Red;
            if (rank == 1 || rank == 34) return White;
            // The chest motif starts at zone row 3, a fixed top rather than a centred one, because
            // the kangaroo is 21 rows tall.
            if (rank >= 2 && rank <= 33) { return Zone(i, j, HeroBondi, Roo15, 18, BondiInk, Teal, true, 3); }
            return Teal;
        }

        /// <summary>Whether the motif has a '#' at (i, j) when centred on (cx, cy).</summary>
        private static bool Stamp(string[] m, int i, int j, int cx, int cy)
        {
            // Centring uses the row count on both axes, so the motif is assumed square; for a
            // 5-row motif half is 2.
            int half = m.Length / 2;
            return Motif(m, i - (cx - half), j - (cy - half)) == '#';
        }

        private static Color? KoalaInk(char c)
        {
            switch (c)
            {
                case 'g': return KoalaGrey;
                case 'l': return KoalaLight;
                case 'W':
                case 'w': return White;
                case 'p': return KoalaPink;
                case 'e':
                case 'n': return Coal;
                case 'r': return Red;
                case 'L': return GumLeafGreen;
                case 'B': return Trunk;
                default: return null;
            }
        }

        /// <summary>Koala: the koala in a Santa hat, gum leaves beside it, over green.</summary>
        private static Color KoalaChart(int i, int j)
        {
            // Rank 0 red and rank 1 white, the zone from 2, a zigzag band at 25 to 31, then green
            // to 35.
            int rank = Mod(j, Period);
            if (rank == 0) return Red;
            if (rank == 1) return White;
            if (rank >= 25 && rank < 32) return Band(i, rank - 25, White, Red);
            if (rank >= 32) return Green;
            return Zone(i, j, HeroKoala, GumLeaf, 12, KoalaInk, Green, true, 3);
        }

        /// <summary>Boardies: wavy stripes, shifted by the swell of each column.</summary>
        private static Color BoardiesChart(int i, int j)
        {
            // Swell may be negative; Mod keeps both the table index and the stripe rank in range.
            // A 12-rank stripe cycle is lifted by up to 2 ranks per column.
            switch (Mod(j + Swell[Mod(i, 10)], 12))
            {
                case 0:
                case 1: return Red;
                case 2: return White;
                case 3:
                case 4: return Green;
                case 5: return White;
                case 8: return Teal;
                default: return SurfBlue;
            }
        }


        private static readonly string[] Snowflake9 = new string[] {
            "....#....", ".#..#..#.", "..#.#.#..", "...###...", "#########", "...###...", "..#.#.#..", ".#..#..#.", "....#...." };
        private static readonly string[] Tree9 = new string[] {
            "....*....", "...###...", "..#####..", "...###...", ".#######.", "..#####..", "#########", "....|....", "....|...." };
        private static readonly string[] Palm9 = new string[] {
            ".gg...gg.", "g..g.g..g", "...ggg...", "..g.t.g..", "....t....", "....t....", "...t.....", "...t.....", ".sssssss." };
        private static readonly string[] SantaHat9 = new string[] {
            "......ww.", "......ww.", ".....r...", "....rr...", "...rrr...", "..rrrr...", ".rrrrrr..", "wwwwwwwww", "wwwwwwwww" };
        private static readonly string[] Star5 = new string[] {
            "..#..", ".###.", "#####", ".###.", "..#.." };
        private static readonly string[] Star3 = new string[] {
            ".#.", "###", ".#." };

        /// <summary>The chest motifs, on by default. ChestMotifs = false leaves only the small motifs tiling the zone.</summary>
        internal static bool ChestMotifs = true;

        // The chest motifs, half-width: mirrored about the middle column.
        private static readonly string[] HeroTree = new string[] {
            "g",   "gg",  "g",   "x",    "xx",    "xxx", "xx",  "xxxx",  "xxrx",  "xxx",   "xxxxx", "xxxxrx", "xxxxxxx", "xxxxx", "xrxxxxx", "xxxxxxxr", "xxxxxxxxxx", "t", "tt" };

        private static readonly string[] HeroSnowflake = new string[] {
            "x", "xx.x", "x.x", "xx", "x.....x", "x.x.xx.x", "xx.x.xx", "x.x.x", "xxx..x", "xxxxxxxxx",
            "xxx..x", "x.x.x", "xx.x.xx", "x.x.xx.x", "x.....x", "xx", "x.x", "xx.x", "x" };

        // The reindeer: 'x' the antlers and the body, 'k' the eye, 'r' the hooves.
        private static readonly string[] HeroReindeer = new string[] {
            "......x.x",
            ".....x.x..x",
            "......xx.x",
            "..x....xx",
            "...x...x",
            "....xxxx",
            ".....x",
            "xx..x",
            "xxxxxxx",
            "xxxxx",
            "xkxx",
            "xxxx",
            "xxxx",
            "xxx",
            "xxx",
            "xxx",
            "xxx",
            "rr",
            "rr" };

        // The snowman: the hat 'k', the head, the carrot nose 'o', the green scarf 'g', the coal buttons.
        private static readonly string[] HeroSnowman = new string[] {
            "kk", "kk", "kk", "kk", "kkkkk", "www", "wwkw", "owww", "wwww", "www", "gggggg", "wwwggg",
            "kwwwwgg", "wwwwwwg", "kwwwwww", "wwwwwww", "kwwwwww", "wwwwww", "wwwww" };

        // The kangaroo in a Santa hat, read from the middle column outward.
        private static readonly string[] HeroBondi = new string[] {
            "w..........k", "ww........kkk", "rr.......kkdkk", "rr......kkddkk", "rrr....kkdddk",
            "rrr...kkdddkk", "rrrr.kkdddkk", "rrrrkkdddkk", "wwwwwwkdkk", "wwwwwwkk",
            "kkkkkkk", "kkkkkk", "kkkekk", "kkkekk", "lkkkk", "lkkk", "llkk",
            "nnk", "nlk", "llk", "l" };

        /// <summary>The small snowman: coal 'k', white 'w', carrot 'o', green scarf 'g'.</summary>
        private static readonly string[] Snowman11 = new string[] {
            "....kkk....", "....kkk....", "...kkkkk...", "....www....", "...wkwkw...",
            "...wwoow...", "....www....", "...ggggg...",
            "..wwwwgww..", "..wwwkwww..", ".wwwwwwwww.", ".wwwwkwwww.",
            ".wwwwwwwww.", "..wwwwwww.." };

        // The carrot and the snowman's coal.
        internal static readonly Color Carrot = new Color(0.95f, 0.45f, 0.08f);
        internal static readonly Color Coal = new Color(0.07f, 0.06f, 0.06f);

        private static readonly string[] Reindeer17 = new string[] {
            "..x...x..........",
            "..x.x.x.x........",
            "...xxxxx.........",
            "....xxx..........",
            ".....xx..........",
            "....xxxx.........",
            "...xxxxx.........",
            "..xx..xxxxxxxxxx.",
            "......xxxxxxxxxxx",
            "......xxxxxxxxxxx",
            "......xxxxxxxxxx.",
            "......x.x.....x.x",
            "......x.x.....x.x",
            ".....x..x....x..x" };

        // The small kangaroo in a Santa hat: white brim 'w', red hat 'r', body 'k', belly 'l'.
        private static readonly string[] Roo15 = new string[] {
            "......ww.......",
            "......rrr...kk.",
            ".....rrrr.kkk..",
            "....rrrrrkkk...",
            "...rrrrrrkk....",
            "..wwwwwwwkk....",
            "..kkkekkkk.....",
            "kkkkkkkkk......",
            "...kkkk........",
            ".....kkk.......",
            "..k.kkllk......",
            "..kkklllk......",
            "....klllkk.....",
            "....klllkk.....",
            "...kkklkkkk....",
            "...kkkkkkkk....",
            "....kkk.kkkkk..",
            "...kkk.....kkk.",
            "kkkkkk.......kk" };
        internal static readonly Color Roo = new Color(0.78f, 0.5f, 0.26f);
        internal static readonly Color RooEar = new Color(0.55f, 0.31f, 0.2f);
        internal static readonly Color RooBelly = new Color(0.93f, 0.77f, 0.55f);
        internal static readonly Color Board = new Color(0.98f, 0.85f, 0.3f);

        // The koala in a Santa hat: red 'r', white 'W' brim, grey 'g' fur, pink 'p' ears.
        private static readonly string[] HeroKoala = new string[] {
            "w",              "ww",             "r",              "rr",             "rrr.......ggg",
            "rrr.....ggwwgg", "rrrr...gwwppwg", "rrrr..gwwpppwg", "WWWWWWgwwpppwg",
            "WWWWWWggwwppwg", "gggggggggwwgg", "ggggggggggg", "ggeegggggg", "ggeegggggg",
            "nggggggggg", "nnnggggggl", "nnnnggggl", "nnnngggll", "nnnggggl",
            "lggggl", "llll" };

        // A gum sprig: leaves 'L', the stem 'B'.
        private static readonly string[] GumLeaf = new string[] {
            "..L....",
            ".LL..L.",
            ".LL.LL.",
            "..LBLL.",
            "...B...",
            "..LB...",
            ".LLB...",
            ".LL...." };
        internal static readonly Color KoalaGrey = new Color(0.55f, 0.57f, 0.61f);
        internal static readonly Color KoalaLight = new Color(0.80f, 0.82f, 0.83f);
        internal static readonly Color KoalaPink = new Color(0.90f, 0.75f, 0.75f);
        internal static readonly Color GumLeafGreen = new Color(0.59f, 0.78f, 0.55f);

        /// <summary>The stripe offset of each column in a 10-column wave.</summary>
        private static readonly int[] Swell = new int[] { 0, 1, 2, 2, 1, 0, -1, -2, -2, -1 };
        internal static readonly Color Black = new Color(0.06f, 0.05f, 0.05f);
        internal static readonly Color Fur = new Color(0.86f, 0.85f, 0.83f);
        internal static readonly Color FurShadow = new Color(0.74f, 0.74f, 0.76f);
        internal static readonly Color Velvet = new Color(0.78f, 0.04f, 0.06f);
        internal static readonly Color VelvetDark = new Color(0.64f, 0.03f, 0.05f);

        private static readonly string[] Star7 = new string[] {
            "...#...", "..###..", "#######", ".#####.", "..###..", ".##.##.", "#.....#" };
        private static readonly string[] StarSmall5 = new string[] {
            "..#..", ".###.", "#####", ".#.#.", "#...#" };

        internal static Color RegionColor(Region r, int i, int j)
        {
            switch (r)
            {
                case Region.Trim:
                case Region.BootTrim:
                    // Quilted white fur around the opening, the hem and the boot tops
                    return Mod(i * 7 + j * 3, 5) == 0 ? FurShadow : Fur;
                case Region.Belt: return Black;
                case Region.Buckle: return Gold;
                case Region.Boot: return new Color(0.09f, 0.08f, 0.08f);
                default: return VelvetAt(i, j);
            }
        }

        /// <summary>The ribbing: the pattern's colour, every second column darkened.</summary>
        internal static Color RibColor(FestivePattern p, int i)
        {
            Color rib;
            switch (p)
            {
                case FestivePattern.Reindeer: rib = Green; break;
                case FestivePattern.Snowman: rib = Red; break;
                case FestivePattern.Tannenbaum: rib = Red; break;
                case FestivePattern.CandyCane: rib = Red; break;
                case FestivePattern.Snowflake: rib = Green; break;
                default: rib = DarkGreen; break;
            }
            // Odd columns, negative ones included, are darkened to three quarters, which gives the
            // rib its two-column look.
            return Mod(i, 2) != 0 ? new Color(rib.r * 0.75f, rib.g * 0.75f, rib.b * 0.75f) : rib;
        }

        /// <summary>The sleeves: the strand colour with a two-rank stripe of the ground every 12 ranks.</summary>
        internal static Color SleeveColor(FestivePattern p, int j)
        {
            Color strand, ground;
            switch (p)
            {
                case FestivePattern.Snowflake: strand = Red; ground = White; break;
                case FestivePattern.Tannenbaum: strand = Green; ground = White; break;
                case FestivePattern.CandyCane: strand = Red; ground = White; break;
                case FestivePattern.Snowman: strand = Navy; ground = White; break;
                case FestivePattern.Reindeer: strand = DarkRed; ground = White; break;
                default: strand = DarkGreen; ground = Red; break;
            }
            // Ranks 0 and 1 of every 12 take the ground colour, negative ranks included.
            return Mod(j, 12) < 2 ? ground : strand;
        }

        internal static bool IsKnitted(FestivePattern p)
        {
            // Only the two Santa pieces are velvet; every other pattern counts as knitted.
            return p != FestivePattern.SantaCoat && p != FestivePattern.SantaTrousers;
        }

        /// <summary>The fur trim: white, quilted.</summary>
        private static Color FurTrim(int i, int j)
        {
            return Mod(i * 7 + j * 3, 5) == 0 ? FurShadow : Fur;
        }

        /// <summary>The suits' velvet: dark red diapering.</summary>
        private static Color VelvetAt(int i, int j)
        {
            // One stitch in 11 on a diagonal lattice is darker; 3 and 5 keep the darker stitches
            // scattered rather than in straight lines.
            return Mod(i * 3 + j * 5, 11) == 0 ? VelvetDark : Velvet;
        }

        /// <summary>The Santa coat: plain velvet everywhere.</summary>
        private static Color SantaCoatChart(int i, int j)
        {
            return VelvetAt(i, j);
        }

        private static Color SantaCoatChartOld(int i, int j)
        {
            // This chart repeats every 50 ranks, not 36: fur at ranks 0 to 4 and 46 to 49, the
            // belt at 22 to 26.
            int rank = Mod(j, 50);

            // The hem and the cuffs in fur
            if (rank < 5 || rank >= 46) return FurTrim(i, j);

            // The belt, with a gold buckle outline and its centre button
            if (rank >= 22 && rank <= 26)
            {
                int col = Mod(i, Period);
                // The buckle is an outline from column 14 to 21 on the belt's top and bottom
                // ranks, with a centre stitch at column 17, rank 24.
                bool dot = (col >= 14 && col <= 21) && (rank == 22 || rank == 26 || col == 14 || col == 21);
                bool btn = col == 17 && rank == 24;
                return (dot || btn) ? Gold : Black;
            }
            if (Mod(i, Period) == 17 && (rank == 12 || rank == 18 || rank == 32 || rank == 38))
                return Black; // the buttons above and below the belt
            return VelvetAt(i, j);
        }

        private static Color SantaTrousersChart(int i, int j)
        {
            return VelvetAt(i, j);
        }

        private static Color SantaTrousersChartOld(int i, int j)
        {
            // Ranks 0 to 5 of every 50 are fur, 6 to 8 black, and the rest velvet.
            int rank = Mod(j, 50);

            // The fur trim at the hem
            if (rank < 6) return FurTrim(i, j);

            // Then a black band above it
            if (rank < 9) return Black;
            return VelvetAt(i, j);
        }

        /// <summary>The knit shading at (u, v): diagonal ribs meeting at the middle, the centre seam a little darker.</summary>
        internal static float KnitShade(float u, float v)
        {
            // The brightness runs from 0.86 to 1.05 along a triangle wave of v shifted by the
            // distance from u = 0.5, which makes V-shaped ribs meeting in the middle.
            float light = Mathf.Lerp(0.86f, 1.05f, 1f - Mathf.Abs(Mathf.Repeat(v + Mathf.Abs(u - 0.5f), 1f) - 0.5f) * 2f);
            // Within 0.06 of the middle the result is multiplied by 0.9, darkening the seam.
            return light * (Mathf.Abs(u - 0.5f) < 0.06f ? 0.9f : 1f);
        }
    }
}
