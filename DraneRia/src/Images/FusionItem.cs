using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneRia.Images
{
    /// <summary>
    /// A colour table for PET/NM fusion (FusionLut) as the settings, fusion panel and layouts list
    /// it. FusionTables holds 256 colours per table as 0x00RRGGBB (blue in the low byte), read by
    /// ViewerDicomSource.GetFusionImage.
    /// </summary>
    public class FusionItem
    {
        public FusionItem(FusionLut kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public FusionLut Kind { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The "no fusion" entry of layout lists.
        /// </summary>
        public static readonly FusionItem NoFusionItem = new FusionItem(FusionLut.None, "None");

        public static readonly FusionItem[] List = new[]
        {
            new FusionItem(FusionLut.HotIron, "Hot Iron"),
            new FusionItem(FusionLut.PET, "PET"),
            new FusionItem(FusionLut.HotMetalBlue, "Hot Metal Blue"),
            new FusionItem(FusionLut.PETStep20, "PET 20 Step"),
            new FusionItem(FusionLut.Rainbow, "Rainbow"),
        };

        public static readonly Dictionary<FusionLut, uint[]> FusionTables = new Dictionary<FusionLut, uint[]>
        {
            { FusionLut.None, Table(i => Rgb(i, i, i)) },
            { FusionLut.HotIron, Table(i => Rgb(Ramp(i, 0, 128), Ramp(i, 128, 192), Ramp(i, 192, 256))) },
            { FusionLut.PET, Table(PetColor) },
            { FusionLut.HotMetalBlue, Table(i => Rgb(Ramp(i, 64, 192), Ramp(i, 128, 256), i < 64 ? i * 2 : i < 128 ? 255 - (i - 64) * 4 : Ramp(i, 192, 256))) },
            { FusionLut.PETStep20, Table(i => PetColor(i * 20 / 256 * 256 / 20)) },
            { FusionLut.Rainbow, Table(RainbowColor) },
        };

        private static uint[] Table(Func<int, uint> color)
        {
            return Enumerable.Range(0, 256).Select(color).ToArray();
        }

        private static uint Rgb(int r, int g, int b)
        {
            return (uint)(Clamp(r) << 16 | Clamp(g) << 8 | Clamp(b));
        }

        private static int Clamp(int v)
        {
            return v < 0 ? 0 : v > 255 ? 255 : v;
        }

        /// <summary>
        /// 0 up to from, 255 from to - 1 on, a linear ramp between.
        /// </summary>
        private static int Ramp(int i, int from, int to)
        {
            return i <= from ? 0 : i >= to - 1 ? 255 : (i - from) * 255 / (to - 1 - from);
        }

        /// <summary>
        /// Black, blue, purple, red, orange, yellow, white.
        /// </summary>
        private static uint PetColor(int i)
        {
            return Rgb(i < 64 ? 0 : Ramp(i, 64, 128), i < 128 ? 0 : Ramp(i, 128, 224),
                i < 64 ? i * 4 : i < 128 ? 255 - (i - 64) * 4 : Ramp(i, 192, 256));
        }

        /// <summary>
        /// Blue, cyan, green, yellow, red.
        /// </summary>
        private static uint RainbowColor(int i)
        {
            int s = i % 64 * 4;
            switch (i / 64)
            {
                case 0: return Rgb(0, s, 255);
                case 1: return Rgb(0, 255, 255 - s);
                case 2: return Rgb(s, 255, 0);
                default: return Rgb(255, 255 - s, 0);
            }
        }
    }
}
