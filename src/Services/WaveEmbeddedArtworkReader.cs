using System.IO;
using System.Text;

namespace zensaRix.Services;

/// <summary>
/// Reads cover art from the ID3v2 tag that a WAV file can carry in an "id3 " chunk, which the
/// Windows shell does not always turn into a thumbnail.
/// </summary>
public static class WaveEmbeddedArtworkReader
{
    private const int Id3HeaderLength = 10;
    private const byte FrontCoverPictureType = 3;

    /// <summary>
    /// Returns the front cover, else the first picture; null for a file that is not RIFF/WAVE, has
    /// no tag or no picture, or whose picture is empty or larger than maxBytes. I/O errors throw.
    /// </summary>
    public static byte[]? TryReadArtwork(string path, long maxBytes)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        if (stream.Length < 12 || ReadChunkId(reader) != "RIFF")
        {
            return null;
        }

        reader.ReadUInt32();
        if (ReadChunkId(reader) != "WAVE")
        {
            return null;
        }

        while (stream.Length - stream.Position >= 8)
        {
            var id = ReadChunkId(reader);
            long size = reader.ReadUInt32();
            var dataStart = stream.Position;
            if (id is "id3 " or "ID3 ")
            {
                return ReadTag(reader, Math.Min(size, stream.Length - dataStart), maxBytes);
            }

            // Chunks with an odd size are padded to an even length.
            stream.Position = dataStart + size + (size & 1);
        }

        return null;
    }

    private static string ReadChunkId(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

    private static byte[]? ReadTag(BinaryReader reader, long chunkSize, long maxBytes)
    {
        var header = reader.ReadBytes(Id3HeaderLength);
        if (header.Length < Id3HeaderLength || header[0] != 'I' || header[1] != 'D' || header[2] != '3')
        {
            return null;
        }

        var version = header[3];
        if (version is < 2 or > 4)
        {
            return null;
        }

        var tagSize = Math.Min(ReadSynchsafe(header, 6), chunkSize - Id3HeaderLength);
        var tag = reader.ReadBytes((int)Math.Max(0, tagSize));
        var position = 0;
        // The extended header's size excludes its own four bytes in v2.3 and includes them in v2.4.
        if ((header[5] & 0x40) != 0 && version >= 3 && tag.Length >= 4)
        {
            position = version == 3 ? 4 + (int)ReadBigEndian(tag, 0, 4) : (int)ReadSynchsafe(tag, 0);
        }

        var picture = FindPicture(tag, position, version);
        return picture is { Length: > 0 } && picture.Length <= maxBytes ? picture : null;
    }

    private static byte[]? FindPicture(byte[] tag, int position, byte version)
    {
        // v2.2 frames have three-letter ids and three-byte sizes; v2.3 uses plain 32-bit sizes and
        // v2.4 synchsafe ones.
        var idLength = version == 2 ? 3 : 4;
        var headerLength = version == 2 ? 6 : 10;
        var pictureId = version == 2 ? "PIC" : "APIC";
        byte[]? firstPicture = null;
        while (position >= 0 && position + headerLength <= tag.Length && tag[position] != 0)
        {
            var id = Encoding.ASCII.GetString(tag, position, idLength);
            var size = version switch
            {
                2 => ReadBigEndian(tag, position + 3, 3),
                3 => ReadBigEndian(tag, position + 4, 4),
                _ => ReadSynchsafe(tag, position + 4)
            };
            var body = position + headerLength;
            if (size <= 0 || body + size > tag.Length)
            {
                break;
            }

            if (id == pictureId && ReadPictureFrame(tag, body, (int)size, version == 2) is { } frame)
            {
                if (frame.PictureType == FrontCoverPictureType)
                {
                    return frame.Data;
                }

                firstPicture ??= frame.Data;
            }

            position = body + (int)size;
        }

        return firstPicture;
    }

    /// <summary>
    /// Skips the text encoding, the MIME type (a three-letter image format in v2.2), the picture
    /// type and the description; what follows is the picture.
    /// </summary>
    private static (byte PictureType, byte[] Data)? ReadPictureFrame(byte[] tag, int start, int size, bool isVersion22)
    {
        var end = start + size;
        var encoding = tag[start];
        var position = start + 1;
        if (isVersion22)
        {
            position += 3;
        }
        else
        {
            position = SkipTerminatedText(tag, position, end, wide: false);
        }

        if (position >= end)
        {
            return null;
        }

        var pictureType = tag[position];
        // UTF-16 descriptions (encodings 1 and 2) end with two zero bytes, the others with one.
        position = SkipTerminatedText(tag, position + 1, end, wide: encoding is 1 or 2);
        return position > end ? null : (pictureType, tag[position..end]);
    }

    private static int SkipTerminatedText(byte[] data, int position, int end, bool wide)
    {
        var step = wide ? 2 : 1;
        while (position + step <= end)
        {
            if (data[position] == 0 && (!wide || data[position + 1] == 0))
            {
                return position + step;
            }

            position += step;
        }

        return end + 1;
    }

    private static long ReadBigEndian(byte[] data, int offset, int count)
    {
        long value = 0;
        for (var index = 0; index < count; index++)
        {
            value = (value << 8) | data[offset + index];
        }

        return value;
    }

    private static long ReadSynchsafe(byte[] data, int offset) =>
        ((long)(data[offset] & 0x7F) << 21)
        | ((long)(data[offset + 1] & 0x7F) << 14)
        | ((long)(data[offset + 2] & 0x7F) << 7)
        | (long)(data[offset + 3] & 0x7F);
}
