/*
 * Converts annotation state between in-memory graph tools and a DICOM Grayscale Softcopy
 * Presentation State file. One constructor builds the data from a live image's tools. The other
 * reads an existing file into the same DicomAnnotations tree (layers, groups, items with image
 * references and text or graphic elements). WriteAnnotations turns an image's tools into elements
 * and also sets the base image. SaveAnnotationFile depends on that base image: it calls
 * createFromImage to build the dataset, serializes it to a buffer, encrypts it and writes it out.
 * ReadAnnotations goes the other way, turning the stored elements back into graph tools on a
 * matching image.
 */
using DCMTK.NET;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace DraneRia.Images
{
    /// <summary>
    /// Holds one presentation-state document for a series. It can be created from an image (State
    /// Created) or read from disk (State Readed, which becomes Updated after WriteAnnotations). The
    /// object must receive WriteAnnotations before SaveAnnotationFile, because only that call sets
    /// the base image the save reads its source dataset from.
    /// </summary>
    public class DicomStorage
    {
        /// <summary>
        /// Set only by WriteAnnotations. SaveAnnotationFile uses it as the source dataset and for
        /// the temp file name, so a storage opened from a file has this null until WriteAnnotations
        /// runs.
        /// </summary>
        private ViewerDicomImage _baseDicom;

        /// <summary>
        /// Name given to the single default layer made by Clear and to every item WriteAnnotations
        /// creates, so items and the layer sequence agree.
        /// </summary>
        private const string GraphicLayerName = "ZALVOVEL_GRAPHIC";

        /// <summary>
        /// Each tag constant packs the DICOM group in the high 16 bits and the element in the low
        /// 16. For example, 0x00100010 is group 0x0010, element 0x0010.
        /// </summary>
        private const uint TagSpecificCharacterSet = 0x00080005;
        private const uint TagSopClassUid = 0x00080016;
        private const uint TagSopInstanceUid = 0x00080018;
        private const uint TagStudyDate = 0x00080020;
        private const uint TagStudyTime = 0x00080030;
        private const uint TagAccessionNumber = 0x00080050;
        private const uint TagModality = 0x00080060;
        private const uint TagReferringPhysicianName = 0x00080090;
        private const uint TagReferencedSeriesSequence = 0x00081115;
        private const uint TagReferencedImageSequence = 0x00081140;
        private const uint TagReferencedSopClassUid = 0x00081150;
        private const uint TagReferencedSopInstanceUid = 0x00081155;
        private const uint TagReferencedFrameNumber = 0x00081160;
        private const uint TagPatientName = 0x00100010;
        private const uint TagPatientId = 0x00100020;
        private const uint TagPatientBirthDate = 0x00100030;
        private const uint TagPatientSex = 0x00100040;
        private const uint TagImagerPixelSpacing = 0x00181164;
        private const uint TagStudyInstanceUid = 0x0020000D;
        private const uint TagSeriesInstanceUid = 0x0020000E;
        private const uint TagStudyId = 0x00200010;
        private const uint TagSeriesNumber = 0x00200011;
        private const uint TagPixelSpacing = 0x00280030;
        private const uint TagPixelAspectRatio = 0x00280034;
        private const uint TagGraphicAnnotationSequence = 0x00700001;
        private const uint TagGraphicLayer = 0x00700002;
        private const uint TagBoundingBoxAnnotationUnits = 0x00700003;
        private const uint TagAnchorPointAnnotationUnits = 0x00700004;
        private const uint TagGraphicAnnotationUnits = 0x00700005;
        private const uint TagUnformattedTextValue = 0x00700006;
        private const uint TagTextObjectSequence = 0x00700008;
        private const uint TagGraphicObjectSequence = 0x00700009;
        private const uint TagBoundingBoxTopLeft = 0x00700010;
        private const uint TagBoundingBoxBottomRight = 0x00700011;
        private const uint TagBoundingBoxTextJustification = 0x00700012;
        private const uint TagAnchorPoint = 0x00700014;
        private const uint TagAnchorPointVisibility = 0x00700015;
        private const uint TagGraphicDimensions = 0x00700020;
        private const uint TagNumberOfGraphicPoints = 0x00700021;
        private const uint TagGraphicData = 0x00700022;
        private const uint TagGraphicType = 0x00700023;
        private const uint TagGraphicFilled = 0x00700024;
        private const uint TagDisplayedAreaTopLeft = 0x00700052;
        private const uint TagDisplayedAreaBottomRight = 0x00700053;
        private const uint TagDisplayedAreaSelectionSequence = 0x0070005A;
        private const uint TagGraphicLayerSequence = 0x00700060;
        private const uint TagGraphicLayerOrder = 0x00700062;
        private const uint TagGraphicLayerDescription = 0x00700068;
        private const uint TagContentLabel = 0x00700080;
        private const uint TagContentDescription = 0x00700081;
        private const uint TagPresentationCreationDate = 0x00700082;
        private const uint TagPresentationCreationTime = 0x00700083;
        private const uint TagContentCreatorName = 0x00700084;
        private const uint TagPresentationSizeMode = 0x00700100;
        private const uint TagPresentationPixelSpacing = 0x00700101;
        private const uint TagPresentationPixelAspectRatio = 0x00700102;
        private const uint TagGraphicGroupLabel = 0x00700207;
        private const uint TagGraphicGroupDescription = 0x00700208;
        private const uint TagGraphicGroupSequence = 0x00700234;
        private const uint TagGraphicGroupId = 0x00700295;

        /// <summary>
        /// Tree that every read and write path fills or consumes. The file constructor replaces it
        /// wholesale; Clear resets it in place.
        /// </summary>
        public DicomAnnotations AnnotationData { get; private set; }
        public string FileName { get; private set; }

        /// <summary>
        /// Public setter: callers can change the state, and the state decides whether
        /// SaveAnnotationFile keeps FileName or replaces it with the per-series temp path.
        /// </summary>
        public DicomStorageState State { get; set; }

        /// <summary>
        /// Starts a fresh document for the image's series. FileName is the temp path, Clear builds
        /// the empty tree with one default layer, and WriteAnnotations (with empty false) pulls in
        /// the image's qualifying tools.
        /// </summary>
        public DicomStorage(ViewerDicomImage dicom)
        {
            FileName = AnnotationTmpFile(dicom.Info.SeriesInstanceUid);
            State = DicomStorageState.Created;
            Clear();
            WriteAnnotations(dicom, false);
        }
        /// <summary>
        /// Loads an existing presentation-state file. A DICOM read failure throws after the native
        /// buffer is freed, so the caller gets either a fully initialised Readed storage or an
        /// exception.
        /// </summary>
        public DicomStorage(string fileName)
        {
            int bufferLength;
            // Returns an unmanaged buffer and its length. It is released with Marshal.FreeHGlobal
            // below, so the buffer is expected to come from the HGlobal heap.
            IntPtr p = ViewerImageSource.GetFileData(fileName, true, false, out bufferLength);

            OFCondition result;
            using (var stream = new DcmInputBufferStream())
            {

                stream.setBuffer(p, bufferLength);
                // Marks the buffer as the whole input. Without the end-of-stream flag the parser
                // would treat the data as incomplete and wait for more.
                stream.setEos();
                using (var file = new DcmFileFormat())
                {
                    // Parses the meta header and dataset from memory. Annotations are only
                    // extracted when this succeeds; otherwise AnnotationData stays unset and the
                    // exception below is thrown.
                    result = file.readDataOnly(stream);
                    if (result.good())
                    {
                        using (var dataset = file.getDataset())
                        {
                            InitAnnotations(dataset);
                        }
                    }
                }
            }

            // Freed only after the streams that wrap the pointer are disposed, because they read
            // directly from this memory.
            Marshal.FreeHGlobal(p);

            if (result.bad())
            {
                throw new Exception("Wrong DICOM " + fileName + Environment.NewLine + "Error: " + result.text());
            }
            else
            {
                FileName = fileName;
                State = DicomStorageState.Readed;
            }
        }

        /// <summary>
        /// Calls action once per non-null item of the sequence under tag. It does nothing when the
        /// sequence is absent, so callers need no existence check. Nested calls walk sub-sequences
        /// of an item the same way.
        /// </summary>
        private void EnumSequence(DcmItem dataset, uint tag, Action<DcmItem> action)
        {
            DcmSequenceOfItems sequence = null;
            if (dataset.findAndGetSequence(new DcmTagKey(tag), ref sequence).good())
            {
                uint cardSequence = sequence.card();
                for (uint sequenceIndex = 0; sequenceIndex < cardSequence; sequenceIndex++)
                {
                    var item = sequence.getItem(sequenceIndex);
                    if (item != null)
                    {
                        action(item);
                    }
                }
            }
        }
        /// <summary>
        /// Reads up to count float values of a multi-valued element, calling action with each index
        /// that reads successfully. Indices that fail are skipped rather than stopping the loop, so
        /// the action can see gaps, for example index 0 and 2 but not 1.
        /// </summary>
        private void EnumElementFloats(DcmItem dataset, uint tag, int count, Action<uint, float> action)
        {
            DcmElement element = null;
            if (dataset.findAndGetElement(new DcmTagKey(tag), ref element).good() && element != null)
            {
                float p = 0.0f;
                for (uint index = 0; index < count; index++)
                {
                    if (element.getFloat32(ref p, index).good())
                    {
                        action(index, p);
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds AnnotationData from a parsed dataset: header fields, then layers, groups, and
        /// annotation items with their image references, text objects and graphic objects. Missing
        /// optional attributes simply leave the matching field at its default.
        /// </summary>
        private void InitAnnotations(DcmDataset dataset)
        {
            OFCondition result;
            AnnotationData = new DicomAnnotations()
            {
                Layers = new List<DicomGraphLayer>(),
                Groups = new Dictionary<uint, DicomGraphGroup>(),
                Items = new List<DicomGraphItem>()
            };

            // strVal and uintVal are shared scratch variables reused by every lookup below,
            // including those inside the lambdas, so each value must be consumed right after its
            // own lookup.
            string strVal = null;
            uint uintVal = 0;

            DateTime date;
            TimeSpan time;
            // CreationDate is set only when both date and time exist and parse. If either fails,
            // it keeps the default DateTime.
            if (dataset.findAndGetString(new DcmTagKey(TagPresentationCreationDate), ref strVal).good() &&
                DicomFileFormat.TryParseTagDate(strVal, out date) &&
                dataset.findAndGetString(new DcmTagKey(TagPresentationCreationTime), ref strVal).good() &&
                DicomFileFormat.TryParseTagTime(strVal, out time))
            {
                // Date part plus time of day. For example, date 20240102 and time 103000 give 2
                // Jan at 10:30:00.
                AnnotationData.CreationDate = date.Date + time;
            }
            dataset.findAndGetString(new DcmTagKey(TagSopInstanceUid), ref AnnotationData.SopInstanceUid);
            dataset.findAndGetString(new DcmTagKey(TagSeriesInstanceUid), ref AnnotationData.SeriesUid);
            dataset.findAndGetString(new DcmTagKey(TagContentCreatorName), ref AnnotationData.CreatorName);
            dataset.findAndGetString(new DcmTagKey(TagContentLabel), ref AnnotationData.ContentLabel);
            dataset.findAndGetString(new DcmTagKey(TagContentDescription), ref AnnotationData.ContentDescription);

            EnumSequence(dataset, TagGraphicLayerSequence, item =>
            {
                var layer = new DicomGraphLayer();
                // A layer without a name is skipped, so every stored layer has a Name.
                if (item.findAndGetString(new DcmTagKey(TagGraphicLayer), ref layer.Name).good())
                {
                    item.findAndGetString(new DcmTagKey(TagGraphicLayerDescription), ref layer.Description);
                    item.findAndGetSint32(new DcmTagKey(TagGraphicLayerOrder), ref layer.Order);
                    AnnotationData.Layers.Add(layer);
                }
            });
            EnumSequence(dataset, TagGraphicGroupSequence, item =>
            {
                uint groupId = 0;
                if (item.findAndGetUint32(new DcmTagKey(TagGraphicGroupId), ref groupId).good())
                {
                    var groupInfo = new DicomGraphGroup();

                    item.findAndGetString(new DcmTagKey(TagGraphicGroupLabel), ref groupInfo.Label);
                    item.findAndGetString(new DcmTagKey(TagGraphicGroupDescription), ref groupInfo.Description);

                    // Dictionary.Add throws ArgumentException if the same group id appears twice
                    // in the file. An item without a group id is ignored.
                    AnnotationData.Groups.Add(groupId, groupInfo);
                }
            });

            EnumSequence(dataset, TagGraphicAnnotationSequence, item =>
            {
                var graphItem = new DicomGraphItem()
                {
                    Images = new List<DicomGraphReference>()
                };

                item.findAndGetString(new DcmTagKey(TagGraphicLayer), ref graphItem.Layer);
                // Items with no layer name get the placeholder "UNKNOWN", so later writing always
                // has a layer value to emit.
                if (string.IsNullOrEmpty(graphItem.Layer))
                {
                    graphItem.Layer = "UNKNOWN";
                }
                // Added before its children are read. The lambdas below fill the same instance,
                // and an item with no references or elements is still kept.
                AnnotationData.Items.Add(graphItem);

                EnumSequence(item, TagReferencedImageSequence, refItem =>
                {
                    var reference = new DicomGraphReference();
                    graphItem.Images.Add(reference);

                    refItem.findAndGetString(new DcmTagKey(TagReferencedSopClassUid), ref reference.ClassUid);
                    refItem.findAndGetString(new DcmTagKey(TagReferencedSopInstanceUid), ref reference.InstanceUid);
                    refItem.findAndGetSint32(new DcmTagKey(TagReferencedFrameNumber), ref reference.FrameNumber);
                });

                EnumSequence(item, TagTextObjectSequence, textItem =>
                {
                    // Elements is created lazily, only when the item has at least one text or
                    // usable graphic object. An item without them keeps Elements null, which
                    // ReadAnnotations checks for.
                    if (graphItem.Elements == null)
                    {
                        graphItem.Elements = new List<DicomGraphElement>();
                    }
                    var text = new DicomGraphText();
                    graphItem.Elements.Add(text);

                    textItem.findAndGetString(new DcmTagKey(TagBoundingBoxAnnotationUnits), ref text.UnitsBB);
                    textItem.findAndGetString(new DcmTagKey(TagAnchorPointAnnotationUnits), ref text.UnitsAP);

                    textItem.findAndGetString(new DcmTagKey(TagUnformattedTextValue), ref text.Text);

                    // BB is allocated only if the top-left corner yields a value. Its layout is
                    // [left, top, right, bottom].
                    EnumElementFloats(textItem, TagBoundingBoxTopLeft, 2, (index, value) =>
                    {
                        if (text.BB == null)
                        {
                            text.BB = new float[4];
                        }
                        text.BB[index] = value;
                    });
                    // Bottom-right is read only when a top-left was found and fills slots 2 and 3.
                    // For example, top-left 10\20 and bottom-right 50\60 give BB {10, 20, 50, 60}.
                    if (text.BB != null)
                    {
                        EnumElementFloats(textItem, TagBoundingBoxBottomRight, 2, (index, value) =>
                        {
                            text.BB[2 + index] = value;
                        });
                    }

                    textItem.findAndGetString(new DcmTagKey(TagBoundingBoxTextJustification), ref text.AlignBB);

                    EnumElementFloats(textItem, TagAnchorPoint, 2, (index, value) =>
                    {
                        if (text.AP == null)
                        {
                            text.AP = new float[2];
                        }
                        text.AP[index] = value;
                    });
                    // The anchor is visible only when the attribute exists and is exactly "Y";
                    // absent or "N" both yield false.
                    text.VisibleAP = textItem.findAndGetString(new DcmTagKey(TagAnchorPointVisibility), ref strVal).good() && strVal == "Y";

                    // A missing group id becomes null rather than 0, which keeps ungrouped
                    // elements apart from any group.
                    text.GroupId = textItem.findAndGetUint32(new DcmTagKey(TagGraphicGroupId), ref uintVal).good() ? (uint?)uintVal : null;
                });
                EnumSequence(item, TagGraphicObjectSequence, objectItem =>
                {
                    // Despite its name, this holds the number of graphic points. Each point is an
                    // x,y pair (the writer always emits dimension 2), so 3 points mean 6 floats.
                    ushort dimensionCount = 0;
                    result = objectItem.findAndGetUint16(new DcmTagKey(TagNumberOfGraphicPoints), ref dimensionCount);
                    if (result.good() && dimensionCount > 0)
                    {
                        int pointCount = 2 * dimensionCount;
                        if (graphItem.Elements == null)
                        {
                            graphItem.Elements = new List<DicomGraphElement>();
                        }
                        var obj = new DicomGraphObject();
                        EnumElementFloats(objectItem, TagGraphicData, pointCount, (index, value) =>
                        {
                            if (obj.Points == null)
                            {
                                obj.Points = new float[pointCount];
                            }
                            obj.Points[index] = value;
                        });
                        string typeName = null;
                        // The object is kept only if at least one coordinate was read and the type
                        // string parses case-sensitively to a DicomGraphType member, for example
                        // "POLYLINE". Otherwise it is dropped even though Elements may already
                        // have been created.
                        if (obj.Points != null &&
                            objectItem.findAndGetString(new DcmTagKey(TagGraphicType), ref typeName).good() &&
                            Enum.TryParse(typeName, out obj.Type))
                        {
                            graphItem.Elements.Add(obj);

                            objectItem.findAndGetString(new DcmTagKey(TagGraphicAnnotationUnits), ref obj.Units);
                            obj.Filled = objectItem.findAndGetString(new DcmTagKey(TagGraphicFilled), ref strVal).good() && strVal == "Y";
                            obj.GroupId = objectItem.findAndGetUint32(new DcmTagKey(TagGraphicGroupId), ref uintVal).good() ? (uint?)uintVal : null;
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Resets the document to one default layer with no groups or items, and refreshes the
        /// creation time, labels and creator. An existing SopInstanceUid is kept, so repeated
        /// clears of the same storage keep the same instance identity; SeriesUid is also left
        /// untouched.
        /// </summary>
        public void Clear()
        {
            if (AnnotationData == null)
            {
                AnnotationData = new DicomAnnotations();
            }
            if (string.IsNullOrEmpty(AnnotationData.SopInstanceUid))
            {
                AnnotationData.SopInstanceUid = UID.dcmGenerateUniqueIdentifier(null);
            }

            AnnotationData.CreationDate = DateTime.Now;

            AnnotationData.ContentLabel = "ZALVOVEL";
            AnnotationData.ContentDescription = "DraneRia Annotations";
            // Creator comes from the signed-in user of the running App instance, so this needs
            // Application.Current to be that App type with a User.
            AnnotationData.CreatorName = (Application.Current as App).User.GetFullName(false);

            AnnotationData.Layers = new List<DicomGraphLayer>()
            {
                new DicomGraphLayer()
                {
                    Name = GraphicLayerName
                }
            };
            AnnotationData.Groups = new Dictionary<uint, DicomGraphGroup>();
            AnnotationData.Items = new List<DicomGraphItem>();
        }

        /// <summary>
        /// Copies one string attribute from src to dst. If src lacks it, defValue is written
        /// instead when non-empty; otherwise dst is left unchanged and the failed lookup result is
        /// returned. Callers in this class ignore the result.
        /// </summary>
        private OFCondition copyString(DcmItem src, DcmItem dst, uint tag, string defValue = null)
        {
            string strVal = null;

            var dcmTag = new DcmTag(tag);
            var res = src.findAndGetString(dcmTag, ref strVal);
            if (res.bad())
            {
                if (!string.IsNullOrEmpty(defValue))
                {
                    strVal = defValue;
                    res = dst.putAndInsertString(dcmTag, strVal);
                }
            }
            else
            {
                res = dst.putAndInsertString(dcmTag, strVal);
            }
            return res;
        }

        /// <summary>
        /// Fills dst with a presentation-state dataset: patient, study and series attributes copied
        /// from the source image; fixed content labels and current creation time; the
        /// displayed-area, annotation, layer and group sequences; and the referenced series
        /// sequence. Only the last insert's result is returned, and earlier put failures do not
        /// stop the build.
        /// </summary>
        public OFCondition createFromImage(DcmItem src, DcmItem dst)
        {
            dst.putAndInsertString(new DcmTag(TagSopClassUid), "1.2.840.10008.5.1.4.1.1.11.1"); // Presentation State SOP
            // Reuses the document's instance UID so rewriting the same storage keeps one identity.
            // A new UID is generated only when none is set.
            dst.putAndInsertString(new DcmTag(TagSopInstanceUid), string.IsNullOrEmpty(AnnotationData.SopInstanceUid) ? UID.dcmGenerateUniqueIdentifier() : AnnotationData.SopInstanceUid);

            copyString(src, dst, TagPatientName);
            copyString(src, dst, TagPatientId);
            copyString(src, dst, TagPatientBirthDate);
            copyString(src, dst, TagPatientSex);

            copyString(src, dst, TagStudyInstanceUid);
            copyString(src, dst, TagStudyDate);
            copyString(src, dst, TagStudyTime);
            copyString(src, dst, TagReferringPhysicianName);

            copyString(src, dst, TagStudyId);
            copyString(src, dst, TagAccessionNumber);

            dst.putAndInsertString(new DcmTag(TagModality), "PR");

            copyString(src, dst, TagSeriesInstanceUid);
            copyString(src, dst, TagSeriesNumber);

            // The source character set is copied when present. A missing one falls back to "ISO_IR
            // 100" so text values still have a declared encoding.
            copyString(src, dst, TagSpecificCharacterSet, "ISO_IR 100");

            dst.putAndInsertString(new DcmTag(TagContentLabel), "ZALVOVEL");
            dst.putAndInsertString(new DcmTag(TagContentDescription), "DraneRia Annotations");

            var now = DateTime.Now;
            dst.putAndInsertString(new DcmTag(TagPresentationCreationDate), now.ToString("yyyyMMdd"));
            dst.putAndInsertString(new DcmTag(TagPresentationCreationTime), now.ToString("HHmmss"));

            dst.putAndInsertString(new DcmTag(TagContentCreatorName), AnnotationData.CreatorName);

            // One referenced-series item collects every distinct referenced image. The
            // displayed-area sequence gets one item per distinct image.
            var refSequence = new DcmSequenceOfItems(new DcmTag(TagReferencedSeriesSequence), false);
            var imgSequence = new DcmSequenceOfItems(new DcmTag(TagDisplayedAreaSelectionSequence), false);

            var itemRef = new DcmItem(false);
            var refImageSq = new DcmSequenceOfItems(new DcmTag(TagReferencedImageSequence), false);
            // References are grouped by InstanceUid across all items, so an image referenced by
            // several items (for example after repeated WriteAnnotations calls) is emitted once.
            // The first reference of each group supplies class, size and pixel data.
            foreach (var key in AnnotationData.Items.SelectMany(t => t.Images).GroupBy(t => t.InstanceUid))
            {
                var isEqual = key.First();

                var item = new DcmItem(false);
                var imageSq = new DcmSequenceOfItems(new DcmTag(TagReferencedImageSequence), false);

                item.putAndInsertString(new DcmTag(TagReferencedSopClassUid), isEqual.ClassUid);
                item.putAndInsertString(new DcmTag(TagReferencedSopInstanceUid), isEqual.InstanceUid);

                imageSq.insert(item);
                // A clone goes into the series-level list because the original item is owned by
                // imageSq, and a DCMTK object can have only one parent.
                refImageSq.insert((DcmItem)(item as DcmObject).clone());


                var itemImg = new DcmItem(false);
                // The image sequence itself is cloned into the display item for the same ownership
                // reason: imageSq is never inserted anywhere directly.
                itemImg.insert((DcmElement)(imageSq as DcmObject).clone(), false, false);
                itemImg.putAndInsertString(new DcmTag(TagDisplayedAreaTopLeft), "1\\1");
                // Displayed area covers the whole image, from 1\1 to columns\rows, so a 512 by 256
                // image gives "256\512" as the bottom-right (columns first).
                itemImg.putAndInsertString(new DcmTag(TagDisplayedAreaBottomRight), isEqual.Columns.ToString() + "\\" + isEqual.Rows.ToString());
                itemImg.putAndInsertString(new DcmTag(TagPresentationSizeMode), "SCALE TO FIT");
                // Negative spacing or ratio values are made positive in place, which also changes
                // the stored reference. The pair is written as invariant-culture text, for example
                // 0.2\0.2.
                if (isEqual.PixelParams != null)
                {
                    for (var i = 0; i < 2; i++)
                    {
                        if (isEqual.PixelParams[i] < 0.0f)
                        {
                            isEqual.PixelParams[i] = -isEqual.PixelParams[i];
                        }
                    }
                    itemImg.putAndInsertString(
                        new DcmTag(isEqual.IsPixelAspect ? TagPresentationPixelAspectRatio : TagPresentationPixelSpacing),
                        isEqual.PixelParams[0].ToString(CultureInfo.InvariantCulture) + "\\" + isEqual.PixelParams[1].ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Without spacing or ratio data, a 1:1 aspect ratio is declared so the area
                    // still has a pixel geometry.
                    itemImg.putAndInsertString(new DcmTag(TagPresentationPixelAspectRatio), "10000\\10000");
                }
                imgSequence.insert(itemImg);
            }
            itemRef.insert(refImageSq, false, false);
            copyString(src, itemRef, TagSeriesInstanceUid);
            refSequence.insert(itemRef);

            var annSequence = new DcmSequenceOfItems(new DcmTag(TagGraphicAnnotationSequence), false);
            foreach (var item in AnnotationData.Items)
            {
                var itemAnns = new DcmItem(false);

                var refsSq = new DcmSequenceOfItems(new DcmTag(TagReferencedImageSequence), false);
                foreach (var refImg in item.Images)
                {
                    var refImgItem = new DcmItem(false);
                    refImgItem.putAndInsertString(new DcmTag(TagReferencedSopClassUid), refImg.ClassUid);
                    refImgItem.putAndInsertString(new DcmTag(TagReferencedSopInstanceUid), refImg.InstanceUid);

                    // Frame numbers start at 1 in DICOM, so 0 or a negative value is written as 1.
                    refImgItem.putAndInsertString(new DcmTag(TagReferencedFrameNumber), (refImg.FrameNumber < 1 ? 1 : refImg.FrameNumber).ToString());
                    refsSq.insert(refImgItem);
                }
                itemAnns.insert(refsSq, false, false);

                var textSq = new DcmSequenceOfItems(new DcmTag(TagTextObjectSequence), false);
                foreach (var text in item.Elements.OfType<DicomGraphText>())
                {
                    var textItem = new DcmItem(false);
                    // Empty units default to "PIXEL" for both the bounding box and the anchor
                    // point.
                    textItem.putAndInsertString(new DcmTag(TagBoundingBoxAnnotationUnits), string.IsNullOrEmpty(text.UnitsBB) ? "PIXEL" : text.UnitsBB);
                    textItem.putAndInsertString(new DcmTag(TagAnchorPointAnnotationUnits), string.IsNullOrEmpty(text.UnitsAP) ? "PIXEL" : text.UnitsAP);
                    textItem.putAndInsertString(new DcmTag(TagUnformattedTextValue), text.Text);

                    if (text.BB != null)
                    {
                        // BB is written as two corner pairs from indices 0 and 1, then 2 and 3,
                        // matching the layout InitAnnotations reads.
                        textItem.putAndInsertString(new DcmTag(TagBoundingBoxTopLeft), text.BB[0].ToString(CultureInfo.InvariantCulture) + "\\" + text.BB[1].ToString(CultureInfo.InvariantCulture));
                        textItem.putAndInsertString(new DcmTag(TagBoundingBoxBottomRight), text.BB[2].ToString(CultureInfo.InvariantCulture) + "\\" + text.BB[3].ToString(CultureInfo.InvariantCulture));
                    }
                    textItem.putAndInsertString(new DcmTag(TagBoundingBoxTextJustification), text.AlignBB);
                    if (text.AP != null)
                    {
                        textItem.putAndInsertString(new DcmTag(TagAnchorPoint), text.AP[0].ToString(CultureInfo.InvariantCulture) + "\\" + text.AP[1].ToString(CultureInfo.InvariantCulture));
                    }
                    textItem.putAndInsertString(new DcmTag(TagAnchorPointVisibility), text.VisibleAP ? "Y" : "N");

                    if (text.GroupId != null)
                    {
                        textItem.putAndInsertUint32(new DcmTag(TagGraphicGroupId), text.GroupId.Value);
                    }

                    textSq.insert(textItem);
                }
                itemAnns.insert(textSq, false, false);

                var objSq = new DcmSequenceOfItems(new DcmTag(TagGraphicObjectSequence), false);
                foreach (var obj in item.Elements.OfType<DicomGraphObject>())
                {
                    var objItem = new DcmItem(false);
                    if (obj.GroupId != null)
                    {
                        objItem.putAndInsertUint32(new DcmTag(TagGraphicGroupId), obj.GroupId.Value);
                    }
                    objItem.putAndInsertString(new DcmTag(TagGraphicAnnotationUnits), (string.IsNullOrEmpty(obj.Units) ? "PIXEL" : obj.Units));
                    objItem.putAndInsertString(new DcmTag(TagGraphicDimensions), "2");
                    // Graphic data is always written as 2D, so the point count is half the float
                    // count. For example, 8 floats (an ellipse) give 4 points.
                    objItem.putAndInsertString(new DcmTag(TagNumberOfGraphicPoints), (obj.Points.Length / 2).ToString());

                    var sb = string.Empty;
                    for (var i = 0; i < obj.Points.Length; i++)
                    {
                        // Builds a backslash-separated value list in invariant culture, for
                        // example {1.5, 2, 3, 4} gives "1.5\2\3\4".
                        sb += (i > 0 ? '\\'.ToString() : string.Empty) + obj.Points[i].ToString(CultureInfo.InvariantCulture);
                    }
                    objItem.putAndInsertString(new DcmTag(TagGraphicData), sb);
                    // The enum member name ("G" format) is written, which is the same text
                    // InitAnnotations parses back.
                    objItem.putAndInsertString(new DcmTag(TagGraphicType), obj.Type.ToString("G"));
                    objItem.putAndInsertString(new DcmTag(TagGraphicFilled), obj.Filled ? "Y" : "N");

                    objSq.insert(objItem);
                }
                itemAnns.insert(objSq, false, false);

                itemAnns.putAndInsertString(new DcmTag(TagGraphicLayer), item.Layer);
                annSequence.insert(itemAnns);
            }
            dst.insert(annSequence, false, false);
            dst.insert(imgSequence, false, false);

            var layersSeq = new DcmSequenceOfItems(new DcmTag(TagGraphicLayerSequence), false);
            foreach (var layer in AnnotationData.Layers)
            {
                var itemLayers = new DcmItem(false);
                itemLayers.putAndInsertString(new DcmTag(TagGraphicLayer), layer.Name);
                if (!string.IsNullOrEmpty(layer.Description))
                {
                    itemLayers.putAndInsertString(new DcmTag(TagGraphicLayerDescription), layer.Description);
                }
                // Layer order is clamped to at least 1, so the default layer with Order 0 is
                // written as 1.
                itemLayers.putAndInsertString(new DcmTag(TagGraphicLayerOrder), (layer.Order < 1 ? 1 : layer.Order).ToString());
                layersSeq.insert(itemLayers);
            }
            dst.insert(layersSeq, false, false);

            // The group sequence is created lazily and inserted only if at least one group exists,
            // so an empty dictionary writes nothing.
            if (AnnotationData.Groups != null)
            {
                DcmSequenceOfItems groupsSeq = null;
                foreach (var group in AnnotationData.Groups)
                {
                    if (groupsSeq == null)
                    {
                        groupsSeq = new DcmSequenceOfItems(new DcmTag(TagGraphicGroupSequence), false);
                    }
                    var item = new DcmItem(false);
                    item.putAndInsertUint32(new DcmTag(TagGraphicGroupId), group.Key);
                    item.putAndInsertString(new DcmTag(TagGraphicGroupLabel), group.Value.Label);
                    item.putAndInsertString(new DcmTag(TagGraphicGroupDescription), group.Value.Description);
                    groupsSeq.insert(item);
                }
                if (groupsSeq != null)
                {
                    dst.insert(groupsSeq, false, false);
                }
            }

            return dst.insert(refSequence, false, false);
        }
        /// <summary>
        /// Builds the presentation state from the base image's dataset, encodes it with the image's
        /// original transfer syntax into an unmanaged buffer after a reserved prefix, encrypts the
        /// buffer and writes it to FileName. Any DICOM error ends in an exception. WriteAnnotations
        /// must run first so _baseDicom is set.
        /// </summary>
        public void SaveAnnotationFile()
        {
            OFCondition result;
            using (var file = new DcmFileFormat())
            {
                var dst = file.getDataset();

                result = createFromImage(_baseDicom.File.GetDataset(), dst);

                if (result.good())
                {
                    var xfer = _baseDicom.File.GetDataset().getOriginalXfer();
                    // Fills in the file meta information for the chosen transfer syntax. Skipping
                    // this would leave the written file without a valid meta header.
                    result = file.validateMetaInfo(xfer, E_FileWriteMode.EWM_fileformat);
                    if (result.good())
                    {
                        // The exact encoded length is computed up front so the buffer can hold the
                        // whole file plus the crypto prefix. The output stream is limited to
                        // datasetSize bytes after the prefix.
                        var datasetSize = (int)file.calcElementLength(xfer, E_EncodingType.EET_ExplicitLength);
                        var bufferSize = datasetSize + Crypto.Instance.Prefix.Length;
                        var buffer = Marshal.AllocHGlobal(bufferSize);
                        try
                        {
                            using (var output = new DcmOutputBufferStream(buffer + Crypto.Instance.Prefix.Length, datasetSize))
                            {
                                // transferInit and transferEnd bracket the write as DCMTK
                                // requires, resetting and closing the transfer state of every
                                // element.
                                file.transferInit();
                                result = file.write(output, xfer, E_EncodingType.EET_ExplicitLength, E_GrpLenEncoding.EGL_recalcGL,
                                    E_PaddingEncoding.EPD_noChange, 0, 0, 0, E_FileWriteMode.EWM_fileformat);
                                file.transferEnd();

                                if (result.bad())
                                {
                                    throw new InvalidDataException("Can't create annotations " + FileName + "-" + result.text());
                                }
                            }

                            // Only a storage in the Created state keeps its current FileName. Every
                            // other state writes to the per-series temporary file, so a file that
                            // was read in is never overwritten in place.
                            if (State != DicomStorageState.Created)
                            {
                                FileName = AnnotationTmpFile(_baseDicom.Info.SeriesInstanceUid);
                            }

                            // The whole buffer, reserved prefix region included, is passed to
                            // Encrypt and then written with its full size.
                            Crypto.Instance.Encrypt(buffer, bufferSize);
                            using (var file2 = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                            {
                                Crypto.WriteFile(file2.SafeFileHandle, buffer, bufferSize, out bufferSize, IntPtr.Zero);
                            }
                        }
                        finally
                        {
                            // Released on every path, including when the write throws, because the
                            // buffer is unmanaged.
                            Marshal.FreeHGlobal(buffer);
                        }
                    }
                }
                if (result.bad())
                {
                    throw new Exception(result.text());
                }
            }
        }

        /// <summary>
        /// Builds a text element in image coordinates. For example, AlignmentX.Left becomes "LEFT",
        /// and Rect(10, 20, 30, 40) becomes BB {10, 20, 40, 60}, since Right and Bottom are X +
        /// Width and Y + Height.
        /// </summary>
        public static DicomGraphElement CreateText(string text, Point? anchorPoint, bool isAnchorVisible, System.Windows.Media.AlignmentX alignmentX, Rect? bounds, uint? groupId)
        {
            var textElement = new DicomGraphText()
            {
                Text = text,
                AlignBB = alignmentX.ToString("G").ToUpper(),
                VisibleAP = isAnchorVisible,
                GroupId = groupId
            };
            if (bounds != null)
            {
                textElement.BB = new float[] { (float)bounds.Value.X, (float)bounds.Value.Y, (float)bounds.Value.Right, (float)bounds.Value.Bottom };
            }
            if (anchorPoint != null)
            {
                textElement.AP = new float[] {(float)anchorPoint.Value.X, (float)anchorPoint.Value.Y};
            }
            return textElement;
        }

        /// <summary>
        /// Appends a 4-point ELLIPSE as 8 floats in the order p0, p1, p2, p3. container.Elements
        /// must already exist.
        /// </summary>
        public static void AppendEllipse(DicomGraphItem container, Point p0, Point p1, Point p2, Point p3, uint? groupId)
        {
            var objects = container.Elements;
            var obj = new DicomGraphObject();
            obj.Type = DicomGraphType.ELLIPSE;
            obj.Points = new float[]
            {
                (float)p0.X, (float)p0.Y,
                (float)p1.X, (float)p1.Y,
                (float)p2.X, (float)p2.Y,
                (float)p3.X, (float)p3.Y,
            };
            obj.GroupId = groupId;
            objects.Add(obj);
        }

        /// <summary>
        /// Appends a single POINT stored as one x,y pair.
        /// </summary>
        public static void AppendPoint(DicomGraphItem container, Point point, uint? groupId)
        {
            var obj = new DicomGraphObject()
            {
                Type = DicomGraphType.POINT,
                Points = new float[2],
                GroupId = groupId
            };
            obj.Points[0] = (float)point.X;
            obj.Points[1] = (float)point.Y;
            container.Elements.Add(obj);
        }
        /// <summary>
        /// Appends a POLYLINE with coordinates interleaved as x0, y0, x1, y1. For example, 3 points
        /// give 6 floats.
        /// </summary>
        public static void AppendPolyLine(DicomGraphItem container, Point[] points, uint? groupId)
        {
            var obj = new DicomGraphObject()
            {
                Type = DicomGraphType.POLYLINE,
                Points = new float[points.Length * 2],
                GroupId = groupId
            };
            obj.Points = new float[points.Length * 2];
            for (int i = 0; i < points.Length; i++)
            {
                obj.Points[2 * i + 0] = (float)points[i].X;
                obj.Points[2 * i + 1] = (float)points[i].Y;
            }
            container.Elements.Add(obj);
        }

        /// <summary>
        /// Adds one new item referencing this image on the default layer and records the image as
        /// the base for saving. Unless empty is true, it moves each selected graph tool into that
        /// item. Each call adds another item, even for the same image.
        /// </summary>
        public void WriteAnnotations(ViewerDicomImage dicom, bool empty)
        {
            _baseDicom = dicom;

            var item = new DicomGraphItem()
            {
                Elements = new List<DicomGraphElement>(),
                Images = new List<DicomGraphReference>(),
                Layer = GraphicLayerName
            };
            AnnotationData.Items.Add(item);

            var imageReference = new DicomGraphReference()
            {
                // The referenced image's own SOP class (the presentation state class only when the
                // image has none).
                ClassUid = DicomFileInfo.GetTagValue(DicomTags.SopClassUid, dicom.File.GetDataset(), null) as string ?? "1.2.840.10008.5.1.4.1.1.11.1",
                InstanceUid = dicom.Info.SopInstanceUid,
                Columns = dicom.Info.Columns,
                Rows = dicom.Info.Rows,
            };

            var ds = dicom.File.GetDataset();
            string strVal = null;
            // Pixel geometry source in order of preference: imager pixel spacing, then pixel
            // spacing, then pixel aspect ratio. Only the first attribute present is examined, so
            // if it holds fewer than two values the later ones are not tried and PixelParams stays
            // null.
            if (ds.findAndGetString(new DcmTagKey(TagImagerPixelSpacing), ref strVal).good() &&
                !string.IsNullOrEmpty(strVal))
            {
                var pixelSpacing = DicomUtils.GetArray(strVal, 0f);
                if (pixelSpacing.Length > 1)
                {
                    imageReference.PixelParams = pixelSpacing;
                    imageReference.IsPixelAspect = false;
                }
            }
            else if (ds.findAndGetString(new DcmTagKey(TagPixelSpacing), ref strVal).good() &&
                !string.IsNullOrEmpty(strVal))
            {
                var presentationPixelSpacing = DicomUtils.GetArray(strVal, 0f);
                if (presentationPixelSpacing.Length > 1)
                {
                    imageReference.PixelParams = presentationPixelSpacing;
                    imageReference.IsPixelAspect = false;
                }
            }
            else if (ds.findAndGetString(new DcmTagKey(TagPixelAspectRatio), ref strVal).good() &&
                !string.IsNullOrEmpty(strVal))
            {
                var pixelAspectRatio = DicomUtils.GetArray(strVal, 0f);
                if (pixelAspectRatio.Length > 1)
                {
                    imageReference.PixelParams = pixelAspectRatio;
                    imageReference.IsPixelAspect = true;
                }
            }

            item.Images.Add(imageReference);

            AnnotationData.SeriesUid = dicom.Info.SeriesInstanceUid;

            if (!empty)
            {
                // With MeasurementAsAnnotation on, every tool is taken. Otherwise only finished
                // tools of type Annotations are taken, because && binds tighter than ||.
                foreach (var toolItem in dicom.GraphTools.Where(t => GraphTool.MeasurementAsAnnotation || t.ToolType == ToolType.Annotations && t.IsFinished))
                {
                    uint? groupId = null;
                    if (toolItem.Group != AnnotationGroup.None && toolItem.Group != AnnotationGroup.Custom)
                    {
                        // Group ids are numbered from the current key count plus one, so a fresh
                        // dictionary gives 1, 2, 3. Each grouped tool gets its own group whose
                        // label is the enum name.
                        groupId = (uint)(1 + AnnotationData.Groups.Keys.Count);

                        AnnotationData.Groups.Add(groupId.Value, new DicomGraphGroup()
                        {
                            Description = "Zalvovel Annotations",
                            Label = toolItem.Group.ToString("G")
                        });
                    }
                    // The tool writes its own elements into the item under the given group id and
                    // is then marked as loaded.
                    toolItem.TransferDicomObjects(item, groupId);
                    toolItem.IsLoaded = true;
                }
            }
            if (State == DicomStorageState.Readed)
            {
                State = DicomStorageState.Updated;
            }

            // The tools now match the document, so the image no longer reports unsaved graphics.
            dicom.GraphToolNeedSave = false;
        }

        /// <summary>
        /// Maps a group label to an AnnotationGroup (case-insensitive), finds the registered class
        /// and invokes its static Parse(dicom, elements) through reflection. The parsed tool is
        /// returned only if it is finished and valid; every other outcome gives null so the caller
        /// can fall back to a generic group.
        /// </summary>
        private GraphTool ParseZalvovelGroupTool(DicomGraphGroup groupInfo, ViewerDicomImage dicom, List<DicomGraphElement> elements)
        {
            AnnotationGroup groupId;
            if (Enum.TryParse(groupInfo.Label, true, out groupId) &&
                GraphTool.GroupClassDictionary.ContainsKey(groupId))
            {
                var method = GraphTool.GroupClassDictionary[groupId].GetMethod("Parse");
                if (method != null)
                {
                    var result = method.Invoke(null, new object[] { dicom, elements }) as GraphTool;
                    if (result != null && result.IsFinished && result.IsValid)
                    {
                        return result;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Recreates graph tools on dicom from every item that references its SOP instance.
        /// Elements sharing a known group id become one tool; all other elements become individual
        /// tools. Each tool is marked loaded and added to dicom.GraphTools.
        /// </summary>
        public void ReadAnnotations(ViewerDicomImage dicom)
        {
            foreach (var item in AnnotationData.Items)
            {
                // find graphics for image
                if (item.Images.Any(t => t.InstanceUid == dicom.Info.SopInstanceUid) && item.Elements != null)
                {
                    // Works on a copy so that nulling out consumed group members never changes the
                    // stored Elements list.
                    var elements = item.Elements.ToArray();
                    for (int elementIndex = 0; elementIndex < elements.Length; elementIndex++)
                    {
                        if (elements[elementIndex] != null)
                        {
                            GraphTool toolItem = null;

                            DicomGraphGroup groupInfo;
                            // Only group ids present in Groups are grouped. An element whose id
                            // has no group entry is turned into a single tool like an ungrouped
                            // one.
                            if (elements[elementIndex].GroupId != null && AnnotationData.Groups.TryGetValue(elements[elementIndex].GroupId.Value, out groupInfo))
                            {
                                var list = new List<DicomGraphElement>() { elements[elementIndex] };
                                // Collects later elements with the same group id and nulls them,
                                // so they are not processed again by the outer loop. For example,
                                // elements A(g1), B, C(g1) give one group [A, C] and then B alone.
                                for (int index2 = elementIndex + 1; index2 < elements.Length; index2++)
                                {
                                    if (elements[index2] != null && elements[index2].GroupId == elements[elementIndex].GroupId)
                                    {
                                        list.Add(elements[index2]);
                                        elements[index2] = null;
                                    }
                                }
                                toolItem = ParseZalvovelGroupTool(groupInfo, dicom, list);
                                if (toolItem == null)
                                {
                                    string groupName = null;
                                    if (groupInfo != null)
                                    {
                                        groupName = !string.IsNullOrEmpty(groupInfo.Label) ? groupInfo.Label : groupInfo.Description;
                                    }
                                    // Fallback when no specific parser accepts the group: a
                                    // generic group titled with the label, or the description if
                                    // there is no label, for example "Annotation Group: 'Angle'".
                                    // Invalid or unconvertible members are left out.
                                    toolItem = new GroupGraphTool(dicom, "Annotation Group" + (string.IsNullOrEmpty(groupName) ? string.Empty : ": '" + groupName + "'"));

                                    foreach (var graphElement in list)
                                    {
                                        var graphTool = graphElement.CreateGraphTool(dicom);
                                        if (graphTool != null && graphTool.IsValid)
                                        {
                                            (toolItem as GroupGraphTool).AddElement(graphTool);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                toolItem = elements[elementIndex].CreateGraphTool(dicom);
                            }
                            if (toolItem != null)
                            {
                                toolItem.IsLoaded = true;
                                dicom.GraphTools.Add(toolItem);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the per-user, per-series annotation path under the configured temp folder. If
        /// that directory cannot be created, the system temp folder is used instead.
        /// </summary>
        public static string AnnotationTmpFile(string seriesInstanceUid)
        {
            var path = Path.Combine(DraneRia.Utils.ConfigData.Instance.TempPath, "DicomAnnotations");
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
                path = Path.GetTempPath();
            }

            // file name cannot contain *:\/ etc
            var sb = new StringBuilder(seriesInstanceUid.Length);
            foreach (var c in seriesInstanceUid)
            {
                if (c >= '0' && c <= '9')
                {
                    sb.Append(c);
                }
                else if (c == '.')
                {
                    sb.Append('_');
                }
            }
            seriesInstanceUid = sb.ToString();
            if (string.IsNullOrEmpty(seriesInstanceUid))
            {
                // A UID with no usable characters falls back to the tick count in 8 hex digits, so
                // the name is not empty but is not stable across calls.
                seriesInstanceUid = Environment.TickCount.ToString("X8");
            }
            // The client id is zero-padded to 5 digits, so client 42 and UID "1.2.3" give
            // "00042_1_2_3.pre.dcm".
            return Path.Combine(path, (Application.Current as App).User.ClientId.ToString("D5") + "_" + seriesInstanceUid + ".pre.dcm");
        }
    }
}
