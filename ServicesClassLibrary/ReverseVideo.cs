/*
 * Reverses a video's picture and sound by running a bundled ffmpeg executable and passing a
 * fractional progress value to an optional callback. Short sources are reversed in one run. Longer
 * ones are handled in a temporary folder: the source is cut into one-minute pieces, each piece is
 * reversed, and the reversed pieces are joined in back-to-front order. Progress comes from "time="
 * values that ffmpeg writes to standard error. A failed ffmpeg run, whether it shows as an
 * exception, a failure line or a nonzero exit code, is returned as false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ServicesClassLibrary
{
    public class ReverseVideoInfo
    {
        public ulong SourceFileSize;
        public TimeSpan SourceFileDuration;
        public string SourceFilePath;
        public string OutputFilePath;
        public string OutputFolderPath;
    }

    public static class ReverseVideoUtil
    {
        /// <summary>
        /// Resolved once, relative to the application's base directory.
        /// </summary>
        private static readonly string FFMpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FFMpegBinary", "ffmpeg.exe");
        /// <summary>
        /// Captures the timestamp from a progress line. For example, "time=00:00:12.34" yields
        /// "00:00:12.34", which TimeSpan.Parse reads as 12.34 seconds.
        /// </summary>
        private static readonly Regex TimeRegex = new Regex(@"time=\s*([0-9\:\.]+)");
        /// <summary>
        /// A standard error line equal to this text counts as failure even before the exit code is
        /// checked.
        /// </summary>
        private const string ConversionFailed = "Conversion failed!";

        /// <summary>
        /// -y overwrites an existing output. -vf reverse and -af areverse reverse the video and
        /// audio frames. These filters buffer the whole input, so StartReverseVideo keeps long
        /// sources to one-minute pieces per run.
        /// </summary>
        private static string ReverseCommand(string source, string output) => $"-y -hide_banner -i \"{source}\" -vf reverse -af areverse -preset ultrafast \"{output}\"";

        /// <summary>
        /// The value after -t is a duration: the piece's length.
        /// </summary>
        private static string TrimCommand(TimeSpan start, TimeSpan length, string source, string output) => $"-y -i \"{source}\" -ss {start} -t {length} -vcodec copy \"{output}\" -y";

        /// <summary>
        /// The concat demuxer reads a text file of "file '&lt;path&gt;'" lines. -safe 0 allows the
        /// absolute paths written by the batch path, and -c copy joins the pieces without
        /// re-encoding.
        /// </summary>
        private static string ConcatCommand(string sourceTxt, string output) => $"-y -f concat -safe 0 -i \"{sourceTxt}\" -c copy \"{output}\"";

        public static bool StartReverseVideo(ReverseVideoInfo videoInfo, Action<double> progress)
        {
            double seconds = videoInfo.SourceFileDuration.TotalSeconds;
            ulong sizeInBytes = videoInfo.SourceFileSize;

            // 100 * 1024 * 1024 is 104,857,600 bytes. A 45-second, 80 MiB file is reversed in one
            // run. A 45-second, 150 MiB file or any file longer than 60 seconds goes through
            // batches.
            if (seconds <= 60 && sizeInBytes < 100 * 1024 * 1024)
            {
                return StartReverseVideoAlone(FFMpegPath, seconds, videoInfo, progress);
            }

            return StartReverseVideoInBatches(FFMpegPath, seconds, videoInfo, progress);
        }

        /// <summary>
        /// Progress is elapsed time divided by the whole duration and is not clamped here. For
        /// example, time=00:00:30 in a 60-second source reports 0.5.
        /// </summary>
        private static bool StartReverseVideoAlone(string exe, double seconds, ReverseVideoInfo videoInfo, Action<double> progress)
        {
            var reverseCommand = ReverseCommand(videoInfo.SourceFilePath, videoInfo.OutputFilePath);

            try
            {
                var startInfo = new ProcessStartInfo(exe, reverseCommand)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = true
                };

                using var process = Process.Start(startInfo);

                // Standard error is read to its end before WaitForExit, so ffmpeg cannot stall on
                // a full pipe. ReadLine also ends a line at a bare carriage return, which ffmpeg
                // uses to refresh its progress line, so each update arrives as a separate line.
                while (true)
                {
                    var line = process.StandardError.ReadLine();
                    if (line == null) break;

                    Console.WriteLine(line);

                    // The exception type does not matter; the catch below turns any exception into
                    // a false result.
                    if (line == ConversionFailed)
                        throw new ArgumentNullException(ConversionFailed);

                    var match = TimeRegex.Match(line);
                    if (match.Success)
                    {
                        var ts = TimeSpan.Parse(match.Groups[1].Value);
                        progress?.Invoke(ts.TotalSeconds / seconds);
                    }
                }

                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new ArgumentNullException(ConversionFailed);
                process.Close();

                return true;
            }
            catch (Exception)
            {
                // Any exception ends the run with false, including a failure to start the process
                // and a timestamp that cannot be parsed.
                return false;
            }
        }

        private static bool StartReverseVideoInBatches(string exe, double seconds, ReverseVideoInfo videoInfo, Action<double> progress)
        {
            // The piece count rounds up for any remainder. 150 s gives 2 whole minutes plus 30 s,
            // so 3 pieces; 120 s gives exactly 2; 120.5 s gives 3.
            int wholeMinutes = (int)(seconds / 60);
            int count = seconds % 60 == 0 ? wholeMinutes : wholeMinutes + 1;

            // A new GUID gives each run its own work folder under the output folder. Every path
            // after the folder is created deletes it recursively.
            var filenameFolderName = Guid.NewGuid().ToString();
            var directory = Path.Combine(videoInfo.OutputFolderPath, filenameFolderName);
            DirectoryInfo dInfo = null;
            try
            {
                dInfo = Directory.CreateDirectory(directory);
            }
            catch (Exception)
            {
                return false;
            }

            var trimFiles = Enumerable.Range(0, count).Select(i => Path.Combine(directory, $"trim_{i}.mp4")).ToArray();
            using (var fileStream = new FileStream(Path.Combine(directory, "trimFileList.txt"), FileMode.Append, FileAccess.Write))
            using (var textWriter = new StreamWriter(fileStream))
                foreach (var trimFile in trimFiles.Reverse())
                    textWriter.WriteLine("file '" + trimFile + "'");

            // The list names reverse_{count-1} first and reverse_0 last, so the last minute of the
            // source, once reversed, plays first. With 3 pieces the order is reverse_2, reverse_1,
            // reverse_0.
            var reverseFiles = Enumerable.Range(0, count).Select(i => Path.Combine(directory, $"reverse_{i}.mp4")).ToArray();
            var reverseFileList = Path.Combine(directory, "reverseFileList.txt");
            using (var fileStream = new FileStream(reverseFileList, FileMode.Append, FileAccess.Write))
            using (var textWriter = new StreamWriter(fileStream))
                foreach (var reverseFile in reverseFiles.Reverse())
                    textWriter.WriteLine("file '" + reverseFile + "'");

            // Pieces are processed one at a time: trim piece i, then reverse it, and only then
            // move to the next piece.
            for (int i = 0; i < count; i++)
            {
                // The last piece takes whatever is left. For example, 150 s at i = 2 gives start
                // 120, left 30 and length 30; earlier pieces get 60.
                var start = i * 60;
                var left = seconds - start;
                var length = left < 60 ? left : 60;
                var trimCommand = TrimCommand(TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(length), videoInfo.SourceFilePath, trimFiles[i]);
                try
                {
                    var trimStartInfo = new ProcessStartInfo(exe, trimCommand)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = false,
                        RedirectStandardError = true
                    };
                    // The trim run reports no progress; only its failure matters.
                    using var processTrim = Process.Start(trimStartInfo);
                    while (true)
                    {
                        var line = processTrim.StandardError.ReadLine();
                        if (line == null) break;

                        Console.WriteLine(line);
                        if (line == ConversionFailed)
                            throw new ArgumentNullException(ConversionFailed);
                    }
                    processTrim.WaitForExit();
                    if (processTrim.ExitCode != 0)
                        throw new ArgumentNullException(ConversionFailed);
                    processTrim.Close();
                }
                catch (Exception)
                {
                    // Deletes the work folder, including any pieces already written, before giving
                    // up.
                    dInfo.Delete(true);
                    return false;
                }

                var reverseCommand = ReverseCommand(trimFiles[i], reverseFiles[i]);
                try
                {
                    var reverseStartInfo = new ProcessStartInfo(exe, reverseCommand)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = false,
                        RedirectStandardError = true
                    };
                    using var processReverse = Process.Start(reverseStartInfo);

                    while (true)
                    {
                        var line = processReverse.StandardError.ReadLine();
                        if (line == null) break;

                        Console.WriteLine(line);
                        if (line == ConversionFailed)
                            throw new ArgumentNullException(ConversionFailed);

                        var match = TimeRegex.Match(line);
                        if (match.Success)
                        {
                            var ts = TimeSpan.Parse(match.Groups[1].Value);
                            // The bar is split into count + 1 equal slots, one per piece plus one
                            // for the join. The piece fraction is capped at 1. For example, with
                            // count = 3, i = 1 and 30 s done of a 60 s piece: (0.5 + 1) / 4 =
                            // 0.375.
                            progress?.Invoke((Math.Min(ts.TotalSeconds / length, 1) + i) / (1 + count));
                        }
                    }
                    processReverse.WaitForExit();
                    if (processReverse.ExitCode != 0)
                        throw new ArgumentNullException(ConversionFailed);
                    processReverse.Close();
                }
                catch (Exception)
                {
                    dInfo.Delete(true);
                    return false;
                }
                if (progress != null) {
                    // Marks piece i as finished. With count = 3, the value after i = 2 is 0.75;
                    // 1.0 is reported only after the join.
                    progress.Invoke((1.0 + i) / (1 + count));
                }
            }

            // Joins the reversed pieces in list order straight into the final output path.
            var concatCommand = ConcatCommand(reverseFileList, videoInfo.OutputFilePath);
            try
            {
                var concatStartInfo = new ProcessStartInfo(exe, concatCommand)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = true
                };
                using var process = Process.Start(concatStartInfo);
                while (true)
                {
                    var line = process.StandardError.ReadLine();
                    if (line == null) break;

                    Console.WriteLine(line);
                    if (line == ConversionFailed)
                        throw new ArgumentNullException(ConversionFailed);
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new ArgumentNullException(ConversionFailed);
                process.Close();
            }
            catch (Exception)
            {
                dInfo.Delete(true);
                return false;
            }

            // The work folder is removed only after the join succeeds, and only then is progress
            // 1.0 reported.
            dInfo.Delete(true);
            if (progress != null)
            {
                progress.Invoke(1.0);
            }
            return true;
        }
    }
}
