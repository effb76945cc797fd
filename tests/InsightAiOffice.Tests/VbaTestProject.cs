using System.IO.Compression;
using System.Text;
using OpenMcdf;

namespace InsightAiOffice.Tests;

/// <summary>
/// Writes an .xlsm package whose xl/vbaProject.bin holds one module, laid out and compressed as
/// the public [MS-OVBA] specification describes.
/// </summary>
internal static class VbaTestProject
{
    /// <summary>
    /// The package must already hold [Content_Types].xml with a &lt;Default element. Call this once
    /// per package: CreateEntry would add a second vbaProject.bin.
    /// </summary>
    public static void AddToPackage(string xlsxPath, string moduleName, string code)
    {
        using var zip = ZipFile.Open(xlsxPath, ZipArchiveMode.Update);
        using (var s = zip.CreateEntry("xl/vbaProject.bin").Open())
            s.Write(BuildProjectBin(moduleName, code));
        var types = zip.GetEntry("[Content_Types].xml")!;
        string xml;
        // The entry is read fully before Delete, since its content is gone afterwards.
        using (var r = new StreamReader(types.Open())) xml = r.ReadToEnd();
        types.Delete();
        using var w = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open());
        // The bin extension is registered only if absent, inserted before the first <Default.
        w.Write(xml.Contains("Extension=\"bin\"") ? xml : xml.Insert(xml.IndexOf("<Default ", StringComparison.Ordinal), "<Default Extension=\"bin\" ContentType=\"application/vnd.ms-office.vbaProject\"/>"));
    }

    private static byte[] BuildProjectBin(string moduleName, string code)
    {
        var dir = new MemoryStream();
        // Each dir record is a 2-byte id, a 4-byte size, then the data. sizeField lets the stated
        // size differ from the data length.
        void Record(int id, byte[] data, int? sizeField = null)
        {
            dir.Write(BitConverter.GetBytes((ushort)id));
            dir.Write(BitConverter.GetBytes(sizeField ?? data.Length));
            dir.Write(data);
        }
        // Latin1 writes one byte per character; characters above 255 become '?'.
        var name = Encoding.Latin1.GetBytes(moduleName);
        Record(0x0003, BitConverter.GetBytes((ushort)1252));       // PROJECTCODEPAGE
        Record(0x0009, new byte[6], sizeField: 4);                 // PROJECTVERSION (size says 4, six bytes follow)
        Record(0x0019, name);                                      // MODULENAME
        Record(0x001A, name);                                      // MODULESTREAMNAME
        // Writes the same name again, encoded as UTF-16.
        Record(0x0032, Encoding.Unicode.GetBytes(moduleName));
        // An offset of 0 means the module stream holds only the compressed source, with nothing
        // before it.
        Record(0x0031, BitConverter.GetBytes(0));                  // MODULEOFFSET
        Record(0x002B, []);                                        // module terminator
        Record(0x0010, []);                                        // dir terminator

        var ms = new MemoryStream();
        // LeaveOpen keeps ms usable after the root is disposed. The block must close first so the
        // storage is written out before ToArray.
        using (var root = RootStorage.Create(ms, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
        {
            var vba = root.CreateStorage("VBA");
            using (var s = vba.CreateStream("dir")) s.Write(Compress(dir.ToArray()));
            using (var s = vba.CreateStream(moduleName)) s.Write(Compress(Encoding.Latin1.GetBytes(code)));
        }
        return ms.ToArray();
    }

    /// <summary>[MS-OVBA] 2.4.1.3.7: literal bytes and copy tokens, in chunks of 4096 bytes.</summary>
    private static byte[] Compress(byte[] data)
    {
        // 0x01 is the container's signature byte; empty input yields only this byte.
        var output = new List<byte> { 0x01 };
        for (int chunkStart = 0; chunkStart < data.Length; chunkStart += 4096)
        {
            int end = Math.Min(data.Length, chunkStart + 4096), pos = chunkStart;
            var chunk = new List<byte>();
            while (pos < end)
            {
                // Placeholder flag byte for up to eight following tokens; bit n is set when token
                // n is a copy.
                int flagIndex = chunk.Count;
                chunk.Add(0);
                for (int bit = 0; bit < 8 && pos < end; bit++)
                {
                    // Offset width grows with position in the chunk, minimum 4 bits, and length
                    // takes the rest of 16. For example, 100 bytes in: ceil(log2 100)=7, so
                    // offsets reach 128 and maxLength is 511+3=514.
                    int bitCount = Math.Max(4, (int)Math.Ceiling(Math.Log2(Math.Max(pos - chunkStart, 1))));
                    int maxLength = (0xFFFF >> bitCount) + 3, bestLength = 0, bestOffset = 0;
                    // Matches may run into pos, since copies are replayed byte by byte.
                    for (int candidate = pos - 1; candidate >= chunkStart && pos - candidate <= 1 << bitCount; candidate--)
                    {
                        int length = 0;
                        while (pos + length < end && length < maxLength && data[candidate + length] == data[pos + length]) length++;
                        if (length > bestLength) { bestLength = length; bestOffset = pos - candidate; }
                    }
                    // Copies shorter than 3 bytes cannot be encoded, so the byte goes out as a
                    // literal.
                    if (bestLength >= 3)
                    {
                        // For example, offset 5 and length 4 at 4 bits give (4 << 12) | 1 =
                        // 0x4001, written low byte first.
                        int token = ((bestOffset - 1) << (16 - bitCount)) | (bestLength - 3);
                        chunk.Add((byte)token);
                        chunk.Add((byte)(token >> 8));
                        chunk[flagIndex] |= (byte)(1 << bit);
                        pos += bestLength;
                    }
                    else chunk.Add(data[pos++]);
                }
            }
            // 0xB000 marks the chunk compressed and sets its signature bits. The low 12 bits hold
            // the chunk size, including the 2-byte header, minus 3; 100 token bytes give 0xB063.
            int header = 0xB000 | (chunk.Count + 2 - 3);
            output.Add((byte)header);
            output.Add((byte)(header >> 8));
            output.AddRange(chunk);
        }
        return output.ToArray();
    }
}
