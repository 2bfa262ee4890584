// Stand-in for the maker's Dravario.Base D7 file format, which no registry serves: named datasets
// of fixed-size rows and string attributes. The file is a magic word, then records in the order
// they were written: attribute (key, value), dataset (name, element type, row width) and rows
// (name, bytes) appended to a dataset.
using System.Runtime.InteropServices;

namespace Dravario.Base.D7;

public class D7FileWriter : IDisposable
{
    internal const string Magic = "D7S1";

    private readonly BinaryWriter _out;

    public string Filename { get; }

    public D7FileWriter(string path)
    {
        Filename = path;
        _out = new BinaryWriter(File.Create(path));
        _out.Write(Magic);
    }

    public void SetAttribute(string key, string value)
    {
        _out.Write('A');
        _out.Write(key);
        _out.Write(value);
    }

    public void Create(string name, Type type, int width)
    {
        _out.Write('C');
        _out.Write(name);
        _out.Write(type.FullName!);
        _out.Write(width);
    }

    /// <summary> An empty dataset of single values; the sizes are not needed here. </summary>
    public void Create<T>(string name, int size, int chunk) => Create(name, typeof(T), 1);

    public void Append<T>(string name, T[] values) where T : unmanaged => Write(name, MemoryMarshal.AsBytes(values.AsSpan()));

    /// <summary> Appends struct rows as their bytes. </summary>
    public void AppendT<T>(string name, T[] rows) where T : unmanaged => Write(name, MemoryMarshal.AsBytes(rows.AsSpan()));

    public void Append(string name, Type type, IntPtr data, int count)
    {
        var bytes = new byte[count * Marshal.SizeOf(type)];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        Write(name, bytes);
    }

    private void Write(string name, ReadOnlySpan<byte> bytes)
    {
        _out.Write('D');
        _out.Write(name);
        _out.Write(bytes.Length);
        _out.Write(bytes);
    }

    public void Flush() => _out.Flush();

    public void Dispose() => _out.Dispose();
}

public class D7Dataset(Type type, int width)
{
    internal readonly MemoryStream Data = new();
    internal int RowBytes => Marshal.SizeOf(type) * width;

    public Type Type => type;
    public long Items => Data.Length / RowBytes;
}

public class D7FileReader : IDisposable
{
    public Dictionary<string, D7Dataset> Datasets { get; } = [];
    public Dictionary<string, string> Attributes { get; } = [];

    /// <summary> Reads the whole file; the two selectors are not needed here. </summary>
    public D7FileReader(string path, string group = "", string filter = "")
    {
        using var input = new BinaryReader(File.OpenRead(path));
        if (input.ReadString() != D7FileWriter.Magic)
            throw new InvalidDataException($"{path} is not a D7 file");

        while (input.BaseStream.Position < input.BaseStream.Length)
        {
            char kind = input.ReadChar();
            string name = input.ReadString();
            switch (kind)
            {
                case 'A': Attributes[name] = input.ReadString(); break;
                case 'C': Datasets[name] = new D7Dataset(Type.GetType(input.ReadString(), true)!, input.ReadInt32()); break;
                case 'D': Datasets[name].Data.Write(input.ReadBytes(input.ReadInt32())); break;
                default: throw new InvalidDataException($"{path}: unknown record '{kind}'");
            }
        }
    }

    /// <summary> count rows from row offset, as an array of the dataset's element type. </summary>
    public Array Read(string name, int offset, int count)
    {
        var dataset = Datasets[name];
        var rows = Array.CreateInstance(dataset.Type, count * dataset.RowBytes / Marshal.SizeOf(dataset.Type));
        Buffer.BlockCopy(dataset.Data.GetBuffer(), offset * dataset.RowBytes, rows, 0, count * dataset.RowBytes);
        return rows;
    }

    public void Dispose() { }
}
