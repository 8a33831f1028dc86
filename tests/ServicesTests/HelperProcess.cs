/*
 * Runs the helper program as a child process for the tests. The constructor starts
 * ServicesHost.dll under dotnet with its standard streams redirected, and sets its data folder
 * and, if given, a YouTube server through the environment. Send writes request lines to its input;
 * ReadLine and ReadUntil read its reply lines. Each read and the exit wait give up after one fixed
 * limit and fail the test instead of hanging. WaitForExit closes the input by default, which ends
 * the helper's request loop, and Dispose kills a helper that is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Windows.ApplicationModel.AppService;
using ServicesClassLibrary;
using Windows.Foundation.Collections;
using Xunit;

namespace ServicesTests
{
    /// <summary>
    /// The helper program started as the app starts it, with requests written to its standard input
    /// and messages read from its standard output.
    /// </summary>
    sealed class HelperProcess : IDisposable
    {
        /// <summary>
        /// Shared by ReadLine and WaitForExit; when it runs out, the assertion fails the test
        /// rather than leaving it blocked.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);
        private readonly Process process;

        public HelperProcess(string dataHome, string youTubeBaseUri = null)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ServicesHost.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so the helper's
            // package LocalState folder and any stored token live in this test's folder and are
            // not shared between tests.
            start.Environment["XDG_DATA_HOME"] = dataHome;
            // Only set when given; otherwise the child inherits this process's value for the
            // variable, or none.
            if (youTubeBaseUri != null)
                start.Environment[Google.Apis.YouTube.v3.YouTubeService.BaseUriVariable] = youTubeBaseUri;
            process = Process.Start(start);
            // Standard error is drained in the background, so the console output that the helper
            // sends there cannot fill the pipe and stall it.
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Encodes the request in the same line format that the helper's connection reads.
        /// </summary>
        public void Send(ValueSet request) => process.StandardInput.WriteLine(ValueSetLine.Write(request));

        /// <summary>
        /// Writes a raw line, for requests written by hand in the line format.
        /// </summary>
        public void Send(string line) => process.StandardInput.WriteLine(line);

        public string ReadLine()
        {
            // ReadLineAsync with a timed Wait lets a silent helper fail the test; the result is
            // null once the helper has closed its output.
            var line = process.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(Timeout), "no message from the helper");
            return line.Result;
        }

        /// <summary>Reads messages, skipping null replies, until one with the given command name.</summary>
        public ValueSet ReadUntil(string commandName)
        {
            while (true)
            {
                var line = ReadLine();
                // A null line means the helper ended before it sent the wanted command.
                Assert.NotNull(line);
                var message = ValueSetLine.Read(line);
                // The line null reads back as a null message; such lines and messages with other
                // names are skipped.
                if (message != null && message.GetName() == commandName)
                    return message;
            }
        }

        public int WaitForExit(bool closeInput = true)
        {
            // Closing standard input ends the helper's read loop and closes its connection; pass
            // false when the helper must end on its own.
            if (closeInput)
                process.StandardInput.Close();
            Assert.True(process.WaitForExit(Timeout), "the helper did not end");
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kills a helper that a failed assertion left running, so it does not outlive the
            // test.
            if (!process.HasExited)
                process.Kill();
        }

        /// <summary>Runs a program such as ffmpeg to its end and returns what it printed.</summary>
        public static string Run(string program, string arguments)
        {
            var run = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
            // All output is read before waiting, so a full pipe cannot keep the program from
            // ending.
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            return output;
        }

        /// <summary>
        /// Each call gives a fresh temporary folder, so no two tests or helpers share files.
        /// </summary>
        public static string NewFolder() => Directory.CreateTempSubdirectory("ServicesTests").FullName;
    }
}
