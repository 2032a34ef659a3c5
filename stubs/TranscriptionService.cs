// Stand-in for the phone system's API: the speech engine. Transcription is handed on to Debian's
// pocketsphinx_continuous (packages pocketsphinx and pocketsphinx-en-us).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TCXSpeech
{
    public static class TranscriptionService
    {
        public enum Level { Fast }

        const string FeatParams = "/usr/share/pocketsphinx/model/en-us/en-us/feat.params";

        public static bool TranscribeRequired(Level level) => true;

        /// <summary>Returns the recognised text of a 16-bit PCM mono WAV file ("" when nothing is recognised).</summary>
        public static async Task<string> Transcribe(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Recording not found", path);
            var rate = ReadSampleRate(path);
            var start = new ProcessStartInfo("pocketsphinx_continuous")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { "-infile", path, "-samprate", rate.ToString(), "-logfn", "/dev/null" })
                start.ArgumentList.Add(arg);
            string featParams = null;
            if (rate < 16000)
            {
                // The model's upper frequency (6800 Hz) must stay below half the sample rate.
                featParams = Path.GetTempFileName();
                File.WriteAllLines(featParams, File.ReadAllLines(FeatParams)
                    .Select(l => l.StartsWith("-upperf ") ? "-upperf " + (rate * 7 / 16) : l));
                foreach (var arg in new[] { "-nfft", "256", "-featparams", featParams })
                    start.ArgumentList.Add(arg);
            }
            try
            {
                using var process = Process.Start(start);
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                {
                    var tail = await error;
                    throw new InvalidOperationException($"pocketsphinx_continuous exited with {process.ExitCode}: {tail.Substring(Math.Max(0, tail.Length - 500))}");
                }
                var lines = (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return string.Join(" ", lines).Trim();
            }
            finally
            {
                if (featParams != null)
                    File.Delete(featParams);
            }
        }

        /// <summary>Reads the fmt chunk: 16-bit PCM mono is required; returns the sample rate.</summary>
        static int ReadSampleRate(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path), Encoding.ASCII);
            if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
                throw new InvalidDataException($"{path} is not a WAVE file");
            while (true)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadInt32();
                if (id != "fmt ")
                {
                    reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                    continue;
                }
                var format = reader.ReadInt16();
                var channels = reader.ReadInt16();
                var rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                var bits = reader.ReadInt16();
                if (format != 1 || channels != 1 || bits != 16)
                    throw new InvalidDataException($"{path}: 16-bit PCM mono required");
                return rate;
            }
        }

        public static void Dispose() { }
    }
}
