/*
 * Runs a SIP softphone session against a Telvora server on top of SIPSorcery. Start obtains an
 * endpoint id and numbering plan over HTTP, then builds the transport manager, registration agent,
 * SIP client and optional STUN client. A successful registration triggers a state refresh, and
 * AssureLogin dials a login code until the server reports the extension logged in. Call state
 * lives in LiveCallStatus and is moved both by SIP client events and by the public call methods,
 * with each change republished as events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.SIP.App;
using SIPSorcery.SIP;
using System.Text.Json;
using Telvora.Softphone.CONFIGS;
using System.Net;
using Serilog.Extensions.Logging;
using Telvora.Softphone.DAL;

namespace Telvora.Softphone.SIP
{
    public class TelvoraSoftphone : IDisposable
    {
        /// <summary>
        /// Periodic poll of the extension state, halted again by Stop.
        /// </summary>
        private System.Threading.Timer _tmrRefresh;
        public LiveConfig LiveConfig { get; private set; }
        public ClientConfig ClientConfig { get; private set; } = new ClientConfig();
        public ServerConfig ServerConfig { get; private set; } = new ServerConfig();
        public TelvoraServerParam TelvoraServerParam { get; private set; } = new TelvoraServerParam();
        public LiveExtState ExtState { get; private set; } = new LiveExtState();

        public Telvora.Softphone.LOGGING.Logger Logger { get; private set; } = new Telvora.Softphone.LOGGING.Logger();

        private SoftphoneSTUNClient _stunClient;
        public SIPTransportManager TransportManager { get; private set; }
        private SIPRegistrationUserAgent _sipRegistrationClient;
        private SipClient SipClient { get; set; }
        public HttpClientHelper HttpClientHelper { get; private set; }
        public string SipServerUri { get; private set; }

        private int SipRegistrationExpiry { get { return ServerConfig.RegisterationExpiry; } }
        /// <summary>
        /// The user name and the password both take the endpoint id that AssureEndpoint fills in
        /// during Start.
        /// </summary>
        private string SipUsername { get { return LiveConfig.EpId; } }
        private string SipPassword { get { return LiveConfig.EpId; } }

        /// <summary>
        /// Milliseconds the registration failure and removal handlers wait before acting, giving a
        /// following successful registration time to clear _flagSetUnregistered.
        /// </summary>
        private int _regDelayCheck = 3000;

        #region EVENTS
        public event Action<object, SIPRequest> CallIncoming;
        public event Action<SIPRequest> CallIncomingCanceled;
        public event Action<string, string> RemotePartyIdReceived;
        public event Action<object, string> StatusMessage;
        public event Action<LiveCallStatus> LiveCallStatusChanged;
        public event Action<bool> CallWaiting;
        public event Action<bool> DialLock;
        public event Action<bool, string> Login;
        public event Action<bool> Registered;
        public event Action<string> Forward;
        public event Action<string> ReadyState;
        public event Action<string> MailboxMessages;
        public event Action<short[]> DataArrived;
        public event Action<byte[], int> RtpArrived;
        #endregion EVENTS

        #region PROPERTIES
        private LiveCallStatus _liveCallStatus;
        /// <summary>
        /// Assigning the current value raises nothing; a new value raises LiveCallStatusChanged,
        /// then StatusMessage with the enum name.
        /// </summary>
        public LiveCallStatus LiveCallStatus
        {
            get { return _liveCallStatus; }
            set
            {
                if (value != _liveCallStatus)
                {
                    _liveCallStatus = value;

                    LiveCallStatusChanged?.Invoke(_liveCallStatus);
                    StatusMessage?.Invoke(this, _liveCallStatus.ToString());
                }
            }
        }

        /// <summary>
        /// Set by the registration success handler and cleared by OnUnregistered. AssureLogin sends
        /// the login code only while it is true.
        /// </summary>
        private bool _registered;


        /// <summary>
        /// _flagAssureLogin stops a second AssureLogin loop, _flagRefreshStatus stops overlapping
        /// refreshes, and _flagSetUnregistered marks a pending registration loss that a later
        /// success cancels.
        /// </summary>
        private bool _flagAssureLogin;
        private bool _flagRefreshStatus;
        private bool _flagSetUnregistered;

        #endregion PROPERTIES

        public TelvoraSoftphone(
                        LiveConfig liveConfig,
                        ServerConfig serverConfig,
                        ClientConfig clientConfig,
                        HttpClientHelper httpClientHelper,
                        Telvora.Softphone.LOGGING.Logger _logger)
        {
            LiveConfig = liveConfig;
            ServerConfig = serverConfig;
            ClientConfig = clientConfig;
            HttpClientHelper = httpClientHelper;

            // For Schema "sip", port 5060 and Protocol "udp" the result has the form
            // sip:SERVER:5060;transport=udp.
            SipServerUri = $"{ServerConfig.Schema}:{ServerConfig.TelvoraServer}:{ServerConfig.DefaultSipPort};transport={ServerConfig.Protocol}";
            Logger = _logger;

            // Routes SIPSorcery's own logging, from Debug upward, into this instance's Logger,
            // where the Logger threshold still filters it.
            SIPSorcery.LogFactory.Set(new SerilogLoggerFactory(new Serilog.LoggerConfiguration()
                                                                    .MinimumLevel.Is(Serilog.Events.LogEventLevel.Debug)
                                                                    .Enrich.FromLogContext()
                                                                    .WriteTo.Sink(Logger)
                                                                    .CreateLogger()));

            // The timer is created disabled, and Start enables it. Exceptions are
            // swallowed because this async lambda has no caller to receive them.
            _tmrRefresh = new System.Threading.Timer(async (obj) =>
            {
                try
                {
                    await RefreshExtStatus();
                }
                catch { }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        ~TelvoraSoftphone()
        {
            Dispose();
        }

        public void Dispose()
        {
            System.Console.WriteLine("inside dispose of zendaphone...");
            // Stop is not awaited here; it runs synchronously only up to its first delay, and the
            // rest continues after the timer is disposed.
            Stop();
            if (_tmrRefresh != null)
            {
                _tmrRefresh.Dispose();
                _tmrRefresh = null;
            }
        }

        public override string ToString()
        {
            return "TelvoraPhone";
        }

        /// <summary>
        /// Throws instead of returning false when no endpoint id can be obtained. The numbering
        /// plan must be loaded before StartInternal, because the login, logout and hold codes are
        /// built from it.
        /// </summary>
        public async Task<bool> Start()
        {
            StatusMessage?.Invoke(this, "Getting free endpoint...");
            if (!await AssureEndpoint())
            {
                throw new Exception("No endpoint available!");
            }

            TelvoraServerParam = await HttpClientHelper.GetNumberingPlan();

            StartInternal();

            if (ClientConfig.RefreshInterval > 0)
            {
                int interval = ClientConfig.RefreshInterval * 1000;
                // First tick after 3 ms, then every RefreshInterval seconds; e.g. 30 gives a 30000
                // ms period.
                _tmrRefresh.Change(3, interval);
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the SIP stack after a two-second pause, leaving the endpoint id, numbering plan
        /// and timer as they are.
        /// </summary>
        private async Task Restart()
        {
            StopInternal();
            await Task.Delay(2000);
            StartInternal();
        }

        /// <summary>
        /// The transport manager comes first because the registration agent is built on its SIP
        /// transport. AssureLogin is not awaited and keeps looping in the background.
        /// </summary>
        private void StartInternal()
        {
            Logger.Add(this, LOGGING.Level.Failure, "--- starting internal...");
            InitTransportManager();
            InitRegistrationClient();
            InitSipClient();
            InitSTUNClient();
            AssureLogin();
        }

        /// <summary>
        /// Tears down the same components in reverse order, without halting the timer or sending a
        /// logout code.
        /// </summary>
        private void StopInternal()
        {
            Logger.Add(this, LOGGING.Level.Failure, "--- stopping internal...");
            if (_stunClient != null)
            {
                _stunClient?.Stop();
                _stunClient = null;
            }

            if (SipClient != null)
            {
                SipClient?.Shutdown();
                SipClient = null;
            }

            if (_sipRegistrationClient != null)
            {
                _sipRegistrationClient?.Stop(true);
                _sipRegistrationClient = null;
            }

            if (TransportManager != null)
            {
                TransportManager?.Stop();
                TransportManager = null;
            }
        }

        /// <summary>
        /// With logout set, the logout code is dialled and given 2.5 seconds before the SIP client
        /// shuts down.
        /// </summary>
        public async Task Stop(bool logout = false)
        {
            _tmrRefresh.Change(Timeout.Infinite, Timeout.Infinite);
            if (_stunClient != null)
            {
                _stunClient?.Stop();
                _stunClient = null;
            }

            if (SipClient != null)
            {
                if (logout)
                {
                    await DoLogout();
                    await Task.Delay(2500);
                }
                SipClient?.Shutdown();
                SipClient = null;
            }

            if (_sipRegistrationClient != null)
            {
                _sipRegistrationClient?.Stop(true);
                await Task.Delay(100);
                _sipRegistrationClient = null;
            }

            if (TransportManager != null)
            {
                TransportManager?.Stop();
                TransportManager = null;
            }
        }

        #region API
        /// <summary>
        /// Loops until ExtState.Login turns true. While registered, it dials the login code and
        /// re-reads the state half a second later; while unregistered, it waits in half-second
        /// steps. Any exception adds a two-second pause.
        /// </summary>
        private async Task AssureLogin()
        {
            if (_flagAssureLogin)
            {
                return;
            }

            _flagAssureLogin = true;

            while (!ExtState.Login)
            {
                try
                {
                    if (_registered)
                    {
                        if (!ExtState.Login)
                        {
                            await DoLogin();
                            await Task.Delay(500);
                            await RefreshExtStatus();
                        }
                    }
                    else
                    {
                        await Task.Delay(500);
                        if (!_registered)
                        {
                            await Task.Delay(500);
                        }
                    }
                }
                catch
                {
                    await Task.Delay(2000);
                }
            }

            _flagAssureLogin = false;
        }

        private async Task DoLogin()
        {
            if (string.IsNullOrEmpty(LiveConfig.EpId))
            {
                return;
            }

            // Login prefix, extension id, a star, extension password and "!#", dialled as an
            // ordinary call.
            string cmd = $"{TelvoraServerParam.np.Login}{LiveConfig.ExtId}*{LiveConfig.ExtPassword}!#";

            if (SipClient != null)
            {
                await SipClient.Call(cmd);
            }
        }
        private async Task DoLogout()
        {
            if (string.IsNullOrEmpty(LiveConfig.EpId))
            {
                return;
            }

            // Login prefix followed directly by the extension password and "#", without the
            // extension id.
            string cmd = TelvoraServerParam.np.Login + LiveConfig.ExtPassword + "#";

            if (SipClient != null)
            {
                await SipClient.Call(cmd);
            }
        }

        /// <summary>
        /// From Idle the digits start a call; in the listed active states they go out as DTMF. Any
        /// other state ignores them.
        /// </summary>
        public async Task DtmfDial(string dialed)
        {
            if (string.IsNullOrEmpty(dialed))
            {
                return;
            }

            if (!ExtState.Login)
            {
                return;
            }

            if (SipClient == null)
            {
                return;
            }
            switch (LiveCallStatus)
            {
                case LiveCallStatus.Idle:
                    await Dial(dialed);
                    break;
                case LiveCallStatus.Dialing:
                case LiveCallStatus.TryDialing:
                case LiveCallStatus.Ringing:
                case LiveCallStatus.Connected:
                case LiveCallStatus.Hold:
                    await SendDtmf(dialed);
                    break;
            }
        }

        private Task SendDtmf(string dtmf)
        {
            return SipClient.SendDtmf(dtmf);
        }

        /// <summary>
        /// A failed state refresh after dialling is only logged, so the call attempt itself still
        /// counts.
        /// </summary>
        private async Task Dial(string dialed)
        {
            if (SipClient == null)
            {
                return;
            }
            await SipClient.Call(dialed);
            await Task.Delay(500);
            try
            {
                await RefreshExtStatus();
            }
            catch (Exception ex)
            {
                Logger.Add(this, LOGGING.Level.Error, "RefreshExtStatus: " + ex.Message);
            }
        }

        /// <summary>
        /// The Idle state here arrives later through the SIP client's CallEnded event, not from
        /// this method.
        /// </summary>
        public void EndCall()
        {
            if (LiveCallStatus != LiveCallStatus.Connected && LiveCallStatus != LiveCallStatus.Hold)
            {
                Logger.Add(this, LOGGING.Level.Failure, $"EndCall: can't end due to wrong state {LiveCallStatus}");
                return;
            }
            SipClient?.Hangup();
        }

        public void CancelCall()
        {
            if (LiveCallStatus != LiveCallStatus.Dialing && LiveCallStatus != LiveCallStatus.TryDialing)
            {
                return;
            }
            SipClient?.Cancel();
            // Cancelling, answering and rejecting set the new state at once instead of waiting for
            // a SIP client event.
            LiveCallStatus = LiveCallStatus.Idle;
        }

        public void AnswerCall()
        {
            if (LiveCallStatus != LiveCallStatus.Ringing)
            {
                return;
            }

            SipClient?.Answer();
            LiveCallStatus = LiveCallStatus.Connected;
        }

        public void RejectCall()
        {
            if (LiveCallStatus != LiveCallStatus.Ringing)
            {
                return;
            }

            SipClient?.Reject();
            LiveCallStatus = LiveCallStatus.Idle;
        }

        /// <summary>
        /// Hold and retrieve are sent as numbering-plan DTMF codes, and the state is switched
        /// locally. From Idle, the retrieve code is dialled as a new call.
        /// </summary>
        public async Task ToggleHold()
        {
            switch (LiveCallStatus)
            {
                case LiveCallStatus.Connected:
                    await SendDtmf(TelvoraServerParam.np.Hold + "#");
                    LiveCallStatus = LiveCallStatus.Hold;
                    break;
                case LiveCallStatus.Hold:
                    await SendDtmf(TelvoraServerParam.np.HRetrieve + "#");
                    LiveCallStatus = LiveCallStatus.Connected;
                    break;
                case LiveCallStatus.Idle:
                    await Dial(TelvoraServerParam.np.HRetrieve + "#");
                    break;
            }
        }
        #endregion API

        private async Task RefreshExtStatus()
        {
            // Exchange sets the flag and returns the old value, so only the first caller proceeds
            // while overlapping ticks or handlers return at once.
            if (Interlocked.Exchange(ref _flagRefreshStatus, true))
            {
                return;
            }

            LiveExtState extStatus = new LiveExtState();
            try
            {
                extStatus = await HttpClientHelper.GetCurrentExtState(LiveConfig.ExtId, LiveConfig.EpId);
                Logger.Add(this, LOGGING.Level.Debug, $"GetCurrentExtState: {extStatus.Login}");

                if (!extStatus.Login)
                {
                    // Started without awaiting; its own flag keeps the login loop single.
                    AssureLogin();
                }

                // Each event fires only for a field that differs from the previous ExtState, so
                // listeners see changes rather than every poll.
                try
                {
                    if (extStatus.Login != ExtState.Login)
                    {
                        Login?.Invoke(extStatus.Login, extStatus.Name);
                    }

                    if (extStatus.NRReason != ExtState.NRReason)
                    {
                        ReadyState?.Invoke(extStatus.NRReason);
                    }

                    if (extStatus.CW != ExtState.CW)
                    {
                        CallWaiting?.Invoke(extStatus.CW);
                    }

                    if (extStatus.DialLock != ExtState.DialLock)
                    {
                        DialLock?.Invoke(extStatus.DialLock);
                    }

                    if (extStatus.Fwd != ExtState.Fwd)
                    {
                        Forward?.Invoke(extStatus.Fwd);
                    }

                    if (extStatus.MbMsg != ExtState.MbMsg)
                    {
                        MailboxMessages?.Invoke(extStatus.MbMsg);
                    }
                }
                catch (Exception x)
                {
                    Logger.Add(this, LOGGING.Level.Error, "RefreshExtStatus: " + x.Message);
                }
                // Replaces the old state even if an event handler threw, so the next poll compares
                // against this reply.
                ExtState = extStatus;
            }
            catch
            {
                // On a failed query extStatus still holds a new LiveExtState, so Login is compared
                // against that object's defaults.
                if (extStatus.Login != ExtState.Login)
                {
                    Login?.Invoke(extStatus.Login, extStatus.Name);
                }
                ExtState.Login = false;
            }

            // Both paths fall through here, so the flag is cleared after success and after
            // failure.
            _flagRefreshStatus = false;
        }
        /// <summary>
        /// An empty reply asks again at once; only an exception ends the loop with false.
        /// </summary>
        private async Task<bool> AssureEndpoint()
        {
            while (string.IsNullOrEmpty(LiveConfig.EpId))
            {
                try
                {
                    this.LiveConfig.EpId = await HttpClientHelper.GetFreeEndpoint(LiveConfig.ExtId);
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the DTMF digit "a" after a 50 ms pause on a pool thread, ignoring any failure.
        /// </summary>
        private Task SendFakeDtmf()
        {
            return Task.Run(async () =>
            {
                await Task.Delay(50);
                try
                {                    
                    await SendDtmf("a");
                }
                catch { }
            });
        }

        private void InitTransportManager()
        {
            Logger.Add(this, LOGGING.Level.Release, "Initializying transport manager...");
            TransportManager = new SIPTransportManager(this, ServerConfig.DefaultSipPort, ServerConfig.ChannelType);
            TransportManager.IncomingCall += (SIPRequest req) =>
            {
                return true;
            };
            // A cancel request is forwarded only while the state is Ringing; in any other state it
            // is dropped.
            TransportManager.CancelRequestReceived += (SIPRequest req) =>
            {
                if (LiveCallStatus == LiveCallStatus.Ringing)
                {
                    CallIncomingCanceled?.Invoke(req);
                }
            };
            TransportManager.RemotePartyIdReceived += (string number, string name) =>
            {
                RemotePartyIdReceived?.Invoke(number, name);
            };
            TransportManager.Start();
        }

        /// <summary>
        /// SIP client events become LiveCallStatus changes, so the property setter raises the
        /// public status events. Audio and RTP data pass straight through.
        /// </summary>
        private void InitSipClient()
        {
            SipClient = new SipClient(this);
            SipClient.CallIncoming += (sender, req) =>
            {
                Logger.Add(this, LOGGING.Level.Failure, $"CallIncoming: {req.Method}");
                // The state turns Ringing before the request is accepted and before CallIncoming
                // is raised, so listeners already see Ringing.
                LiveCallStatus = LiveCallStatus.Ringing;
                SipClient.Accept(req);
                CallIncoming?.Invoke(sender, req);
            };
            SipClient.CallAnswer += (sender) => { LiveCallStatus = LiveCallStatus.Connected; };
            SipClient.CallEnded += (sender) => { LiveCallStatus = LiveCallStatus.Idle; };
            SipClient.CallTrying += (sender) => { LiveCallStatus = LiveCallStatus.TryDialing; };
            SipClient.CallRingback += (sender, ringing) => { LiveCallStatus = (ringing) ? LiveCallStatus.Ringing : LiveCallStatus.Dialing; };
            SipClient.RemotePutOnHold += (sender) => { LiveCallStatus = LiveCallStatus.Hold; };
            SipClient.RemoteTookOffHold += (sender) => { LiveCallStatus = LiveCallStatus.Connected; };
            SipClient.StatusMessage += (sender, msg) => { StatusMessage?.Invoke(sender, msg); };
            SipClient.DataArrived += (short[] data) =>
            {
                DataArrived?.Invoke(data);
            };
            SipClient.RtpPacketReceived += (byte[] data, int length) =>
            {
                RtpArrived?.Invoke(data, length);
            };
        }

        public void OnPcmAudio(short[] pcmData)
        {
            this.SipClient?.OnPcmAudio(pcmData);
        }

        /// <summary>
        /// Handlers are detached before Stop, so events the old agent raises from then on no longer
        /// reach this instance.
        /// </summary>
        private void ClearRegistrationClient()
        {
            if (_sipRegistrationClient == null)
            {
                return;
            }

            _sipRegistrationClient.RegistrationFailed -= _sipRegistrationClient_RegistrationFailed;
            _sipRegistrationClient.RegistrationSuccessful -= _sipRegistrationClient_RegistrationSuccessful;
            _sipRegistrationClient.RegistrationRemoved -= _sipRegistrationClient_RegistrationRemoved;
            _sipRegistrationClient.RegistrationTemporaryFailure -= _sipRegistrationClient_RegistrationTemporaryFailure;
            _sipRegistrationClient.Stop(true);
            _sipRegistrationClient = null;
        }

        private void InitRegistrationClient()
        {
            ClearRegistrationClient();
            _sipRegistrationClient = new SIPRegistrationUserAgent(TransportManager?.SipTransport, SipUsername, SipPassword, SipServerUri, SipRegistrationExpiry);
            _sipRegistrationClient.RegistrationFailed += _sipRegistrationClient_RegistrationFailed;
            _sipRegistrationClient.RegistrationSuccessful += _sipRegistrationClient_RegistrationSuccessful;
            _sipRegistrationClient.RegistrationRemoved += _sipRegistrationClient_RegistrationRemoved;
            _sipRegistrationClient.RegistrationTemporaryFailure += _sipRegistrationClient_RegistrationTemporaryFailure;
            _sipRegistrationClient.Start();
        }

        /// <summary>
        /// Temporary failures are only reported and leave the registration state unchanged.
        /// </summary>
        private async void _sipRegistrationClient_RegistrationTemporaryFailure(SIPURI uri, SIPResponse response, string error)
        {
            try
            {
                string msg = "Registration Temporary Failure!, " + response?.ShortDescription + ", arg3:" + error;
                Logger.Add(this, LOGGING.Level.Failure, msg);
                StatusMessage?.Invoke(this, msg);
            }
            catch { }
        }

        private async void _sipRegistrationClient_RegistrationRemoved(SIPURI uri, SIPResponse response)
        {
            try
            {                
                // If a success arrives within _regDelayCheck and clears the flag, nothing is
                // reported. With the default 3000 ms, a removal followed by a success two seconds
                // later stays silent.
                _flagSetUnregistered = true;
                await Task.Delay(_regDelayCheck);
                if (!_flagSetUnregistered)
                {
                    return;
                }

                string msg = "Registration Removed!, " + response.ShortDescription;
                Logger.Add(this, LOGGING.Level.Error, msg);
                StatusMessage?.Invoke(this, msg);

                OnUnregistered();
            }
            catch { }
        }

        private async void _sipRegistrationClient_RegistrationFailed(SIPURI uri, SIPResponse response, string error)
        {
            try
            {
                // Uses the same delayed check as removal; a response of null still yields a
                // message, because the description is read with ?.
                _flagSetUnregistered = true;
                await Task.Delay(_regDelayCheck);
                if (!_flagSetUnregistered)
                {
                    return;
                }

                string msg = "Registration Failed!, " + response?.ShortDescription + ", arg3:" + error;
                Logger.Add(this, LOGGING.Level.Error, msg);
                StatusMessage?.Invoke(this, msg);

                OnUnregistered();
            }
            catch { }
        }

        /// <summary>
        /// Login is always marked false, but Registered(false) fires only on a true-to-false
        /// change.
        /// </summary>
        private void OnUnregistered()
        {
            ExtState.Login = false;
            if (_registered)
            {
                _registered = false;
                Registered?.Invoke(_registered);
            }
        }

        private async void _sipRegistrationClient_RegistrationSuccessful(SIPURI uri, SIPResponse response)
        {
            try
            {
                // Clearing the flag first makes any waiting failure or removal handler stand down.
                _flagSetUnregistered = false;
                string msg = "Registration Succeeded, " + response.ShortDescription;
                Logger.Add(this, LOGGING.Level.Debug, msg);
                StatusMessage?.Invoke(this, msg);

                _registered = true;

                await RefreshExtStatus();

                await Task.Delay(500);
                // Unlike OnUnregistered, this raises Registered on every success, re-registrations
                // included.
                Registered?.Invoke(_registered);
            }
            catch { }
        }

        private void InitSTUNClient()
        {
            // The STUN client runs only when a STUN server is configured; each detected public
            // address is stored in LiveConfig as text.
            if (!string.IsNullOrEmpty(ServerConfig.StunServer))
            {
                _stunClient = new SoftphoneSTUNClient(this);
                _stunClient.PublicIPAddressDetected += (IPAddress ip) =>
                {
                    LiveConfig.PublicIPAddress = ip.ToString();
                };
                _stunClient.Run();
            }
        }

        /// <summary>
        /// Returns found true only for a header named Remote-Party-ID in any letter case, parsing
        /// its value like a From header. For example, a user part of 1001:x yields number 1001, and
        /// the display name becomes name.
        /// </summary>
        public static (bool found, string number, string name) GetRemotePartyId(string headerLine)
        {
            (string key, string value) = ParseHeader(headerLine);
            bool found = false;
            string name = null;
            string number = null;
            if (key?.ToLower() == "remote-party-id")
            {
                found = true;
                var header = SIPFromHeader.ParseFromHeader(value);

                name = header.FromName;
                number = header.FromURI.UnescapedUser;
                if (!string.IsNullOrEmpty(number))
                {
                    number = number.Split(':')[0];
                }
            }
            return (found, number, name);
        }

        /// <summary>
        /// Splits at the first colon and trims both parts. A line without a colon yields two nulls,
        /// which GetRemotePartyId treats as not found.
        /// </summary>
        private static (string key, string value) ParseHeader(string headerLine)
        {
            string key = null;
            string value = null;

            headerLine = headerLine.Trim();
            int separatorIndex = headerLine.IndexOf(':');
            if (separatorIndex > -1)
            {
                key = headerLine.Substring(0, separatorIndex).Trim();
                value = headerLine.Substring(separatorIndex + 1).Trim();
            }

            return (key, value);
        }
    }
}
