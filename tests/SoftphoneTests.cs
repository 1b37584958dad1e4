using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Serilog.Events;
using Serilog.Parsing;
using SIPSorcery.SIP;
using Telvora.Softphone.CONFIGS;
using Telvora.Softphone.DAL;
using Telvora.Softphone.LOGGING;
using Telvora.Softphone.SIP;
using Xunit;
using static Telvora.Softphone.SIP.LiveCallStatus;

namespace Telvora.Softphone.Tests
{
    /// <summary>
    /// The server stand-in on a copy of its data file, and coturn's STUN server.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// A temporary copy, so that a test can rewrite the data without touching the file beside
        /// the binaries.
        /// </summary>
        public readonly string DataFile = Path.GetTempFileName();
        private readonly Process _stun = Process.Start("turnserver", "--stun-only -L 127.0.0.1 -p 3478 --no-cli --no-stdout-log --log-file /dev/null");

        public ServerFixture()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "telvora.json"), DataFile, true);
            // The server takes its ports and API prefix from the copy, so the copy must be in
            // place before Start.
            TelvoraServer.Server.Start(DataFile);
        }

        public void Dispose() => _stun.Kill();
    }

    public class SoftphoneTests(ServerFixture server) : IClassFixture<ServerFixture>, IAsyncLifetime
    {
        /// <summary>
        /// Base address of the server's HTTP API; StartWithoutApiThrows swaps it for port 1, where
        /// nothing answers.
        /// </summary>
        private const string Api = "http://127.0.0.1:8075/";
        /// <summary>
        /// Every phone made by Phone, so that DisposeAsync can stop it even when its test failed.
        /// </summary>
        private readonly List<TelvoraSoftphone> _phones = new();
        /// <summary>
        /// What the phones raised, as "ext event value".
        /// </summary>
        private readonly ConcurrentQueue<string> _log = new();

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            // Phones are stopped one after another, in the order they were made.
            foreach (TelvoraSoftphone phone in _phones)
            {
                await phone.Stop();
            }
        }

        /// <summary>
        /// A second phone in the same test passes 5062, and UnansweredCallsEnd later binds that
        /// port itself once b's transport is stopped.
        /// </summary>
        private TelvoraSoftphone Phone(string ext, string pwd, int port = 5060, string api = Api, Logger logger = null)
        {
            TelvoraSoftphone phone = new(new LiveConfig { ExtId = ext, ExtPassword = pwd }, new ServerConfig { TelvoraServer = "127.0.0.2", DefaultSipPort = port },
                new ClientConfig { RefreshInterval = 1 }, new HttpClientHelper(api), logger ?? new Logger());
            void Log(string text) => _log.Enqueue($"{ext} {text}");
            // Only the text before the first comma is kept, so entries such as "2001 Ringing"
            // match whatever the message carries after it.
            phone.StatusMessage += (sender, msg) => Log(msg.Split(',')[0]);
            phone.Registered += registered => Log($"Registered {registered}");
            phone.Login += (login, name) => Log($"Login {login} {name}");
            phone.RemotePartyIdReceived += (number, name) => Log($"Caller {number} {name}");
            phone.CallIncomingCanceled += req => Log("Canceled");
            phone.ReadyState += value => Log($"ReadyState {value}");
            phone.CallWaiting += value => Log($"CallWaiting {value}");
            phone.DialLock += value => Log($"DialLock {value}");
            phone.Forward += value => Log($"Forward {value}");
            phone.MailboxMessages += value => Log($"MailboxMessages {value}");
            _phones.Add(phone);
            return phone;
        }

        /// <summary>
        /// 2001 (a) and 2002 (b) started and logged in.
        /// </summary>
        private async Task<(TelvoraSoftphone, TelvoraSoftphone)> Start(string stun = null, string publicAddress = null)
        {
            // b uses 5062 so that the two phones don't share a port.
            TelvoraSoftphone a = Phone("2001", "1234"), b = Phone("2002", "5678", 5062);
            (a.ServerConfig.StunServer, a.LiveConfig.PublicIPAddress) = (stun, publicAddress);
            await a.Start();
            await b.Start();
            // Both must be logged in before a call can be relayed, since the server only forwards
            // to extensions it has logged in.
            await Until(() => a.ExtState.Login && b.ExtState.Login);
            return (a, b);
        }

        private static async Task Until(Func<bool> condition)
        {
            // The condition is checked before any delay, so one that already holds returns at
            // once; otherwise there are at most 400 checks, 20 ms apart.
            for (int waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < 8000, "timed out");
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Every entry must be present; order and any other entries don't matter.
        /// </summary>
        private Task Logged(params string[] entries) => Until(() => entries.All(_log.Contains));

        [Fact]
        public void LoggerFiltersByLevelAndMapsSerilogLevels()
        {
            Logger logger = new();
            List<string> entries = new();
            logger.LogEntry += (sender, e) => entries.Add($"{sender} {e.Level} {e.Message}");
            LogEvent Event(LogEventLevel level, string text) => new(DateTimeOffset.Now, level, null, new MessageTemplateParser().Parse(text), []);
            logger.Add("me", Level.Debug, "hidden");
            logger.Add("me", Level.Failure, "shown");
            logger.Emit(Event(LogEventLevel.Warning, "warning"));
            logger.Emit(Event(LogEventLevel.Information, "hidden"));
            // Debug is filtered out at the logger's default level, Failure passes, a Serilog
            // Warning is mapped to Failure under the sender "DLL", and Information is dropped.
            Assert.Equal(["me Failure shown", "DLL Failure warning"], entries);
        }

        [Fact]
        public void GetRemotePartyIdReadsNumberAndName()
        {
            // The number is the user part before the colon, so "2001:5" gives "2001"; the header
            // name is matched in lower case here.
            Assert.Equal((true, "2001", "Desk"), TelvoraSoftphone.GetRemotePartyId("remote-party-id: \"Desk\" <sip:2001:5@host>"));
            Assert.False(TelvoraSoftphone.GetRemotePartyId("Via: SIP/2.0/UDP host").found);
        }

        [Fact]
        public async Task StartWithoutApiThrows()
        {
            // With no API reachable, Start gets no endpoint and throws.
            Exception e = await Assert.ThrowsAsync<Exception>(Phone("2001", "1234", api: "http://127.0.0.1:1/").Start);
            Assert.Equal("No endpoint available!", e.Message);
        }

        [Fact]
        public async Task StartLogsInAndStopLogsOut()
        {
            // At Debug level the stack's own entries, sent as "DLL", reach LogEntry.
            Logger logger = new(Level.Debug);
            bool stackLogged = false;
            logger.LogEntry += (sender, e) => stackLogged |= "DLL".Equals(sender);
            TelvoraSoftphone phone = Phone("2003", "4321", logger: logger);
            await phone.Start();
            await Logged("2003 Login True Carol", "2003 Registered True");
            Assert.True(stackLogged);
            await Task.Delay(1000); // the login loop ends at its next turn; until then it would log in again
            await phone.Stop(logout: true);
            await Logged("2003 Registered False");
            // Asks the API directly, so the logout is confirmed from the server's side and not
            // from the phone's own state.
            Assert.False((await new HttpClientHelper(Api).GetCurrentExtState("2003", phone.LiveConfig.EpId)).Login);
        }

        [Fact]
        public async Task RefusedLoginAndRegistrationAreReported()
        {
            // "stranger" is not in the pool, so the server answers its REGISTER with 404; the
            // wrong password gets 403 from the login code.
            TelvoraSoftphone wrongPassword = Phone("2003", "0000"), stranger = Phone("2004", "", 5062);
            stranger.LiveConfig.EpId = "stranger";
            await wrongPassword.Start();
            await stranger.Start();
            await Task.Delay(2000);
            // The registration failure must not be reported within the first 2 s, only later.
            Assert.DoesNotContain("2004 Registration Failed!", _log);
            await Logged("2004 Registration Failed!", "2003 403 Forbidden");
            Assert.False(wrongPassword.ExtState.Login);
        }

        [Fact]
        public async Task StateChangesRaiseEvents()
        {
            await Start();
            JsonNode data = JsonNode.Parse(File.ReadAllText(server.DataFile));
            JsonNode ext = data["Extensions"]["2001"];
            (ext["NRReason"], ext["CW"], ext["DialLock"], ext["Fwd"], ext["MbMsg"]) = ("Break", true, true, "2002", "3");
            File.WriteAllText(server.DataFile + ".new", data.ToJsonString());
            // Writing a side file and then moving it means the server never reads a half-written
            // file.
            File.Move(server.DataFile + ".new", server.DataFile, true);
            await Logged("2001 ReadyState Break", "2001 CallWaiting True", "2001 DialLock True", "2001 Forward 2002", "2001 MailboxMessages 3");
        }

        [Fact]
        public async Task CallUsesStunAddressAndCarriesTonesAudioAndHold()
        {
            (TelvoraSoftphone a, TelvoraSoftphone b) = await Start("127.0.0.1:3478", "192.0.2.1");
            List<byte[]> tones = new();
            short[] samples = { 0, 1000, -1000, 30000 }, received = null;
            SIPRequest invite = null;
            b.CallIncoming += (sender, req) => invite = req;
            // Keeps RTP packets with payload type 101 whose byte 13 has its top bit set, the end
            // bit of a DTMF event.
            b.RtpArrived += (packet, length) => tones.AddRange(packet[1] == 101 && packet[13] > 127 ? [packet] : []);
            b.DataArrived += data => received = data;
            // The configured public address is replaced by the address the STUN server reports.
            await Until(() => a.LiveConfig.PublicIPAddress == "127.0.0.1");
            await a.DtmfDial("2002");
            await Logged("2001 Ringing", "2002 Ringing", "2002 Caller 2001 Alice");
            // Both the SDP and the Contact must carry the STUN address, not 192.0.2.1.
            Assert.Contains("c=IN IP4 127.0.0.1", invite.Body);
            Assert.StartsWith("127.0.0.1:", invite.Header.Contact[0].ContactURI.Host);
            b.AnswerCall();
            await Until(() => a.LiveCallStatus == Connected);
            await a.DtmfDial("5");
            await a.ToggleHold();
            Assert.Equal(Hold, a.LiveCallStatus);
            await a.ToggleHold();
            Assert.Equal(Connected, a.LiveCallStatus);
            // Byte 12 is the event code, indexed into "0123456789*#"; Distinct keeps first
            // appearances, so a sequence such as 5, *1#, *2# reduces to "5*1#2".
            await Until(() => string.Concat(tones.Select(p => "0123456789*#"[p[12]]).Distinct()) == "5*1#2");
            a.OnPcmAudio(samples);
            await Until(() => received != null);
            // Each sample may differ by a sixteenth of its size plus 8: 30000 allows ±1883, 1000
            // allows ±70, and 0 allows ±8.
            Assert.All(received.Zip(samples), pair => Assert.InRange(pair.First - pair.Second, -Math.Abs(pair.Second) / 16 - 8, Math.Abs(pair.Second) / 16 + 8));

            // The call's INVITE, sent back to a with another SDP, is a re-INVITE in the call.
            foreach ((string direction, LiveCallStatus expected) in new[] { ("sendonly", Hold), ("sendrecv", Connected) })
            {
                (invite.URI, invite.Body) = (invite.Header.Contact[0].ContactURI, $"c=IN IP4 127.0.0.1\r\nm=audio 9 RTP/AVP 0\r\na={direction}");
                // b sends it itself, straight to a's Contact, so it takes no path through the
                // server.
                await b.TransportManager.SipTransport.SendRequestAsync(invite);
                await Until(() => a.LiveCallStatus == expected);
            }
            b.EndCall();
            await Until(() => a.LiveCallStatus == Idle);
            await a.ToggleHold();
            // Toggling hold with no call is expected to end in a 404 NotFound status.
            await Logged("2001 404 NotFound");

            // A call the caller ends.
            await a.DtmfDial("2002");
            await Until(() => b.LiveCallStatus == Ringing);
            b.AnswerCall();
            await Until(() => a.LiveCallStatus == Connected);
            a.EndCall();
            await Until(() => b.LiveCallStatus == Idle);
        }

        [Fact]
        public async Task UnansweredCallsEnd()
        {
            (TelvoraSoftphone a, TelvoraSoftphone b) = await Start();
            await a.DtmfDial("2002");
            await Until(() => b.LiveCallStatus == Ringing);
            b.RejectCall();
            // b's rejection reaches a as 486.
            await Logged("2001 486 BusyHere");
            await Until(() => a.LiveCallStatus == Idle);

            await a.DtmfDial("2002");
            await Until(() => a.LiveCallStatus == Ringing);
            a.RejectCall();
            // a ending its own ringing call cancels it, and b reports the cancel.
            await Logged("2002 Canceled");
            await Until(() => b.LiveCallStatus == Idle);

            // With b's endpoint silent, a's CANCEL is still relayed to it.
            b.TransportManager.Stop();
            using UdpClient silent = new(new IPEndPoint(IPAddress.Loopback, 5062));
            await a.DtmfDial("2002");
            // No answer comes from the silent socket, so a stays in TryDialing.
            Assert.Equal(TryDialing, a.LiveCallStatus);
            a.CancelCall();
            Assert.Equal(Idle, a.LiveCallStatus);
            // Reads datagrams until a CANCEL arrives; each receive has its own 5 s token, and a
            // timeout throws and fails the test.
            while (!Encoding.UTF8.GetString((await silent.ReceiveAsync(new CancellationTokenSource(5000).Token)).Buffer).StartsWith("CANCEL ")) { }
        }
    }
}
