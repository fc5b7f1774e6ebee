/*
 * Builds and queries a list of image regions that carry physical pixel spacing, read from a DCMTK
 * dataset. CreateDicomRegionList takes one of two paths. When a spacing string tag is present, it
 * makes a single region covering the whole image. Otherwise, and only when tag 0x080060 holds
 * "US", it makes one region per item of sequence 0x186011, each with its own bounds, reference
 * pixels, spacings and units. Both paths divide the spacings by the ratio read from tag 0x181114.
 * The GetPointRegion overloads then return the first region, in list order, whose rectangle holds
 * a point.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DCMTK.NET;

namespace DraneRia.Images
{
    /// <summary>
    /// Класс, представляющий список полей снимка.
    /// </summary>
    public class DicomRegionList : List<DicomRegion>
    {
        /// <summary>
        /// Capacity is a hint only. The viewer's MPR and projection images build a one-region list.
        /// </summary>
        public DicomRegionList(int capasity) : base(capasity)
        {
        }

        /// <summary>
        /// Возвращает поле, в котором находится указанная точка.
        /// </summary>
        /// <param name="point">Точка.</param>
        /// <returns><see cref="DicomRegion"/></returns>
        public DicomRegion GetPointRegion(Point point)
        {
            // Regions can overlap, so list order decides the winner. Returns null when no region
            // matches. Rectangle.Contains includes the left and top edges and excludes the right
            // and bottom ones.
            return this.FirstOrDefault(dicomRegion => dicomRegion.Rect.Contains(point));
        }

        /// <summary>
        /// Возвращает поле, в котором находится указанная точка (координаты изображения).
        /// </summary>
        public DicomRegion GetPointRegion(double x, double y)
        {
            // Floor rather than a cast keeps negative fractions outside the image. For example,
            // (-0.5, 3.7) becomes (-1, 3), which misses column 0, while a plain cast would give
            // (0, 3).
            return GetPointRegion(new Point((int)System.Math.Floor(x), (int)System.Math.Floor(y)));
        }

        /// <summary>
        /// Возвращает поле указанного типа, в котором находится указанная точка.
        /// </summary>
        /// <param name="point">Точка.</param>
        /// <param name="regionDataType">Тип поля</param>
        /// <returns><see cref="DicomRegion"/></returns>
        public DicomRegion GetPointRegion(Point point, RegionDataType regionDataType)
        {
            // Both the rectangle and the data type must match. Returns null when no region
            // satisfies both.
            return this.FirstOrDefault(dicomRegion => dicomRegion.Rect.Contains(point) && dicomRegion.DataType == regionDataType);
        }

        /// <summary>
        /// Создаёт объект <see cref="DicomRegionList"/> по данным из указанного объекта <see cref="DcmDataset"/>.
        /// </summary>
        /// <param name="dcmDataset"><see cref="DcmDataset"/>.</param>
        /// <returns><see cref="DicomRegionList"/></returns>
        public static DicomRegionList CreateDicomRegionList(DcmDataset dcmDataset)
        {
            double physicalDeltaX, physicalDeltaY;
            DicomRegionList dicomList = null;
            string tagValue = null;
            double pixelAspectRatio = 1;
            // A missing, unreadable, zero or negative ratio falls back to 1, which leaves the
            // spacings unchanged and guards the divisions below against zero.
            if (!dcmDataset.findAndGetFloat64(new DcmTagKey(0x181114), ref pixelAspectRatio).good() || pixelAspectRatio <= 0)
                pixelAspectRatio = 1;

            // The second tag is only tried when the first is absent, so the first tag wins when
            // both exist. When either one is found, the sequence path below is never taken.
            if (dcmDataset.findAndGetString(new DcmTagKey(0x280030), ref tagValue).good() ||
                dcmDataset.findAndGetString(new DcmTagKey(0x181164), ref tagValue).good())
            {
                // If the spacing string does not parse into two numbers, the method returns null
                // even though a spacing tag was present. The row spacing (vertical) comes first,
                // then the column spacing (horizontal).
                if (DicomUtils.GetDoublePair(tagValue, out physicalDeltaY, out physicalDeltaX))
                {
                    // Missing size tags leave 0 here. That gives a 0x0 rectangle, and Contains
                    // never matches it.
                    ushort columns = 0, rows = 0;
                    dcmDataset.findAndGetUint16(new DcmTagKey(0x280011), ref columns);
                    dcmDataset.findAndGetUint16(new DcmTagKey(0x280010), ref rows);

                    // The whole-image region has no reference pixels, is marked as having
                    // calibration data, and uses millimetres for every unit.
                    dicomList = new DicomRegionList(1)
                    {
                        new DicomRegion(new Rectangle(0, 0, columns, rows), 0, 0, 0, 0, true, physicalDeltaX/pixelAspectRatio, physicalDeltaY/pixelAspectRatio, "mm", "mm",
                            "mm", RegionSpatialFormat.None, RegionDataType.None)
                    };
                }
            }
            else
            {
                string sopClassId = null;

                // Returns null, because dicomList is still unset, when the tag is missing or its
                // value is anything other than exactly "US".
                if (!dcmDataset.findAndGetString(new DcmTagKey(0x080060), ref sopClassId).good() || !"US".Equals(sopClassId))
                    return dicomList;

                DcmTagKey seqTagKey = new DcmTagKey(0x186011);
                DcmSequenceOfItems seqItems = null;
                // A missing region sequence also yields null, not an empty list.
                if (dcmDataset.findAndGetSequence(new DcmTagKey(0x186011), ref seqItems).bad())
                    return dicomList;

                dicomList = new DicomRegionList((int) seqItems.card());
                for (int i = 0; i < (int) seqItems.card(); i++)
                {
                    DcmItem sequenceItem = null;
                    // The item is looked up again through the dataset by index i, so it matches
                    // the item counted by card().
                    dcmDataset.findAndGetSequenceItem(seqTagKey, ref sequenceItem, i);

                    bool hasCalibrationData = true;
                    // Reset for every item so that a value read for an earlier item never carries
                    // over when this item lacks the tag.
                    physicalDeltaX = physicalDeltaY = 0;
                    // With &= the right-hand read still runs after an earlier failure, so every
                    // value is loaded. The flag stays true only when all six reads succeed.
                    hasCalibrationData &= 
                        sequenceItem.findAndGetFloat64(new DcmTagKey(0x18602c), ref physicalDeltaX).good();
                    hasCalibrationData &= 
                        sequenceItem.findAndGetFloat64(new DcmTagKey(0x18602e), ref physicalDeltaY).good();

                    // Bounds default to 0 when a tag is missing. The region is still added, with
                    // hasCalibrationData set to false.
                    int regionLocationMinXValue = 0, regionLocationMinYValue = 0;
                    int regionLocationMaxXValue = 0, regionLocationMaxYValue = 0;
                    int refPixelX0Value = 0, refPixelY0Value = 0;
                    int refPixelX1Value = 0, refPixelY1Value = 0;

                    hasCalibrationData &= 
                        sequenceItem.findAndGetLongInt(new DcmTagKey(0x186018), ref regionLocationMinXValue).good();
                    hasCalibrationData &=
                        sequenceItem.findAndGetLongInt(new DcmTagKey(0x18601a), ref regionLocationMinYValue).good();
                    hasCalibrationData &= 
                        sequenceItem.findAndGetLongInt(new DcmTagKey(0x18601c), ref regionLocationMaxXValue).good();
                    hasCalibrationData &= 
                        sequenceItem.findAndGetLongInt(new DcmTagKey(0x18601e), ref regionLocationMaxYValue).good();

                    sequenceItem.findAndGetLongInt(new DcmTagKey(0x186018), ref refPixelX0Value);
                    sequenceItem.findAndGetLongInt(new DcmTagKey(0x18601a), ref refPixelY0Value);
                    sequenceItem.findAndGetLongInt(new DcmTagKey(0x186020), ref refPixelX1Value);
                    sequenceItem.findAndGetLongInt(new DcmTagKey(0x186022), ref refPixelY1Value);

                    // A missing unit code stays 0 and maps to the first MeasureUnits entry.
                    ushort regionSpatialFormat = 0, regionDataType = 0;
                    ushort physicalUnitX = 0, physicalUnitY = 0;

                    sequenceItem.findAndGetUint16(new DcmTagKey(0x186012), ref regionSpatialFormat);
                    sequenceItem.findAndGetUint16(new DcmTagKey(0x186014), ref regionDataType);
                    sequenceItem.findAndGetUint16(new DcmTagKey(0x186024), ref physicalUnitX);
                    sequenceItem.findAndGetUint16(new DcmTagKey(0x186026), ref physicalUnitY);

                    // The max bounds are the last pixel inside the region. The deltas are made
                    // positive with Abs, and the region's own unit is "cm".
                    dicomList.Add(new DicomRegion(Rectangle.FromLTRB(
                            regionLocationMinXValue, regionLocationMinYValue,
                            regionLocationMaxXValue + 1, regionLocationMaxYValue + 1),
                                refPixelX0Value, refPixelY0Value, refPixelX1Value, refPixelY1Value,
                                hasCalibrationData, System.Math.Abs(physicalDeltaX/pixelAspectRatio), System.Math.Abs(physicalDeltaY/pixelAspectRatio),
                                GetMeasureUnit(physicalUnitX), GetMeasureUnit(physicalUnitY),
                                "cm", (RegionSpatialFormat)regionSpatialFormat, (RegionDataType)regionDataType));
                }
            }
            return dicomList;
        }

        /// <summary>
        /// Maps a unit code to its entry in DicomRegion.MeasureUnits. Any code at or past the table
        /// length falls back to entry 0. For example, with a table of N entries, code N returns the
        /// same string as code 0.
        /// </summary>
        private static string GetMeasureUnit(ushort unitCode)
        {
            return unitCode < DicomRegion.MeasureUnits.Length
                ? DicomRegion.MeasureUnits[unitCode]
                : DicomRegion.MeasureUnits[0];
        }
    }
}
