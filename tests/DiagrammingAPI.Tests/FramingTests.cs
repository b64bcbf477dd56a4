/*
 * Feeds hand-made frames to an IpcMessageManager in pieces and checks which message bodies reach
 * its callback. Each frame here is the root text "ROOT", a 16-digit length and then that many
 * characters of body.
 */
using System.Collections.Generic;
using Xunit;

namespace DiagrammingAPI.Tests
{
    public class FramingTests
    {
        private static IpcMessageManager Manager(List<string> got)
        {
            return new IpcMessageManager("ROOT", got.Add, new LogContext(new LogWriter(null), "T"));
        }

        [Fact]
        public void FrameSplitAcrossReadsIsJoined()
        {
            var got = new List<string>();
            var manager = Manager(got);
            manager.OnData("ROOT00000000");
            // The two reads together make the 16-digit length 5, so nothing is delivered until all
            // five body characters have arrived.
            manager.OnData("00000005he");
            Assert.Empty(got);
            manager.OnData("llo");
            Assert.Equal(new[] { "hello" }, got);
        }

        [Fact]
        public void SeveralFramesInOneReadAreSplit()
        {
            var got = new List<string>();
            var manager = Manager(got);
            manager.OnData("ROOT0000000000000002abROOT0000000000000003cdeROOT00000000000000");
            manager.OnData("01f");
            Assert.Equal(new[] { "ab", "cde", "f" }, got);
        }

        [Fact]
        public void GarbageAndBadLengthsBeforeASignatureAreSkipped()
        {
            var got = new List<string>();
            var manager = Manager(got);
            manager.OnData("noise before the frame ROOT0000000000000002ok");
            // Sixteen non-digit characters after a signature are not a length, so that header is
            // passed over and the following frame is still delivered.
            manager.OnData("ROOTxxxxxxxxxxxxxxxxROOT0000000000000003yes");
            Assert.Equal(new[] { "ok", "yes" }, got);
        }
    }
}
