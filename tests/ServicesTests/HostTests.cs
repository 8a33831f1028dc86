/*
 * Checks the helper's request loop from outside. An unknown command still gets the null reply, and
 * closing the input ends the helper with exit code 0. A handler that throws still replies, and
 * then the helper ends by itself with a nonzero code.
 */
using Windows.Foundation.Collections;
using Xunit;

namespace ServicesTests
{
    public class HostTests
    {
        [Fact]
        public void RequestGetsReplyAndEndOfInputEndsHelper()
        {
            using var helper = new HelperProcess(HelperProcess.NewFolder());
            helper.Send("{\"CommandName\":[\"String\",\"NoSuchCommand\"]}");
            Assert.Equal("null", helper.ReadLine());
            Assert.Equal(0, helper.WaitForExit());
        }

        [Fact]
        public void FailingHandlerStillRepliesThenEndsHelperWithError()
        {
            using var helper = new HelperProcess(HelperProcess.NewFolder());
            var request = new ValueSet { ["CommandName"] = "ReverseVideoStart", ["SourceFileSize"] = 1UL, ["SourceFileDuration"] = System.TimeSpan.FromSeconds(1), ["OutputFilePath"] = "out.mp4", ["OutputFolderPath"] = "." };
            helper.Send(request);
            Assert.Equal("null", helper.ReadLine());
            // The input stays open here, so only the failing handler can have ended the helper.
            Assert.NotEqual(0, helper.WaitForExit(closeInput: false));
        }
    }
}
