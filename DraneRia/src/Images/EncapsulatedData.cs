/*
 * Pulls an embedded document out of a DICOM dataset and keeps it as an unmanaged byte buffer
 * together with its type and a display title. GetData needs both the data element and the type
 * string, and returns null otherwise. The returned object owns Data until Dispose releases it and
 * resets the pointer to zero.
 */
using DCMTK.NET;
using System;
using System.Runtime.InteropServices;

namespace DraneRia.Images
{
    public class EncapsulatedData : IDisposable
    {
        public static EncapsulatedData GetData(DcmDataset dcmDataset)
        {
            string title = null;
            string type = null;
            DcmElement element = null;

            if (dcmDataset.findAndGetElement(tagEncapsulatedData, ref element).good() &&
                dcmDataset.findAndGetString(tagEncapsulatedType, ref type).good())
            {
                // A missing title is not fatal: type "application/pdf" gives "Encapsulated
                // application/pdf", and an empty type gives "Encapsulated document".
                if (!dcmDataset.findAndGetString(tagEncapsulatedTitle, ref title).good())
                {
                    title = "Encapsulated " + (string.IsNullOrEmpty(type) ? "document" : type);
                }

                var data = IntPtr.Zero;
                uint length = element.getLength();

                // A zero length or a failed or null byte read returns null, so no object is ever
                // built around an empty buffer.
                if (length > 0 && element.getUint8Array(ref data).good() && data != IntPtr.Zero)
                {
                    return new EncapsulatedData() { Length = (int)length, Type = type, Title = title, Data = data };
                }
            }
            return null;
        }
        private static DcmTagKey tagEncapsulatedTitle = new DcmTagKey(0x00420010);
        private static DcmTagKey tagEncapsulatedData = new DcmTagKey(0x00420011);
        private static DcmTagKey tagEncapsulatedType = new DcmTagKey(0x00420012);

        public string Title;
        public string Type;
        public IntPtr Data;
        public int Length;

        public void Dispose()
        {
            if (Data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Data);
                Data = IntPtr.Zero;
            }
        }
    }
}
