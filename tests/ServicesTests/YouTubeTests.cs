/*
 * Runs the helper's YouTube upload against a local server program. The server accepts one access
 * token and stores each upload's bytes, with its JSON details, in its folder under the video id.
 * The fixture starts the server once for the test class on a free loopback port and writes an 11
 * MiB random video. Each test instance gets its own data folder, where SignIn writes the token
 * file the helper reads from its LocalState. The tests cover a full upload and its details, a
 * missing file, cancelling, signing out, and a refused token that fails the upload and is deleted.
 */
using ServicesClassLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace ServicesTests
{
    /// <summary>The stand-in YouTube server on a free loopback port, accepting one access token.</summary>
    public sealed class YouTubeServerFixture : IDisposable
    {
        public const string Token = "accepted-token";
        public const string Channel = "Test Channel";
        public readonly string Folder = HelperProcess.NewFolder();
        public readonly string BaseUri;
        /// <summary>An 11 MiB file, so that the upload takes two chunks.</summary>
        public readonly string Video = Path.Combine(HelperProcess.NewFolder(), "video.mp4");
        private readonly Process server;

        public YouTubeServerFixture()
        {
            // Port 0 lets the system pick a free port, which is read and released so the server
            // can listen on it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            BaseUri = $"http://127.0.0.1:{port}/";
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "YouTubeServer.dll")}\" {port} {Token} \"{Channel}\" \"{Folder}\"") { RedirectStandardOutput = true });
            // The test waits for the server's first line, which must start with Listening, so no
            // test connects before the server is ready.
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
            // 11 << 20 is 11534336 bytes; the fixed seed gives the same content on every run.
            var bytes = new byte[11 << 20];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Video, bytes);
        }

        /// <summary>
        /// xUnit disposes the class fixture after the last test of the class, which stops the
        /// server.
        /// </summary>
        public void Dispose() => server.Kill();
    }

    public class YouTubeTests : IClassFixture<YouTubeServerFixture>
    {
        private readonly YouTubeServerFixture server;
        private readonly string dataHome = HelperProcess.NewFolder();
        private readonly string tokenFolder;

        public YouTubeTests(YouTubeServerFixture server)
        {
            this.server = server;
            // This is the LocalState path that ApplicationData.LocalFolder builds under the data
            // folder set as XDG_DATA_HOME, with Google.Apis.Auth added for the token store.
            tokenFolder = Path.Combine(dataHome, "Packages", Windows.ApplicationModel.Package.Current.Id.FamilyName, "LocalState", "Google.Apis.Auth");
        }

        /// <summary>Leaves the stored token that a finished sign-in leaves.</summary>
        private void SignIn(string accessToken)
        {
            Directory.CreateDirectory(tokenFolder);
            // The file name follows the Google.Apis.Auth file store's pattern of type name, dash
            // and key, here the key user; IssuedUtc set to now with expires_in 3600 keeps the
            // token unexpired.
            File.WriteAllText(Path.Combine(tokenFolder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"),
                $"{{\"access_token\":\"{accessToken}\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"IssuedUtc\":\"{DateTime.UtcNow:O}\"}}");
        }

        private HelperProcess StartUpload(YouTubeVideoInfo info)
        {
            // The base URI reaches the helper as YOUTUBE_BASE_URI, which YouTubeService reads when
            // no override is set.
            var helper = new HelperProcess(dataHome, server.BaseUri);
            helper.Send(ServicesUtil.GetYouTubeUploadStart(info));
            return helper;
        }

        [Fact]
        public void UploadSendsTheFileWithItsDetails()
        {
            SignIn(YouTubeServerFixture.Token);
            var info = new YouTubeVideoInfo(server.Video) { Title = "Title", Privacy = YouTubeVideoInfo.PrivacyType.Unlisted, Tags = "a,b", CategoryName = "Music" };
            using var helper = StartUpload(info);
            // The first status message read must already be Success and name the server's channel.
            var status = helper.ReadUntil(ServicesUtil.CommandYouTubeUpdateStatus);
            Assert.Equal(YouTubeUploadStatus.Success, status.GetStatus());
            Assert.Equal(YouTubeServerFixture.Channel, status.GetChannelName());

            // The server stores the received bytes under the returned id, so the comparison shows
            // that the whole file arrived unchanged.
            Assert.Equal(File.ReadAllBytes(server.Video), File.ReadAllBytes(Path.Combine(server.Folder, status.GetId())));
            var sent = JsonNode.Parse(File.ReadAllText(Path.Combine(server.Folder, status.GetId() + ".json")));
            // The tags "a,b" must arrive as two tags, Music as category 10 and Unlisted as
            // unlisted.
            Assert.Equal(("Title", "a|b", "10", "unlisted"), ((string)sent["snippet"]["title"], string.Join("|", sent["snippet"]["tags"].AsArray().Select(tag => (string)tag)), (string)sent["snippet"]["categoryId"], (string)sent["status"]["privacyStatus"]));

            // A file that cannot be read fails the upload.
            helper.Send(ServicesUtil.GetYouTubeUploadStart(new YouTubeVideoInfo(Path.Combine(server.Folder, "missing.mp4"))));
            // The same helper takes a second upload after the first one has finished.
            Assert.Equal(YouTubeUploadStatus.Fail, helper.ReadUntil(ServicesUtil.CommandYouTubeUpdateStatus).GetStatus());
            // A failed upload does not end the helper; it exits with 0 only after its input is
            // closed.
            Assert.Equal(0, helper.WaitForExit());
        }

        [Fact]
        public void CancelStopsTheUpload()
        {
            SignIn(YouTubeServerFixture.Token);
            using var helper = StartUpload(new YouTubeVideoInfo(server.Video));
            // Cancel is sent right after the start message, before the 11 MiB upload is expected
            // to finish.
            helper.Send(ServicesUtil.GetYouTubeUploadCancel());
            Assert.Equal(YouTubeUploadStatus.Cancel, helper.ReadUntil(ServicesUtil.CommandYouTubeUpdateStatus).GetStatus());
        }

        [Fact]
        public void SignOutRemovesTheStoredToken()
        {
            SignIn(YouTubeServerFixture.Token);
            using var helper = new HelperProcess(dataHome);
            // Sign-out is written raw with only its command name, and its reply is the null line.
            helper.Send("{\"CommandName\":[\"String\",\"YouTubeSignOut\"]}");
            Assert.Equal("null", helper.ReadLine());
            // GetFiles needs the folder to exist, so the folder must remain after sign-out while
            // its files are gone.
            Assert.Empty(Directory.GetFiles(tokenFolder));
        }

        [Fact]
        public void RefusedTokenFailsTheUploadAndIsRemoved()
        {
            SignIn("refused-token");
            using var helper = StartUpload(new YouTubeVideoInfo(server.Video));
            Assert.Equal(YouTubeUploadStatus.Fail, helper.ReadUntil(ServicesUtil.CommandYouTubeUpdateStatus).GetStatus());
            // Besides failing the upload, the refused token must be deleted from the store.
            Assert.Empty(Directory.GetFiles(tokenFolder));
        }
    }
}
