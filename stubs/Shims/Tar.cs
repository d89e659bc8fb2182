// Stand-in for the reading half of System.Formats.Tar (TarReader, TarEntry), which .NET Framework 4.8
// lacks: ustar and old-style headers, GNU long names ('L') and pax 'path'/'size' records.
#if NETFRAMEWORK
using System.Text;

namespace System.Formats.Tar;

internal enum TarEntryType : byte
{
    V7RegularFile = (byte)'\0', RegularFile = (byte)'0', HardLink = (byte)'1', SymbolicLink = (byte)'2',
    CharacterDevice = (byte)'3', BlockDevice = (byte)'4', Directory = (byte)'5', Fifo = (byte)'6',
    ContiguousFile = (byte)'7', ExtendedAttributes = (byte)'x', GlobalExtendedAttributes = (byte)'g',
    LongLink = (byte)'K', LongPath = (byte)'L',
}

internal sealed class TarEntry
{
    internal TarEntry(string name, long length, TarEntryType type, Stream? data)
    { Name = name; Length = length; EntryType = type; DataStream = data; }
    public string Name { get; }
    public long Length { get; }
    public TarEntryType EntryType { get; }
    public Stream? DataStream { get; }
}

internal sealed class TarReader(Stream archive) : IDisposable
{
    Stream? previous;

    public TarEntry? GetNextEntry(bool copyData = false)
    {
        previous?.Dispose();
        previous = null;
        string? longName = null;
        long? paxSize = null;
        while (true)
        {
            var header = new byte[512];
            if (!ReadExactly(header, 512)) return null;
            if (header.All(b => b == 0)) return null;
            var type = (TarEntryType)header[156];
            long size = Octal(header, 124, 12);
            if (type is TarEntryType.LongPath or TarEntryType.ExtendedAttributes)
            {
                var payload = ReadPayload(size);
                if (type == TarEntryType.LongPath) longName = Encoding.UTF8.GetString(payload).TrimEnd('\0');
                else foreach (var (key, value) in Pax(payload))
                    {
                        if (key == "path") longName = value;
                        else if (key == "size") paxSize = long.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                continue;
            }
            if (type is TarEntryType.GlobalExtendedAttributes or TarEntryType.LongLink) { ReadPayload(size); continue; }
            size = paxSize ?? size;
            var name = longName ?? HeaderName(header);
            Stream? data = null;
            if (type is TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile)
            {
                data = new MemoryStream(ReadPayload(size), writable: false);
                previous = copyData ? null : data;
            }
            else SkipPayload(size);
            return new TarEntry(name, size, type, data);
        }
    }

    public void Dispose() { previous?.Dispose(); }

    static string HeaderName(byte[] header)
    {
        var name = Text(header, 0, 100);
        var prefix = Encoding.ASCII.GetString(header, 257, 6).StartsWith("ustar") ? Text(header, 345, 155) : "";
        return prefix.Length > 0 ? prefix + "/" + name : name;
    }

    static string Text(byte[] data, int offset, int length)
    {
        int end = Array.IndexOf(data, (byte)0, offset, length);
        return Encoding.UTF8.GetString(data, offset, (end < 0 ? offset + length : end) - offset);
    }

    static long Octal(byte[] data, int offset, int length)
    {
        if ((data[offset] & 0x80) != 0)
        {
            long big = 0;
            for (int i = offset + 1; i < offset + length; i++) big = big << 8 | data[i];
            return big;
        }
        var text = Text(data, offset, length).Trim(' ', '\0');
        return text.Length == 0 ? 0 : Convert.ToInt64(text, 8);
    }

    static IEnumerable<(string Key, string Value)> Pax(byte[] payload)
    {
        int position = 0;
        while (position < payload.Length)
        {
            int space = Array.IndexOf(payload, (byte)' ', position);
            if (space < 0) yield break;
            int length = int.Parse(Encoding.ASCII.GetString(payload, position, space - position), System.Globalization.CultureInfo.InvariantCulture);
            if (length <= 0) yield break;
            var record = Encoding.UTF8.GetString(payload, space + 1, position + length - space - 2);
            int equals = record.IndexOf('=');
            if (equals > 0) yield return (record.Substring(0, equals), record.Substring(equals + 1));
            position += length;
        }
    }

    byte[] ReadPayload(long size)
    {
        var payload = new byte[size];
        if (!ReadExactly(payload, (int)size)) throw new EndOfStreamException("The tar archive ends inside an entry.");
        SkipPadding(size);
        return payload;
    }

    void SkipPayload(long size)
    {
        var buffer = new byte[81920];
        for (long left = size; left > 0; left -= buffer.Length)
            if (!ReadExactly(buffer, (int)Math.Min(buffer.Length, left))) throw new EndOfStreamException("The tar archive ends inside an entry.");
        SkipPadding(size);
    }

    void SkipPadding(long size)
    {
        int padding = (int)((512 - size % 512) % 512);
        if (padding > 0) ReadExactly(new byte[padding], padding);
    }

    bool ReadExactly(byte[] buffer, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = archive.Read(buffer, total, count - total);
            if (read == 0) return false;
            total += read;
        }
        return true;
    }
}
#endif
