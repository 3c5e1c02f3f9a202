/*
 * Builds the startup sound by cutting five shot segments out of an embedded WAV recording and
 * placing each one at the time W2300StartupTimeline.ShotTimes gives for the chosen duration. The
 * constructor reads the RIFF chunks, accepts only 16-bit PCM, adds overlapping segments into an
 * int buffer and clamps the sums back to 16 bits. PlayFrom wraps the mixed samples from a start
 * offset in a new in-memory WAV and plays it with SoundPlayer. Stop releases the player and its
 * stream, and it runs before each new playback and on Dispose.
 */
using System;
using System.IO;
using System.Media;
using System.Text;
namespace SchiesssportManagerW
{
    internal sealed class W2300StartupAudio : IDisposable
    {
        /// <summary>
        /// format keeps the raw "fmt " chunk so PlayFrom can copy it unchanged as the header;
        /// samples is the finished mix.
        /// </summary>
        private readonly byte[] format, samples;
        private readonly int sampleRate, blockAlign;
        private MemoryStream playback;
        private System.Media.SoundPlayer player;
        internal W2300StartupAudio(double duration)
        {
            byte[] source;
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SchiesssportManagerW.W1131Combined.Audio.wav"))
            using (var reader = new BinaryReader(stream))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException("WAV RIFF");
                reader.ReadInt32(); if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("WAV WAVE");
                byte[] fmt = null, data = null;
                // Each chunk is a 4-byte id followed by an Int32 size; chunks other than "fmt "
                // and "data" are read and discarded.
                while (stream.Position + 8 <= stream.Length)
                {
                    var id = Encoding.ASCII.GetString(reader.ReadBytes(4)); int size = reader.ReadInt32();
                    // Sizes are checked before ReadBytes, so a damaged length cannot ask for more
                    // bytes than remain in the stream.
                    if (size < 0 || size > stream.Length - stream.Position) throw new InvalidDataException("WAV chunk");
                    var content = reader.ReadBytes(size); if (id == "fmt ") fmt = content; else if (id == "data") data = content;
                    // RIFF pads chunks to an even length, so an odd size is followed by one pad
                    // byte that must be skipped.
                    if ((size & 1) != 0 && stream.Position < stream.Length) reader.ReadByte();
                }
                // Offset 0 of the format chunk is the format tag (1 means PCM) and offset 14 is
                // bits per sample.
                if (fmt == null || fmt.Length < 16 || data == null || BitConverter.ToInt16(fmt, 0) != 1 || BitConverter.ToInt16(fmt, 14) != 16) throw new InvalidDataException("WAV PCM16 required");
                format = fmt; source = data; sampleRate = BitConverter.ToInt32(fmt, 4); blockAlign = BitConverter.ToInt16(fmt, 12);
            }
            // Example: 6 seconds at 44100 Hz with blockAlign 4 gives 264600 frames, which is
            // 1,058,400 bytes.
            samples = new byte[(int)Math.Ceiling(duration * sampleRate) * blockAlign];
            var mix = new int[samples.Length / 2]; var times = W2300StartupTimeline.ShotTimes(duration);
            for (int shot = 0; shot < times.Length; shot++)
            {
                // A segment runs from its shot's original time to the next shot's original time,
                // or to the end of the source for the last shot; multiplying by blockAlign keeps
                // each offset on a frame boundary.
                int from = (int)Math.Round(W2300StartupTimeline.OriginalShots[shot] * sampleRate) * blockAlign;
                int next = shot + 1 < times.Length ? (int)Math.Round(W2300StartupTimeline.OriginalShots[shot + 1] * sampleRate) * blockAlign : source.Length;
                int to = (int)Math.Round(times[shot] * sampleRate) * blockAlign;
                // This copies 16-bit values two bytes at a time and stops at the segment end or
                // the buffer end; where segments overlap, their values add up in mix.
                for (int o = 0; from + o + 1 < Math.Min(next, source.Length) && to + o + 1 < samples.Length; o += 2) mix[(to + o) / 2] += BitConverter.ToInt16(source, from + o);
            }
            // Each sum is clamped to the short range and written back as little-endian bytes.
            for (int i = 0; i < mix.Length; i++) { var v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mix[i])); samples[i * 2] = (byte)(v & 255); samples[i * 2 + 1] = (byte)(v >> 8 & 255); }
        }
        internal void PlayFrom(double seconds)
        {
            Stop();
            // Truncating to whole frames keeps the offset frame-aligned; for example, 2.5 s at
            // 44100 Hz with blockAlign 4 gives offset 441000.
            int offset = Math.Max(0, Math.Min(samples.Length, (int)(seconds * sampleRate) * blockAlign)), rest = samples.Length - offset;
            if (rest <= 0) return;
            // leaveOpen is true so disposing the writer does not close the stream that SoundPlayer
            // reads afterwards.
            playback = new MemoryStream(); using (var writer = new BinaryWriter(playback, Encoding.UTF8, true))
            { writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(20 + format.Length + rest); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
              writer.Write(format.Length); writer.Write(format); writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(rest); writer.Write(samples, offset, rest); }
            // The position is reset because the writer left it at the end; Load reads the whole
            // WAV before Play starts.
            playback.Position = 0; player = new System.Media.SoundPlayer(playback); player.Load(); player.Play();
        }
        internal void Stop()
        { if (player != null) { try { player.Stop(); } catch { } player.Dispose(); player = null; } if (playback != null) { playback.Dispose(); playback = null; } }
        public void Dispose() { Stop(); }
    }
}
