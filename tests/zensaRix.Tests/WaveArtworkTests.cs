/*
 * Builds small WAV files by hand and checks that the cover picture is read from their id3 chunk,
 * both directly and through the player remote service.
 */
using zensaRix.Services;

namespace zensaRix.Tests;

public sealed class WaveArtworkTests
{
    private static readonly byte[] Picture = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    /// <summary>
    /// A WAV with an odd-sized data chunk (padded) followed by an "id3 " chunk that holds an ID3v2.3
    /// tag with one front-cover APIC frame.
    /// </summary>
    private static string WriteWave(bool withTag)
    {
        // A text encoding byte, the MIME type, picture type 3, a description, then the picture
        // bytes.
        byte[] frameBody = [0, .. "image/png\0"u8, 3, .. "cover\0"u8, .. Picture];
        var tagBody = new List<byte>([.. "APIC"u8, 0, 0, 0, (byte)frameBody.Length, 0, 0, .. frameBody]);
        byte[] tag = [.. "ID3"u8, 3, 0, 0, 0, 0, 0, (byte)tagBody.Count, .. tagBody];
        // A data chunk that holds one byte, followed by its pad byte.
        var chunks = new List<byte>([.. "WAVE"u8, .. "data"u8, 1, 0, 0, 0, 0x7F, 0]);
        if (withTag)
        {
            chunks.AddRange([.. "id3 "u8, (byte)tag.Length, 0, 0, 0, .. tag]);
        }

        var path = Path.Combine(TestSetup.NewTempFolder(), "song.wav");
        // The RIFF size counts everything after it, WAVE included.
        File.WriteAllBytes(path, [.. "RIFF"u8, .. BitConverter.GetBytes(chunks.Count), .. chunks]);
        return path;
    }

    [Fact]
    public async Task Player_remote_artwork_comes_from_the_wave_tag()
    {
        var path = WriteWave(withTag: true);

        var artwork = await new PlayerRemoteService().ResolveArtworkBytesForTestingAsync(null, path, new Dictionary<string, string>());

        Assert.Equal(Picture, artwork);
    }

    [Fact]
    public void No_tag_or_a_picture_over_the_limit_gives_null()
    {
        // The size limit is inclusive: a picture of exactly the limit is returned, and one byte
        // less gives null.
        Assert.Null(WaveEmbeddedArtworkReader.TryReadArtwork(WriteWave(withTag: false), 1024));
        Assert.Null(WaveEmbeddedArtworkReader.TryReadArtwork(WriteWave(withTag: true), Picture.Length - 1));
        Assert.Equal(Picture, WaveEmbeddedArtworkReader.TryReadArtwork(WriteWave(withTag: true), Picture.Length));
    }
}
