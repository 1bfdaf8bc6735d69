/*
 * Checks two DataCenter helpers on the shared instance: logMsg's line format and its move of an
 * oversized log to .back, and createPushStreamName's keep-or-create rule.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using ZENTERIXLocalTaf;
using Xunit;

namespace LansaRia.Tests
{
    public class DataCenterTests
    {
        [Fact]
        public void logMsgWritesCallerLineAndMovesBigFileToBack()
        {
            TestApp.start();
            // init() has already logged, so the file appears; waitFor is used because writes may
            // land after logMsg returns.
            Assert.True(TestApp.waitFor(() => File.Exists(TestApp.logFile)));
            // A file one byte over 5242880, the size the .back assertion checks, so the next
            // logMsg must move it aside first.
            File.WriteAllText(TestApp.logFile, new string('x', 5242881));

            string marker = Guid.NewGuid().ToString("N");
            DataCenter.logMsg("marker {0}", marker);

            Assert.True(TestApp.waitFor(() => TestApp.readLog().Contains(marker)));
            Assert.True(new FileInfo(TestApp.logFile + ".back").Length > 5242880);
            string line = TestApp.readLog();
            // Each line carries the caller's file, line and member, then the message.
            Assert.Matches("DataCenterTests\\.cs\\(\\d+\\) :" + nameof(logMsgWritesCallerLineAndMovesBigFileToBack) + "  ==>>> marker " + marker, line);
        }

        [Fact]
        public void createPushStreamNameKeepsSetNameAndMakesOneWhenNone()
        {
            DataCenter dataCenter = TestApp.start();
            dataCenter.pushStreamInfo = new StreamInfo() { sStreamName = "room" };

            dataCenter.pushStreamName = "kept";
            dataCenter.createPushStreamName();
            Assert.Equal("kept", dataCenter.pushStreamName);

            dataCenter.pushStreamName = "";
            dataCenter.createPushStreamName();
            Assert.Matches("^room-[0-9a-f]{32}$", dataCenter.pushStreamName);
            // Reset because the DataCenter is shared with the other tests.
            dataCenter.pushStreamName = "";
        }
    }
}
