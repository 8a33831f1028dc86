/*
 * Tests ServicesUtil's message builders and readers, and the YouTubeVideoInfo model. Each built
 * message passes through Sent, which writes it in the connection's line format and reads it back,
 * so a value survives only if its type can be rebuilt from its name. The reverse start message
 * uses a size beyond 32 bits and a fractional duration to test this. Every reader must throw
 * ArgumentNullException when its key is missing, except that an upload start needs only FilePath.
 * The model is checked for tag splitting, category ids, privacy names, and raising PropertyChanged
 * only when a value really changes.
 */
using ServicesClassLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Xunit;

namespace ServicesTests
{
    public class ServicesUtilTests
    {
        /// <summary>A message as the other side of the connection reads it.</summary>
        private static ValueSet Sent(ValueSet message) => ValueSetLine.Read(ValueSetLine.Write(message));

        [Fact]
        public void BuildersAreReadBackWithTheirValues()
        {
            var info = new YouTubeVideoInfo("video.mp4") { Title = "T", Description = "D", Privacy = YouTubeVideoInfo.PrivacyType.Unlisted, Tags = "a,b", CategoryName = "Music" };
            var start = Sent(ServicesUtil.GetYouTubeUploadStart(info));
            var read = start.GetVideoInfo();
            Assert.Equal(ServicesUtil.CommandYouTubeUploadStart, start.GetName());
            Assert.Equal(("video.mp4", "T", "D", YouTubeVideoInfo.PrivacyType.Unlisted, "a,b", "Music"),
                (read.FilePath, read.Title, read.Description, read.Privacy, read.Tags, read.CategoryName));

            // 5UL << 32 is 21474836480, which is out of uint range, and 61.5 seconds checks that
            // the fraction survives the text form.
            var reverse = Sent(ServicesUtil.GetReverseVideoStart(new ReverseVideoInfo { SourceFileSize = 5UL << 32, SourceFileDuration = TimeSpan.FromSeconds(61.5), SourceFilePath = "in.mp4", OutputFilePath = "out.mp4", OutputFolderPath = "tmp" }));
            var reverseInfo = reverse.GetReverseVideoInfo();
            Assert.Equal(ServicesUtil.CommandReverseVideoStart, reverse.GetName());
            Assert.Equal((5UL << 32, TimeSpan.FromSeconds(61.5), "in.mp4", "out.mp4", "tmp"),
                (reverseInfo.SourceFileSize, reverseInfo.SourceFileDuration, reverseInfo.SourceFilePath, reverseInfo.OutputFilePath, reverseInfo.OutputFolderPath));

            var success = Sent(ServicesUtil.GetYouTubeUpdateStatusSuccess("id1", "channel"));
            // Each status builder is checked for the status value and for the extra fields it
            // carries.
            Assert.Equal((YouTubeUploadStatus.Success, "id1", "channel"), (success.GetStatus(), success.GetId(), success.GetChannelName()));
            var fail = Sent(ServicesUtil.GetYouTubeUpdateStatusFail("failed"));
            Assert.Equal((YouTubeUploadStatus.Fail, "failed"), (fail.GetStatus(), fail.GetMessage()));
            var cancel = Sent(ServicesUtil.GetYouTubeUpdateStatusCancel("cancelled"));
            Assert.Equal((YouTubeUploadStatus.Cancel, "cancelled"), (cancel.GetStatus(), cancel.GetMessage()));
            Assert.Equal(YouTubeUploadStatus.Uploading, Sent(ServicesUtil.GetYouTubeUpdateStatusUploading()).GetStatus());
            Assert.Equal(ServicesUtil.CommandYouTubeUpdateStatus, cancel.GetName());

            // Both a plain fraction and NaN, the value that ends a failed job, must cross the line
            // format intact.
            Assert.Equal(0.25, Sent(ServicesUtil.GetReverseVideoProgres(0.25)).GetProgres());
            Assert.True(double.IsNaN(Sent(ServicesUtil.GetReverseVideoProgres(double.NaN)).GetProgres()));
            // The two cancel messages are not passed through Sent; only their command names are
            // checked.
            Assert.Equal(ServicesUtil.CommandYouTubeUploadCancel, ServicesUtil.GetYouTubeUploadCancel().GetName());
            Assert.Equal(ServicesUtil.CommandReverseVideoCancel, ServicesUtil.GetReverseVideoCancel().GetName());
            Assert.Equal("https://www.youtube.com/watch?v=id1", ServicesUtil.GetUrl("id1"));
        }

        [Fact]
        public void ReadersNeedTheirKeys()
        {
            var empty = new ValueSet();
            // Every reader is expected to report a missing key as ArgumentNullException.
            var readers = new Action[] { () => empty.GetName(), () => empty.GetVideoInfo(), () => empty.GetStatus(), () => empty.GetId(), () => empty.GetChannelName(), () => empty.GetMessage(), () => empty.GetProgres() };
            foreach (var reader in readers)
                Assert.Throws<ArgumentNullException>(reader);

            var reverse = ServicesUtil.GetReverseVideoStart(new ReverseVideoInfo());
            // Dropping OutputFolderPath alone must already make the reverse reader throw.
            reverse.Remove("OutputFolderPath");
            Assert.Throws<ArgumentNullException>(() => reverse.GetReverseVideoInfo());

            // Only FilePath is needed for an upload; the rest keeps the form's defaults.
            var info = new ValueSet { ["FilePath"] = "video.mp4" }.GetVideoInfo();
            // The expected values are the defaults of a new YouTubeVideoInfo.
            Assert.Equal(("", YouTubeVideoInfo.PrivacyType.Public, "IxreRel", "22"), (info.Title, info.Privacy, info.Tags, info.CategoryId));
        }

        [Fact]
        public void VideoInfoGivesNamesTagsAndCategoryIds()
        {
            var info = new YouTubeVideoInfo("video.mp4") { Tags = "a, b", CategoryName = "Science & Technology" };
            // Tags split on commas alone and keep their spaces, so "a, b" gives "a" and " b".
            Assert.Equal(new List<string> { "a", " b" }, info.TagsList);
            // CategoryId is looked up from CategoryName, and "Science & Technology" gives "28".
            Assert.Equal("28", info.CategoryId);
            // PrivacyName is the lower-case name of each of the three privacy values.
            Assert.Equal(new[] { "private", "public", "unlisted" }, new[] { YouTubeVideoInfo.PrivacyType.Private, YouTubeVideoInfo.PrivacyType.Public, YouTubeVideoInfo.PrivacyType.Unlisted }
                .Select(privacy => new YouTubeVideoInfo("") { Privacy = privacy }.PrivacyName));
            info.CategoryName = "No such category";
            // An unknown name is accepted when it is set; the lookup throws KeyNotFoundException
            // only when CategoryId is read.
            Assert.Throws<KeyNotFoundException>(() => info.CategoryId);
        }

        [Fact]
        public void PropertyChangedIsRaisedOnceForTheSameValue()
        {
            var info = new YouTubeVideoInfo("video.mp4");
            var changed = new List<string>();
            info.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);
            info.Title = "T";
            info.Title = "T";
            info.Privacy = YouTubeVideoInfo.PrivacyType.Private;
            info.Privacy = YouTubeVideoInfo.PrivacyType.Private;
            // Setting a property to the value it already has raises nothing, so each name is
            // recorded once.
            Assert.Equal(new[] { "Title", "Privacy" }, changed);
        }
    }
}
