/*
 * Each test instance starts a ThingSpeakServer on a free loopback port, points the ThingSpeak
 * client at it through THINGSPEAK_URL and closes it in Dispose. The tests seed channels and
 * TalkBack queues, call the client, and check its return values and what the server recorded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SellaNia.Protocols.ThingSpeak;
using Stubs;
using Xunit;

namespace GadgePiTemplate.Tests
{
    public class ThingSpeakTests : IDisposable
    {
        private readonly ThingSpeakServer _server = new ThingSpeakServer();

        public ThingSpeakTests()
        {
            // Environment variables are process-wide, so each new server's URL replaces the
            // previous one.
            Environment.SetEnvironmentVariable("THINGSPEAK_URL", _server.Url);
        }

        public void Dispose() => _server.Dispose();

        [Fact]
        public void PostFeed_SendsOnlyNonEmptyFieldsEscaped_AndReturnsTheEntryId()
        {
            var entries = _server.AddChannel("WRITEKEY");

            // The server returns the channel's entry count as the id. The empty second argument
            // must leave field2 out, and "a&b=c d" arrives intact only if the client escaped it.
            Assert.Equal(1, ThingSpeak.PostFeed("WRITEKEY", "a&b=c d", "", "0.5"));
            Assert.Equal(2, ThingSpeak.PostFeed("WRITEKEY", field8: "x"));
            // An unknown write key gets id 0 and adds no entry.
            Assert.Equal(0, ThingSpeak.PostFeed("UNKNOWN", "1"));

            Assert.Equal(new Dictionary<string, string> { ["field1"] = "a&b=c d", ["field3"] = "0.5" }, entries[0]);
            Assert.Equal(new Dictionary<string, string> { ["field8"] = "x" }, entries[1]);
            Assert.Equal(2, entries.Count);
        }

        [Fact]
        public void PostFeed_CalledOnABlockedUiThread_Returns()
        {
            _server.AddChannel("WRITEKEY");
            var entryId = 0;
            var uiThread = new Thread(() =>
            {
                // Post drops every callback, so a client waiting on work resumed through this
                // context never finishes. The 10-second Join turns that hang into a failure, and
                // IsBackground lets a stuck thread not hold the process open.
                SynchronizationContext.SetSynchronizationContext(new BlockedUiThreadContext());
                entryId = ThingSpeak.PostFeed("WRITEKEY", "1");
            }) { IsBackground = true };

            uiThread.Start();

            Assert.True(uiThread.Join(TimeSpan.FromSeconds(10)));
            Assert.Equal(1, entryId);
        }

        // Like a UI thread's, this context runs what is posted to it only on its own thread, which is
        // blocked in the call, so nothing posted ever runs.
        private sealed class BlockedUiThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public void PostFeed_ByFieldNumber_PutsOneToEightInThatFieldAndOtherNumbersInField8()
        {
            var entries = _server.AddChannel("WRITEKEY");
            int[] numbers = { 1, 2, 3, 4, 5, 6, 7, 8, 0, 9 };

            foreach (var number in numbers)
            {
                ThingSpeak.PostFeed("WRITEKEY", number, "v" + number);
            }

            for (var i = 0; i < numbers.Length; i++)
            {
                // 1 to 8 map to their own field; 0 and 9 go to field8.
                var field = numbers[i] >= 1 && numbers[i] <= 8 ? numbers[i] : 8;
                Assert.Equal(new Dictionary<string, string> { ["field" + field] = "v" + numbers[i] }, entries[i]);
            }
        }

        [Fact]
        public void RetrieveTalkBackCommand_ReturnsQueuedCommandsOldestFirstThenEmpty()
        {
            _server.AddTalkBack("42", "TALKBACKKEY");
            _server.QueueCommand("42", "0.5");
            _server.QueueCommand("42", "0.75");

            Assert.Equal("0.5", ThingSpeak.RetrieveTalkBackCommand("42", "TALKBACKKEY"));
            Assert.Equal("0.75", ThingSpeak.RetrieveTalkBackCommand("42", "TALKBACKKEY"));
            // Commands come back oldest first, then as an empty body once the queue is empty.
            Assert.Equal("", ThingSpeak.RetrieveTalkBackCommand("42", "TALKBACKKEY"));
        }

        [Fact]
        public void RetrieveTalkBackCommand_WithAWrongKey_Throws()
        {
            _server.AddTalkBack("42", "TALKBACKKEY");
            _server.QueueCommand("42", "0.5");

            // The server answers 401 before dequeuing, so the command stays queued for the right
            // key.
            Assert.ThrowsAny<Exception>(() => ThingSpeak.RetrieveTalkBackCommand("42", "WRONG"));
            Assert.Equal("0.5", ThingSpeak.RetrieveTalkBackCommand("42", "TALKBACKKEY"));
        }
    }
}
