// Replacement for the VBA project reader of Syncfusion.Office (the vendor's package is not served
// here). Reads xl/vbaProject.bin with OpenMcdf and decompresses the module source as the public
// [MS-OVBA] specification describes (2.3.4.2 dir stream, 2.3.4.3 module stream, 2.4.1 compression).
using System.Text;
using OpenMcdf;

namespace Syncfusion.Office;

public interface IVbaProject
{
    IVbaModules Modules { get; }
}

public interface IVbaModules
{
    int Count { get; }
    IVbaModule this[int index] { get; }
}

public interface IVbaModule
{
    string Name { get; }
    string Code { get; }
}

internal sealed record VbaModule(string Name, string Code) : IVbaModule;

internal sealed class VbaProject : IVbaProject, IVbaModules
{
    private readonly List<VbaModule> _modules = new();

    public VbaProject(byte[] vbaProjectBin)
    {
        using var root = RootStorage.Open(new MemoryStream(vbaProjectBin));
        var vba = root.OpenStorage("VBA");
        var dir = Decompress(ReadAll(vba.OpenStream("dir")), 0);

        var encoding = Encoding.GetEncoding(1252);
        string? name = null, streamName = null;
        uint offset = 0;
        int pos = 0;
        while (pos + 6 <= dir.Length)
        {
            int id = BitConverter.ToUInt16(dir, pos);
            int size = BitConverter.ToInt32(dir, pos + 2);
            pos += 6;
            // PROJECTVERSION's size field says 4 but six bytes of version follow it.
            if (id == 0x0009) size = 6;
            var data = dir.AsSpan(pos, Math.Min(size, dir.Length - pos));
            pos += size;
            switch (id)
            {
                case 0x0003: encoding = Encoding.GetEncoding(BitConverter.ToUInt16(data)); break; // PROJECTCODEPAGE
                case 0x0019: name = encoding.GetString(data); break;                              // MODULENAME
                case 0x001A: streamName = encoding.GetString(data); break;                        // MODULESTREAMNAME
                case 0x0031: offset = BitConverter.ToUInt32(data); break;                         // MODULEOFFSET
                case 0x002B:                                                                      // module terminator
                    if (name != null)
                    {
                        var module = ReadAll(vba.OpenStream(streamName ?? name));
                        var code = encoding.GetString(Decompress(module, (int)offset));
                        _modules.Add(new VbaModule(name, StripAttributes(code)));
                    }
                    name = streamName = null;
                    offset = 0;
                    break;
            }
        }
    }

    public IVbaModules Modules => this;
    public int Count => _modules.Count;
    public IVbaModule this[int index] => _modules[index];

    private static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>"Attribute VB_..." lines are hidden by the VBA editor, so the code leaves them out.</summary>
    private static string StripAttributes(string code)
        => string.Join("\r\n", code.Split("\r\n").Where(l => !l.StartsWith("Attribute VB_", StringComparison.Ordinal)));

    /// <summary>[MS-OVBA] 2.4.1.3.1: a signature byte, then chunks of at most 4096 decompressed bytes.</summary>
    internal static byte[] Decompress(byte[] data, int start)
    {
        if (data.Length <= start || data[start] != 0x01)
            throw new InvalidDataException("Not an MS-OVBA compressed container.");
        var output = new List<byte>();
        int pos = start + 1;
        while (pos + 2 <= data.Length)
        {
            int header = BitConverter.ToUInt16(data, pos);
            int chunkEnd = Math.Min(data.Length, pos + (header & 0x0FFF) + 3);
            bool compressed = (header & 0x8000) != 0;
            pos += 2;
            int chunkStart = output.Count;
            if (!compressed)
            {
                output.AddRange(data.AsSpan(pos, Math.Min(4096, data.Length - pos)).ToArray());
                pos += 4096;
                continue;
            }
            while (pos < chunkEnd)
            {
                byte flags = data[pos++];
                for (int bit = 0; bit < 8 && pos < chunkEnd; bit++)
                {
                    if ((flags & (1 << bit)) == 0)
                    {
                        output.Add(data[pos++]);
                        continue;
                    }
                    int token = BitConverter.ToUInt16(data, pos);
                    pos += 2;
                    int difference = output.Count - chunkStart;
                    int bitCount = Math.Max(4, (int)Math.Ceiling(Math.Log2(Math.Max(difference, 1))));
                    int lengthMask = 0xFFFF >> bitCount;
                    int length = (token & lengthMask) + 3;
                    int offset = (token >> (16 - bitCount)) + 1;
                    int from = output.Count - offset;
                    for (int i = 0; i < length; i++) output.Add(output[from + i]);
                }
            }
            pos = chunkEnd;
        }
        return output.ToArray();
    }
}
