using Radiology.Utils;

namespace ObnoRa.Source
{
    // TEMPORARY until stubs/DCMTK.NET lands: no trim rectangle is found.
    public static class DicomSourceFile
    {
        public static void Init()
        {
        }

        public static Rect GetTrimmedRect(string fileName, out bool isTrimmed)
        {
            isTrimmed = false;
            return new Rect();
        }
    }
}
