/*
 * Checks the helper's video reversal end to end, using real ffmpeg and ffprobe on generated clips.
 * Each job runs in its own helper. Reverse reads progress messages until it gets 1 for success or
 * NaN for failure, and it requires that progress never falls. A three-second clip is reversed in
 * one pass, and a clip over a minute is reversed through pieces in folders under the output
 * folder, which must be gone afterwards. Each test also checks a failing case.
 */
using ServicesClassLibrary;
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace ServicesTests
{
    public class ReverseVideoTests
    {
        /// <summary>A tiny clip with sound, a key frame every second and no B-frames.</summary>
        private static string MakeClip(int seconds)
        {
            var path = Path.Combine(HelperProcess.NewFolder(), "source.mp4");
            // At 5 frames a second, -g 5 puts a key frame at each second; paths are quoted because
            // a file name such as "no video.mp4" has spaces.
            HelperProcess.Run("ffmpeg", $"-nostdin -v error -f lavfi -i testsrc=size=32x32:rate=5:duration={seconds} -f lavfi -i sine=duration={seconds} -g 5 -bf 0 -pix_fmt yuv420p \"{path}\"");
            return path;
        }

        /// <summary>
        /// With csv=p=0, ffprobe prints only the container duration in seconds, which is parsed
        /// with the invariant culture.
        /// </summary>
        private static double Duration(string path) =>
            double.Parse(HelperProcess.Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{path}\""), CultureInfo.InvariantCulture);

        /// <summary>Sends ReverseVideoStart and returns the progress that ends it, 1 or NaN, after rising progress.</summary>
        private static double Reverse(string source, int seconds, string outputFile, string outputFolder)
        {
            using var helper = new HelperProcess(HelperProcess.NewFolder());
            helper.Send(ServicesUtil.GetReverseVideoStart(new ReverseVideoInfo { SourceFileSize = (ulong)new FileInfo(source).Length, SourceFileDuration = TimeSpan.FromSeconds(seconds), SourceFilePath = source, OutputFilePath = outputFile, OutputFolderPath = outputFolder }));
            double progress, last = 0;
            int count = 0;
            // Only the progress value of each progress message is read; the loop stops at exactly
            // 1 or at NaN, and each earlier value must be at least the one before it.
            while ((progress = helper.ReadUntil(ServicesUtil.CommandReverseVideoProgress).GetProgres()) != 1 && !double.IsNaN(progress))
            {
                Assert.True(progress >= last);
                last = progress;
                count++;
            }
            // A failed job may end at once, but a successful one must report progress at least
            // once before its final 1.
            Assert.True(double.IsNaN(progress) || count > 0, "no progress before the end");
            // Once its input is closed, the helper still ends with code 0, whether the job
            // succeeded or failed.
            Assert.Equal(0, helper.WaitForExit());
            return progress;
        }

        [Fact]
        public void ShortClipIsReversedInOnePass()
        {
            var source = MakeClip(3);
            var output = Path.Combine(HelperProcess.NewFolder(), "reversed.mp4");
            Assert.Equal(1, Reverse(source, 3, output, Path.GetDirectoryName(output)));
            // The reversed clip must keep the source's length to within 0.3 seconds.
            Assert.Equal(Duration(source), Duration(output), 0.3);

            // ffmpeg failing on a source that is no video fails the job.
            File.WriteAllText(source, "no video");
            Assert.True(double.IsNaN(Reverse(source, 3, output, Path.GetDirectoryName(output))));
        }

        [Fact]
        public void ClipOverAMinuteIsReversedInPiecesThatAreRemoved()
        {
            var source = MakeClip(62);
            var folder = HelperProcess.NewFolder();
            var output = Path.Combine(folder, "reversed.mp4");
            Assert.Equal(1, Reverse(source, 62, output, folder));
            Assert.Equal(Duration(source), Duration(output), 0.5);
            // No piece folder may be left in the output folder after a success.
            Assert.Empty(Directory.GetDirectories(folder));

            // ffmpeg failing on a piece fails the job, and the pieces are removed.
            var noVideo = Path.Combine(folder, "no video.mp4");
            File.WriteAllText(noVideo, "no video");
            Assert.True(double.IsNaN(Reverse(noVideo, 62, Path.Combine(folder, "failed.mp4"), folder)));
            Assert.Empty(Directory.GetDirectories(folder));

            // A piece folder that cannot be made fails the job.
            var file = Path.Combine(folder, "file");
            File.WriteAllText(file, "");
            // The piece folder's path runs through a file, so the folder cannot be created.
            Assert.True(double.IsNaN(Reverse(source, 62, Path.Combine(folder, "again.mp4"), Path.Combine(file, "pieces"))));
        }
    }
}
