/*
 * Defines the command names and the ValueSet message layout used to pass YouTube upload and
 * video-reversal requests and status updates as key–value sets. Each builder creates a ValueSet
 * with a "CommandName" key plus its payload keys. The matching extension readers pull values back
 * out and throw ArgumentNullException when a required key is missing. Sender and receiver must
 * agree on the key strings and on stored value types. Enums travel as int, the source size as
 * ulong and the duration as TimeSpan, because a ValueSet holds only Windows Runtime value types.
 */
using System;
using Windows.Foundation.Collections;

namespace ServicesClassLibrary
{
    public static class ServicesUtil
    {
        public const string CommandYouTubeUploadStart = "YouTubeUploadStart";
        public const string CommandYouTubeUploadCancel = "YouTubeUploadCancel";
        public const string CommandYouTubeSignOut = "YouTubeSignOut";
        public const string CommandYouTubeUpdateStatus = "YouTubeUpdateStatus";

        public const string CommandReverseVideoStart = "ReverseVideoStart";
        public const string CommandReverseVideoCancel = "ReverseVideoCancel";
        public const string CommandReverseVideoProgress = "ReverseVideoProgress";

        /// <summary>
        /// Every message built here carries "CommandName", so a receiver can read this first and
        /// dispatch on the constants above. A value that is not a string comes back as null, but a
        /// missing key throws.
        /// </summary>
        public static string GetName(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("CommandName", out var commandName))
            {
                return commandName as string;
            }
            throw new ArgumentNullException();
        }

        #region YouTube

        /// <summary>
        /// Privacy is stored as its int value, which GetVideoInfo unboxes straight back to the
        /// enum.
        /// </summary>
        public static ValueSet GetYouTubeUploadStart(YouTubeVideoInfo videoInfo)
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandYouTubeUploadStart;
            valueSet["FilePath"] = videoInfo.FilePath;
            valueSet["Title"] = videoInfo.Title;
            valueSet["Description"] = videoInfo.Description;
            valueSet["Privacy"] = (int)videoInfo.Privacy;
            valueSet["Tags"] = videoInfo.Tags;
            valueSet["CategoryName"] = videoInfo.CategoryName;
            return valueSet;
        }

        /// <summary>
        /// Only "FilePath" is required. Each other key is optional, and an absent key leaves the
        /// YouTubeVideoInfo default in place. For example, a set holding only FilePath yields Title
        /// "" and Privacy Public.
        /// </summary>
        public static YouTubeVideoInfo GetVideoInfo(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("FilePath", out var filePath))
            {
                var videoInfo = new YouTubeVideoInfo(filePath as string);

                if (keyValues.TryGetValue("Title", out var title))
                {
                    videoInfo.Title = title as string;
                }

                if (keyValues.TryGetValue("Description", out var description))
                {
                    videoInfo.Description = description as string;
                }

                if (keyValues.TryGetValue("Privacy", out var privacy))
                {
                    // Unboxes the stored int directly to the enum. A value stored as a different
                    // numeric type would throw InvalidCastException.
                    videoInfo.Privacy = (YouTubeVideoInfo.PrivacyType)privacy;
                }

                if (keyValues.TryGetValue("Tags", out var tags))
                {
                    videoInfo.Tags = tags as string;
                }

                if (keyValues.TryGetValue("CategoryName", out var categoryName))
                {
                    videoInfo.CategoryName = categoryName as string;
                }

                return videoInfo;
            }
            throw new ArgumentNullException();
        }

        public static ValueSet GetYouTubeUploadCancel()
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandYouTubeUploadCancel;
            return valueSet;
        }

        /// <summary>
        /// Cancel and Fail messages carry "Message", Uploading carries only the status, and Success
        /// carries "Id" and "ChannelName". A receiver should read GetStatus before calling the
        /// matching reader, because the readers throw when their key is absent.
        /// </summary>
        public static ValueSet GetYouTubeUpdateStatusCancel(string message)
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandYouTubeUpdateStatus;
            valueSet["Status"] = (int)YouTubeUploadStatus.Cancel;
            valueSet["Message"] = message;
            return valueSet;
        }

        public static ValueSet GetYouTubeUpdateStatusFail(string message)
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandYouTubeUpdateStatus;
            valueSet["Status"] = (int)YouTubeUploadStatus.Fail;
            valueSet["Message"] = message;
            return valueSet;
        }

        public static ValueSet GetYouTubeUpdateStatusUploading()
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandYouTubeUpdateStatus;
            valueSet["Status"] = (int)YouTubeUploadStatus.Uploading;
            return valueSet;
        }

        public static ValueSet GetYouTubeUpdateStatusSuccess(string id, string channelName)
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandYouTubeUpdateStatus;
            valueSet["Status"] = (int)YouTubeUploadStatus.Success;
            valueSet["Id"] = id;
            valueSet["ChannelName"] = channelName;
            return valueSet;
        }

        /// <summary>
        /// Like the Privacy read, this expects the boxed int written by the status builders.
        /// </summary>
        public static YouTubeUploadStatus GetStatus(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("Status", out var status))
            {
                return (YouTubeUploadStatus)status;
            }
            throw new ArgumentNullException();
        }

        public static string GetId(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("Id", out var id))
            {
                return id as string;
            }
            throw new ArgumentNullException();
        }

        /// <summary>
        /// Unlike the other helpers, this is not a ValueSet extension. It only formats an id
        /// returned by GetId into a watch-page address.
        /// </summary>
        public static string GetUrl(string Id)
        {
            return $"https://www.youtube.com/watch?v={Id}";
        }

        public static string GetChannelName(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("ChannelName", out var channelName))
            {
                return channelName as string;
            }
            throw new ArgumentNullException();
        }

        public static string GetMessage(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("Message", out var message))
            {
                return message as string;
            }
            throw new ArgumentNullException();
        }

        #endregion YouTube

        #region ReverseVideo

        /// <summary>
        /// Size and duration keep their own types (ulong and TimeSpan), which GetReverseVideoInfo
        /// casts back exactly.
        /// </summary>
        public static ValueSet GetReverseVideoStart(ReverseVideoInfo videoInfo)
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandReverseVideoStart;
            valueSet["SourceFileSize"] = videoInfo.SourceFileSize;
            valueSet["SourceFileDuration"] = videoInfo.SourceFileDuration;
            valueSet["SourceFilePath"] = videoInfo.SourceFilePath;
            valueSet["OutputFilePath"] = videoInfo.OutputFilePath;
            valueSet["OutputFolderPath"] = videoInfo.OutputFolderPath;
            return valueSet;
        }

        /// <summary>
        /// All five keys are required, and a missing one throws. The (ulong) unboxing needs a boxed
        /// ulong; a boxed long, for example, would throw InvalidCastException.
        /// </summary>
        public static ReverseVideoInfo GetReverseVideoInfo(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("SourceFileSize", out var sourceFileSize) &&
                keyValues.TryGetValue("SourceFileDuration", out var sourceFileDuration) &&
                keyValues.TryGetValue("SourceFilePath", out var sourceFilePath) &&
                keyValues.TryGetValue("OutputFilePath", out var outputFilePath) &&
                keyValues.TryGetValue("OutputFolderPath", out var outputFolderPath))
            {
                return new ReverseVideoInfo
                {
                    SourceFileSize = (ulong)sourceFileSize,
                    SourceFileDuration = (TimeSpan)sourceFileDuration,
                    SourceFilePath = sourceFilePath as string,
                    OutputFilePath = outputFilePath as string,
                    OutputFolderPath = outputFolderPath as string
                };
            }
            throw new ArgumentNullException();
        }

        public static ValueSet GetReverseVideoCancel()
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandReverseVideoCancel;
            return valueSet;
        }

        /// <summary>
        /// Carries the fraction produced by ReverseVideoUtil's progress callback as a double.
        /// </summary>
        public static ValueSet GetReverseVideoProgres(double progress)
        {
            var valueSet = new ValueSet();
            valueSet["CommandName"] = CommandReverseVideoProgress;
            valueSet["Progress"] = progress;
            return valueSet;
        }

        /// <summary>
        /// Unboxes the stored double; a value of another numeric type would throw
        /// InvalidCastException.
        /// </summary>
        public static double GetProgres(this ValueSet keyValues)
        {
            if (keyValues.TryGetValue("Progress", out var progress))
            {
                return (double)progress;
            }
            throw new ArgumentNullException();
        }

        #endregion ReverseVideo
    }
}
