/*
 * Builds what a multiplanar viewer needs from DICOM slices: SUV scaling values, per-image plane
 * geometry, and a stacked voxel volume that can be resampled along any plane. Dicom3DInfo converts
 * between pixel and patient coordinates and intersects image planes to give reference lines.
 * MPRData copies every slice into one unmanaged block and fills missing slices by linear
 * interpolation. It also stores the inverse of the volume's index-to-patient matrix, which
 * GetPixels uses to sample the block trilinearly for a target plane. The unmanaged buffers in
 * DicomPixelData and MPRData belong to their objects and are freed by Dispose.
 */
using DCMTK.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using DraneRia.ViewModels;
using System.Windows;

namespace DraneRia.Images
{
    public class WindowLevelItem
    {
        public string Name { get; set; }
        public float WindowCenter;
        public float WindowWidth;
    }

    public class WindowLevelTemp
    {
        public float Center;
        public float Width;
        public bool IsShift;
    }

    /// <summary>
    /// Owns Size unmanaged bytes allocated at construction. LevelInfo is never null because it
    /// defaults to an empty DcmPixelInfo. Dispose frees the block and zeroes Pixels, so a second
    /// call does nothing.
    /// </summary>
    public class DicomPixelData : IDisposable
    {
        public DicomPixelData(int size, DcmPixelInfo levelInfo = null)
        {
            Size = size;
            Pixels = Marshal.AllocHGlobal(size);
            LevelInfo = levelInfo ?? new DcmPixelInfo();
        }

        public int Size { get; private set; }
        public IntPtr Pixels { get; private set; }
        public DcmPixelInfo LevelInfo { get; private set; }

        public void Dispose()
        {
            if (Pixels != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Pixels);
                Pixels = IntPtr.Zero;
            }
        }
    }

    public class SUVInfo
    {
        /// <summary>
        /// Any value that cannot be read or parsed falls back to 0, null or 'U'. Times are the
        /// TotalSeconds of the parsed TimeSpan. ScaleFactor stays 0 in several cases: a null
        /// dataset, units other than the forms tested below, or a half-life or weight that is not
        /// positive.
        /// </summary>
        public SUVInfo(DcmDataset dataset)
        {
            if (dataset == null) return;

            // buffer and val are shared by all lookups, but each result is taken only when its own
            // lookup reports good(), so a value left over from an earlier lookup is never used.
            string buffer = null;
            double val = 0;
            TimeSpan timeSpan = TimeSpan.MinValue;

            SeriesTime = dataset.findAndGetString(new DcmTagKey(0x00080031), ref buffer).good() && DicomFileFormat.TryParseTagTime(buffer, out timeSpan) ? timeSpan.TotalSeconds : 0;
            AcquisitionTime = dataset.findAndGetString(new DcmTagKey(0x00080032), ref buffer).good() && DicomFileFormat.TryParseTagTime(buffer, out timeSpan) ? timeSpan.TotalSeconds : 0;

            // Only the first character is kept, upper-cased, so "m" and "M" both give 'M'.
            PatientSex = dataset.findAndGetString(new DcmTagKey(0x00100040), ref buffer).good() && !string.IsNullOrEmpty(buffer) ? buffer.ToUpper()[0] : 'U';
            PatientSize = dataset.findAndGetFloat64(new DcmTagKey(0x00101020), ref val).good() ? val : 0;
            PatientWeight = dataset.findAndGetFloat64(new DcmTagKey(0x00101030), ref val).good() ? val : 0;

            Units = dataset.findAndGetString(new DcmTagKey(0x00541001), ref buffer).good() ? buffer : null;
            DecayCorrection = dataset.findAndGetString(new DcmTagKey(0x00541102), ref buffer).good() ? buffer : null;

            // The extra true argument sits in DCMTK's searchIntoSub position, so these three
            // lookups can also find the values inside nested sequences.
            RadStartTime = dataset.findAndGetString(new DcmTagKey(0x00181072), ref buffer, true).good() && DicomFileFormat.TryParseTagTime(buffer, out timeSpan) ? timeSpan.TotalSeconds : 0;
            RadHalfLife = dataset.findAndGetFloat64(new DcmTagKey(0x00181075), ref val, 0, true).good() ? val : 0;
            RadioTotalDose = dataset.findAndGetFloat64(new DcmTagKey(0x00181074), ref val, 0, true).good() ? val : 0;

            // Units are compared ignoring case, so "bqml" also takes this branch.
            if ("Bq/cc".Equals(Units, StringComparison.InvariantCultureIgnoreCase) || "BQML".Equals(Units, StringComparison.InvariantCultureIgnoreCase))
            {
                // DecayCorrection is matched as a prefix of "ADMIN" or "START", so "STA" counts as
                // START. ADMIN uses the total dose unchanged. START decays the dose by the number
                // of half-lives elapsed from RadStartTime to SeriesTime.
                if (RadHalfLife > 0 && PatientWeight > 0)
                {
                    // A missing DecayCorrection matches neither, and an empty value matches
                    // "ADMIN"; with no match CorrectionDosage stays 0 and the division below
                    // gives infinity.
                    if (DecayCorrection != null && "ADMIN".StartsWith(DecayCorrection))
                        CorrectionDosage = RadioTotalDose;
                    else if (DecayCorrection != null && "START".StartsWith(DecayCorrection))
                        CorrectionDosage = RadioTotalDose * Math.Pow(0.5, (SeriesTime - RadStartTime) / RadHalfLife);

                    // Example: a dose of 370000000 with a half-life of 6586 and 3293 seconds
                    // elapsed gives 370000000 × 0.5^0.5 ≈ 261630000. With a weight of 70 the
                    // factor is 1000 × 70 / 261630000 ≈ 0.000268.
                    ScaleFactor = 1000 * PatientWeight / CorrectionDosage;
                    return;
                }
            }
            else if ("CNTS".Equals(Units, StringComparison.InvariantCultureIgnoreCase))
            {
                // For CNTS the factor is read directly from the dataset, or 0 when absent.
                ScaleFactor = dataset.findAndGetFloat64(new DcmTagKey(0x7053, 0x1000), ref val).good() ? val : 0;
            }
        }

        public char PatientSex;
        public double PatientSize;
        public double PatientWeight;

        public string Units;
        public string DecayCorrection;
        public double RadHalfLife;
        public double RadStartTime;
        public double RadioTotalDose;
        public double AcquisitionTime;
        public double SeriesTime;

        public double CorrectionDosage;
        public double ScaleFactor;
    }

    /// <summary>
    /// Geometry of one image plane. RowIOP and ColIOP are the directions of increasing x and y, and
    /// NrmIOP is their cross product. IPP is the patient position of pixel (0,0), and PixelSpacing
    /// gives the patient distance per pixel.
    /// </summary>
    public class Dicom3DInfo
    {
        /// <summary>
        /// Uses square pixels and marks the geometry usable without checking the vectors.
        /// </summary>
        public Dicom3DInfo(float pixelSpacing, Vector3 rowIOP, Vector3 colIOP, Vector3 imagePositionPatient, float sliceSpacing)
        {
            PixelSpacing = new Vector2(pixelSpacing, pixelSpacing);
            RowIOP = rowIOP;
            ColIOP = colIOP;
            NrmIOP = Vector3.Cross(RowIOP, ColIOP);
            IPP = imagePositionPatient;
            SliceSpacing = sliceSpacing;
            HasPositions = true;
        }
        /// <summary>
        /// count records how many of spacing, orientation and position parsed, and HasPositions is
        /// true only when all three did. A null dataset leaves HasPositions false and every vector
        /// zero.
        /// </summary>
        public Dicom3DInfo(DcmDataset dataset)
        {
            if (dataset == null)
            {
                HasPositions = false;
                return;
            }

            string str = null;
            int count = 0;

            // Spacing defaults to 1 when the tag is missing or has fewer than two values, but
            // count is then not raised, so HasPositions ends false.
            PixelSpacing = new Vector2(1, 1);
            if (dataset.findAndGetString(new DcmTagKey(0x00280030), ref str).good() && !string.IsNullOrEmpty(str))
            {
                var arr = DicomUtils.GetArray(str);
                if (arr.Length > 1)
                {
                    PixelSpacing.X = arr[0];
                    PixelSpacing.Y = arr[1];
                    count++;
                }
            }

            // Orientation needs six values: the row direction first, then the column direction.
            if (dataset.findAndGetString(new DcmTagKey(0x00200037), ref str).good() && !string.IsNullOrEmpty(str))
            {
                var arr = DicomUtils.GetArray(str);
                if (arr.Length > 5)
                {
                    RowIOP = new Vector3(arr[0], arr[1], arr[2]);
                    ColIOP = new Vector3(arr[3], arr[4], arr[5]);
                    NrmIOP = Vector3.Cross(RowIOP, ColIOP);
                    count++;
                }
            }

            if (dataset.findAndGetString(new DcmTagKey(0x00200032), ref str).good() && !string.IsNullOrEmpty(str))
            {
                var arr = DicomUtils.GetArray(str);
                if (arr.Length > 2)
                {
                    IPP = new Vector3(arr[0], arr[1], arr[2]);
                    count++;
                }
            }

            double val = 0;
            // Slice spacing and thickness are optional; they are 0 when absent and do not affect
            // HasPositions.
            SliceSpacing = dataset.findAndGetFloat64(new DcmTagKey(0x00180088), ref val).good() ?
                                                      (float)val : 0;

            SliceThickness = dataset.findAndGetFloat64(new DcmTagKey(0x00180050), ref val).good() ?
                                                      (float)val : 0;

            HasPositions = count == 3;
        }

        public bool HasPositions;
        public Vector2 PixelSpacing;
        public Vector3 RowIOP;
        public Vector3 ColIOP;
        public Vector3 NrmIOP;
        public Vector3 IPP;
        public float SliceThickness;
        public float SliceSpacing;

        /// <summary>
        /// Returns the four corners in patient space in the order (0,0), (width,0), (0,height),
        /// (width,height): i % 2 picks the x edge and i / 2 the y edge. GetLine relies on this
        /// order.
        /// </summary>
        public Vector3[] GetSyncData(int width, int height)
        {
            if (!HasPositions) return null;

            var res = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                res[i] = ImageToPatient(((i % 2) == 0) ? 0 : width, ((i / 2) == 0) ? 0 : height);
            }
            return res;
        }

        /// <summary>
        /// Intersects another image's rectangle, given as four corners in GetSyncData order, with
        /// this image's plane, which passes through its centre with normal NrmIOP. Returns the two
        /// crossing points in this image's pixel coordinates, or null when fewer than two edges
        /// cross.
        /// </summary>
        public Point[] GetLine(Vector3[] data, int width, int height)
        {
            if (!HasPositions) return null;

            Point[] res = null;
            Vector3 center = ImageToPatient(width / 2.0f, height / 2.0f);
            var resPoints = new List<Vector3>();
            // The loop walks the edges 0→1, 0→2, 3→2 and 3→1: basePoint is corner 0 for i < 2 and
            // corner 3 otherwise. It stops at two points, so the result never holds more than two.
            for (int i = 0; i < 4 && resPoints.Count < 2; i++)
            {
                var basePoint = data[3 * (i / 2)];
                var vector = data[((i % 3) > 0) ? 2 : 1] - basePoint;
                var baseVector = center - basePoint;

                float dotProd = Vector3.Dot(NrmIOP, vector);
                // Edges almost parallel to the plane are skipped because dividing by a near-zero
                // dot product would give an unbounded t. NrmIOP need not be unit length, since its
                // scale cancels in the ratio.
                if (Math.Abs(dotProd) > 0.00001)
                {
                    float t = Vector3.Dot(NrmIOP, baseVector) / dotProd;
                    // t is the fraction along the edge where the plane is crossed, so 0.5 is the
                    // midpoint. The 0.001 margin keeps a crossing that lies exactly on a corner,
                    // and two edges sharing that corner may then give the same point.
                    if (t >= -0.001f && t <= 1.001f)
                    {
                        resPoints.Add(basePoint + t * vector);
                    }
                }
            }

            if (resPoints.Count > 1)
            {
                res = new Point[resPoints.Count];
                for (int i = 0; i < res.Length; i++)
                    res[i] = PatientToImage(resPoints[i]);
            }
            return res;
        }

        public Vector3 ImageToPatient(float x, float y)
        {
            // Row direction is scaled by PixelSpacing.Y and column direction by PixelSpacing.X.
            // PatientToImage divides by the same axes, so both must change together.
            return new Vector3(RowIOP.X * PixelSpacing.Y * (x) + ColIOP.X * PixelSpacing.X * (y) + IPP.X,
                               RowIOP.Y * PixelSpacing.Y * (x) + ColIOP.Y * PixelSpacing.X * (y) + IPP.Y,
                               RowIOP.Z * PixelSpacing.Y * (x) + ColIOP.Z * PixelSpacing.X * (y) + IPP.Z);
        }

        public Vector3 ImageToPatient(Point point)
        {
            return ImageToPatient((float)point.X, (float)point.Y);
        }

        /// <summary>
        /// Projects the offset from IPP onto the row and column directions and divides each by its
        /// matching spacing. The component along the normal is dropped, so a point off the plane
        /// maps to its foot on the plane. This inverts ImageToPatient only when RowIOP and ColIOP
        /// are unit length and perpendicular.
        /// </summary>
        public Point PatientToImage(Vector3 point)
        {
            point = point - IPP;
            return new Point()
            {
                X = (RowIOP.X * point.X + RowIOP.Y * point.Y + RowIOP.Z * point.Z) / PixelSpacing.Y,
                Y = (ColIOP.X * point.X + ColIOP.Y * point.Y + ColIOP.Z * point.Z) / PixelSpacing.X,
            };
        }

        /// <summary>
        /// Compares the angle between the two normals in whole degrees, truncated. Planes count as
        /// parallel below 15° or above 165°, so opposite normals also match. Example: a dot product
        /// of 0.97 gives about 14.07°, truncated to 14, which is parallel; 0.96 gives about 16.26°,
        /// which is not.
        /// </summary>
        public bool IsParallelTo(Dicom3DInfo info)
        {
            if (!HasPositions || !info.HasPositions) return false;

            var a = Vector3.Dot(Vector3.Normalize(info.NrmIOP), Vector3.Normalize(NrmIOP));
            // A zero normal normalises to NaN, so geometry without a usable orientation never
            // counts as parallel.
            if (float.IsNaN(a)) return false;

            // The dot product is clamped to [-1, 1] because rounding can push it just outside that
            // range, where Acos returns NaN.
            var d = (int)(180f * Math.Abs((float)Math.Acos(a < -1 ? -1 : (a > 1 ? 1 : a))) / Math.PI);
            return Math.Abs(0 - d) < AngleToleranceDegrees || Math.Abs(180 - d) < AngleToleranceDegrees;
        }

        private const float AngleToleranceDegrees = 15.0f;
    }

    public class DicomCalibration
    {
        public double PixelRatio;
        public string Unit;
    }

    /// <summary>
    /// Voxel volume stored slice after slice, with VoxelSize bytes per sample. slices[0] must not
    /// be null, because it supplies the orientation, spacing, bit depth and level info for the
    /// whole volume. Slice i is placed sliceShift × i along the normal from slices[0]. The object
    /// owns Voxels and every model put into Series.
    /// </summary>
    public class MPRData : IDisposable
    {
        public MPRData(ViewerDicomImage[] slices, int width, int height, float sliceShift, bool isIrregular)
        {
            Slices = slices;
            SliceShift = sliceShift;
            // The smaller in-plane spacing is used for both axes; for example, spacing (0.7, 0.8)
            // gives 0.7.
            _pixelSpacing = Math.Min(slices[0].Dicom3DInfo.PixelSpacing.X, slices[0].Dicom3DInfo.PixelSpacing.Y);
            _boundX = width;
            _boundY = height;
            _boundZ = slices.Length;
            IsIrregular = isIrregular;

            // Every kind starts present with a null value, so lookups by these keys and the loop
            // in Dispose find each key.
            Series = new Dictionary<MPRKind, ImageSeriesModel>()
            {
                { MPRKind.Coronal, null },
                { MPRKind.Sagittal, null },
                { MPRKind.Axial, null },
                { MPRKind.Maximum, null },
                { MPRKind.Average, null },
                { MPRKind.Minimum, null },
            };

            var row = slices[0].Dicom3DInfo.RowIOP;
            var col = slices[0].Dicom3DInfo.ColIOP;
            var nrm = slices[0].Dicom3DInfo.NrmIOP;

            Measurement = slices[0].RegionList.GetPointRegion(BoundX / 2.0, BoundY / 2.0).Measurement;

            #region Get size
            float width0 = slices[0].Width * _pixelSpacing;
            float height0 = slices[0].Height * _pixelSpacing;
            var min = new Vector3();
            // Builds the patient-space bounding box from eight corners. i / 4 picks the first or
            // last slice, m % 2 the x edge and m / 2 the y edge. For example, a 512-pixel width at
            // spacing 0.7 puts the far x edge 358.4 from the slice origin.
            for (int i = 0; i < 8; i++)
            {
                int m = i % 4;
                var ipp = slices[(i / 4) * (slices.Length - 1)].Dicom3DInfo.IPP;
                float x = width0 * (m % 2), y = height0 * (m / 2);
                float x1 = row.X * x + col.X * y + ipp.X;
                float y1 = row.Y * x + col.Y * y + ipp.Y;
                float z1 = row.Z * x + col.Z * y + ipp.Z;
                if (i == 0)
                {
                    min.X = x1;
                    min.Y = y1;
                    min.Z = z1;
                    _size.X = x1;
                    _size.Y = y1;
                    _size.Z = z1;
                }
                else
                {
                    if (min.X > x1) min.X = x1;
                    if (min.Y > y1) min.Y = y1;
                    if (min.Z > z1) min.Z = z1;
                    if (_size.X < x1) _size.X = x1;
                    if (_size.Y < y1) _size.Y = y1;
                    if (_size.Z < z1) _size.Z = z1;
                }
            }
            // Until this line _size held the running maximum corner; subtracting min turns it into
            // the extent. SizeLength then adds the absolute normal scaled by the pixel spacing on
            // each axis.
            _size -= min;
            SizeLength = _size + new Vector3(Math.Abs(nrm.X * _pixelSpacing), Math.Abs(nrm.Y * _pixelSpacing), Math.Abs(nrm.Z * _pixelSpacing));
            ImagePatientPosition = min;
            #endregion

            #region Create volume
            // The forward matrix maps (column, row, slice, 1) to patient space: slice 0's IPP,
            // plus column × spacing along RowIOP, plus row × spacing along ColIOP, plus slice ×
            // sliceShift along the normal. It is laid out for column vectors, matching the
            // hand-written products in GetPixels. Its inverse takes a patient point to fractional
            // indices.
            Matrix4x4.Invert(new Matrix4x4(
                row.X * _pixelSpacing, col.X * _pixelSpacing, nrm.X * sliceShift, slices[0].Dicom3DInfo.IPP.X,
                row.Y * _pixelSpacing, col.Y * _pixelSpacing, nrm.Y * sliceShift, slices[0].Dicom3DInfo.IPP.Y,
                row.Z * _pixelSpacing, col.Z * _pixelSpacing, nrm.Z * sliceShift, slices[0].Dicom3DInfo.IPP.Z,
                0, 0, 0, 1), out _rotationBack);
            #endregion

            #region Get pixels
            // VoxelSize is whole bytes per sample, so 16 allocated bits give 2. levelSize is the
            // byte size of one slice built from the width and height arguments, e.g. 512 × 512 × 2
            // = 524288.
            VoxelSize = slices[0].Info.PixelBitsAllocated / 8;
            int levelSize = BoundX * BoundY * VoxelSize;

            Voxels = Marshal.AllocHGlobal(BoundZ * levelSize);
            unsafe
            {
                var ptr = (byte*)Voxels;
                var sliceCount = slices.Length;
                DicomLevelInfo = new DcmPixelInfo();
                // Slice 0 is copied alone because its copy is the only one that fills
                // DicomLevelInfo. Signed must be known before the gap filling below picks its
                // typed path.
                slices[0].CopyPixels(Voxels, levelSize, DicomLevelInfo);
                Signed = DicomLevelInfo.AbsMinimum < 0;

                // Each remaining slice copies in parallel into its own region at i × levelSize, so
                // the writes never overlap. Null entries leave their region as allocated for the
                // loop below to fill.
                System.Threading.Tasks.Parallel.For(1, sliceCount, (i) =>
                {
                    if (slices[i] != null)
                        slices[i].CopyPixels((IntPtr)(ptr + i * levelSize), levelSize, null);
                });
                // Fills each run of null slices by linear interpolation between the slice before
                // the run and the next non-null slice after it, and the scan never passes the last
                // index. Each sample adds an integer step of (after − before) / gap per missing
                // slice. Example: 100 before, 130 after, with slices 3 and 4 missing, gives a step
                // of 10, so slice 3 gets 110 and slice 4 gets 120.
                for (int i = 1; i < sliceCount - 1; i++)
                {
                    if (slices[i] == null)
                    {
                        int sliceBefore = i - 1;
                        int sliceAfter = i + 1;

                        for (; sliceAfter < sliceCount - 1 && slices[sliceAfter] == null; sliceAfter++) ;

                        if (VoxelSize == 1)
                        {
                            if (Signed)
                            {
                                for (int j = 0; j < levelSize; j++)
                                {
                                    int start = sliceBefore + 1;
                                    var value = ((sbyte*)(ptr + sliceBefore * levelSize))[j];
                                    var step = (sbyte)((((sbyte*)(ptr + sliceAfter * levelSize))[j] -
                                        ((sbyte*)(ptr + sliceBefore * levelSize))[j]) / (sliceAfter - sliceBefore));
                                    for (; start < sliceAfter; start++)
                                    {
                                        value += step;
                                        ((sbyte*)(ptr + start * levelSize))[j] = value;
                                    }
                                }
                            }
                            else
                            {
                                for (int j = 0; j < levelSize; j++)
                                {
                                    int start = sliceBefore + 1;
                                    var value = ((byte*)(ptr + sliceBefore * levelSize))[j];
                                    var step = (byte)((((byte*)(ptr + sliceAfter * levelSize))[j] -
                                        ((byte*)(ptr + sliceBefore * levelSize))[j]) / (sliceAfter - sliceBefore));
                                    for (; start < sliceAfter; start++)
                                    {
                                        value += step;
                                        ((byte*)(ptr + start * levelSize))[j] = value;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For two-byte samples j counts elements, not bytes, so it runs to
                            // levelSize / 2.
                            if (Signed)
                            {
                                for (int j = 0; j < levelSize / 2; j++)
                                {
                                    int start = sliceBefore + 1;
                                    var value = ((short*)(ptr + sliceBefore * levelSize))[j];
                                    var step = (short)((((short*)(ptr + sliceAfter * levelSize))[j] -
                                        ((short*)(ptr + sliceBefore * levelSize))[j]) / (sliceAfter - sliceBefore));
                                    for (; start < sliceAfter; start++)
                                    {
                                        value += step;
                                        ((short*)(ptr + start * levelSize))[j] = value;
                                    }
                                }
                            }
                            else
                            {
                                for (int j = 0; j < levelSize / 2; j++)
                                {
                                    int start = sliceBefore + 1;
                                    var value = ((ushort*)(ptr + sliceBefore * levelSize))[j];
                                    var step = (ushort)((((ushort*)(ptr + sliceAfter * levelSize))[j] -
                                        ((ushort*)(ptr + sliceBefore * levelSize))[j]) / (sliceAfter - sliceBefore));
                                    for (; start < sliceAfter; start++)
                                    {
                                        value += step;
                                        ((ushort*)(ptr + start * levelSize))[j] = value;
                                    }
                                }
                            }
                        }

                        // Together with the loop's increment, this resumes the scan just past the
                        // slice that closed the run.
                        i = sliceAfter;
                    }
                }
            }
            #endregion
        }

        public ViewerDicomImage[] Slices { get; private set; }
        public IntPtr Voxels { get; private set; }
        public int VoxelSize { get; private set; }
        public bool Signed { get; private set; }
        public float SliceShift { get; private set; }

        public int BoundX => _boundX;
        public int BoundY => _boundY;
        public int BoundZ => _boundZ;
        public Vector3 Size => _size;
        public Vector3 SizeLength { get; private set; }
        public float PixelSpacing => _pixelSpacing;
        public string Measurement { get; private set; }
        public Dictionary<MPRKind, ImageSeriesModel> Series { get; private set; }
        public Vector3 ImagePatientPosition { get; private set; }
        public Matrix4x4 RotationBack => _rotationBack;
        public bool IsIrregular { get; private set; }

        /// <summary>
        /// Gives one neighbour's share of a trilinear sample: the stored value times weight k.
        /// Indexing runs x fastest, then y, then slice; in a 512 × 512 volume, (3, 2, 1) reads
        /// element 512 × (512 + 2) + 3 = 263171. Outside the volume the type's lowest value is used
        /// (-128, -32768 or 0), so edges fade to the minimum. A weight that is not positive returns
        /// 0 without reading memory.
        /// </summary>
        public unsafe float GetVoxelVal(int x, int y, int z, float k)
        {
            if (VoxelSize == 1)
            {
                if (Signed)
                {
                    if (k > 0)
                        return (x >= 0 && x < _boundX && y >= 0 && y < _boundY && z >= 0 && z < _boundZ) ?
                            ((sbyte*)Voxels)[_boundX * (_boundY * z + y) + x] * k : -128 * k;
                    else
                        return 0;
                }
                else
                {
                    if (k > 0)
                        return (x >= 0 && x < _boundX && y >= 0 && y < _boundY && z >= 0 && z < _boundZ) ?
                            ((byte*)Voxels)[_boundX * (_boundY * z + y) + x] * k : 0 * k;
                    else
                        return 0;
                }
            }
            else
            {
                if (Signed)
                {
                    if (k > 0)
                        return (x >= 0 && x < _boundX && y >= 0 && y < _boundY && z >= 0 && z < _boundZ) ?
                            ((short*)Voxels)[_boundX * (_boundY * z + y) + x] * k : -32768 * k;
                    else
                        return 0;
                }
                else
                {
                    if (k > 0)
                        return (x >= 0 && x < _boundX && y >= 0 && y < _boundY && z >= 0 && z < _boundZ) ?
                            ((ushort*)Voxels)[_boundX * (_boundY * z + y) + x] * k : 0 * k;
                    else
                        return 0;
                }
            }
        }

        /// <summary>
        /// Writes width × height samples of the plane described by info into pixels, which must
        /// hold that many samples of the volume's own type. Each output step moves the volume's
        /// PixelSpacing along info's row or column direction; info.PixelSpacing is not used. Rows
        /// run in parallel, and each one writes only its own row.
        /// </summary>
        public unsafe void GetPixels(IntPtr pixels, int width, int height, Dicom3DInfo info)
        {
            var row = info.RowIOP * PixelSpacing;
            var col = info.ColIOP * PixelSpacing;

            byte* ptr = (byte*)pixels;

            if (VoxelSize == 1)
            {
                if (Signed)
                {
                    sbyte* pixels2 = (sbyte*)ptr;
                    System.Threading.Tasks.Parallel.For(0, height, (y) =>
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Patient-space position of output pixel (x, y) on the target plane.
                            float x1 = row.X * x +
                                col.X * y + info.IPP.X;
                            float y1 = row.Y * x +
                                col.Y * y + info.IPP.Y;
                            float z1 = row.Z * x +
                                col.Z * y + info.IPP.Z;

                            // Applying _rotationBack gives fractional volume indices: x2 is the
                            // column, y2 the row and z2 the slice.
                            float x2 = _rotationBack.M11 * x1 +
                                _rotationBack.M12 * y1 +
                                _rotationBack.M13 * z1 +
                                _rotationBack.M14;

                            float y2 = _rotationBack.M21 * x1 +
                                _rotationBack.M22 * y1 +
                                _rotationBack.M23 * z1 +
                                _rotationBack.M24;

                            float z2 = _rotationBack.M31 * x1 +
                                _rotationBack.M32 * y1 +
                                _rotationBack.M33 * z1 +
                                _rotationBack.M34;

                            // Floor keeps negative coordinates in the right cell: -0.25 gives
                            // index -1 with fraction 0.75.
                            int ix = (int)Math.Floor(x2); float qx = x2 - ix;
                            int iy = (int)Math.Floor(y2); float qy = y2 - iy;
                            int iz = (int)Math.Floor(z2); float qz = z2 - iz;

                            // Weights of the eight surrounding voxels sum to 1. For example, qx =
                            // 0.25 with qy = qz = 0 gives 0.75 to column ix and 0.25 to column ix
                            // + 1.
                            var val = GetVoxelVal(ix, iy, iz, (1 - qx) * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix, iy, iz + 1, (1 - qx) * (1 - qy) * qz) +
                                GetVoxelVal(ix, iy + 1, iz, (1 - qx) * qy * (1 - qz)) +
                                GetVoxelVal(ix, iy + 1, iz + 1, (1 - qx) * qy * qz) +
                                GetVoxelVal(ix + 1, iy, iz, qx * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy, iz + 1, qx * (1 - qy) * qz) +
                                GetVoxelVal(ix + 1, iy + 1, iz, qx * qy * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy + 1, iz + 1, qx * qy * qz);

                            // The cast truncates toward zero, so 12.9 is stored as 12.
                            pixels2[y * width + x] = (sbyte)(val);
                        }
                    });
                }
                else
                {
                    byte* pixels2 = (byte*)ptr;
                    System.Threading.Tasks.Parallel.For(0, height, (y) =>
                    {
                        for (int x = 0; x < width; x++)
                        {
                            float x1 = row.X * x +
                                col.X * y + info.IPP.X;
                            float y1 = row.Y * x +
                                col.Y * y + info.IPP.Y;
                            float z1 = row.Z * x +
                                col.Z * y + info.IPP.Z;

                            float x2 = _rotationBack.M11 * x1 +
                                _rotationBack.M12 * y1 +
                                _rotationBack.M13 * z1 +
                                _rotationBack.M14;

                            float y2 = _rotationBack.M21 * x1 +
                                _rotationBack.M22 * y1 +
                                _rotationBack.M23 * z1 +
                                _rotationBack.M24;

                            float z2 = _rotationBack.M31 * x1 +
                                _rotationBack.M32 * y1 +
                                _rotationBack.M33 * z1 +
                                _rotationBack.M34;

                            int ix = (int)Math.Floor(x2); float qx = x2 - ix;
                            int iy = (int)Math.Floor(y2); float qy = y2 - iy;
                            int iz = (int)Math.Floor(z2); float qz = z2 - iz;

                            var val = GetVoxelVal(ix, iy, iz, (1 - qx) * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix, iy, iz + 1, (1 - qx) * (1 - qy) * qz) +
                                GetVoxelVal(ix, iy + 1, iz, (1 - qx) * qy * (1 - qz)) +
                                GetVoxelVal(ix, iy + 1, iz + 1, (1 - qx) * qy * qz) +
                                GetVoxelVal(ix + 1, iy, iz, qx * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy, iz + 1, qx * (1 - qy) * qz) +
                                GetVoxelVal(ix + 1, iy + 1, iz, qx * qy * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy + 1, iz + 1, qx * qy * qz);

                            pixels2[y * width + x] = (byte)(val);
                        }
                    });
                }
            }
            else
            {
                if (Signed)
                {
                    short* pixels2 = (short*)ptr;
                    System.Threading.Tasks.Parallel.For(0, height, (y) =>
                    {
                        for (int x = 0; x < width; x++)
                        {
                            float x1 = row.X * x +
                                col.X * y + info.IPP.X;
                            float y1 = row.Y * x +
                                col.Y * y + info.IPP.Y;
                            float z1 = row.Z * x +
                                col.Z * y + info.IPP.Z;

                            float x2 = _rotationBack.M11 * x1 +
                                _rotationBack.M12 * y1 +
                                _rotationBack.M13 * z1 +
                                _rotationBack.M14;

                            float y2 = _rotationBack.M21 * x1 +
                                _rotationBack.M22 * y1 +
                                _rotationBack.M23 * z1 +
                                _rotationBack.M24;

                            float z2 = _rotationBack.M31 * x1 +
                                _rotationBack.M32 * y1 +
                                _rotationBack.M33 * z1 +
                                _rotationBack.M34;

                            int ix = (int)Math.Floor(x2); float qx = x2 - ix;
                            int iy = (int)Math.Floor(y2); float qy = y2 - iy;
                            int iz = (int)Math.Floor(z2); float qz = z2 - iz;

                            var val = GetVoxelVal(ix, iy, iz, (1 - qx) * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix, iy, iz + 1, (1 - qx) * (1 - qy) * qz) +
                                GetVoxelVal(ix, iy + 1, iz, (1 - qx) * qy * (1 - qz)) +
                                GetVoxelVal(ix, iy + 1, iz + 1, (1 - qx) * qy * qz) +
                                GetVoxelVal(ix + 1, iy, iz, qx * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy, iz + 1, qx * (1 - qy) * qz) +
                                GetVoxelVal(ix + 1, iy + 1, iz, qx * qy * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy + 1, iz + 1, qx * qy * qz);

                            pixels2[y * width + x] = (short)(val);
                        }
                    });
                }
                else
                {
                    // Same sampling as the branches above, stored as unsigned 16-bit samples.
                    ushort* pixels2 = (ushort*)ptr;
                    System.Threading.Tasks.Parallel.For(0, height, (y) =>
                    {
                        for (int x = 0; x < width; x++)
                        {
                            float x1 = row.X * x +
                                col.X * y + info.IPP.X;
                            float y1 = row.Y * x +
                                col.Y * y + info.IPP.Y;
                            float z1 = row.Z * x +
                                col.Z * y + info.IPP.Z;

                            float x2 = _rotationBack.M11 * x1 +
                                _rotationBack.M12 * y1 +
                                _rotationBack.M13 * z1 +
                                _rotationBack.M14;

                            float y2 = _rotationBack.M21 * x1 +
                                _rotationBack.M22 * y1 +
                                _rotationBack.M23 * z1 +
                                _rotationBack.M24;

                            float z2 = _rotationBack.M31 * x1 +
                                _rotationBack.M32 * y1 +
                                _rotationBack.M33 * z1 +
                                _rotationBack.M34;

                            int ix = (int)Math.Floor(x2); float qx = x2 - ix;
                            int iy = (int)Math.Floor(y2); float qy = y2 - iy;
                            int iz = (int)Math.Floor(z2); float qz = z2 - iz;

                            var val = GetVoxelVal(ix, iy, iz, (1 - qx) * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix, iy, iz + 1, (1 - qx) * (1 - qy) * qz) +
                                GetVoxelVal(ix, iy + 1, iz, (1 - qx) * qy * (1 - qz)) +
                                GetVoxelVal(ix, iy + 1, iz + 1, (1 - qx) * qy * qz) +
                                GetVoxelVal(ix + 1, iy, iz, qx * (1 - qy) * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy, iz + 1, qx * (1 - qy) * qz) +
                                GetVoxelVal(ix + 1, iy + 1, iz, qx * qy * (1 - qz)) +
                                GetVoxelVal(ix + 1, iy + 1, iz + 1, qx * qy * qz);

                            pixels2[y * width + x] = (ushort)(val);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Frees the voxel block and disposes any series model still held, resetting both so a
        /// repeated call does nothing more. The keys are copied to an array first because the loop
        /// assigns into Series while walking them.
        /// </summary>
        public void Dispose()
        {
            if (Voxels != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Voxels);
                Voxels = IntPtr.Zero;
            }

            foreach (var key in Series.Keys.ToArray())
            {
                if (Series[key] != null)
                {
                    Series[key].Dispose();
                    Series[key] = null;
                }
            }
        }

        /// <summary>
        /// Volume size in samples: columns and rows from the constructor arguments, and the slice
        /// count.
        /// </summary>
        public int _boundX, _boundY, _boundZ;
        private Vector3 _size;
        private float _pixelSpacing;
        /// <summary>
        /// Filled only by the CopyPixels call for slice 0 in the constructor.
        /// </summary>
        public DcmPixelInfo DicomLevelInfo;
        private Matrix4x4 _rotationBack;
    }
}
