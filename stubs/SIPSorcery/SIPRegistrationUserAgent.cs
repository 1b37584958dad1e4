// Stand-in for the SIPSorcery package, which the package registry here does not serve: a registration
// agent that keeps one contact registered, with no digest and no retransmission.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SIPSorcery.SIP.App
{
    /// <summary>
    /// Registers again at three quarters of the expiry after a success, else after 5 s, the time an
    /// answer is awaited. The password goes unused.
    /// </summary>
    public class SIPRegistrationUserAgent(SIPTransport sipTransport, string username, string password, string server, int expiry)
    {
        private readonly SIPURI _server = SIPURI.ParseSIPURI(server);
        private readonly string _callId = CallProperties.CreateNewCallId(), _tag = CallProperties.CreateNewTag();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private int _cseq;

        public event Action<SIPURI, SIPResponse> RegistrationSuccessful, RegistrationRemoved;
        public event Action<SIPURI, SIPResponse, string> RegistrationFailed, RegistrationTemporaryFailure;

        private SIPURI AOR => new SIPURI(username, _server.Host, "");

        public async void Start()
        {
            while (!_cts.IsCancellationRequested)
            {
                SIPResponse response = await Register(expiry);
                string answer = response?.ReasonPhrase ?? "no answer";
                if (_cts.IsCancellationRequested)
                {
                    return;
                }
                else if (response?.StatusCode / 100 == 2)
                {
                    RegistrationSuccessful?.Invoke(AOR, response);
                }
                else if (response?.StatusCode / 100 == 5)
                {
                    RegistrationTemporaryFailure?.Invoke(AOR, response, answer);
                }
                else
                {
                    RegistrationFailed?.Invoke(AOR, response, answer);
                }
                await Task.WhenAny(Task.Delay(response?.StatusCode / 100 == 2 ? expiry * 750 : 5000, _cts.Token));
            }
        }

        /// <summary>
        /// Sends a REGISTER before its first await; the final answer, or null when none came.
        /// </summary>
        private async Task<SIPResponse> Register(int expires)
        {
            string local = sipTransport.GetSIPChannels()[0].ListeningEndPoint.ToString();
            SIPHeader h = new SIPHeader
            {
                Vias = { new SIPViaHeader(local, CallProperties.CreateBranchId()) },
                From = new SIPFromHeader(null, AOR, _tag),
                To = new SIPToHeader(null, AOR, null),
                CallId = _callId,
                CSeq = ++_cseq,
                CSeqMethod = SIPMethodsEnum.REGISTER,
                Contact = { new SIPContactHeader(null, new SIPURI(username, local, "")) },
                Expires = expires
            };
            TaskCompletionSource<SIPResponse> answer = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            Func<SIPEndPoint, SIPEndPoint, SIPResponse, Task> onResponse = (localSIPEndPoint, remoteEndPoint, response) =>
            {
                if (response.Header.CallId == _callId && response.Header.CSeq == h.CSeq && response.StatusCode >= 200)
                {
                    answer.TrySetResult(response);
                }
                return Task.CompletedTask;
            };
            sipTransport.SIPTransportResponseReceived += onResponse;
            await sipTransport.SendRequestAsync(new SIPRequest(SIPMethodsEnum.REGISTER, _server) { Header = h });
            await Task.WhenAny(answer.Task, Task.Delay(5000));
            sipTransport.SIPTransportResponseReceived -= onResponse;
            return answer.Task.IsCompleted ? answer.Task.Result : null;
        }

        /// <summary>
        /// With sendZeroExpiryRegister the binding is removed, and a 2xx to that raises RegistrationRemoved.
        /// </summary>
        public async void Stop(bool sendZeroExpiryRegister = true)
        {
            _cts.Cancel();
            SIPResponse response = sendZeroExpiryRegister ? await Register(0) : null;
            if (response?.StatusCode / 100 == 2)
            {
                RegistrationRemoved?.Invoke(AOR, response);
            }
        }
    }
}
