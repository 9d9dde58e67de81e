/*
 * Reads an HtmlSchema from a binary cache, either from a caller's stream or from a file opened
 * read-only at the path. The base ReadSchema pulls primitive values through the overrides here.
 * Those overrides all read from the BinaryReader that LoadStream stores, so they only work during
 * that call.
 */
using System.IO;

internal sealed class BinaryCacheLoader : BinarySchemaReader
{
    private BinaryReader m_reader;

    private BinaryCacheLoader(string path) : 
            base(path)
    {
    }

    private BinaryReader GetReader()
    {
        return m_reader;
    }

    private void SetReader(BinaryReader value)
    {
        m_reader = value;
    }

    internal static HtmlSchema Load(string path, Stream stream)
    {
        BinaryCacheLoader loader = new BinaryCacheLoader(path);

        if (stream != null)
        {
            return loader.LoadStream(stream);
        }

        return loader.LoadFile(path);
    }

    internal static HtmlSchema Load(string path)
    {
        return Load(path, null);
    }

    private HtmlSchema LoadFile(string path)
    {
        HtmlSchema schema = null;
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            schema = LoadStream(file);
        }
        finally
        {
            file.Dispose();
        }

        return schema;
    }

    private HtmlSchema LoadStream(Stream stream)
    {
        HtmlSchema schema = null;
        BinaryReader br;

        // Disposing this reader also closes the stream it wraps, so a stream passed to Load is
        // closed when loading ends.
        SetReader(br = new BinaryReader(stream));
        using (br)
        {
            schema = base.ReadSchema();
        }

        return schema;
    }

    protected override int ReadCount()
    {
        // Counts below 32767 take two bytes. The value 32767 marks that a four-byte count follows,
        // so 40000 is stored as 32767 and then 40000.
        int value = GetReader().ReadInt16();
        if (value == short.MaxValue)
        {
            value = GetReader().ReadInt32();
        }

        return value;
    }

    protected override string ReadString2()
    {
        return GetReader().ReadString();
    }

    protected override bool ReadFlag()
    {
        return GetReader().ReadBoolean();
    }

    protected override byte ReadByte2()
    {
        return GetReader().ReadByte();
    }
}
