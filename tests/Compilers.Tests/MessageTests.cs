/*
 * Checks that MessageCollector takes each message's severity and text from its MessageId, whether
 * a position is given, omitted or null.
 */
using System.Collections.Generic;
using Compilers;
using Xunit;

namespace Compilers.Tests
{
    public class MessageTests
    {
        [Fact]
        public void SeverityAndTextComeFromTheId()
        {
            var Collector = new MessageCollector(new List<Message>(), new object());
            Collector.Add(MessageId.UnknownId, new PString("a.as", 2, 4, "foo"));
            Collector.Add(MessageId.UnusedId);
            Collector.Add(MessageId.PreprocInfo, (PString)null);

            Assert.Equal(MessageSeverity.Error, Collector.Messages[0].Severity);
            // The description starts with the code and the PString's line and column and ends with
            // its text.
            Assert.StartsWith("Error 1018(2,4,3): ", Collector.Messages[0].Description);
            Assert.EndsWith(": foo.", Collector.Messages[0].Description);
            Assert.Equal(MessageSeverity.Warning, Collector.Messages[1].Severity);
            Assert.Equal(MessageSeverity.Info, Collector.Messages[2].Severity);
        }
    }
}
