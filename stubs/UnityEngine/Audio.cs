// Stand-in for the engine's audio (UnityEngine.AudioSource, AudioClip) and its audio download
// (UnityEngine.Networking): GetAudioClip reads a local file and decodes it off the main thread, WAV by
// its own reader, OGG by NVorbis and MP3 by NLayer, into a clip of the file's real length. There is
// no sound device: a source plays by the engine's real clock.
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    /// <summary>The decoded file's shape; the samples themselves are not kept, as nothing reads them.</summary>
    public sealed class AudioClip : Object
    {
        internal AudioClip(int samples, int channels, int frequency) { this.samples = samples; this.channels = channels; this.frequency = frequency; }
        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        public float length => (float)samples / frequency;
    }

    /// <summary>Plays by the clock: isPlaying turns false at the clip's end unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        AudioClip audioClip;
        double start = double.NaN;   // the clock at the clip's start
        public bool playOnAwake = true, loop;
        public float volume = 1f, spatialBlend;

        static double Now => Time.realtimeSinceStartupAsDouble;
        bool Sounding => !double.IsNaN(start) && audioClip != null && (loop || Now - start < audioClip.length);

        /// <summary>A new clip stops the one playing, as in the engine.</summary>
        public AudioClip clip { get => audioClip; set { if (value != audioClip) Stop(); audioClip = value; } }
        public bool isPlaying => Sounding;

        /// <summary>From the start; without a clip nothing plays.</summary>
        public void Play() => start = audioClip != null ? Now : double.NaN;
        public void Stop() => start = double.NaN;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        readonly string path;
        readonly AudioType type;
        Task<(int samples, int channels, int rate, Result result, string error)> work;
        AudioClip made;

        internal UnityWebRequest(string uri, AudioType type)
        {
            // A file URI as AbsoluteUri writes it (escaped), or a plain path.
            path = Uri.TryCreate(uri, UriKind.Absolute, out Uri u) && u.IsFile ? u.LocalPath : uri;
            this.type = type;
        }

        public Result result => work == null || !work.IsCompleted ? Result.InProgress : work.Result.result;
        public string error => result == Result.InProgress ? null : work.Result.error;
        /// <summary>Made on the caller's (main) thread, once.</summary>
        internal AudioClip clip => result != Result.Success ? null : made ??= new AudioClip(work.Result.samples, work.Result.channels, work.Result.rate);

        /// <summary>Reads and decodes on a worker; a coroutine that yields the operation waits for it.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            work ??= Task.Run(Load);
            return new UnityWebRequestAsyncOperation(work);
        }

        (int, int, int, Result, string) Load()
        {
            if (!File.Exists(path)) return (0, 0, 0, Result.ConnectionError, "Cannot connect to destination host");
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The content decides; a type named by the caller that does not match it fails, as the decoder would.
                bool Has(string magic, int at = 0) => data.Length >= at + magic.Length && System.Text.Encoding.Latin1.GetString(data, at, magic.Length) == magic;
                AudioType found = Has("RIFF") && Has("WAVE", 8) ? AudioType.WAV : Has("OggS") ? AudioType.OGGVORBIS
                    : Has("ID3") || data.Length > 1 && data[0] == 0xFF && (data[1] & 0xE0) == 0xE0 ? AudioType.MPEG : AudioType.UNKNOWN;
                if (found == AudioType.UNKNOWN || type != AudioType.UNKNOWN && type != found) throw new InvalidDataException("not a " + (type == AudioType.UNKNOWN ? "known audio" : type.ToString()) + " file");
                (int samples, int channels, int rate) = found == AudioType.WAV ? ReadWav(data) : found == AudioType.OGGVORBIS ? ReadOgg(data) : ReadMp3(data);
                if (samples <= 0 || channels <= 0 || rate <= 0) throw new InvalidDataException("no audio data");
                return (samples, channels, rate, Result.Success, null);
            }
            catch (Exception e) { return (0, 0, 0, Result.DataProcessingError, "Failed to decode the audio data: " + e.Message); }
        }

        /// <summary>RIFF WAVE: PCM of 8, 16, 24 or 32 bits, or float of 32 or 64 bits, plain or extensible.</summary>
        static (int, int, int) ReadWav(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data), System.Text.Encoding.Latin1);
            r.BaseStream.Position = 12;
            int format = 0, channels = 0, rate = 0, bits = 0;
            while (r.BaseStream.Position + 8 <= data.Length)
            {
                string id = new string(r.ReadChars(4));
                long size = r.ReadUInt32(), next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadBytes(6); bits = r.ReadUInt16();
                    if (format == 0xFFFE) { r.ReadBytes(8); format = r.ReadUInt16(); }   // the sub-format GUID starts with the tag
                }
                else if (id == "data")
                {
                    if (!(format == 1 && bits is 8 or 16 or 24 or 32 || format == 3 && bits is 32 or 64)) throw new InvalidDataException($"WAV format {format} of {bits} bits is not supported");
                    // A data chunk cut short (a stream written without its final size) counts what is there.
                    return ((int)(Math.Min(size, data.Length - r.BaseStream.Position) / (channels * bits / 8)), channels, rate);
                }
                r.BaseStream.Position = next;
            }
            throw new InvalidDataException("WAV without fmt and data chunks");
        }

        static (int, int, int) ReadOgg(byte[] data)
        {
            using var v = new NVorbis.VorbisReader(new MemoryStream(data), true);
            return (Count(v.ReadSamples, v.Channels), v.Channels, v.SampleRate);
        }

        static (int, int, int) ReadMp3(byte[] data)
        {
            using var m = new NLayer.MpegFile(new MemoryStream(data));
            return (Count(m.ReadSamples, m.Channels), m.Channels, m.SampleRate);
        }

        /// <summary>Decodes the whole stream, counting frames (one sample per channel).</summary>
        static int Count(Func<float[], int, int, int> read, int channels)
        {
            var buffer = new float[4096 * channels];
            long n = 0;
            for (int got; (got = read(buffer, 0, buffer.Length)) > 0;) n += got;
            return (int)(n / channels);
        }

        public void Dispose() { }
    }

    /// <summary>Done once the file is read and decoded.</summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(Task work) { work.ContinueWith(_ => isDone = true); }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public sealed class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
