/*
 * Loads DICOM files through DCMTK.NET from unmanaged buffers that ViewerImageSource.GetFileData
 * returns. Open parses a file once to build its metadata (file info, plus 3D, SUV and region data
 * for images) and then frees the parse objects and the buffer. CheckData later reloads the buffer,
 * file format, dataset and meta info into fields and keeps them until FreeData releases them. A
 * caller that gets true from CheckData owns that load and should call FreeData afterwards.
 * CreateSources turns the file into viewer sources according to its DICOM type.
 */
using DCMTK.NET;
using System;
using System.Runtime.InteropServices;
using DraneRia.Layout;

namespace DraneRia.Images
{
    public class ViewerDicomFile : IDisposable
    {
        private DcmFileFormat _fileFormat;
        private DcmDataset _dataset;
        private DcmMetaInfo _metaInfo;
        /// <summary>
        /// Holds the file bytes in unmanaged memory, or IntPtr.Zero when nothing is loaded;
        /// CheckData uses that zero test to decide whether to load.
        /// </summary>
        protected IntPtr _fileData;

        public static ViewerDicomFile Open(string fileName, bool decrypt = false)
        {
            ViewerDicomFile file = null;
            OFCondition condition = null;
            // Makes at most two attempts, passing true as the third GetFileData argument on the
            // first and false on the second, and stops as soon as a file object has been built.
            for (int i = 0; i < 2 && file == null; i++)
            {
                int fileSize;
                IntPtr data = ViewerImageSource.GetFileData(
                    fileName, decrypt, i == 0, out fileSize);

                using (var inputStream = new DcmInputBufferStream())
                {
                    inputStream.setBuffer(data, fileSize);
                    // Marking end-of-stream tells the parser that the buffer is all the data there
                    // is.
                    inputStream.setEos();

                    using (var dicom = new DcmFileFormat())
                    {
                        condition = dicom.readDataOnly(inputStream);
                        if (condition.good())
                        {
                            // These objects are disposed when this block ends, so everything the
                            // file keeps is extracted here; later access to the dataset goes
                            // through CheckData.
                            using (DcmDataset dataset = dicom.getDataset())
                            using (DcmMetaInfo dmi = dicom.getMetaInfo())
                            {
                                file = new ViewerDicomFile();
                                file.FileName = fileName;
                                file.Decrypt = decrypt;
                                file.Info = new DicomFileInfo(dataset, dmi);
                                file.Dicom3DInfo = null;
                                file.SUVInfo = null;
                                file.RegionList = null;

                                if (file.Info.Type == DicomType.Image)
                                {
                                    file.Dicom3DInfo = new Dicom3DInfo(dataset);
                                    file.SUVInfo = new SUVInfo(dataset);
                                    file.RegionList = DicomRegionList.CreateDicomRegionList(dataset);
                                }
                            }
                        }
                    }
                }
                // The buffer is freed after every attempt, whether or not parsing succeeded.
                Marshal.FreeHGlobal(data);
            }
            if (file == null)
                AppManager.LogInfo("Wrong Dicom-file " + fileName + " - " + condition.text());
            return file;
        }

        /// <summary>
        /// Image files give one source and encapsulated documents give one source per PDF page. A
        /// document with no pages frees its PDF data and gets a placeholder bitmap instead.
        /// Structured reports are handled only when the toolbar shows SR files, with a placeholder
        /// if DicomSR.InitImages returns false. Any other type produces no source.
        /// </summary>
        public void CreateSources(Action<ViewerImageSource> action)
        {
            if (Info.Type == DicomType.Image)
            {
                action(new ViewerDicomImage(this));
                return;
            }

            if (Info.Type == DicomType.EncapsulatedDocument)
            {
                var pdfData = new DatasetPDFData(this);

                int count = pdfData.GetPageCount();
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                        action(new ViewerDatasetPdf(pdfData, i));
                }
                else
                {
                    pdfData.Free();
                    action(new ViewerImageSource(null, ViewerImageSource.FakeBitmap));
                }
                return;
            }

            if (Info.Type == DicomType.StructureReport 
                && AppManager.Instance.ToolbarViewModel.ShowSRFiles
                && !DicomSR.InitImages(this, action))
            {
                action(new ViewerImageSource(null, ViewerImageSource.FakeBitmap));
            }
        }


        public string FileName { get; private set; }

        public bool Decrypt { get; private set; }

        public DicomFileInfo Info { get; private set; }

        public Dicom3DInfo Dicom3DInfo { get; private set; }

        public SUVInfo SUVInfo { get; private set; }

        public DicomRegionList RegionList { get; private set; }

        /// <summary>
        /// The dataset is loaded without meta info if needed; it stays owned by this object and is
        /// disposed by FreeData.
        /// </summary>
        public DcmDataset GetDataset()
        {
            CheckData(false);
            return _dataset;
        }

        public object GetFileTag(uint tag)
        {
            CheckData(true);
            return DicomFileInfo.GetTagValue(tag, _dataset, _metaInfo);
        }

        /// <summary>
        /// Returns true only when this call loaded the buffer. It returns false when data was
        /// already loaded or when reading the file threw. On a parse failure the buffer and file
        /// format stay set but _dataset remains null.
        /// </summary>
        public bool CheckData(bool includeMeta)
        {
            // True means nothing is loaded yet, so this call performs the load.
            bool fileLoaded = _fileData == IntPtr.Zero;
            if (fileLoaded)
            {
                int fileSize = 0;
                try
                {
                    _fileData = ViewerImageSource.GetFileData(FileName, Decrypt, false, out fileSize);
                }
                catch (Exception error)
                {
                    AppManager.LogError(null, error);
                    return false;
                }

                using (var inputStream = new DcmInputBufferStream())
                {
                    inputStream.setBuffer(_fileData, fileSize);
                    inputStream.setEos();

                    _fileFormat = new DcmFileFormat();
                    // EXS_Unknown lets DCMTK detect the transfer syntax from the data.
                    var condition = ((DcmObject)_fileFormat).read(inputStream, E_TransferSyntax.EXS_Unknown);
                    if (condition.good())
                    {
                        _dataset = _fileFormat.getDataset();
                        if (includeMeta)
                            _metaInfo = _fileFormat.getMetaInfo();
                    }
                    else
                    {
                        AppManager.LogInfo("Wrong Dicom-file " + FileName + " - " + condition.text());
                    }
                }
            }
            // Covers a file that was first loaded without meta info and is now asked for tags: the
            // meta info comes from the kept file format without rereading.
            if (includeMeta && _metaInfo == null && _fileFormat != null)
                _metaInfo = _fileFormat.getMetaInfo();


            return fileLoaded;
        }

        /// <summary>
        /// Releases each held object and nulls its field, so repeated calls do nothing and the next
        /// CheckData reloads from the file.
        /// </summary>
        public void FreeData()
        {
            if (_dataset != null)
            {
                ((DcmObject)_dataset).Dispose();
                _dataset = null;
            }
            if (_metaInfo != null)
            {
                ((DcmObject)_metaInfo).Dispose();
                _metaInfo = null;
            }
            if (_fileFormat != null)
            {
                ((DcmObject)_fileFormat).Dispose();
                _fileFormat = null;
            }
            if (_fileData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_fileData);
                _fileData = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            FreeData();
        }
    }
}
