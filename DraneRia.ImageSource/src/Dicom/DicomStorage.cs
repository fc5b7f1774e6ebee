/*
 * Wraps one DCMTK presentation state that holds image annotations, kept in _state. The state
 * either comes from a file through LoadFile and LoadDataset, which first strip empty text objects,
 * or is built from a viewer image by the two-argument constructor with a single fresh graphic
 * layer. ApplyAnnotations converts the viewer's graph tools into the DicomAnnotation classes and
 * writes them into layer 0. ReadAnnotations turns every layer back into those classes. Both calls
 * attach the image before working and detach it afterwards. SaveAnnotationFile writes the state
 * together with the series UID, using the transfer syntax recorded at load. State records whether
 * the content was created, read, or read and then updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DCMTK.NET;
using DraneRia.ImageSource.Annotations.GraphTools;

namespace DraneRia.ImageSource.Dicom
{
    public class DicomStorage : IDisposable
    {
        #region const
        /// <summary>
        /// ClearLayers adds a layer with this name, and it becomes layer 0, which ApplyAnnotations
        /// writes into.
        /// </summary>
        const string GraphicLayerName = "ZALVOVEL_GRAPHIC";
        /// <summary>
        /// Every text and graphic object added here applies only to the current frame.
        /// </summary>
        const DVPSObjectApplicability ObjApp = DVPSObjectApplicability.DVPSB_currentFrame; 
        #endregion

        /// <summary>
        /// Null until a file is loaded or a state is created, and again after Dispose. ClearLayers,
        /// ApplyAnnotations and ReadAnnotations return early while it is null.
        /// </summary>
        DVPresentationState _state;
        /// <summary>
        /// Transfer syntax of the source dataset, reused when the annotation file is saved.
        /// </summary>
        E_TransferSyntax _fileXfer;

        public string FileName { get; private set; }
        public DicomStorageState State { get; set; }
        public string SeriesInstanceUid { get; private set; }

        /// <summary>
        /// Records the transfer syntax and series UID before releasing the old state, then reads a
        /// new state from the dataset. RemoveEmptyTextObjects changes that dataset in place before
        /// the read. Returns the read condition so that LoadFile can decide whether to throw.
        /// </summary>
        OFCondition LoadDataset(DcmDataset dataset)
        {
            _fileXfer = dataset.getOriginalXfer();
            SeriesInstanceUid = GetTagValue(dataset, DICOMTAGS.SERIES_INSTANCE_UID);

            // Releases any previous state so that a reload replaces it; Dispose only clears
            // _state, so the object stays usable.
            Dispose();
            _state = new DVPresentationState();
            OFCondition condition = _state.read(RemoveEmptyTextObjects(dataset));

            return condition;
        }

        /// <summary>
        /// Safe to call repeatedly: once _state is null, later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_state != null)
            {
                _state.Dispose();
                _state = null;
            }
        }

        /// <summary>
        /// Throws with the DCMTK condition text when either loading or reading fails. FileName and
        /// State are only set after both succeed.
        /// </summary>
        public void LoadFile(string fileName)
        {
            OFCondition condition;
            using (DcmFileFormat fileformat = new DcmFileFormat())
            {
                condition = fileformat.loadFile(fileName);
                if (condition.good())
                    using (DcmDataset dataset = fileformat.getDataset())
                    {
                        condition = LoadDataset(dataset);
                    }
            }

            if (condition.bad())
                throw new Exception(condition.text());

            FileName = fileName;
            State = DicomStorageState.Readed;
        }

        /// <summary>
        /// Returns null when the tag cannot be read. A tag that is present but empty still gives
        /// its string.
        /// </summary>
        private static string GetTagValue(DcmDataset dataset, uint tag)
        {
            string stringValue = "";
            if (!dataset.findAndGetString(new DcmTagKey(tag), ref stringValue).good())
                return null;
            return stringValue;
        }

        /// <summary>
        /// Writes the state into the dataset of a new, empty file format, adds the series UID when
        /// one is known, and saves with the original transfer syntax, undefined-length encoding and
        /// recalculated group lengths. FileName changes only after a successful save. The file
        /// format is disposed in finally even when an exception is thrown.
        /// </summary>
        public void SaveAnnotationFile(string fileName)
        {
            OFCondition condition;
            DcmFileFormat dcmFileformat = new DcmFileFormat();
            try
            {
                DcmDataset dataset = dcmFileformat.getDataset();
                // The series UID is inserted only when the state was written successfully.
                condition = _state.write(dataset, false);

                if (condition.good() && !String.IsNullOrEmpty(SeriesInstanceUid))
                    condition = dataset.putAndInsertString(new DcmTag(DICOMTAGS.SERIES_INSTANCE_UID), SeriesInstanceUid);

                // When either step fails, nothing is saved and an exception is thrown.
                if (condition.bad())
                    throw new InvalidDataException(string.Format("Can't create file {0}. Error: {1}", fileName, condition.text()));

                if (condition.good())
                {
                    condition = dcmFileformat.saveFile(fileName, _fileXfer, E_EncodingType.EET_UndefinedLength, E_GrpLenEncoding.EGL_recalcGL,
                                                        E_PaddingEncoding.EPD_noChange);

                    if (condition.bad())
                        throw new InvalidDataException(string.Format("Can't create file {0}. Error: {1}", fileName, condition.text()));

                    FileName = fileName;
                }
            }
            finally
            {
                if (dcmFileformat != null)
                    dcmFileformat.Dispose();
            }
        }


        #region Write annotaions

        /// <summary>
        /// Stores the anchor in pixels as not visible. A bounding box is only added when either
        /// alignment is Center, Right or Bottom; Left and Top text relies on the anchor alone. For
        /// example, an anchor at (50, 30) with Right and Top gives a box from x 49 to 50 and y 30
        /// to 31, right-justified.
        /// </summary>
        void AddText(uint layerIndex, DicomAnnotationText txt)
        {
            DVPSTextObject textObject = _state.addTextObject((nuint)layerIndex, ObjApp);
            textObject.setAnchorPoint(txt.AnchorPoint.X, txt.AnchorPoint.Y, DVPSannotationUnit.DVPSA_pixels, false);

            double txtX1, txtX2;
            DVPSTextJustification justification;
            bool isBoundingBoxNeeded = false;
            // Center collapses the box to zero width at the anchor. Right ends the box at the
            // anchor, and left starts it there, each one pixel wide.
            switch (txt.AlignmentX)
            {
                case AlignmentX.Center:
                    txtX1 = txtX2 = txt.AnchorPoint.X;
                    justification = DVPSTextJustification.DVPSX_center;
                    isBoundingBoxNeeded = true;
                    break;
                case AlignmentX.Right:
                    txtX2 = txt.AnchorPoint.X;
                    txtX1 = txtX2 - 1;
                    justification = DVPSTextJustification.DVPSX_right;
                    isBoundingBoxNeeded = true;
                    break;
                default:
                    txtX1 = txt.AnchorPoint.X;
                    txtX2 = txtX1 + 1;
                    justification = DVPSTextJustification.DVPSX_left;
                    break;
            }

            double txtY1, txtY2;
            // Vertical alignment only shapes the box, with the same one-pixel or zero-height
            // scheme. ReadTexts recovers it by comparing the anchor with the box edges.
            switch (txt.AlignmentY)
            {
                case AlignmentY.Center:
                    txtY1 = txtY2 = txt.AnchorPoint.Y;
                    isBoundingBoxNeeded = true;
                    break;
                case AlignmentY.Bottom:
                    txtY2 = txt.AnchorPoint.Y;
                    isBoundingBoxNeeded = true;
                    txtY1 = txtY2 - 1;
                    break;
                default:
                    txtY1 = txt.AnchorPoint.Y;
                    txtY2 = txtY1 + 1;
                    break;
            }

            if (isBoundingBoxNeeded)
                textObject.setBoundingBox(txtX1, txtY1, txtX2, txtY2, DVPSannotationUnit.DVPSA_pixels, justification);

            // Иначе не добавлялся отдельно выделенный текст.
            textObject.setAnchorPoint(txt.AnchorPoint.X, txt.AnchorPoint.Y, DVPSannotationUnit.DVPSA_pixels, false);

            textObject.setText(txt.TextValue);

        }

        void AddEllipse(uint layerIndex, DicomAnnotationEllipse annotationEllipse)
        {
            var graphicObject = _state.addGraphicObject((nuint)layerIndex, ObjApp);
            graphicObject.setGraphicType(DVPSGraphicType.DVPST_ellipse);
            // Four points are stored here, the endpoints of the major axis followed by those of the
            // minor axis. ReadGraphObjects also accepts two points.
            Point tl = annotationEllipse.TopLeft, br = annotationEllipse.BottomRight;
            // Example: corners (0, 0) and (10, 4) give centre (5, 2), a horizontal axis of (0, 2)
            // to (10, 2) and a vertical axis of (5, 0) to (5, 4). Since 10 is at least 4, the
            // horizontal pair comes first. Equal sides also put the horizontal axis first.
            float cx = (float)((tl.X + br.X) / 2), cy = (float)((tl.Y + br.Y) / 2);
            float[] horz = { (float)tl.X, cy, (float)br.X, cy };
            float[] vert = { cx, (float)tl.Y, cx, (float)br.Y };
            bool horzMajor = Math.Abs(br.X - tl.X) >= Math.Abs(br.Y - tl.Y);
            graphicObject.setData(4,
                                    horzMajor ? horz.Concat(vert).ToArray() : vert.Concat(horz).ToArray(),
                                    DVPSannotationUnit.DVPSA_pixels);
        }

        void AddPolyLine(uint layerIndex, DicomAnnotationPolyLine annotationPolyLine)
        {
            DVPSGraphicObject graphicObject = _state.addGraphicObject((nuint)layerIndex, ObjApp);
            graphicObject.setGraphicType(DVPSGraphicType.DVPST_polyline);
            // Flattens the points into x0, y0, x1, y1 and so on. The count passed to setData is
            // the number of points, not the number of floats.
            var points = new float[annotationPolyLine.Points.Length * 2];
            int cnt = 0;

            foreach (var p in annotationPolyLine.Points)
            {
                points[cnt] = (float)p.X;
                points[cnt + 1] = (float)p.Y;

                cnt += 2;
            }

            graphicObject.setData((nuint)annotationPolyLine.Points.Length, points, DVPSannotationUnit.DVPSA_pixels);
        }

        #endregion

        #region Read annotations
        /// <summary>
        /// Produces one DicomAnnotationText per text object. When the anchor is marked visible, a
        /// DicomAnnotationPoint at the anchor is added just before it. A text with neither anchor
        /// nor box keeps the anchor (0, 0) and the default Left and Top alignment.
        /// </summary>
        IEnumerable<DicomAnnotationGraphObject> ReadTexts(nuint layerIndex)
        {
            var res = new List<DicomAnnotationGraphObject>();
            nuint textCount = _state.getNumberOfTextObjects(layerIndex);
            for (uint i = 0; i < textCount; i++)
            {
                DVPSTextObject obj = _state.getTextObject(layerIndex, i);

                DicomAnnotationText textItem = new DicomAnnotationText
                {
                    TextValue = obj.getText(),
                };

                bool hasAnchor = obj.haveAnchorPoint();
                if (hasAnchor)
                {
                    textItem.AnchorPoint = new Point(obj.getAnchorPoint_x(), obj.getAnchorPoint_y());
                    if (obj.anchorPointIsVisible())
                        res.Add(new DicomAnnotationPoint { Point = textItem.AnchorPoint });
                }

                if (obj.haveBoundingBox())
                {
                    // Any other justification value leaves AlignmentX at its default, Left.
                    switch (obj.getBoundingBoxHorizontalJustification())
                    {
                        case DVPSTextJustification.DVPSX_left:
                            textItem.AlignmentX = AlignmentX.Left;
                            break;
                        case DVPSTextJustification.DVPSX_center:
                            textItem.AlignmentX = AlignmentX.Center;
                            break;
                        case DVPSTextJustification.DVPSX_right:
                            textItem.AlignmentX = AlignmentX.Right;
                            break;
                    }

                    double x1 = obj.getBoundingBoxTLHC_x();
                    double x2 = obj.getBoundingBoxBRHC_x();
                    // Corners are swapped where needed so that x1 <= x2 and y1 <= y2, whatever
                    // order they were stored in.
                    if (x1 > x2)
                    {
                        double tmp = x1;
                        x1 = x2;
                        x2 = tmp;
                    }
                    double y1 = obj.getBoundingBoxTLHC_y();
                    double y2 = obj.getBoundingBoxBRHC_y();
                    if (y1 > y2)
                    {
                        double tmp = y1;
                        y1 = y2;
                        y2 = tmp;
                    }

                    if (hasAnchor)
                    {
                        // Matches the boxes AddText writes. Bottom stores y from Y-1 to Y, and Y >
                        // Y-1 gives Bottom. Top stores Y to Y+1, which fails the first test and
                        // passes Y < Y+1. Center stores Y to Y, which fails both tests and gives
                        // Center.
                        textItem.AlignmentY = textItem.AnchorPoint.Y > y1 ? AlignmentY.Bottom : 
                            (textItem.AnchorPoint.Y < y2 ? AlignmentY.Top : AlignmentY.Center);
                    }
                    else
                    {
                        // With no anchor, the text is placed at the centre of the box and both
                        // alignments are set to Center.
                        textItem.AnchorPoint = new Point(x1 + (x2-x1)/2, y1 + (y2-y1)/2);
                        textItem.AlignmentX = AlignmentX.Center;
                        textItem.AlignmentY = AlignmentY.Center;
                    }
                }

                res.Add(textItem);
            }
            return res;
        }

        /// <summary>
        /// Reads each stored point as a float pair, in stored order.
        /// </summary>
        static IEnumerable<Point> GetGraphObjectPoints(DVPSGraphicObject obj)
        {
            var res = new List<Point>();
            nuint pcount = obj.getNumberOfPoints();
            for (uint i = 0; i < pcount; i++)
            {
                float x = 0, y = 0;
                obj.getPoint(i, ref x, ref y);
                res.Add(new Point(x, y));
            }
            return res;
        }

        /// <summary>
        /// Polylines keep all their points. An ellipse with exactly four points becomes their
        /// bounding box, which undoes AddEllipse; for example, (0,2), (10,2), (5,0), (5,4) gives
        /// corners (0, 0) and (10, 4). Two or three points use the first two points as corners.
        /// Fewer than two points, and any other graphic type, produce nothing.
        /// </summary>
        IEnumerable<DicomAnnotationGraphObject> ReadGraphObjects(nuint layerIndex)
        {
            List<DicomAnnotationGraphObject> res = new List<DicomAnnotationGraphObject>();
            nuint count = _state.getNumberOfGraphicObjects(layerIndex);
            for (uint i = 0; i < count; i++)
            {
                DVPSGraphicObject obj = _state.getGraphicObject(layerIndex, i);
                Point[] points = GetGraphObjectPoints(obj).ToArray();

                DVPSGraphicType type = obj.getGraphicType();
                switch (type)
                {
                    case DVPSGraphicType.DVPST_polyline:
                        {
                            res.Add(new DicomAnnotationPolyLine { Points = points });
                            break;
                        }
                    case DVPSGraphicType.DVPST_ellipse:
                        {
                            if (points.Length >= 2)
                                res.Add((points.Length == 4) ? new DicomAnnotationEllipse
                                {
                                    TopLeft = new Point(points.Min(x => x.X), points.Min(y => y.Y)),
                                    BottomRight = new Point(points.Max(x => x.X), points.Max(y => y.Y))
                                } : new DicomAnnotationEllipse
                                {
                                    TopLeft = points[0],
                                    BottomRight = points[1]
                                });
                            break;
                        }
                }
            }
            return res;
        }

        #endregion

        public DicomStorage(string fileName)
        {
            LoadFile(fileName);
        }

        /// <summary>
        /// Builds a new state from the image dataset, falling back to only adding an image
        /// reference when that fails, and throws if both fail. ClearLayers then leaves exactly one
        /// named layer. Dispose here finds _state still null and does nothing.
        /// </summary>
        public DicomStorage(ViewerDicomSource image, string fileName)
        {
            DcmDataset dataset = image.Dataset;
            _fileXfer = dataset.getOriginalXfer();
            SeriesInstanceUid = GetTagValue(dataset, DICOMTAGS.SERIES_INSTANCE_UID);

            FileName = fileName;
            Dispose();
            _state = new DVPresentationState();

            OFCondition condition = _state.createFromImage(dataset);
            if (condition.bad())
                condition = _state.addImageReference(dataset);
            if (condition.bad())
                throw new InvalidDataException(string.Format("Can't create file {0}. Error: {1}", fileName, condition.text()));

            ClearLayers();

            State = DicomStorageState.Created;
        }

        /// <summary>
        /// Удаляет все слои и добавляет один новый пустой.
        /// </summary>
        public void ClearLayers()
        {
            if (_state == null)
                return;

            // Index 0 is removed count times because the remaining layers shift down after each
            // removal.
            int count = (int)_state.getNumberOfGraphicLayers();
            for (int i = count; i > 0; i--)
                _state.removeGraphicLayer(0);

            var condition = _state.addGraphicLayer(GraphicLayerName);

            if (condition.bad())
                throw new InvalidDataException("Can't add layer. Error: " + condition.text());
        }

        /// <summary>
        /// Does nothing when there is no state or the image cannot be attached. Every converted
        /// item goes into layer 0. Items of other types, such as DicomAnnotationPoint, are not
        /// written. A read state becomes Updated, while a created state stays Created.
        /// </summary>
        public void ApplyAnnotations(ViewerDicomSource image)
        {
            if (_state == null)
                return;

            OFCondition condition = _state.attachImage(image.Dataset, false);
            if (condition.good())
            {
                var items = AnnotationTranslator.ToDicom(image.GraphTools);

                foreach (DicomAnnotationGraphObject item in items)
                {
                    if (item is DicomAnnotationText)
                        AddText(0, item as DicomAnnotationText);
                    else if (item is DicomAnnotationEllipse)
                        AddEllipse(0, item as DicomAnnotationEllipse);
                    else if (item is DicomAnnotationPolyLine)
                        AddPolyLine(0, item as DicomAnnotationPolyLine);
                }

                if (State == DicomStorageState.Readed)
                    State = DicomStorageState.Updated;

                _state.detachImage();
            }
        }

        /// <summary>
        /// Returns an empty list when there is no state, no dataset, or the attach fails. For each
        /// layer, graphic objects come first, then texts.
        /// </summary>
        public List<DicomAnnotationGraphObject> ReadAnnotations(DcmDataset dcmDataset)
        {
            var res = new List<DicomAnnotationGraphObject>();
            if (_state == null || dcmDataset == null)
                return res;

            OFCondition condition = _state.attachImage(dcmDataset, false);
            if (condition.good())
            {
                int count = (int)_state.getNumberOfGraphicLayers();
                for (int i = 0; i < count; i++)
                {
                    res.AddRange(ReadGraphObjects((uint)i));
                    res.AddRange(ReadTexts((uint)i));
                }

                _state.detachImage();
            }

            return res;
        }

        /// <summary>
        /// Метод, удаляющий из набора тэгов текстовые объекты с пустой строкой.
        /// </summary>
        /// <param name="input">Исходный набор тегов.</param>
        /// <returns>Результирующий набор тегов.</returns>
        public static DcmDataset RemoveEmptyTextObjects(DcmDataset input)
        {
            DcmItem oSequence = null, sItem = null;
            DcmSequenceOfItems oseq = null;

            string t = String.Empty;

            int i = 0;
            bool Refresh = false;

            input.putAndInsertString(new DcmTag(0x00080060), "PR");

            while (input.findAndGetSequenceItem(new DcmTagKey(0x00700001), ref oSequence, i).good())
            {
                Refresh = false;
                int j = 0;

                // If this item has no 0x00700008 sequence, the inner lookup fails at once, so
                // remove is never reached.
                oSequence.findAndGetSequence(new DcmTagKey(0x00700008), ref oseq);

                while (oSequence.findAndGetSequenceItem(new DcmTagKey(0x00700008), ref sItem, j).good() &&
                       sItem.findAndGetString(new DcmTagKey(0x00700006), ref t).good())
                {
                    Refresh = false;

                    if (String.IsNullOrEmpty(t))
                    {
                        oseq.remove((uint)j);
                        Refresh = true;
                    }

                    if (!Refresh)
                    {
                        j++;
                    }
                    else
                    {
                        j = 0;
                    }
                }

                if (!Refresh)
                {
                    i++;
                }
                else
                {
                    i = 0;
                }
            }

            return input;
        }
    }
}
