// Stand-in for Windows.ApplicationModel.AppService of the Windows Runtime. The real connection joins
// the helper to the app that launched it; this one carries the same messages over the helper's
// standard input and output, one ValueSet a line (see ValueSetLine). Each line read is a request;
// the end of standard input closes the connection.
using System;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success }

    public enum AppServiceResponseStatus { Success, Failure }

    public sealed class AppServiceConnection : IDisposable
    {
        private TextWriter output;
        private bool open;

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            // Standard output carries the messages alone; what the program writes to the console
            // goes to standard error.
            output = Console.Out;
            Console.SetOut(Console.Error);
            open = true;
            new Thread(ReadRequests) { IsBackground = true }.Start();
            return Task.FromResult(AppServiceConnectionStatus.Success);
        }

        private void ReadRequests()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var args = new AppServiceRequestReceivedEventArgs(new AppServiceRequest(ValueSetLine.Read(line), this));
                RequestReceived?.Invoke(this, args);
                // A deferred request is answered before the next line is read.
                args.Deferral?.Completed.Task.Wait();
            }
            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }

        internal AppServiceResponseStatus Send(ValueSet message)
        {
            lock (this)
            {
                if (!open)
                    return AppServiceResponseStatus.Failure;
                output.WriteLine(ValueSetLine.Write(message));
                output.Flush();
                return AppServiceResponseStatus.Success;
            }
        }

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message) =>
            Task.FromResult(new AppServiceResponse(Send(message)));

        public void Dispose()
        {
            lock (this)
                open = false;
        }
    }

    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status) => Status = status;

        public AppServiceResponseStatus Status { get; }
    }

    public sealed class AppServiceRequest
    {
        private readonly AppServiceConnection connection;

        internal AppServiceRequest(ValueSet message, AppServiceConnection connection)
        {
            Message = message;
            this.connection = connection;
        }

        public ValueSet Message { get; }

        public Task<AppServiceResponseStatus> SendResponseAsync(ValueSet message) =>
            Task.FromResult(connection.Send(message));
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request) => Request = request;

        public AppServiceRequest Request { get; }

        internal AppServiceDeferral Deferral { get; private set; }

        public AppServiceDeferral GetDeferral() => Deferral = new AppServiceDeferral();
    }

    public sealed class AppServiceDeferral
    {
        internal TaskCompletionSource Completed { get; } = new TaskCompletionSource();

        public void Complete() => Completed.TrySetResult();
    }

    public sealed class AppServiceClosedEventArgs
    {
    }

    /// <summary>
    /// The line format of the stand-in connection: a JSON object in which each value keeps its .NET
    /// type as [type name, invariant text], such as {"Privacy":["Int32","2"]}; a null ValueSet is
    /// the line null.
    /// </summary>
    public static class ValueSetLine
    {
        public static string Write(ValueSet message)
        {
            if (message == null)
                return "null";
            var line = new JsonObject();
            foreach (var (key, value) in message)
                line[key] = value == null ? null : new JsonArray(value.GetType().Name, Convert.ToString(value, CultureInfo.InvariantCulture));
            return line.ToJsonString();
        }

        public static ValueSet Read(string line)
        {
            if (JsonNode.Parse(line) is not JsonObject values)
                return null;
            var message = new ValueSet();
            foreach (var (key, value) in values)
                message[key] = value == null ? null : Parse((string)value[0], (string)value[1]);
            return message;
        }

        private static object Parse(string typeName, string text) => typeName == nameof(TimeSpan)
            ? TimeSpan.Parse(text, CultureInfo.InvariantCulture)
            : Convert.ChangeType(text, Type.GetType("System." + typeName, true), CultureInfo.InvariantCulture);
    }
}
