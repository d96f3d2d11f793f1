/*
 * Decodes a RIFF/WAVE stream into an AudioClip. It returns null for a null stream, a wrong header
 * or a stream with no data chunk. The fmt chunk sets channels, rate and bit depth, and the first
 * data chunk becomes floats.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace HotPotato;

// Reads an 8- or 16-bit PCM WAV (RIFF, fmt, data) into an AudioClip, and disposes the stream.
internal static class Wav
{
    internal static AudioClip Load(Stream stream, string name)
    {
        if (stream == null) return null;
        using var r = new BinaryReader(stream);
        if (Tag(r) != "RIFF") return null;
        r.ReadInt32();
        if (Tag(r) != "WAVE") return null;
        int channels = 1, rate = 44100, bits = 16;
        while (stream.Position + 8 <= stream.Length)
        {
            string id = Tag(r);
            int size = r.ReadInt32();
            if (id == "fmt ")
            {
                r.ReadInt16();
                channels = r.ReadInt16();
                rate = r.ReadInt32();
                r.ReadBytes(6);
                bits = r.ReadInt16();
                // Skips the rest of the fmt chunk plus any pad byte: a size of 16 skips nothing, a
                // size of 18 skips two bytes.
                r.ReadBytes(size - 16 + (size & 1));
            }
            else if (id == "data")
            {
                // For example, 1000 bytes of 16-bit stereo give 500 samples, which make 250
                // frames.
                var samples = new float[size / (bits / 8)];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = bits == 8 ? (r.ReadByte() - 128) / 128f : r.ReadInt16() / 32768f;
                var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            else r.ReadBytes(size + (size & 1));
        }
        return null;
    }

    static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
}
