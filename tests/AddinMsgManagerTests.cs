/*
 * Tests drive the process-wide AddinMsgManager through a real named pipe and real add-in
 * processes. Each test's constructor points the manager's two callbacks at one blocking queue,
 * starts the server and subscribes the "Echo" add-in; Dispose stops it again. Tests then take
 * events from that queue in order and compare them with the lines the add-in processes print.
 * Register starts the signed add-in and waits for both its registration reply and the host's
 * ClientLogin event, so later steps begin from a registered connection.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using Evritra.Voice.AddinMessage;
using Evritra.Voice.Utilities.Addin;
using Xunit;

namespace Evritra.Voice.Addin.Tests
{
    public class AddinMsgManagerTests : IDisposable
    {
        /// <summary>
        /// Callbacks fire on the manager's threads; this queue lets the test thread wait for them
        /// in arrival order as plain strings.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private readonly AddinMsgManager _manager = AddinMsgManager.Instance;

        public AddinMsgManagerTests()
        {
            // The handlers are set again for each test because the manager is a singleton shared
            // by every test in the run.
            _manager.NotifyEvent = (notify, addinName, objPara, nPara) => _events.Add(notify + " " + addinName);
            _manager.MessageEvent = (addinName, data, serialNum) => _events.Add("Message " + addinName + " " + data.Command + " " + serialNum);
            _manager.Initial();
            // The trailing space means the event carried no add-in name.
            Assert.Equal("ServerStart ", NextEvent());
            // Only subscribed names may register; the Rejections test shows an unsubscribed name
            // being refused.
            _manager.SubscribeAddin(new AddinManifest { Name = "Echo", SupportPipe = "true" });
        }

        public void Dispose()
        {
            _manager.Uninitial();
        }

        private string NextEvent()
        {
            // The 20-second timeout turns a missing event into a failed assertion instead of a
            // hung run.
            Assert.True(_events.TryTake(out string evt, 20000), "no event came");
            return evt;
        }

        /// <summary>
        /// Starts the trusted test add-in and waits for its registration.
        /// </summary>
        private ClientProcess Register()
        {
            var client = new ClientProcess(TestSupport.TrustedClient, "Echo");
            // The whole printed line is compared, so any change to the registration reply text
            // shows up here.
            Assert.Equal("1 1 {\"Result\":true,\"ErrorMsg\":\"Addin: Echo Register succeed.\"}", client.NextLine());
            Assert.Equal("ClientLogin Echo", NextEvent());
            return client;
        }

        /// <summary>
        /// Sends one message from this test process; returns the reply, or null, and
        /// checks that the host then closed the pipe and logged the connection out.
        /// </summary>
        private string SendFromThisProcess(string message)
        {
            using (var pipe = new NamedPipeClientStream(".", AddinClient.PipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                // Serial 7 is used so the check below can tell that the reply belongs to this
                // frame.
                AddinClient.WriteFrame(pipe, 7, 0, message);
                string reply = null;
                // A false result means the host closed the pipe without replying, so the reply
                // stays null.
                if (AddinClient.ReadFrame(pipe, out ushort serialNum, out byte kind, out string text))
                {
                    Assert.Equal(7, serialNum);
                    Assert.Equal(1, kind);
                    reply = text;
                }
                // A second read must find the stream ended, which proves the host disconnected
                // after its reply.
                Assert.False(AddinClient.ReadFrame(pipe, out serialNum, out kind, out text), "the host kept the pipe open");
                // The name is empty because this connection never registered.
                Assert.Equal("ClientLogout ", NextEvent());
                return reply;
            }
        }

        [Fact]
        public void Uninitial_LogsOutRegisteredAddins_ThenStopsTheServer()
        {
            using (Register())
            {
                _manager.Uninitial();
                Assert.Equal("ClientLogout Echo", NextEvent());
                Assert.Equal("ServerStop ", NextEvent());
            }
        }

        [Fact]
        public void RegisteredAddin_MessagesReachTheHost()
        {
            using (var client = Register())
            {
                Assert.True(_manager.IsAddinRegistered("Echo"));
                client.Send("{\"Msg\":\"Note\",\"Command\":\"Hello\"}");
                // The trailing 2 is the serial number that reached MessageEvent for this message.
                Assert.Equal("Message Echo Hello 2", NextEvent());
            }
        }

        [Fact]
        public void SendMessage_RepliesReachTheirOwnCallbacks_UnknownNameFails()
        {
            using (Register())
            {
                var replies = new BlockingCollection<string>();
                Assert.True(_manager.SendMessage("first", "Echo", reply => replies.Add("1:" + reply)));
                Assert.True(_manager.SendMessage("second", "Echo", reply => replies.Add("2:" + reply)));
                Assert.True(replies.TryTake(out string one, 20000));
                Assert.True(replies.TryTake(out string two, 20000));
                // Each callback tags its own reply, so a reply delivered to the wrong callback
                // fails this comparison.
                Assert.Equal(new[] { "1:echo first", "2:echo second" }, new[] { one, two });
                // A name with no live connection makes SendMessage return false.
                Assert.False(_manager.SendMessage("first", "Nobody"));
            }
        }

        [Fact]
        public void AddinClosingItsPipe_LogsOut()
        {
            using (var client = Register())
            {
                client.Close();
                Assert.Equal("ClientLogout Echo", NextEvent());
                Assert.False(_manager.IsAddinRegistered("Echo"));
                Assert.False(_manager.SendMessage("hello", "Echo"));
            }
        }

        [Fact]
        public void SecondRegistration_ReplacesTheFirst()
        {
            using (var first = Register())
            using (var second = new ClientProcess(TestSupport.TrustedClient, "Echo"))
            {
                Assert.Contains("\"Result\":true", second.NextLine());
                // The first add-in prints "closed" once the host drops its connection for the
                // newer one.
                Assert.Equal("closed", first.NextLine());
                Assert.Equal("ClientLogout Echo", NextEvent());
                // The logout of the old connection comes before the login of the new one.
                Assert.Equal("ClientLogin Echo", NextEvent());
                Assert.True(_manager.SendMessage("hello", "Echo"));
                Assert.Equal("0 1 hello", second.NextLine());

                // A disconnect of an older context under the name, arriving late, keeps the new one
                AddinMsgServer.Instance.ReleaseClientContext(new AddinMsgContext(new NamedPipeServerStream("Stale" + Guid.NewGuid())) { Name = "Echo" });
                // The late release still raises ClientLogout, yet the next send shows the new
                // connection is kept.
                Assert.Equal("ClientLogout Echo", NextEvent());
                Assert.True(_manager.SendMessage("again", "Echo"));
                Assert.Equal("0 2 again", second.NextLine());
            }
        }

        [Fact]
        public void Rejections_ReplyWithTheReason_ThenDisconnect()
        {
            Assert.Contains("No addinName found", SendFromThisProcess("{\"Msg\":\"Connect\",\"Command\":\"Connect_Register\",\"Content\":\"{}\"}"));
            Assert.Contains("Unsubscribe addin Other", SendFromThisProcess(AddinClient.RegisterMessage("Other")));
            using (var unsigned = new ClientProcess(TestSupport.CopyClient(), "Echo"))
            {
                // The copy is unsigned, so the host refuses it as untrusted even though its name
                // is subscribed.
                Assert.Contains("Untrusted addin Echo", unsigned.NextLine());
                Assert.Equal("closed", unsigned.NextLine());
                Assert.Equal("ClientLogout ", NextEvent());
            }
            // An unregistered connection that sends an ordinary message gets no reply before the
            // host closes the pipe.
            Assert.Null(SendFromThisProcess("{\"Msg\":\"Note\",\"Command\":\"Hello\"}"));
            Assert.False(_manager.IsAddinRegistered("Echo"));
        }
    }
}
