using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DraneRia.ImageSource.Dicom;
using DCMTK.NET;
using System.Windows.Threading;

namespace DraneRia.ImageSource
{
    public class WindowLevelInfo
    {
        public int Center;
        public int Width;
    }

    public class WindowLevelItem
    {
        public string PresetName;
        public int WindowCenter;
        public int WindowWidth;
    }

    public class WindowLevelTemp
    {
        public int Center;
        public int Width;
        public bool IsShift;
    }

    public class DicomImageData
    {
        public int Width;
        public int Height;
        public int Stride;
        public PixelFormat PixelFormat;
        public byte[] Pixels;
    }

    /// <summary>
    /// Класс предоставляет необходимую информацию
    /// о количестве и времени показа кадров для некоторых видов DICOM
    /// </summary>
    public class FrameInfo
    {
        /// <summary>
        /// Количество кадров/фреймов в снимке
        /// </summary>
        public int FrameCount;

        /// <summary>
        /// Время показа одного кадра/фрейма
        /// </summary>
        public int FrameTime;

        /// <summary>
        /// Вектор времен показа каждого кадра/фрейма
        /// </summary>
        public int[] FrameTimeVector;

        /// <summary>
        /// Конструктор необходимой информации
        /// </summary>
        /// <param name="dataset">DICOM-снимок для получения необходимой информации</param>
        public FrameInfo(DcmDataset dataset)
        {
            // With a null dataset every field keeps its default. FrameCount and FrameTime are 0
            // (not 40), and FrameTimeVector is null.
            if (dataset == null)
            {
                return;
            }
            string sData = null;
            int result = 0;
            // A missing, empty or non-integer NumberOfFrames yields FrameCount 0.
            OFCondition status = dataset.findAndGetString(DCMTK.NET.Dcm.NumberOfFrames, ref sData);
            if (!status.bad() && !string.IsNullOrEmpty(sData) && int.TryParse(sData, out result))
            {
                FrameCount = result;
            }
            else
            {
                FrameCount = 0;
            }
            double frameTime = 0;

            // Single-frame or unknown-count images skip timing. They end with FrameTime 40 and a
            // null FrameTimeVector.
            if (FrameCount > 1)
            {
                status = dataset.findAndGetFloat64(Dcm.FrameTime, ref frameTime);
                if (status.bad())
                {
                    frameTime = 0;
                }

                // The string read only checks that the attribute exists. Values are then read one
                // by one by index.
                status = dataset.findAndGetString(Dcm.FrameTimeVector, ref sData);
                if (!status.bad())
                {
                   List<int> timeVector = new List<int>();
                   double frameTimeSum = 0;
                    int frameTimeValuesCount = 0;
                    bool errorFlag = false;
                    for (uint i = 0; i < FrameCount; i++)
                    {
                        double frameTimeValue = 0;
                        // One unreadable entry discards the whole vector, leaving FrameTimeVector
                        // null.
                        status = dataset.findAndGetFloat64(Dcm.FrameTimeVector, ref frameTimeValue, i);
                        if (status.bad())
                        {
                            errorFlag = true;
                            break;
                        }
                        // Frame times below 1 ms are replaced by 40 ms.
                        if (frameTimeValue < 1)
                        {
                            frameTimeValue = 40;
                        }
                        // Math.Round uses banker's rounding, so 40.5 gives 40 and 41.5 gives 42.
                        timeVector.Add((int)Math.Round(frameTimeValue, 0));
                        if (frameTimeValue > 0)
                        {
                            frameTimeSum += frameTimeValue;
                            frameTimeValuesCount++;
                        }
                    }
                    if (!errorFlag)
                    {
                        // Only an exactly zero FrameTime falls back to the vector's mean. Entries
                        // 30 and 50 give 40.
                        if (frameTime.Equals(0) && frameTimeValuesCount > 0)
                        {
                            frameTime = frameTimeSum/frameTimeValuesCount;
                        }
                        FrameTimeVector = timeVector.ToArray();
                    }
                }
            }
            // FrameTime values below 1 ms become 40. 33.4 rounds to 33.
            FrameTime = frameTime < 1 ? 40 : (int)Math.Round(frameTime, 0);
            if (FrameTimeVector != null)
            {
                // The first vector entry is always overwritten with FrameTime.
                FrameTimeVector[0] = FrameTime;
            }
        }
    }

    /// <summary>
    /// Класс предоставляет необходимую информацию 
    /// о снимках для реализации синхронного просмотра
    /// </summary>
    public class SyncReferenceInfo
    {
        /// <summary>
        /// Номер снимка
        /// </summary>
        public string InstanceNumber;

        /// <summary>
        /// Идентификатор системы отсчета для снимка
        /// </summary>
        public string FrameOfReferenceUid;

        /// <summary>
        /// Координата снимка относительно направления вектора нормали к первому снимку серии
        /// </summary>
        public double SliceLocation;

        /// <summary>
        /// Нормаль к плоскости снимка
        /// </summary>
        public Vector3D nIOP;

        /// <summary>
        /// Отношение пикселя к реальным размерам исследуемого объекта
        /// </summary>
        private Vector PixelSpacing;

        /// <summary>
        /// Вектор X опорной плоскости изображения
        /// </summary>
        private Vector3D? IOProw;

        /// <summary>
        /// Вектор Y опорной плоскости изображения
        /// </summary>
        private Vector3D? IOPcol;

        /// <summary>
        /// Принадлежность скана к системе координат пациента Vector3D(x, y, z) = (R, C, Z)
        /// </summary>
        private Vector3D? IPP;

        /// <summary>
        /// Конструктор класса информации для синхронного просмотра
        /// </summary>
        /// <param name="dataset">DICOM-снимок, для которого требуется информация</param>
        public SyncReferenceInfo(DcmDataset dataset)
        {
            // dataset must not be null. Each attribute that fails to read leaves its field at the
            // default.
            string valueStr = null;
            double valueDouble = 0.0;
            OFCondition status = dataset.findAndGetString(Dcm.InstanceNumber, ref valueStr);
            if (!status.bad())
            {
                InstanceNumber = valueStr;
            }
            status = dataset.findAndGetString(Dcm.FrameOfReferenceUid, ref valueStr);
            if (!status.bad())
            {
                FrameOfReferenceUid = valueStr;
            }
            status = dataset.findAndGetFloat64(Dcm.SliceLocation, ref valueDouble);
            if (!status.bad())
            {
                SliceLocation = valueDouble;
            }
            status = dataset.findAndGetString(Dcm.PixelSpacing, ref valueStr);
            if (!status.bad() && !string.IsNullOrEmpty(valueStr))
            {
                double[] doubleArray = valueStr.GetArray(0.0);
                // Fewer than two values leaves PixelSpacing at (0, 0).
                if (doubleArray.Length > 1)
                {
                    PixelSpacing = new Vector(doubleArray[1], doubleArray[0]);
                }
            }
            status = dataset.findAndGetString(Dcm.ImageOrientationPatient, ref valueStr);
            if (!status.bad() && !string.IsNullOrEmpty(valueStr))
            {
                double[] doubleArray = valueStr.GetArray(0.0);
                if (doubleArray.Length > 5)
                {
                    // The first three values are the row direction and the next three the column
                    // direction. Their cross product, normalized, is the plane normal.
                    IOProw = new Vector3D(doubleArray[0], doubleArray[1], doubleArray[2]);
                    IOPcol = new Vector3D(doubleArray[3], doubleArray[4], doubleArray[5]);
                    nIOP = Vector3D.CrossProduct(IOProw.Value, IOPcol.Value);
                    nIOP.Normalize();
                }
            }
            status = dataset.findAndGetString(Dcm.ImagePositionPatient, ref valueStr);
            if (!status.bad() && !string.IsNullOrEmpty(valueStr))
            {
                double[] doubleArray = valueStr.GetArray(0.0);
                if (doubleArray.Length > 2)
                {
                    IPP = new Vector3D(doubleArray[0], doubleArray[1], doubleArray[2]);
                }
            }
        }

        /// <summary>
        /// Переобразование точки из координатной системы монитора в 
        /// координаты пациента(для синхронизации)
        /// </summary>
        /// <param name="p">двумерная точка на плоскости монитора</param>
        /// <returns>трехмерная точка в системе координат пациента</returns>
        public Vector3D? PixelToRSC(Point p)
        {
            // Null when orientation or position is missing. Spacing is not checked, and a zero
            // spacing maps every point to IPP.
            if (IOProw == null || IOPcol == null || IPP == null)
            {
                return null;
            }

            Vector3D iOrow = IOProw.Value;
            Vector3D iOcol = IOPcol.Value;
            Vector3D ipp = IPP.Value;

            // Vector3D(x, y, z) = (R, C, Z)
            double dX = PixelSpacing.X;
            double dY = PixelSpacing.Y;
            double x = p.X;
            double y = p.Y;
            // Example: IPP (-100, -100, 50), row (1, 0, 0), column (0, 1, 0), spacing 0.5, pixel
            // (10, 20). The result is (-95, -90, 50).
            return new Vector3D
            {
                X = iOrow.X*dX*x + iOcol.X*dY*y + ipp.X,
                Y = iOrow.Y*dX*x + iOcol.Y*dY*y + ipp.Y,
                Z = iOrow.Z*dX*x + iOcol.Z*dY*y + ipp.Z
            };
        }

        /// <summary>
        /// Перевод 3D точки в координаты 2D плоскости снимка
        /// </summary>
        /// <param name="p">точка в системе координат пациента</param>
        /// <returns>точка на плоскости снимка в 3D</returns>
        public Vector3D? ScountPoint(Vector3D p)
        {
            if (IOProw == null || IOPcol == null || IPP == null)
            {
                return null;
            }
            // Offsets are taken relative to IPP, so the image corner projects to (0, 0, 0).
            Vector3D ipp = Vector3D.Subtract(p, IPP.Value);
            Vector3D iOrow = IOProw.Value;
            Vector3D iOcol = IOPcol.Value;

            // X and Y are in-plane distances in physical units, not pixels. Z is the signed
            // distance from the plane. In the example above, (-95, -90, 53) gives (5, 10, 3).
            return new Vector3D
            {
                X = iOrow.X*ipp.X + iOrow.Y*ipp.Y + iOrow.Z*ipp.Z,
                Y = iOcol.X*ipp.X + iOcol.Y*ipp.Y + iOcol.Z*ipp.Z,
                Z = nIOP.X*ipp.X + nIOP.Y*ipp.Y + nIOP.Z*ipp.Z
            };
        }

        /// <summary>
        /// Получение координат точки на плоскости снимка
        /// </summary>
        /// <param name="p">точка на плоскости</param>
        /// <returns>координаты точки таким образом, чтобы в углу = (0, 0)</returns>
        public Point PlanePointToPixels(Point p)
        {
            // Divides by spacing. With spacing 0.5, (5, 10) becomes (10, 20). Zero spacing gives
            // infinity or NaN, not an exception.
            return new Point
            {
                X = p.X/PixelSpacing.X,
                Y = p.Y/PixelSpacing.Y
            };
        }

        // Measures the intersection of a line or segment with a plane
        public bool GetLinePlaneIntersection(
            Vector3D pointInPlane,  // an arbitrary point in the plane
            Vector3D linePoint1,
            Vector3D linePoint2,  // two points that define the line or segment
            bool isLineSegment,  // true indicates treat as a segment, false indicates as a line
            out Vector3D result)
        {
            // result is the zero vector whenever false is returned.
            result = new Vector3D();
            var diffLinePoint = linePoint2 - linePoint1;
            var diffPlane = pointInPlane - linePoint1;
            // nIOP is the plane normal. A line parallel to the plane, or a zero normal when no
            // orientation was read, returns false.
            double dotPlaneNormalDiffPoint = Vector3D.DotProduct(nIOP, diffLinePoint);
            if (dotPlaneNormalDiffPoint.Equals(0))
            {
                return false;
            }
            // scale is the position along the line from linePoint1. At 0.25 the point lies a
            // quarter of the way to linePoint2.
            double scale = Vector3D.DotProduct(nIOP, diffPlane) / dotPlaneNormalDiffPoint;
            if (isLineSegment && (scale < 0 || scale > 1))
            {
                return false;  //  it's a segment, so we cannot return values for which scale < 0 or scale > 1
            }
            result = linePoint1 + scale * diffLinePoint;
            return true;
        }
    }

    /// <summary>
    /// Класс предоставляет необходимую информацию 
    /// по шкалированию для DICOM-снимков
    /// </summary>
    public class DicomCalibration
    {
        /// <summary>
        /// Единица длины
        /// </summary>
        public string Unit;

        /// <summary>
        /// Отношение пикселя к реальным физическим размерам
        /// </summary>
        public double PixelRatio;
    }
}
