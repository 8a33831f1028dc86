/*
 * Opens an app service connection to "YouTubeUploadService" in the current package, passes named
 * requests on to the shared YouTube uploader or the reverse-video utility, and sends status and
 * progress messages back over the same connection. All the handlers share the static Connection.
 * When a send fails or the service closes, CloseConnection disposes it, detaches the uploader
 * event and ends the process. Main only starts the async setup and then keeps the process alive.
 */
using System;
using System.Threading;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.ApplicationModel;
using Windows.Storage;
using static ServicesClassLibrary.YouTubeUploader;
using System.Runtime.ExceptionServices;

namespace ServicesHost
{    
    class Program
    {
        public static AppServiceConnection Connection = new AppServiceConnection();
        static void Main(string[] args)
        {
            // CreateConnectionToAppService is async void, so it returns at its first await. The
            // sleep loop below keeps the process running while the event handlers do the work.
            CreateConnectionToAppService();

            while (true)
            {
                Thread.Sleep(10000);
            }
        }

        private async static void CreateConnectionToAppService()
        {
            Connection.AppServiceName = "YouTubeUploadService";
            Connection.PackageFamilyName = Package.Current.Id.FamilyName;

            // The handlers are attached before OpenAsync, so they are in place from the moment the
            // connection opens.
            Connection.ServiceClosed += Connection_ServiceClosed;
            Connection.RequestReceived += Connection_RequestReceived;

            AppServiceConnectionStatus status = await Connection.OpenAsync();

            // Status events are forwarded only if the connection opened; else the helper ends.
            if (status == AppServiceConnectionStatus.Success)
            {
                //attach to events coming from YouTubeUploader
                GetSharedInstance().UploadStatusChanged += Uploader_UploadStatusChanged;
            }
            else
            {
                CloseConnection();
            }
        }

        private async static void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // The deferral keeps the request alive across the awaits below. Complete is called
            // only after the empty response has been sent.
            AppServiceDeferral messageDeferral = args.GetDeferral();
            ValueSet inputs = args.Request.Message;
            // A name that matches no case falls through the switch and still gets the null
            // response.
            string message = ServicesClassLibrary.ServicesUtil.GetName(inputs);

            Exception ex = null;
            try
            {
                switch (message)
                {
                    case "YouTubeUploadStart":

                        ServicesClassLibrary.YouTubeVideoInfo info = ServicesClassLibrary.ServicesUtil.GetVideoInfo(inputs);

                        // UploadAsync is not awaited, so the response goes out before the upload
                        // finishes. Progress reaches the client later through UploadStatusChanged.
                        GetSharedInstance().UploadAsync(info);

                        break;

                    case "YouTubeUploadCancel":

                        GetSharedInstance().CancelUpload();

                        break;

                    case "YouTubeSignOut":

                        GetSharedInstance().SignOut();

                        break;

                    case "ReverseVideoStart":

                        // Progress callbacks are forwarded as they arrive. After the call returns,
                        // 1 is sent on success and NaN on failure, so the client always gets a
                        // final value.
                        if (ServicesClassLibrary.ReverseVideoUtil.StartReverseVideo(ServicesClassLibrary.ServicesUtil.GetReverseVideoInfo(inputs), p => ReverseProcessChanged(p)))
                        {
                            ReverseProcessChanged(1);                           
                        }
                        else
                        {
                            ReverseProcessChanged(double.NaN);
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                // The exception is held here so that the response and the deferral completion
                // still happen. It is rethrown afterwards with its original stack trace.
                ex = e;
            }

            await args.Request.SendResponseAsync(null);

            messageDeferral.Complete();


            if (ex != null)
                ExceptionDispatchInfo.Capture(ex).Throw();
        }

        private async static void ReverseProcessChanged(double progress)
        {
            var keyValues = ServicesClassLibrary.ServicesUtil.GetReverseVideoProgres(progress);

            // Send the message and wait for a response 
            AppServiceResponse response = await Connection.SendMessageAsync(keyValues);

            // If the service was closed (which rarely happens), close its app service connection
            if (response.Status != AppServiceResponseStatus.Success)
                CloseConnection();
        }

        /// <summary>
        /// Forwards the uploader's ValueSet to the client unchanged.
        /// </summary>
        private static async void Uploader_UploadStatusChanged(ValueSet keyValues)
        {
            // Send the message and wait for a response 
            AppServiceResponse response = await Connection.SendMessageAsync(keyValues);

            // If the service was closed (which rarely happens), close its app service connection
            if (response.Status != AppServiceResponseStatus.Success)
                CloseConnection();
        }

        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            CloseConnection();
        }

        private static void CloseConnection()
        {
            // Connection is null after an earlier close, and the check stops it from being
            // disposed twice. Environment.Exit then ends the process, so the helper never
            // reconnects.
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }

            GetSharedInstance().UploadStatusChanged -= Uploader_UploadStatusChanged;

            //close the console
            Environment.Exit(0);
        }
    }
}
