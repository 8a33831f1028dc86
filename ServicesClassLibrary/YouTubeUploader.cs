/*
 * Uploads a local video file to YouTube through the Google API client. It signs in with OAuth,
 * keeps the token in the app's local folder, and sends a video insert request. Every outcome is
 * reported as a ServicesUtil status ValueSet through UploadStatusChanged, not through return
 * values. UploadAsync and CancelUpload share one CancellationTokenSource field. SignOut deletes
 * the stored token files, so the next upload prompts for sign-in again. GetSharedInstance returns
 * one lazily created instance, but the public constructor still allows others.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using System;
using System.IO;
using System.Threading;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace ServicesClassLibrary
{
    public class YouTubeUploader
    {
        /// <summary>
        /// The folder that FileDataStore uses for saved tokens, placed inside the app's local data
        /// folder.
        /// </summary>
        private string credentialDataStorePath = System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "Google.Apis.Auth");
        /// <summary>
        /// The client-secrets JSON is expected next to the executing assembly; opening the file
        /// fails if it is absent.
        /// </summary>
        private string clientIdPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "client_secret_ixrerel.json");
        private string applicationName = "IxreRel";
        /// <summary>
        /// The key under which the token is saved in the data store. Because it is fixed, only one
        /// signed-in account is kept at a time.
        /// </summary>
        private readonly string userId = "user";

        public event Action<ValueSet> UploadStatusChanged;

        private CancellationTokenSource cancellationTokenSource;

        #region Singleton

        public YouTubeUploader() { }

        private static readonly object locker = new object();
        private static YouTubeUploader uploader;

        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists, and the second
        /// check inside it stops two threads from each creating one.
        /// </summary>
        public static YouTubeUploader GetSharedInstance()
        {
            if (uploader == null)
            {
                lock (locker)
                {
                    if (uploader == null)
                    {
                        uploader = new YouTubeUploader();
                    }
                }
            }

            return uploader;
        }

        #endregion Singleton

        /// <summary>
        /// Cancels whichever upload registered its token source last. When no upload is running,
        /// the field is null and nothing happens.
        /// </summary>
        public void CancelUpload()
        {
            cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// The caller cannot await this or catch its exceptions; results arrive only through
        /// UploadStatusChanged: a cancelled sign-in or upload as Cancel, any other exception as Fail.
        /// </summary>
        public async void UploadAsync(YouTubeVideoInfo videoInfo)
        {
            // Each call gets its own source, and the shared field points to the most recent one.
            var tokenSource = new CancellationTokenSource();
            try
            {
                cancellationTokenSource = tokenSource;

                UserCredential credential = null;
                // The true argument makes FileDataStore treat the path as absolute rather than
                // relative to the user's application data folder.
                var dataStore = new FileDataStore(credentialDataStorePath, true);

                using (var stream = new FileStream(clientIdPath, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        // Loads the saved token from dataStore or starts an interactive sign-in.
                        // If this is cancelled, Cancel is reported and the method returns; the
                        // finally block still runs.
                        credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                            GoogleClientSecrets.FromStream(stream).Secrets,
                            new[] { YouTubeService.Scope.YoutubeUpload, YouTubeService.Scope.YoutubeReadonly },
                            userId,
                            tokenSource.Token,
                            dataStore);
                    }
                    catch (OperationCanceledException ex)
                    {
                        ValueSet valueSet = ServicesUtil.GetYouTubeUpdateStatusCancel(ex.Message);
                        UploadStatusChanged?.Invoke(valueSet);
                        return;
                    }
                }

                // create service
                using var youtubeService = new YouTubeService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = applicationName
                });

                // upload info
                var video = new Video()
                {
                    Snippet = new VideoSnippet
                    {
                        Title = videoInfo.Title,
                        Description = videoInfo.Description,
                        Tags = videoInfo.TagsList,
                        CategoryId = videoInfo.CategoryId
                    },
                    Status = new VideoStatus { PrivacyStatus = videoInfo.PrivacyName }
                };

                using (var fileStream = new FileStream(videoInfo.FilePath, FileMode.Open, FileAccess.Read))
                {
                    // The parts string matches the two Video properties that were filled in.
                    var request = youtubeService.Videos.Insert(video, "snippet,status", fileStream, "video/*");
                    request.ProgressChanged += OnVideoInsertProgressChanged;
                    request.ResponseReceived += OnVideosInsertRequestResponseReceived;
                    // The returned progress object is not examined. Success arrives through
                    // ResponseReceived and failure through ProgressChanged.
                    await request.UploadAsync(tokenSource.Token);
                    request.ProgressChanged -= OnVideoInsertProgressChanged;
                    request.ResponseReceived -= OnVideosInsertRequestResponseReceived;
                }
            }
            catch (Exception ex)
            {
                // A cancelled upload has been reported as Cancel through ProgressChanged already.
                if (!(ex is OperationCanceledException))
                    UploadStatusChanged?.Invoke(ServicesUtil.GetYouTubeUpdateStatusFail(ex.Message));
                return;
            }
            finally
            {
                // Cleared in finally so CancelUpload after the upload ends does nothing; a newer
                // upload keeps its own source.
                Interlocked.CompareExchange(ref cancellationTokenSource, null, tokenSource);
                // Disposed only after the field has been released, so a later CancelUpload cannot
                // reach this source.
                tokenSource.Dispose();
            }
        }

        /// <summary>
        /// Deletes only the files directly inside the token folder, which forces a new sign-in on
        /// the next AuthorizeAsync.
        /// </summary>
        public void SignOut()
        {
            // delete the accessToken, local delition
            System.IO.DirectoryInfo di = new DirectoryInfo(credentialDataStorePath);
            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete();
            }
        }

        private void OnVideoInsertProgressChanged(IUploadProgress progress)
        {
            // Exceptions are swallowed here, so a fault in a subscriber or in SignOut goes no
            // further than this handler.
            try
            {
                switch (progress.Status)
                {
                    // Only Failed produces a message; success is reported separately by
                    // OnVideosInsertRequestResponseReceived.
                    case UploadStatus.Uploading: break;
                    case UploadStatus.Failed:
                        var message = progress.Exception.Message;
                        // A failure whose HResult equals this constant is reported as Cancel with
                        // the exception message; every other failure is reported as Fail.
                        if (progress.Exception.HResult == -2146233029)// by cancel
                        {
                            ValueSet valueSetCancel = ServicesUtil.GetYouTubeUpdateStatusCancel(message);
                            UploadStatusChanged?.Invoke(valueSetCancel);
                        }
                        else
                        {
                            // A 401 from the server clears the stored token before Fail is
                            // reported.
                            if ((progress.Exception as Google.GoogleApiException)?.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                // Invalid credentials
                                SignOut();
                            }

                            ValueSet valueSetFail = ServicesUtil.GetYouTubeUpdateStatusFail(message);
                            UploadStatusChanged?.Invoke(valueSetFail);
                        }
                        break;

                    default: break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the Success message from the inserted video's id and its snippet's channel title.
        /// </summary>
        private void OnVideosInsertRequestResponseReceived(Video video)
        {
            ValueSet valueSet = ServicesUtil.GetYouTubeUpdateStatusSuccess(video.Id, video.Snippet.ChannelTitle);
            UploadStatusChanged?.Invoke(valueSet);
        }
    }
}
