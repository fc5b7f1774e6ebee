// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): the DICOM file format
// (preamble, meta header, dataset), read from files or memory and written to files or memory.
using System;
using System.IO;
using System.IO.Compression;

namespace DCMTK.NET
{
    /// <summary>A DICOM file: meta header and dataset (DCMTK's DcmFileFormat).</summary>
    public class DcmFileFormat : DcmObject
    {
        private DcmMetaInfo _metaInfo = new DcmMetaInfo();
        private DcmDataset _dataset = new DcmDataset();

        public DcmFileFormat() : base(new DcmTag(0xFFFFFFFFu, "na")) { }

        public override DcmObject clone()
        {
            var copy = new DcmFileFormat();
            copy._metaInfo = (DcmMetaInfo)_metaInfo.clone();
            copy._dataset = (DcmDataset)_dataset.clone();
            return copy;
        }

        public DcmDataset getDataset() { return _dataset; }

        public DcmMetaInfo getMetaInfo() { return _metaInfo; }

        /// <summary>Reads the whole file from a stream: preamble and meta header when present, then the dataset.</summary>
        public override OFCondition read(DcmInputStream inStream, E_TransferSyntax xfer = E_TransferSyntax.EXS_Unknown,
            E_GrpLenEncoding glenc = E_GrpLenEncoding.EGL_noChange, uint maxReadLength = 4096)
        {
            if (inStream == null)
                return OFCondition.EC_IllegalCall;
            return DcmParser.ReadFile(inStream.GetBytes(), _metaInfo, _dataset, xfer, false);
        }

        /// <summary>Reads meta header and dataset from a buffer that may be cut short: a buffer ending inside
        /// the pixel data still gives the header (the pixel value then holds the bytes there are); one ending
        /// anywhere else fails with "premature end of data".</summary>
        public OFCondition readDataOnly(DcmInputStream inStream)
        {
            if (inStream == null)
                return OFCondition.EC_IllegalCall;
            return DcmParser.ReadFile(inStream.GetBytes(), _metaInfo, _dataset, E_TransferSyntax.EXS_Unknown, true);
        }

        public OFCondition loadFile(string fileName, E_TransferSyntax readXfer = E_TransferSyntax.EXS_Unknown,
            E_GrpLenEncoding groupLength = E_GrpLenEncoding.EGL_noChange, uint maxReadLength = 4096)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(fileName);
            }
            catch (Exception e)
            {
                return OFCondition.Error(18, e.Message);
            }
            return DcmParser.ReadFile(new ByteSource(bytes), _metaInfo, _dataset, readXfer, false);
        }

        /// <summary>Makes the meta header complete for writing in xfer: version, SOP class and instance
        /// from the dataset, the transfer syntax and the implementation's UID and name.</summary>
        public OFCondition validateMetaInfo(E_TransferSyntax oxfer, E_FileWriteMode writeMode = E_FileWriteMode.EWM_fileformat)
        {
            if (writeMode == E_FileWriteMode.EWM_dataset)
                return OFCondition.EC_Normal;
            if (writeMode == E_FileWriteMode.EWM_createNewMeta)
                _metaInfo.Elements.Clear();
            E_TransferSyntax xfer = ResolveXfer(oxfer);
            string uid = xfer == _dataset.OriginalXfer && _dataset.OriginalXferUid != null ? _dataset.OriginalXferUid : Xfers.ToUid(xfer);
            if (uid == null)
                return OFCondition.EC_UnsupportedEncoding;

            if (!_metaInfo.tagExists(new DcmTagKey(0x00020001)))
            {
                var version = new DcmElement(new DcmTag(0x00020001u, "OB"), "OB") { Value = new byte[] { 0, 1 } };
                _metaInfo.insert(version, true);
            }
            string sopClass = null, sopInstance = null;
            _dataset.findAndGetString(new DcmTagKey(0x00080016), ref sopClass);
            _dataset.findAndGetString(new DcmTagKey(0x00080018), ref sopInstance);
            _metaInfo.putAndInsertString(new DcmTagKey(0x00020002), sopClass ?? string.Empty);
            _metaInfo.putAndInsertString(new DcmTagKey(0x00020003), sopInstance ?? string.Empty);
            _metaInfo.putAndInsertString(new DcmTagKey(0x00020010), uid);
            _metaInfo.putAndInsertString(new DcmTagKey(0x00020012), UID.ImplementationClassUID);
            _metaInfo.putAndInsertString(new DcmTagKey(0x00020013), UID.ImplementationVersionName);
            // Group length last, so the writer recalculates it.
            if (!_metaInfo.tagExists(new DcmTagKey(0x00020000)))
                _metaInfo.putAndInsertUint32(new DcmTagKey(0x00020000), 0);
            return OFCondition.EC_Normal;
        }

        /// <summary>Length in bytes of what write gives with the same arguments.</summary>
        public uint calcElementLength(E_TransferSyntax xfer, E_EncodingType enctype)
        {
            byte[] bytes;
            var result = Encode(xfer, enctype, E_GrpLenEncoding.EGL_recalcGL, _lastWriteMode, out bytes);
            return result.good() ? (uint)bytes.Length : 0u;
        }

        private E_FileWriteMode _lastWriteMode = E_FileWriteMode.EWM_fileformat;

        public void transferInit() { }

        public void transferEnd() { }

        public OFCondition write(DcmOutputStream outStream, E_TransferSyntax oxfer, E_EncodingType enctype, E_GrpLenEncoding glenc,
            E_PaddingEncoding padenc, uint padlen = 0, uint subPadlen = 0, uint instanceLength = 0,
            E_FileWriteMode writeMode = E_FileWriteMode.EWM_fileformat)
        {
            if (outStream == null)
                return OFCondition.EC_IllegalCall;
            byte[] bytes;
            var result = Encode(oxfer, enctype, glenc, writeMode, out bytes);
            if (result.bad())
                return result;
            if (!outStream.Write(bytes, 0, bytes.Length))
                return OFCondition.Error(19, "Output buffer too small: " + bytes.Length + " bytes needed");
            return OFCondition.EC_Normal;
        }

        private E_TransferSyntax ResolveXfer(E_TransferSyntax xfer)
        {
            if (xfer == E_TransferSyntax.EXS_Unknown)
                xfer = _dataset.OriginalXfer;
            if (xfer == E_TransferSyntax.EXS_Unknown)
                xfer = E_TransferSyntax.EXS_LittleEndianExplicit;
            return xfer;
        }

        /// <summary>The file's bytes: preamble, "DICM", meta header (explicit VR little endian) and the dataset
        /// in xfer. Compressed syntaxes encode the dataset as explicit VR little endian (the pixel data, if any,
        /// as the fragments read); deflated ones deflate it.</summary>
        private OFCondition Encode(E_TransferSyntax oxfer, E_EncodingType enctype, E_GrpLenEncoding glenc, E_FileWriteMode writeMode, out byte[] bytes)
        {
            bytes = null;
            E_TransferSyntax xfer = ResolveXfer(oxfer);
            if (xfer == E_TransferSyntax.EXS_BigEndianExplicit || xfer == E_TransferSyntax.EXS_BigEndianImplicit)
                return OFCondition.EC_UnsupportedEncoding;
            if (!Xfers.IsEncapsulated(xfer) && HasFragments(_dataset))
                return OFCondition.EC_CannotChangeRepresentation;
            _lastWriteMode = writeMode;
            bool withMeta = writeMode != E_FileWriteMode.EWM_dataset;
            if (withMeta)
            {
                var result = validateMetaInfo(xfer, writeMode == E_FileWriteMode.EWM_createNewMeta ? E_FileWriteMode.EWM_fileformat : writeMode);
                if (result.bad())
                    return result;
            }
            using (var output = new MemoryStream())
            {
                if (withMeta)
                {
                    output.Write(new byte[128], 0, 128);
                    output.Write(new byte[] { (byte)'D', (byte)'I', (byte)'C', (byte)'M' }, 0, 4);
                    DcmWriter.WriteItemContent(output, _metaInfo, true, E_EncodingType.EET_ExplicitLength, E_GrpLenEncoding.EGL_recalcGL);
                }
                if (xfer == E_TransferSyntax.EXS_DeflatedLittleEndianExplicit)
                {
                    using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                        DcmWriter.WriteItemContent(deflate, _dataset, true, enctype, glenc);
                }
                else
                {
                    DcmWriter.WriteItemContent(output, _dataset, Xfers.IsExplicit(xfer), enctype, glenc);
                }
                bytes = output.ToArray();
            }
            return OFCondition.EC_Normal;
        }

        private static bool HasFragments(DcmItem item)
        {
            foreach (var e in item.Elements.Values)
                if (e.Fragments != null)
                    return true;
            return false;
        }
    }
}
