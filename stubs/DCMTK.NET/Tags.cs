// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): tag keys and VR rules.
using System;
using System.Globalization;

namespace DCMTK.NET
{
    /// <summary>A tag number: group and element (DCMTK's DcmTagKey).</summary>
    public class DcmTagKey : IEquatable<DcmTagKey>
    {
        public DcmTagKey(uint tag)
        {
            Group = (ushort)(tag >> 16);
            Element = (ushort)(tag & 0xFFFF);
        }

        public DcmTagKey(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public ushort Group { get; private set; }
        public ushort Element { get; private set; }
        public uint ValueI { get { return ((uint)Group << 16) | Element; } }

        public bool Equals(DcmTagKey other) { return other != null && other.ValueI == ValueI; }
        public override bool Equals(object obj) { return Equals(obj as DcmTagKey); }
        public override int GetHashCode() { return (int)ValueI; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:x4},{1:x4})", Group, Element);
        }
    }

    /// <summary>A tag with its VR from the dictionary (DCMTK's DcmTag).</summary>
    public class DcmTag : DcmTagKey
    {
        public DcmTag(uint tag) : base(tag) { VR = DCMTK.Tags.GetVR(tag); }

        internal DcmTag(uint tag, string vr) : base(tag) { VR = vr; }

        public string VR { get; private set; }

    }

    /// <summary>What each VR is: text, binary numbers, bytes or a sequence.</summary>
    internal static class VRs
    {
        public static bool IsKnown(string vr)
        {
            switch (vr)
            {
                case "AE": case "AS": case "AT": case "CS": case "DA": case "DS": case "DT": case "FL": case "FD":
                case "IS": case "LO": case "LT": case "OB": case "OD": case "OF": case "OL": case "OV": case "OW":
                case "PN": case "SH": case "SL": case "SQ": case "SS": case "ST": case "SV": case "TM": case "UC":
                case "UI": case "UL": case "UN": case "UR": case "US": case "UT": case "UV":
                    return true;
            }
            return false;
        }

        /// <summary>VRs written with a 2-byte reserved field and a 4-byte length in explicit VR.</summary>
        public static bool HasLongLength(string vr)
        {
            switch (vr)
            {
                case "OB": case "OD": case "OF": case "OL": case "OV": case "OW": case "SQ":
                case "UC": case "UN": case "UR": case "UT": case "SV": case "UV":
                    return true;
            }
            return false;
        }

        public static bool IsText(string vr)
        {
            switch (vr)
            {
                case "AE": case "AS": case "CS": case "DA": case "DS": case "DT": case "IS": case "LO": case "LT":
                case "PN": case "SH": case "ST": case "TM": case "UC": case "UI": case "UR": case "UT":
                    return true;
            }
            return false;
        }

        /// <summary>Text VRs that hold one value, backslash included.</summary>
        public static bool IsSingleText(string vr)
        {
            return vr == "LT" || vr == "ST" || vr == "UT" || vr == "UR";
        }

        /// <summary>Size of one binary number, or 0 for other VRs.</summary>
        public static int NumberSize(string vr)
        {
            switch (vr)
            {
                case "US": case "SS": case "OW": return 2;
                case "UL": case "SL": case "FL": case "OF": case "OL": case "AT": return 4;
                case "FD": case "OD": case "SV": case "UV": case "OV": return 8;
            }
            return 0;
        }

        /// <summary>Binary numbers with a value multiplicity (not the O* byte/word streams).</summary>
        public static bool IsBinaryNumber(string vr)
        {
            switch (vr)
            {
                case "US": case "SS": case "UL": case "SL": case "FL": case "FD": case "AT": case "SV": case "UV":
                    return true;
            }
            return false;
        }

        public static byte PadByte(string vr)
        {
            return (byte)(vr == "UI" || vr == "OB" || vr == "UN" ? 0 : ' ');
        }

        /// <summary>Largest value length for the text VRs that have one.</summary>
        public static int MaxLength(string vr)
        {
            switch (vr)
            {
                case "AE": return 16;
                case "AS": return 4;
                case "CS": return 16;
                case "DA": return 8;
                case "DS": return 16;
                case "DT": return 26;
                case "IS": return 12;
                case "LO": return 64;
                case "LT": return 10240;
                case "PN": return 64 * 3 + 2;
                case "SH": return 16;
                case "ST": return 1024;
                case "TM": return 16;
                case "UI": return 64;
            }
            return int.MaxValue;
        }
    }
}
