/*
 * Writes small WAV files byte by byte and checks what AudioFileSupport reads from them. The checks
 * cover duration in seconds, MIME type by extension, which extensions count as supported, and null
 * for files it cannot measure. Each instance uses its own temp folder, deleted in Dispose.
 */
using System.Text;
using InRef.Services;
using Xunit;

namespace InRef.Tests.Media;

public sealed class AudioFileSupportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("inref-audio-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Builds a RIFF/WAVE file with a 16-byte PCM fmt chunk and a zero-filled data chunk. The
    /// sample rate is byteRate / 2 with 2-byte blocks, so a byte rate of 16000 means 8000 Hz mono
    /// 16-bit. oddListChunk inserts a LIST chunk with odd size 3 followed by 4 bytes, which is its
    /// data plus one pad byte. unsetDataSize writes uint.MaxValue as the data size.
    /// </summary>
    private string Wave(string name, int byteRate, int dataBytes, bool oddListChunk = false, bool unsetDataSize = false)
    {
        using var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("WAVE"u8);
            writer.Write("fmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(byteRate / 2);
            writer.Write(byteRate);
            writer.Write((short)2);
            writer.Write((short)16);
            if (oddListChunk)
            {
                writer.Write("LIST"u8);
                writer.Write(3);
                writer.Write(new byte[4]);
            }
            writer.Write("data"u8);
            writer.Write(unsetDataSize ? uint.MaxValue : (uint)dataBytes);
            writer.Write(new byte[dataBytes]);
        }
        string path = Path.Combine(_root, name);
        // The RIFF size is everything after the 8-byte RIFF header, which is exactly the body's
        // length.
        File.WriteAllBytes(path, [.. "RIFF"u8.ToArray(), .. BitConverter.GetBytes((int)body.Length), .. body.ToArray()]);
        return path;
    }

    [Fact]
    public void Wave_duration_is_data_bytes_over_the_byte_rate()
    {
        // 8000 data bytes at 16000 bytes per second gives 0.5 seconds.
        Assert.Equal(0.5, AudioFileSupport.TryReadDurationSeconds(Wave("clip.wav", 16000, 8000)));
        Assert.Equal("audio/wav", AudioFileSupport.GuessMimeType("clip.WAV"));
        Assert.True(AudioFileSupport.IsSupportedPath("song.flac"));
        Assert.False(AudioFileSupport.IsSupportedPath("clip.ogg"));
    }

    [Fact]
    public void Padded_chunks_and_unset_data_sizes_are_measured_from_the_file()
    {
        // 4000 bytes at 16000 bytes per second gives 0.25 seconds in both cases. The reader must
        // skip the pad byte after the odd-sized chunk, and with the unset size it must measure the
        // data from what the file holds.
        Assert.Equal(0.25, AudioFileSupport.TryReadDurationSeconds(Wave("listed.wav", 16000, 4000, oddListChunk: true)));
        Assert.Equal(0.25, AudioFileSupport.TryReadDurationSeconds(Wave("streamed.wav", 16000, 4000, unsetDataSize: true)));
    }

    [Fact]
    public void Unreadable_or_other_files_have_no_duration()
    {
        string notWave = Path.Combine(_root, "noise.wav");
        // A RIFF header with a form type other than WAVE.
        File.WriteAllText(notWave, "RIFF....AVI LIST");
        Assert.Null(AudioFileSupport.TryReadDurationSeconds(notWave));
        Assert.Null(AudioFileSupport.TryReadDurationSeconds(Path.Combine(_root, "missing.wav")));
        // A valid WAV body saved under an .mp3 name still yields null.
        Assert.Null(AudioFileSupport.TryReadDurationSeconds(Wave("clip.mp3", 16000, 8000)));
    }
}
