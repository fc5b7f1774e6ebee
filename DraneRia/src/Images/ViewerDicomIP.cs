/*
 * Builds a single rotated intensity projection (maximum, minimum or average) from an MPR volume
 * and presents it as a viewer source. The constructor works out the image plane from the rotation
 * angle. The row direction is turned about the vertical axis and the column direction points down,
 * and the constructor builds a DicomFileInfo copy whose size and geometry tags match that plane.
 * The projection is computed lazily on first access through PixelData or GetCurrentImageData. It
 * is already windowed to bytes with the volume's level settings and is then shown through a second
 * window on the 0–255 range. A paired MirrorImage whose pixels were computed first lets this
 * instance flip them horizontally instead of projecting again.
 */
using DraneRia.DataAccess;
using DCMTK.NET;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DraneRia.Utils;
using DraneRia.ViewModels;
using Point = System.Windows.Point;

namespace DraneRia.Images
{
    /// <summary>
    /// Output is one byte per pixel, which is why PixelMin and PixelMax are fixed at 0 and 255 and
    /// the default window is centre 128, width 256.
    /// </summary>
    public class ViewerDicomIP : ViewerDicomSource
    {
        /// <summary>
        /// Holds the windowed projection bytes. CreatePixelData creates them on first use and
        /// Dispose releases them; the field is internal so a mirrored partner can read it in its
        /// own CreatePixelData.
        /// </summary>
        internal DicomPixelData _pixelData;

        private MPRData _data;

        /// <summary>
        /// Rotation angle in degrees about the vertical axis. It drives both the plane geometry in
        /// the constructor and the sampling grid in CreatePixelData, so the two agree only because
        /// both read this one field.
        /// </summary>
        private int _rotation;

        private Dicom3DInfo _dicom3DInfo;

        /// <summary>
        /// When set and its pixels already exist, CreatePixelData copies them flipped left to right
        /// rather than projecting again; if the partner has not been computed yet, this instance
        /// projects on its own.
        /// </summary>
        public ViewerDicomIP MirrorImage;
        private DicomFileInfo _info;

        private DicomRegionList _regionList;



        /// <summary>
        /// The base is built from the first slice's file, so the volume needs at least one slice;
        /// everything else about this image comes from the MPR data and the angle.
        /// </summary>
        public ViewerDicomIP(MPRData data, int rotationZ, MPRKind kind)
            : base(data.Slices[0].File)
        {
            _data = data;
            _rotation = rotationZ;

            Kind = kind;

            // For example, kind Maximum with rotationZ 90 gives the label "Maximum Intensity
            // Projection 90".
            Label = Kind + " Intensity Projection " + _rotation;

            // Однозначно определяем плоскость изображения
            double radian = (_rotation / 180.0f) * Math.PI;
            // The row direction is the x axis turned by the angle within the horizontal plane: 0
            // degrees gives (1, 0, 0) and 90 gives (0, 1, 0). Columns run along -z, so image row 0
            // is the top of the volume, matching z1 = (height - y) in CreatePixelData.
            var rowIOP = new Vector3((float)Math.Cos(radian), (float)Math.Sin(radian), 0);
            var colIOP = new Vector3(0.0f, 0.0f, -1.0f);
            // c is the volume's left x edge at half its y extent, with z 0; only its x and y take
            // part in the rotation below.
            var c = new Vector3(data.ImagePatientPosition.X,
                                data.ImagePatientPosition.Y + data.Size.Y / 2, 
                                0.0f);

            // NB: для повышения точности вычислений сначала вычисляем перефирийную точку, а потом сдвигаем изображение в исходную позицию центра данных
            var center2 = new Vector3(c.X + data.Size.X / 2, c.Y, c.Z + data.Size.Z / 2);
            // Rotates c about center2 in the xy plane and places the position at the top of the
            // volume in z. With rotation 0 the result is (IPP.X, IPP.Y + Size.Y / 2, IPP.Z +
            // Size.Z). With 180 the x becomes IPP.X + Size.X, the opposite edge, and y stays put
            // because c and center2 share the same y.
            var imagePatientPosition = new Vector3(
                (float)(Math.Cos(radian) * (c.X - center2.X) - Math.Sin(radian) * (c.Y - center2.Y)) + center2.X, 
                (float)(Math.Sin(radian) * (c.X - center2.X) + Math.Cos(radian) * (c.Y - center2.Y)) + center2.Y, 
                data.ImagePatientPosition.Z + data.Size.Z);
            _dicom3DInfo = new Dicom3DInfo(data.PixelSpacing, rowIOP, colIOP, imagePatientPosition, -1);

            // Создаём DicomInfo
            DicomFileInfo dataInfo = data.Slices[0].Info;
            // size is the volume extent in pixels per axis. Rows and Columns are the length of the
            // orientation vector scaled per axis by it. For rotation 0, Columns is size.X; for 90
            // it is size.Y; for 45 it is sqrt((0.707·size.X)² + (0.707·size.Y)²). Rows is the
            // rounded size.Z because the column direction is (0, 0, -1).
            var size = _data.SizeLength / _data.PixelSpacing;
            // Copies identity and series fields from the first slice but describes one synthetic
            // frame: instance 1, not clamped, and a single default window of centre 128, width 256
            // over the byte output. ToDictionary builds a new tag dictionary, so the tag edits
            // below do not touch the source slice's list.
            _info = new DicomFileInfo
            {
                SeriesInstanceUid      = dataInfo.SeriesInstanceUid,
                SeriesNumber           = dataInfo.SeriesNumber,
                SeriesDate             = dataInfo.SeriesDate,
                StudyInstanceUid       = dataInfo.StudyInstanceUid,
                Modality               = dataInfo.Modality,
                InstanceNumber         = 1,
                FrameOfReferenceUid    = dataInfo.FrameOfReferenceUid,
                NumberOfFrames         = 1,
                AcquisitionDate        = dataInfo.AcquisitionDate,
                PixelBitsAllocated     = dataInfo.PixelBitsAllocated,
                IsClampedMode          = false,
                IsDefaultInvert        = dataInfo.IsDefaultInvert,
                Rows                   = (int)Math.Round((_dicom3DInfo.ColIOP * size).Length()),
                Columns                = (int)Math.Round((_dicom3DInfo.RowIOP * size).Length()),
                WindowLevelList        = new WindowLevelItem[] { new WindowLevelItem { Name = "DEFAULT", WindowCenter = 128, WindowWidth = 256 } },
                UsedTagList            = dataInfo.UsedTagList
                                                .Where(t => t.Key != 0x00201041u) // NB: верна для аксиальных срезов, но не обязательно для произвольной проекции
                                                .ToDictionary(k => k.Key, v => v.Value),
            };
            // CheckTagValue replaces only tags the copied list already holds, so these calls keep
            // existing tag text in step with the computed geometry without adding tags. Pixel
            // spacing is written twice, joined by a backslash: 0.5 gives 0.5\0.5.
            CheckTagValue(DicomTags.Columns                             , _info.Columns.ToString());
            CheckTagValue(DicomTags.Rows                                , _info.Rows   .ToString());
            CheckTagValue(DicomTags.PixelSpacing                        , _data.PixelSpacing + @"\" + _data.PixelSpacing);
            CheckTagValue(0x00200013u /* Instance Number */,               "1");
            // Six components, row direction then column direction, separated by backslashes.
            CheckTagValue(DicomTags.ImageOrientationPatient             ,
                          _dicom3DInfo.RowIOP.X + @"\" + _dicom3DInfo.RowIOP.Y + @"\" + _dicom3DInfo.RowIOP.Z + @"\" + 
                          _dicom3DInfo.ColIOP.X + @"\" + _dicom3DInfo.ColIOP.Y + @"\" + _dicom3DInfo.ColIOP.Z);
            CheckTagValue(DicomTags.ImagePositionPatient                ,
                          _dicom3DInfo.IPP.X    + @"\" + _dicom3DInfo.IPP.Y    + @"\" + _dicom3DInfo.IPP.Z);
            // The current window starts as a separate copy of the default, so adjusting it later
            // leaves the default intact for a reset.
            DefaultWindowLevel = new WindowLevelInfo(_info.WindowLevelList[0].WindowCenter, _info.WindowLevelList[0].WindowWidth, _info.IsClampedMode);
            CurrentWindowLevel = new WindowLevelInfo(DefaultWindowLevel.Center, DefaultWindowLevel.Width, _info.IsClampedMode);
        }

        /// <summary>
        /// Overwrites a tag value only if the tag is present; absent tags are ignored.
        /// </summary>
        private void CheckTagValue(uint tag, string value)
        {
            if (_info.UsedTagList.ContainsKey(tag))
                _info.UsedTagList[tag] = value;
        }






        public MPRKind Kind
        {
            get;
            private set;
        }

        public MPRData MPRData
        {
            get
            {
                return _data;
            }
        }




        /// <summary>
        /// Produces one byte per output pixel. It first builds a table that maps each point of an
        /// Nx by Ny horizontal grid, rotated about the grid centre, to volume x and y, or to NaN
        /// when the rotated point leaves the grid. Each output column x then casts a ray along grid
        /// rows k, while each output row y fixes the height. Every sample is moved by RotationBack,
        /// read from the volume, rescaled and windowed to a byte, and the bytes along the ray are
        /// reduced to their maximum, minimum or average.
        /// </summary>
        private unsafe DicomPixelData CreatePixelData(bool fast)
        {
            int width  = Width;
            int height = Height;

            // Reuses the partner's level info and reverses each row: with mirrorW 4, source
            // columns 0, 1, 2, 3 land in columns 3, 2, 1, 0. This path depends on the partner
            // having been projected first.
            if (MirrorImage != null && MirrorImage._pixelData != null)
            {
                var mirrorPixels = (byte*)MirrorImage._pixelData.Pixels;
                int mirrorW = MirrorImage.Width;
                int mirrorH = MirrorImage.Height;

                var result = new DicomPixelData(width * height, MirrorImage._pixelData.LevelInfo);
                var pixels = (byte*)result.Pixels;
                for (int y = 0; y < mirrorH; y++)
                {
                    for (var j = 0; j < mirrorW; j++)
                    {
                        pixels[y * mirrorW + mirrorW - j - 1] = mirrorPixels[y * mirrorW + j];
                    }
                }
                return result;
            }

            // The wait cursor is shown only while projecting; the mirror path returns before this
            // point and never changes it.
            var oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            // Nx and Ny are the volume's horizontal extent in whole pixels, truncated; they size
            // the sampling grid independently of the output Width and Height.
            int Nx = (int)(_data.SizeLength.X / _data.PixelSpacing);
            int Ny = (int)(_data.SizeLength.Y / _data.PixelSpacing);

            double radian = (_rotation / 180.0f) * Math.PI;
            double cos = Math.Cos(radian);
            double sin = Math.Sin(radian);
                // The table holds an interleaved x, y pair per grid point, so point (x, y) sits at
                // 2 * (y * Nx + x). It is filled in parallel by rows, each iteration writing only
                // its own entries, and afterwards it is only read.
                float[] sincosTable = new float[2 * Nx * Ny];
                Parallel.For(0, Ny, y =>
                {
                    for (var x = 0; x < Nx; x++)
                    {
                        // Nx / 2 is integer division while the shift back uses Nx / 2.0f, so with
                        // Nx 5 and rotation 0, x 0 maps to 0.5. With rotation 90 on a 100-pixel
                        // grid, x 0 and y 0 give x1 = y1 = -50 and xMap = 100, which fails xMap <
                        // Nx and becomes NaN.
                        double x1 = x - Nx / 2;
                        double y1 = y - Ny / 2;
                        float xMap = (float)(x1 * cos - y1 * sin + Nx / 2.0f);
                        float yMap = (float)(x1 * sin + y1 * cos + Ny / 2.0f);
                        int index = 2 * (y * Nx + x);
                        if (xMap >= 0 && xMap < Nx && yMap >= 0 && yMap < Ny)
                        {
                            // Grid positions become volume x and y by scaling with pixel spacing
                            // and adding the volume origin; z is added per output row later.
                            sincosTable[index]     = xMap * _data.PixelSpacing + _data.ImagePatientPosition.X;
                            sincosTable[index + 1] = yMap * _data.PixelSpacing + _data.ImagePatientPosition.Y;
                        }
                        else
                        {
                            sincosTable[index]     = float.NaN; // out of volume
                            sincosTable[index + 1] = float.NaN; // out of volume
                        }
                    }
                });

            var result2 = new DicomPixelData(Width * Height, MPRData.DicomLevelInfo);
            {
                var pixels = (byte*)result2.Pixels;

                // RotationBack, Kind and the window values are read into locals once, so the
                // parallel loops below capture them instead of reading properties per sample.
                var rb = _data.RotationBack;

                var kind = Kind;

                double width3 = _data.DicomLevelInfo.WindowWidth - 1;
                var high3  = (byte)255;
                var low3   = (byte)0;
                var dh3    = high3 - low3;

                // Maps a value v linearly so that the window's lower border gives 0, its centre
                // 127.5 and its upper border 255; v at or below leftBorder3 becomes 0 and v above
                // rightBorder3 becomes 255. Example: centre 40, width 401 gives width3 400,
                // borders -160.5 and 239.5, and v 39.5 maps to 127. Width 1 makes width3 0, so
                // offset and gradient are 0, the borders coincide, and only 0 or 255 results.
                double offset3   = width3 == 0 ? 0 : high3 - ((_data.DicomLevelInfo.WindowCenter - 0.5) / width3 + 0.5) * dh3;
                double gradient3 = width3 == 0 ? 0 : dh3 / width3;

                float leftBorder3  = (float)(_data.DicomLevelInfo.WindowCenter - 0.5 - width3 / 2);
                float rightBorder3 = (float)(_data.DicomLevelInfo.WindowCenter - 0.5 + width3 / 2);

                bool   rescaling3 = _data.DicomLevelInfo.Rescaling;
                float  slope3     = (float)_data.DicomLevelInfo.RescaleSlope;
                float  intercept3 = (float)_data.DicomLevelInfo.RescaleIntercept;


                // A step of 1 in both directions: every output column and every grid row is
                // sampled in the exact path.
                const int size = 1;
                if (fast)
                {
                    // The block edge is the larger image side divided by 256, so only images whose
                    // larger side is at least 512 are coarsened. 600 by 400 gives blocks of 2; 511
                    // by 511 gives 1 and falls to the full-resolution branch.
                    var blockSize = (height > width ? height : width) / 256;
                    if (blockSize > 1)
                    {
                        int blockCountY = height / blockSize;
                        // Each iteration handles one band of blockSize rows. It samples only every
                        // blockSize-th output column and grid row and fills the whole block with
                        // the result, so the work shrinks by about blockSize cubed.
                        Parallel.For(0, blockCountY, y =>
                        {
                            for (int x = 0; x < width; x += blockSize)
                            {
                                int count = 0;
                                byte inval = 0;
                                long sum = 0;
                                // Output columns past the grid width get no samples, leaving count
                                // 0 and the pixel at low for every kind.
                                if (x < Nx)
                                    for (var k = 0; k < Ny; k += blockSize)
                                    {
                                        int index = 2 * (k * Nx + x);
                                        // NaN entries lie outside the rotated grid and are skipped
                                        // without counting, so they affect neither the average nor
                                        // the minimum.
                                        var x1 = index < sincosTable.Length - 1 ? sincosTable[index] : float.NaN;
                                        if (!float.IsNaN(x1))
                                        {
                                            count++;
                                            var y1 = sincosTable[index + 1];
                                            // Height is taken from the band's top row, measured up
                                            // from the image bottom, so output row 0 is the
                                            // highest level of the volume.
                                            var z1 = (height - y * blockSize) * _data.PixelSpacing + _data.ImagePatientPosition.Z;
                                            // Если локализатор повёрнут на J, то ротацию J нужно повернуть назад на -J, чтобы проекция получилась корректной
                                            var x2 = rb.M11 * x1 + rb.M12 * y1 + rb.M13 * z1 + rb.M14;
                                            var y2 = rb.M21 * x1 + rb.M22 * y1 + rb.M23 * z1 + rb.M24;
                                            var z2 = rb.M31 * x1 + rb.M32 * y1 + rb.M33 * z1 + rb.M34;
                                            // The fast path reads one voxel at the truncated
                                            // position with weight 1 instead of interpolating.
                                            var val = MPRData.GetVoxelVal((int)x2, (int)y2, (int)z2, 1);
                                            var val2 = rescaling3 ? val * slope3 + intercept3 : val;
                                            byte val3;
                                            if (val2 <= leftBorder3)
                                                val3 = low3;
                                            else
                                            if (val2 > rightBorder3)
                                                val3 = high3;
                                            else
                                                val3 = (byte)(offset3 + val2 * gradient3); // NB: при rescaling == false val д.б. float! Иначе неверный результат!
                                            // Maximum keeps the largest byte, since inval starts
                                            // at 0. Minimum takes the first counted sample and
                                            // then anything smaller, so skipped NaN samples cannot
                                            // leave it stuck at 0. Every other kind sums the bytes
                                            // for an average.
                                            switch (kind)
                                            {
                                                case MPRKind.Maximum:
                                                {
                                                    if (k == 0 || inval < val3)
                                                        inval = val3;
                                                    break;
                                                }
                                                case MPRKind.Minimum:
                                                {
                                                    if (count == 1 || inval > val3)
                                                        inval = val3;
                                                    break;
                                                }
                                                default:
                                                {
                                                    sum += val3;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                // Integer division truncates: bytes 10, 11 and 11 average to 10.
                                // With no samples the block becomes low.
                                if (kind == MPRKind.Average)
                                {
                                    inval = count > 0 ? (byte)(sum / count) : low3;
                                }
                                // Fills the block, clipped at width and height, so partial blocks
                                // on the right and bottom stay in bounds.
                                for (var cy = y * blockSize; cy < (y + 1) * blockSize && cy < height; cy++)
                                    for (int cx = x; cx < x + blockSize && cx < width; cx++)
                                        pixels[cy * width + cx] = inval;
                            }
                        });
                    }
                    else
                    {
                        // Full-resolution branch for smaller images: one sample per column and
                        // grid row, trilinearly interpolated.
                        Parallel.For(0, height, y =>
                        {
                            for (int x = 0; x < width; x += 1)
                            {
                                int count = 0;
                                byte inval = 0;
                                long sum = 0;
                                if (x < Nx)
                                    for (var k = 0; k < Ny; k += 1)
                                    {
                                        int index = 2 * (k * Nx + x);
                                        var x1 = index < sincosTable.Length - 1 ? sincosTable[index] : float.NaN;
                                        if (!float.IsNaN(x1))
                                        {
                                            count++;
                                            var y1 = sincosTable[index + 1];
                                            var z1 = (height - y) * _data.PixelSpacing + _data.ImagePatientPosition.Z;
                                            // Если локализатор повёрнут на J, то ротацию J нужно повернуть назад на -J, чтобы проекция получилась корректной
                                            var x2 = rb.M11 * x1 + rb.M12 * y1 + rb.M13 * z1 + rb.M14;
                                            var y2 = rb.M21 * x1 + rb.M22 * y1 + rb.M23 * z1 + rb.M24;
                                            var z2 = rb.M31 * x1 + rb.M32 * y1 + rb.M33 * z1 + rb.M34;
                                            // The floor gives the lower corner and the fractions
                                            // weight the eight neighbours. For fractions 0.25, 0.5
                                            // and 0, every corner at z2a + 1 gets weight 0, and
                                            // the (x2a, y2a, z2a) corner gets 0.75 · 0.5 · 1 =
                                            // 0.375. The eight weights sum to 1.
                                            int x2a = (int)Math.Floor(x2);
                                            int y2a = (int)Math.Floor(y2);
                                            int z2a = (int)Math.Floor(z2);
                                            var x2p = x2 - x2a;
                                            var y2p = y2 - y2a;
                                            var z2p = z2 - z2a;
                                            var val = MPRData.GetVoxelVal(x2a,     y2a,     z2a,     (1 - x2p) * (1 - y2p) * (1 - z2p)) +
                                                      MPRData.GetVoxelVal(x2a,     y2a,     z2a + 1, (1 - x2p) * (1 - y2p) * z2p) +
                                                      MPRData.GetVoxelVal(x2a,     y2a + 1, z2a,     (1 - x2p) * y2p * (1 - z2p)) +
                                                      MPRData.GetVoxelVal(x2a,     y2a + 1, z2a + 1, (1 - x2p) * y2p * z2p) +
                                                      MPRData.GetVoxelVal(x2a + 1, y2a,     z2a,     x2p * (1 - y2p) * (1 - z2p)) +
                                                      MPRData.GetVoxelVal(x2a + 1, y2a,     z2a + 1, x2p * (1 - y2p) * z2p) +
                                                      MPRData.GetVoxelVal(x2a + 1, y2a + 1, z2a,     x2p * y2p * (1 - z2p)) +
                                                      MPRData.GetVoxelVal(x2a + 1, y2a + 1, z2a + 1, x2p * y2p * z2p);
                                            var val2 = rescaling3 ? val * slope3 + intercept3 : val;
                                            byte val3;
                                            if (val2 <= leftBorder3)
                                                val3 = low3;
                                            else
                                            if (val2 > rightBorder3)
                                                val3 = high3;
                                            else
                                                val3 = (byte)(offset3 + val2 * gradient3); // NB: при rescaling == false val д.б. float! Иначе неверный результат!
                                            switch (kind)
                                            {
                                                case MPRKind.Maximum:
                                                {
                                                    if (k == 0 || inval < val3)
                                                        inval = val3;
                                                    break;
                                                }
                                                case MPRKind.Minimum:
                                                {
                                                    if (count == 1 || inval > val3)
                                                        inval = val3;
                                                    break;
                                                }
                                                default:
                                                {
                                                    sum += val3;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                if (kind == MPRKind.Average)
                                {
                                    // Each output pixel belongs to exactly one row iteration, so
                                    // the parallel writes never overlap.
                                    pixels[y * width + x] = count > 0 ? (byte)(sum / count) : low3;
                                }
                                else
                                {
                                    pixels[y * width + x] = inval;
                                }
                            }
                        });
                    }
                }
                else
                {
                    // Runs whenever fast is false, whatever the image size, repeating the
                    // full-resolution interpolated projection with step size.
                    Parallel.For(0, height, y =>
                    {
                        for (int x = 0; x < width; x += size)
                        {
                            int count = 0;
                            byte inval = 0;
                            long sum = 0;
                            if (x < Nx)
                                for (var k = 0; k < Ny; k += size)
                                {
                                    int index = 2 * (k * Nx + x);
                                    var x1 = index < sincosTable.Length - 1 ? sincosTable[index] : float.NaN;
                                    if (!float.IsNaN(x1))
                                    {
                                        count++;
                                        var y1 = sincosTable[index + 1];
                                        var z1 = (height - y) * _data.PixelSpacing + _data.ImagePatientPosition.Z;
                                        // Если локализатор повёрнут на J, то ротацию J нужно повернуть назад на -J, чтобы проекция получилась корректной
                                        var x2    = rb.M11 * x1 + rb.M12 * y1 + rb.M13 * z1 + rb.M14;
                                        var y2    = rb.M21 * x1 + rb.M22 * y1 + rb.M23 * z1 + rb.M24;
                                        var z2    = rb.M31 * x1 + rb.M32 * y1 + rb.M33 * z1 + rb.M34;
                                            int x2a = (int)Math.Floor(x2);
                                            int y2a = (int)Math.Floor(y2);
                                            int z2a = (int)Math.Floor(z2);
                                            var x2p = x2 - x2a;
                                            var y2p = y2 - y2a;
                                            var z2p = z2 - z2a;
                                        var val   = MPRData.GetVoxelVal(x2a,     y2a,     z2a,     (1 - x2p) * (1 - y2p) * (1 - z2p)) +
                                                    MPRData.GetVoxelVal(x2a,     y2a,     z2a + 1, (1 - x2p) * (1 - y2p) * z2p) +
                                                    MPRData.GetVoxelVal(x2a,     y2a + 1, z2a,     (1 - x2p) * y2p * (1 - z2p)) +
                                                    MPRData.GetVoxelVal(x2a,     y2a + 1, z2a + 1, (1 - x2p) * y2p * z2p) +
                                                    MPRData.GetVoxelVal(x2a + 1, y2a,     z2a,     x2p * (1 - y2p) * (1 - z2p)) +
                                                    MPRData.GetVoxelVal(x2a + 1, y2a,     z2a + 1, x2p * (1 - y2p) * z2p) +
                                                    MPRData.GetVoxelVal(x2a + 1, y2a + 1, z2a,     x2p * y2p * (1 - z2p)) +
                                                    MPRData.GetVoxelVal(x2a + 1, y2a + 1, z2a + 1, x2p * y2p * z2p);  // NB: Учёт усреднения в трёх измерениях вместо простого val /= size * size / MPRData.SliceThick;
                                        var val2  = rescaling3 ? val * slope3 + intercept3 : val;
                                        byte val3;
                                        if (val2 <= leftBorder3)
                                            val3 = low3;
                                        else
                                            if (val2 > rightBorder3)
                                                val3 = high3;
                                        else
                                            val3 = (byte)(offset3 + val2 * gradient3); // NB: при rescaling == false val д.б. float! Иначе неверный результат!
                                        switch (kind)
                                        {
                                            case MPRKind.Maximum:
                                            {
                                                if (k == 0 || inval < val3)
                                                    inval = val3;
                                                break;
                                            }
                                            case MPRKind.Minimum:
                                            {
                                                if (count == 1 || inval > val3)
                                                    inval = val3;
                                                break;
                                            }
                                            default:
                                            {
                                                sum += val3;
                                                break;
                                            }
                                        }
                                    }
                                }
                            if (kind == MPRKind.Average)
                            {
                                pixels[y * width + x] = count > 0 ? (byte)(sum / count) : low3;
                            }
                            else
                            {
                                pixels[y * width + x] = inval;
                            }
                        }
                    });
                }
            }

            // Restores whatever cursor override was active before projecting.
            Mouse.OverrideCursor = oldCursor;

            return result2;
        }




        /// <summary>
        /// Projects with the fast path on first call. A pending TempWindowLevel, or a copy of the
        /// current window when none is pending, is folded into CurrentWindowLevel and then cleared,
        /// so each call consumes it once.
        /// </summary>
        public override MemoryImageData GetCurrentImageData(int frameIndex)
        {
            if (_pixelData == null)
                _pixelData = CreatePixelData(true);

            if (TempWindowLevel == null)
                TempWindowLevel = new WindowLevelTemp { Center = CurrentWindowLevel.Center, Width = CurrentWindowLevel.Width };

            // NB: храним _pixelData подогнанными под заданное окно, а не оригинальными
            if (TempWindowLevel != null)
                CurrentWindowLevel.Init(TempWindowLevel.Center, TempWindowLevel.Width, TempWindowLevel.IsShift);
            TempWindowLevel = null;


            // Rows are copied one at a time because the result advances by its own stride while
            // _pixelData is packed at exactly width bytes per row. The second window is then
            // applied to the copy, leaving the cached bytes as they were.
            var result = new MemoryImageData(Width, Height, false);
            int stride  = result.Size / result.Height;
            int width2  = result.Width;
            Parallel.For(0, result.Height, y =>
            {
                Win32.CopyMemory(result.Pixels + y * stride, _pixelData.Pixels + y * width2, (uint)width2);
            });
            ProcessWLPixels(result, true, CurrentWindowLevel.Center, CurrentWindowLevel.Width);
            return result;
        }









        public override Dicom3DInfo Dicom3DInfo
        {
            get
            {
                return _dicom3DInfo; 
            }
        }

        public override SUVInfo SUVInfo
        {
            get
            {
                // Returns the first slice's SUVInfo on each access, without caching.
                return MPRData.Slices[0].SUVInfo; // NB: фиктивный SUVInfo для ViewerDicomMIP
            }
        }

        /// <summary>
        /// Matches the byte range that CreatePixelData writes.
        /// </summary>
        public override float PixelMin
        {
            get
            {
                // NB: ноль
                return 0;
            }
        }

        public override float PixelMax
        {
            get
            {
                // NB: 255
                return 255;
            }
        }

        public override DicomFileInfo Info
        {
            get
            {
                return _info;
            }
        }

        public override DicomPixelData PixelData
        {
            get
            {
                // Uses the same lazy fast projection as GetCurrentImageData, so whichever is
                // reached first pays the cost.
                if (_pixelData == null)
                    _pixelData = CreatePixelData(true);
                return _pixelData;
            }
        }

        public override DicomRegionList RegionList
        {
            get
            {
                // Built once: a single region covering the whole image, with the volume's pixel
                // spacing on both axes in mm and the volume's measurement setting.
                if (_regionList == null)
                {
                    _regionList = new DicomRegionList(1);
                    _regionList.Add(new DicomRegion(new Rectangle(0, 0, Width, Height), 0, 0, 0, 0, true, 
                                                    _data.PixelSpacing, _data.PixelSpacing, "mm", "mm", _data.Measurement, RegionSpatialFormat.None, RegionDataType.None));
                }
                return _regionList;
            }
        }


        /// <summary>
        /// Base cleanup runs first; then the projection buffer is freed and the field cleared, so a
        /// second Dispose does not free it again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (_pixelData != null)
            {
                _pixelData.Dispose();
                _pixelData = null;
            }
        }
    }
}
