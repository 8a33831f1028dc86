// Stand-in for the YouTube Data API client (Google.Apis.YouTube.v3), which NuGet does not serve
// here: the members that the uploader calls, built on the real Google.Apis package, so that the
// upload itself is the package's own resumable upload.
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace Google.Apis.YouTube.v3
{
    public class YouTubeService : BaseClientService
    {
        /// <summary>The environment variable that points the service at another server.</summary>
        public const string BaseUriVariable = "YOUTUBE_BASE_URI";

        public YouTubeService(Initializer initializer) : base(initializer)
        {
            Videos = new VideosResource(this);
        }

        public override string Name => "youtube";

        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable(BaseUriVariable) ?? "https://youtube.googleapis.com/";

        public override string BasePath => "";

        public override string BatchUri => BaseUri + BatchPath;

        public override string BatchPath => "batch";

        public override IList<string> Features => new string[0];

        public virtual VideosResource Videos { get; }

        public static class Scope
        {
            public const string YoutubeUpload = "https://www.googleapis.com/auth/youtube.upload";

            public const string YoutubeReadonly = "https://www.googleapis.com/auth/youtube.readonly";
        }
    }

    public class VideosResource
    {
        private readonly IClientService service;

        public VideosResource(IClientService service) => this.service = service;

        /// <summary>Uploads a video with its metadata; part names the parts of the body that are sent.</summary>
        public virtual InsertMediaUpload Insert(Video body, string part, Stream stream, string contentType) =>
            new InsertMediaUpload(service, body, part, stream, contentType);

        public class InsertMediaUpload : ResumableUpload<Video, Video>
        {
            public InsertMediaUpload(IClientService service, Video body, string part, Stream stream, string contentType)
                : base(service, "upload/youtube/v3/videos", "POST", stream, contentType)
            {
                Body = body;
                Part = part;
            }

            [RequestParameter("part", RequestParameterType.Query)]
            public virtual string Part { get; set; }
        }
    }
}
