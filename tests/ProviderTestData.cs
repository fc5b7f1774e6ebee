using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DraneRia.Tests
{
    /// <summary>
    /// The cloud stand-in's data for the provider tests: user rad1 (client 7, staff 11, team 1), a
    /// worklist of encounters 201-203, 204 the history of 203, 205 a later case of 201's patient;
    /// encounter 206 (not on the worklist) holds a DICOM image with a black border, a report PDF, a
    /// zipped text file and a file the cloud fails to send; 207, its patient's earlier case, a report;
    /// 208 and 209, on the worklist too, get finished; 202 has a typed report waiting for rad1's
    /// signature, 203 one of blank text; rad1 reviews Carl Dahl's reading of 205.
    /// </summary>
    public static class ProviderTestData
    {
        /// <summary>
        /// Each border strip is Border pixels wide, so the grey area covers columns 20 to 179 and
        /// rows 20 to 139, 160 by 120 pixels.
        /// </summary>
        public const int DicomWidth = 200, DicomHeight = 160, Border = 20;
        public static readonly byte[] Dicom = MakeDicom();
        public static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n% report of encounter 206\n%%EOF\n");
        public static readonly byte[] Text = Encoding.ASCII.GetBytes("Text of the zipped file of encounter 206.\n");
        /// <summary>
        /// Static field initializers run in textual order, so Text must stay declared above Zip;
        /// placed below it, MakeZip would receive null.
        /// </summary>
        public static readonly byte[] Zip = MakeZip("note.txt", Text);

        public static string Json()
        {
            // In the verbatim string every quote is doubled. File ids 1, 3 and 4 and document ids
            // 2, 5, 6 and 7 never repeat across the two lists. Document 7's TextData is only
            // whitespace and it has no Content, while 6 has both text and a PDF. The tests expect
            // 6 to be listed as typed and 7 as not typed.
            return @"{
  ""Teams"": [ { ""Id"": 1, ""Name"": ""Neuro Team"" } ],
  ""Users"": [ { ""UserId"": 1, ""ClientId"": 7, ""StaffId"": 11, ""UserName"": ""rad1"", ""Password"": ""rad1pass"",
                 ""FirstName"": ""Anna"", ""LastName"": ""Berg"", ""Key"": ""2b7e151628aed2a6abf7158809cf4f3c"", ""TeamIds"": [ 1 ] } ],
  ""Data"": {
    ""Staffs"": [ { ""Id"": 11, ""FirstName"": ""Anna"", ""LastName"": ""Berg"" }, { ""Id"": 12, ""FirstName"": ""Carl"", ""LastName"": ""Dahl"" } ],
    ""Patients"": [ { ""Id"": 1, ""FirstName"": ""John"", ""LastName"": ""Smith"" }, { ""Id"": 2, ""FirstName"": ""Mary"", ""LastName"": ""Jones"" },
                    { ""Id"": 3, ""FirstName"": ""Paul"", ""LastName"": ""Brown"" }, { ""Id"": 4, ""FirstName"": ""Ann"", ""LastName"": ""Lee"" },
                    { ""Id"": 5, ""FirstName"": ""Otto"", ""LastName"": ""Wahl"" }, { ""Id"": 6, ""FirstName"": ""Ida"", ""LastName"": ""Roth"" } ],
    ""Encounters"": [
      { ""Id"": 201, ""Date"": ""2026-12-01T08:00:00"", ""PatientId"": 1 }, { ""Id"": 202, ""Date"": ""2026-12-01T09:00:00"", ""PatientId"": 2 },
      { ""Id"": 203, ""Date"": ""2026-12-02T10:00:00"", ""PatientId"": 3 }, { ""Id"": 204, ""Date"": ""2025-06-01T10:00:00"", ""PatientId"": 3 },
      { ""Id"": 205, ""Date"": ""2026-12-05T10:00:00"", ""PatientId"": 1 }, { ""Id"": 206, ""Date"": ""2026-12-03T10:00:00"", ""PatientId"": 4 },
      { ""Id"": 207, ""Date"": ""2026-01-03T10:00:00"", ""PatientId"": 4 }, { ""Id"": 208, ""Date"": ""2026-12-04T10:00:00"", ""PatientId"": 5 },
      { ""Id"": 209, ""Date"": ""2026-12-04T11:00:00"", ""PatientId"": 6 } ],
    ""Procedures"": [
      { ""Id"": 2001, ""EncounterId"": 201, ""ModalityId"": 1, ""Title"": ""CT Head"", ""AssignedDoctorId"": 11, ""Status"": 400 },
      { ""Id"": 2002, ""EncounterId"": 202, ""ModalityId"": 2, ""Title"": ""MR Spine"", ""AssignedDoctorId"": 11, ""Status"": 400 },
      { ""Id"": 2003, ""EncounterId"": 203, ""ModalityId"": 1, ""Title"": ""CT Chest"", ""AssignedTeamId"": 1, ""Status"": 400, ""AccessionNumber"": ""A203"" },
      { ""Id"": 2004, ""EncounterId"": 204, ""ModalityId"": 1, ""Title"": ""CT Chest"", ""AssignedDoctorId"": 12, ""Status"": 700 },
      { ""Id"": 2005, ""EncounterId"": 205, ""ModalityId"": 3, ""Title"": ""US Abdomen"", ""AssignedDoctorId"": 12, ""Status"": 700 },
      { ""Id"": 2006, ""EncounterId"": 206, ""ModalityId"": 1, ""Title"": ""CT Head"", ""AssignedDoctorId"": 12, ""Status"": 700 },
      { ""Id"": 2007, ""EncounterId"": 207, ""ModalityId"": 1, ""Title"": ""CT Head"", ""AssignedDoctorId"": 12, ""Status"": 700 },
      { ""Id"": 2008, ""EncounterId"": 208, ""ModalityId"": 2, ""Title"": ""MR Knee"", ""AssignedDoctorId"": 11, ""Status"": 400 },
      { ""Id"": 2009, ""EncounterId"": 209, ""ModalityId"": 2, ""Title"": ""MR Knee"", ""AssignedDoctorId"": 11, ""Status"": 400 } ]
  },
  ""Files"": [
    { ""Id"": 1, ""ClientId"": 7, ""EncounterId"": 206, ""FileType"": 83, ""FileExt"": ""dcm"", ""CreateDate"": ""2026-12-02T10:05:00"", ""Content"": """ + Convert.ToBase64String(Dicom) + @""" },
    { ""Id"": 3, ""ClientId"": 7, ""EncounterId"": 206, ""FileType"": 82, ""FileExt"": ""txt.zip"", ""CreateDate"": ""2026-12-02T10:06:00"", ""Content"": """ + Convert.ToBase64String(Zip) + @""" },
    { ""Id"": 4, ""ClientId"": 7, ""EncounterId"": 206, ""FileType"": 82, ""FileExt"": ""txt"", ""CreateDate"": ""2026-12-02T10:07:00"", ""Content"": ""AAAA"", ""Broken"": true } ],
  ""Documents"": [
    { ""Id"": 2, ""EncounterId"": 206, ""FileType"": 70, ""CreateDate"": ""2026-12-02T11:00:00"", ""SignStatus"": 3, ""RadiologistId"": 11, ""Content"": """ + Convert.ToBase64String(Pdf) + @""" },
    { ""Id"": 5, ""EncounterId"": 207, ""FileType"": 70, ""CreateDate"": ""2025-06-01T11:00:00"", ""SignStatus"": 3, ""RadiologistId"": 12, ""Content"": """ + Convert.ToBase64String(Pdf) + @""" },
    { ""Id"": 7, ""EncounterId"": 203, ""FileType"": 70, ""CreateDate"": ""2026-12-02T12:00:00"", ""SignStatus"": 0, ""RadiologistId"": 11, ""FormId"": 1, ""TextData"": "" \n "" },
    { ""Id"": 6, ""EncounterId"": 202, ""FileType"": 70, ""CreateDate"": ""2026-12-01T12:00:00"", ""SignStatus"": 0, ""RadiologistId"": 11, ""FormId"": 1, ""TextData"": ""MR spine: no disc herniation."", ""Content"": """ + Convert.ToBase64String(Pdf) + @""" } ],
  ""Peers"": [ { ""ProcedureId"": 2005, ""EncounterId"": 205, ""Status"": 20, ""ReviewerId"": 11, ""RevieweeId"": 12 } ]
}";
        }

        /// <summary>
        /// Returns the bytes of a zip archive holding one entry with the given name and content.
        /// </summary>
        private static byte[] MakeZip(string name, byte[] content)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream stays usable after the archive is
                // disposed.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var entry = zip.CreateEntry(name).Open())
                    entry.Write(content, 0, content.Length);
                // The archive writes its closing directory only when it is disposed, so this copy
                // must come after the inner using blocks end, or the bytes would be an unfinished
                // archive.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// A DICOM file (explicit VR little endian, 8-bit monochrome) whose image has a black border
        /// of Border pixels around a grey pattern.
        /// </summary>
        private static byte[] MakeDicom()
        {
            // The array starts zero-filled and only the interior is painted, so the border stays
            // 0, black. 200 × 160 = 32000 bytes, an even length as DICOM values need. 60 + (x + y)
            // % 120 lies between 60 and 179 and is never 0. At (20, 20) it gives 60 + 40 = 100,
            // and at (179, 139) it gives 60 + 318 % 120 = 138.
            var pixels = new byte[DicomWidth * DicomHeight];
            for (var y = Border; y < DicomHeight - Border; y++)
                for (var x = Border; x < DicomWidth - Border; x++)
                    pixels[y * DicomWidth + x] = (byte)(60 + (x + y) % 120);

            // Dataset elements go out in ascending tag order, as DICOM requires. The 0028 group
            // gives samples per pixel 1, the photometric interpretation, rows = DicomHeight before
            // columns = DicomWidth, bits allocated and stored 8, high bit 7 and pixel
            // representation 0, which means unsigned.
            var dataset = new MemoryStream();
            var w = new BinaryWriter(dataset);
            // (0008,0016) and (0008,0018) are the SOP Class and SOP Instance UIDs. The meta group
            // repeats the same two values at (0002,0002) and (0002,0003), so header and dataset
            // agree.
            Element(w, 0x0008, 0x0016, "UI", Str("1.2.840.10008.5.1.4.1.1.7", true));
            Element(w, 0x0008, 0x0018, "UI", Str("1.2.3.4.5.6.7", true));
            Element(w, 0x0008, 0x0060, "CS", Str("OT", false));
            Element(w, 0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)1));
            Element(w, 0x0028, 0x0004, "CS", Str("MONOCHROME2", false));
            Element(w, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)DicomHeight));
            Element(w, 0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)DicomWidth));
            Element(w, 0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)8));
            Element(w, 0x0028, 0x0101, "US", BitConverter.GetBytes((ushort)8));
            Element(w, 0x0028, 0x0102, "US", BitConverter.GetBytes((ushort)7));
            Element(w, 0x0028, 0x0103, "US", BitConverter.GetBytes((ushort)0));
            // Pixel Data as OB takes Element's 4-byte length path, here 32000.
            Element(w, 0x7FE0, 0x0010, "OB", pixels);

            // The meta group is built in its own stream because its total length must be written
            // in (0002,0000), ahead of it.
            var meta = new MemoryStream();
            var m = new BinaryWriter(meta);
            // (0002,0001) is the file meta information version, the two bytes 00 01. (0002,0010)
            // names the transfer syntax the dataset is written in.
            Element(m, 0x0002, 0x0001, "OB", new byte[] { 0, 1 });
            Element(m, 0x0002, 0x0002, "UI", Str("1.2.840.10008.5.1.4.1.1.7", true));
            Element(m, 0x0002, 0x0003, "UI", Str("1.2.3.4.5.6.7", true));
            Element(m, 0x0002, 0x0010, "UI", Str("1.2.840.10008.1.2.1", true));

            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            // The fixed start of a Part 10 file: a 128-byte preamble, here all zero, then the four
            // ASCII bytes DICM.
            f.Write(new byte[128]);
            f.Write(Encoding.ASCII.GetBytes("DICM"));
            // The group length counts the meta bytes that follow this element, which is exactly
            // meta.Length. It is read only after all four meta elements are written.
            Element(f, 0x0002, 0x0000, "UL", BitConverter.GetBytes((uint)meta.Length));
            f.Write(meta.ToArray());
            f.Write(dataset.ToArray());
            return file.ToArray();
        }

        /// <summary>
        /// Pads an odd-length value to even length: UIDs with a NUL byte, other text with a space.
        /// "MONOCHROME2" has 11 characters and becomes 12. "1.2.3.4.5.6.7" has 13 and gains a NUL.
        /// "OT" stays at 2.
        /// </summary>
        private static byte[] Str(string value, bool uid)
        {
            if (value.Length % 2 == 1)
                value += uid ? "\0" : " ";
            return Encoding.ASCII.GetBytes(value);
        }

        /// <summary>
        /// Writes one element: the group and element numbers as little-endian ushorts, since
        /// BinaryWriter always writes little endian, then the two-letter VR, the length and the
        /// value. OB, OW, SQ and UN get two reserved zero bytes and a 4-byte length. Every other VR
        /// has a 2-byte length, so its value must stay under 65536 bytes. Rows, for example, takes
        /// 4 tag bytes, "US", length 2 and the value 160: 10 bytes in all.
        /// </summary>
        private static void Element(BinaryWriter w, ushort group, ushort element, string vr, byte[] value)
        {
            w.Write(group);
            w.Write(element);
            w.Write(Encoding.ASCII.GetBytes(vr));
            if (vr == "OB" || vr == "OW" || vr == "SQ" || vr == "UN")
            {
                w.Write((ushort)0);
                w.Write((uint)value.Length);
            }
            else
            {
                w.Write((ushort)value.Length);
            }
            w.Write(value);
        }
    }
}
