/*
 * Value structs for PDF geometry: float points, integer boxes, and a page's transform, media box
 * and rotation.
 */
using System.IO.Compression;
using spMikeCtrl;

namespace DraneRia.Images
{
    public struct PdfPoint
    {
        public float X, Y; 
    }

    public struct BBox
    {
        public int Left, Top, Right, Bottom; 
    }

    struct NativePage
    {
        public Matrix Ctm;
        public PdfRect MediaBox;
        public int Rotate;
    }
}
