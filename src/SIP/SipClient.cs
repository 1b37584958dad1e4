/*
 * Runs a single SIP call over the phone's transport: Call, or an incoming INVITE seen in
 * OnRequest, opens a fresh RTP socket through NewCall, and End disposes it and raises CallEnded.
 * _invite holds the call, _outgoing its direction and _rtpRemote marks it answered, and Answer,
 * Reject, Hangup and Cancel check these to pick which SIP message to send. OnResponse follows this
 * side's INVITE to its 2xx or its failure, while OnRequest handles the far side's re-INVITE, BYE
 * and CANCEL. Audio leaves through OnPcmAudio and SendDtmf, both via SendRtp, and arrives through
 * ReceiveRtp, which decodes PCMU payloads for DataArrived.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SIPSorcery.SIP;
using static SIPSorcery.SIP.SIPMethodsEnum;
using static SIPSorcery.SIP.SIPResponseStatusCodesEnum;

namespace Telvora.Softphone.SIP
{
    /// <summary>
    /// One call at a time through the server, with PCMU audio and RFC 4733 tones in RTP.
    /// </summary>
    public class SipClient
    {
        private readonly TelvoraSoftphone _phone;
        private readonly SIPTransport _transport;
        /// <summary>
        /// The call's INVITE, sent or received (then with this side's To tag); null when idle. RTP
        /// goes to _rtpRemote, set only while the call is answered.
        /// </summary>
        private SIPRequest _invite;
        /// <summary>
        /// True after Call and false for an incoming INVITE; End does not reset it, so while idle
        /// it still gives the last call's direction.
        /// </summary>
        private bool _outgoing;
        /// <summary>
        /// Target of in-dialog requests: the Contact of the incoming INVITE, or of the 2xx that
        /// answers this side's INVITE.
        /// </summary>
        private SIPURI _remoteContact;
        /// <summary>
        /// One socket per call, bound by NewCall on a free port; Sdp advertises that port.
        /// </summary>
        private UdpClient _rtp;
        private IPEndPoint _rtpRemote;
        /// <summary>
        /// Sequence number and timestamp are never reset, so they carry on across calls; the ushort
        /// wraps from 65535 to 0.
        /// </summary>
        private ushort _rtpSeq;
        private uint _rtpTimestamp;

        #region EVENTS
        public event Action<object, SIPRequest> CallIncoming;
        public event Action<object> CallAnswer;
        public event Action<object> CallEnded;
        public event Action<object> CallTrying;
        public event Action<object, bool> CallRingback;
        public event Action<object> RemotePutOnHold;
        public event Action<object> RemoteTookOffHold;
        public event Action<object, string> StatusMessage;
        /// <summary>
        /// Decoded samples of each PCMU packet, one sample per payload byte.
        /// </summary>
        public event Action<short[]> DataArrived;
        /// <summary>
        /// Every received packet, raw, whatever its payload type, tone packets included.
        /// </summary>
        public event Action<byte[], int> RtpPacketReceived;
        #endregion EVENTS

        /// <summary>
        /// SipTransport is null until SIPTransportManager.Start has run, and subscribing to a null
        /// transport throws.
        /// </summary>
        public SipClient(TelvoraSoftphone phone)
        {
            _phone = phone;
            _transport = phone.TransportManager.SipTransport;
            _transport.SIPTransportRequestReceived += OnRequest;
            _transport.SIPTransportResponseReceived += OnResponse;
        }

        /// <summary>
        /// The first channel; SIPTransportManager adds only one, UDP on the local address that
        /// routes to the server.
        /// </summary>
        private IPEndPoint Local { get { return _transport.GetSIPChannels()[0].ListeningEndPoint; } }

        /// <summary>
        /// The Contact and SDP address: the public one once STUN has found it.
        /// </summary>
        private string Address { get { return string.IsNullOrEmpty(_phone.LiveConfig.PublicIPAddress) ? Local.Address.ToString() : _phone.LiveConfig.PublicIPAddress; } }

        #region CALL
        /// <summary>
        /// Sends the INVITE and returns; its responses raise the events.
        /// </summary>
        public Task Call(string dst)
        {
            // Drops any earlier call's state and socket first, so the SDP below names the new RTP
            // port.
            NewCall(true);
            // The dialled number is escaped into the To user. The request URI keeps the server
            // URI's parameters and the To URI has none; From gets a fresh tag, while To has none
            // until the answer supplies one.
            SIPURI server = SIPURI.ParseSIPURI(_phone.SipServerUri), to = new SIPURI(Uri.EscapeDataString(dst), server.Host, "");
            _invite = Request(INVITE, new SIPURI(to.User, server.Host, server.ParamsAndHeaders), 1,
                new SIPFromHeader(null, new SIPURI(_phone.LiveConfig.EpId, server.Host, ""), CallProperties.CreateNewTag()), new SIPToHeader(null, to, null), null);
            (_invite.Header.ContentType, _invite.Body) = ("application/sdp", Sdp());
            return _transport.SendRequestAsync(_invite);
        }

        /// <summary>
        /// Sends 180 to the INVITE, whose To already holds the tag added on receipt, so the later
        /// 200 or 486 carries the same tag.
        /// </summary>
        public void Accept(SIPRequest req)
        {
            Respond(req, Ringing, null);
        }

        public void Answer()
        {
            if (_invite != null && !_outgoing)
            {
                // The offer in the INVITE gives the far RTP address; setting _rtpRemote also marks
                // the call answered, which SendRtp and Reject check.
                SetRemoteMedia(_invite.Body);
                Respond(_invite, Ok, Sdp());
            }
        }

        /// <summary>
        /// 486 to an incoming call; an outgoing one not yet answered is cancelled.
        /// </summary>
        public void Reject()
        {
            // An outgoing call stays unanswered until its 2xx sets _rtpRemote; with no call at
            // all, Cancel does nothing.
            if (_outgoing && _rtpRemote == null)
            {
                Cancel();
            }
            else if (_invite != null && !_outgoing)
            {
                Respond(_invite, BusyHere, null);
                End();
            }
        }

        public void Hangup()
        {
            if (_invite != null)
            {
                // The CSeq is one past the INVITE's; for an incoming call InDialog swaps From and
                // To.
                _transport.SendRequestAsync(InDialog(BYE, _invite.Header.CSeq + 1));
                End();
            }
        }

        public void Cancel()
        {
            if (_invite != null)
            {
                SIPHeader h = _invite.Header;
                // The CANCEL repeats the INVITE's request URI, CSeq number, From, To and top Via
                // with its branch; Request keeps the Call-ID because _invite is still set.
                _transport.SendRequestAsync(Request(CANCEL, _invite.URI, h.CSeq, h.From, h.To, h.Vias[0]));
                End();
            }
        }

        /// <summary>
        /// Hangup clears _invite, so a Reject after it does nothing; when no call was answered,
        /// Reject cancels or refuses whatever call is pending.
        /// </summary>
        public void Shutdown()
        {
            if (_rtpRemote != null)
            {
                Hangup();
            }
            Reject();
        }
        #endregion CALL

        #region MEDIA
        /// <summary>
        /// Each of 0-9, *, #, A-D as an RFC 4733 event: three packets, then the end packet three times.
        /// </summary>
        public async Task SendDtmf(string dtmf)
        {
            // Case is folded first, so "a" becomes event 12. Characters outside the set are
            // skipped, and the index is the event code 0-15 that the SDP's fmtp line offers.
            foreach (int ev in dtmf.ToUpperInvariant().Select(c => "0123456789*#ABCD".IndexOf(c)).Where(ev => ev >= 0))
            {
                for (int i = 1; i <= 6; i++)
                {
                    // All six packets share one timestamp, with durations 160, 320, 480, 480, 480,
                    // 480 (480 is 60 ms at 8000 Hz). For "5", packet 2 is 05 0A 01 40: the event,
                    // volume 10 and duration 320. Packets 4-6 add the end bit, which turns 0A into
                    // 8A.
                    int duration = Math.Min(i, 3) * 160;
                    // The marker is set only on the event's first packet.
                    SendRtp(101, new byte[] { (byte)ev, (byte)(i > 3 ? 0x8A : 0x0A), (byte)(duration >> 8), (byte)duration }, i == 1);
                    await Task.Delay(20);
                }
                // Steps past the event's 480 samples, so the next tone or audio starts after it.
                _rtpTimestamp += 480;
            }
        }

        /// <summary>
        /// Each sample becomes one μ-law byte at 8000 Hz, so the timestamp grows by the sample
        /// count: 160 samples are 20 ms.
        /// </summary>
        public void OnPcmAudio(short[] pcmData)
        {
            SendRtp(0, pcmData.Select(MuLawEncode).ToArray(), false);
            _rtpTimestamp += (uint)pcmData.Length;
        }

        private void SendRtp(int payloadType, byte[] payload, bool marker)
        {
            // Nothing is sent before the far address is known, or after End clears it.
            if (_rtpRemote == null)
            {
                return;
            }
            byte[] packet = new byte[12 + payload.Length];
            // RTP version 2 with no padding, extension or CSRC, so the header is 12 bytes.
            packet[0] = 0x80;
            packet[1] = (byte)(payloadType | (marker ? 0x80 : 0));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _rtpSeq++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _rtpTimestamp);
            // The object's hash code serves as SSRC, the same for every call made by this client.
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(8), GetHashCode());
            payload.CopyTo(packet, 12);
            try
            {
                _rtp?.Send(packet, _rtpRemote);
            }
            catch (Exception) { } // the call just ended
        }

        private async Task ReceiveRtp(UdpClient rtp)
        {
            while (true)
            {
                try
                {
                    // Disposing the socket in NewCall or End ends this loop through
                    // ObjectDisposedException.
                    byte[] packet = (await rtp.ReceiveAsync()).Buffer;
                    RtpPacketReceived?.Invoke(packet, packet.Length);
                    // Payload type 0 is PCMU; tone packets (type 101) reach only
                    // RtpPacketReceived. The payload is taken to start at byte 12, which holds
                    // when there are no CSRCs and no extension.
                    if ((packet[1] & 0x7F) == 0)
                    {
                        DataArrived?.Invoke(packet.Skip(12).Select(MuLawDecode).ToArray());
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception) { } // an ICMP error for an earlier send, or a short packet
            }
        }

        private static byte MuLawEncode(short pcm)
        {
            // G.711 μ-law: the magnitude is clipped to 32635 and biased by 0x84. The exponent is
            // the highest set bit among bits 8-14, minus 7 (or 0 if none is set), the mantissa is
            // the four bits below it, and every bit is inverted. 1000 gives 1132 = 0x46C, exponent
            // 3 and mantissa 1, so 0x31 is inverted to 0xCE.
            int sample = Math.Min(Math.Abs((int)pcm), 32635) + 0x84;
            int exponent = 7;
            while (exponent > 0 && (sample & (0x80 << exponent)) == 0)
            {
                exponent--;
            }
            return (byte)~((pcm < 0 ? 0x80 : 0) | (exponent << 4) | ((sample >> (exponent + 3)) & 0x0F));
        }

        private static short MuLawDecode(byte muLaw)
        {
            // Only the low eight bits of the inverted int are read. 0xCE gives exponent 3 and
            // mantissa 1, so ((8 + 132) << 3) - 132 = 988, near the 1000 that was encoded.
            int b = ~muLaw;
            int magnitude = ((((b & 0x0F) << 3) + 0x84) << ((b & 0x70) >> 4)) - 0x84;
            return (short)((b & 0x80) != 0 ? -magnitude : magnitude);
        }

        private string Sdp()
        {
            // Offers PCMU (0) and telephone-event (101) at this call's RTP port; it reads _rtp, so
            // it can only run between NewCall and End.
            return $"v=0\r\no=- 0 0 IN IP4 {Address}\r\ns=-\r\nc=IN IP4 {Address}\r\nt=0 0\r\nm=audio {((IPEndPoint)_rtp.Client.LocalEndPoint).Port} RTP/AVP 0 101\r\n" +
                "a=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-15\r\na=sendrecv\r\n";
        }

        private void SetRemoteMedia(string sdp)
        {
            // Takes the first c= line and, since [\s\S]* is greedy, the last m=audio line after
            // it. An SDP without an IP4 c= line before an m=audio line leaves the groups empty,
            // and IPAddress.Parse then throws.
            Match media = Regex.Match(sdp, @"c=IN IP4 (\S+)[\s\S]*m=audio (\d+)");
            _rtpRemote = new IPEndPoint(IPAddress.Parse(media.Groups[1].Value), int.Parse(media.Groups[2].Value));
        }
        #endregion MEDIA

        #region SIP
        private void NewCall(bool outgoing)
        {
            // Disposing the old socket ends its ReceiveRtp loop.
            _rtp?.Dispose();
            (_invite, _rtpRemote, _outgoing) = (null, null, outgoing);
            // Binds on the SIP channel's address; port 0 lets the system pick a free port.
            _rtp = new UdpClient(new IPEndPoint(Local.Address, 0));
            // Started in the background and not awaited.
            _ = ReceiveRtp(_rtp);
        }

        private void End()
        {
            // _outgoing and _remoteContact keep their values.
            _rtp?.Dispose();
            (_invite, _rtpRemote, _rtp) = (null, null, null);
            CallEnded?.Invoke(this);
        }

        /// <summary>
        /// With no via given, the request opens a new transaction from the local endpoint with a
        /// fresh branch. The Call-ID is the current call's, or a new one when idle.
        /// </summary>
        private SIPRequest Request(SIPMethodsEnum method, SIPURI uri, int cseq, SIPFromHeader from, SIPToHeader to, SIPViaHeader via)
        {
            return new SIPRequest(method, uri)
            {
                Header = new SIPHeader
                {
                    Vias = { via ?? new SIPViaHeader(Local.ToString(), CallProperties.CreateBranchId()) },
                    From = from,
                    To = to,
                    CallId = _invite?.Header.CallId ?? CallProperties.CreateNewCallId(),
                    CSeq = cseq,
                    CSeqMethod = method,
                    Contact = { Contact() }
                }
            };
        }

        private SIPContactHeader Contact()
        {
            // The user part is the endpoint id, and the host is the public or local address with
            // the local SIP port.
            return new SIPContactHeader(null, new SIPURI(_phone.LiveConfig.EpId, $"{Address}:{Local.Port}", ""));
        }

        /// <summary>
        /// A request in the answered call, to the far side's Contact.
        /// </summary>
        private SIPRequest InDialog(SIPMethodsEnum method, int cseq)
        {
            // An outgoing call uses the INVITE's own From and To, whose To gets the far tag from
            // the 2xx. An incoming call swaps them, so this side's From carries the tag added on
            // receipt.
            SIPHeader h = _invite.Header;
            return _outgoing ? Request(method, _remoteContact, cseq, h.From, h.To, null)
                : Request(method, _remoteContact, cseq, new SIPFromHeader(null, h.To.ToURI, h.To.ToTag), new SIPToHeader(null, h.From.FromURI, h.From.FromTag), null);
        }

        private void Respond(SIPRequest req, SIPResponseStatusCodesEnum status, string sdp)
        {
            SIPResponse response = SIPResponse.GetResponse(req, status, null);
            // Contact and the SDP body go only on answers that carry an SDP.
            if (sdp != null)
            {
                (response.Header.Contact, response.Header.ContentType, response.Body) = ([Contact()], "application/sdp", sdp);
            }
            // The send is not awaited, so a failure is not seen here.
            _transport.SendResponseAsync(response);
        }

        private Task OnRequest(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest req)
        {
            // Ties a request to the current call by Call-ID alone.
            bool inCall = req.Header.CallId == _invite?.Header.CallId;
            switch (req.Method)
            {
                // With the same Call-ID, the new offer replaces _rtpRemote, and the answer repeats
                // this side's SDP unchanged.
                case INVITE when inCall:
                    // A re-INVITE: sendonly or inactive puts the call on hold, sendrecv takes it off.
                    SetRemoteMedia(req.Body);
                    Respond(req, Ok, Sdp());
                    (Regex.IsMatch(req.Body, "a=(sendonly|inactive)") ? RemotePutOnHold : RemoteTookOffHold)?.Invoke(this);
                    break;
                case INVITE:
                    // An INVITE with another Call-ID starts a new call and replaces the state
                    // held. The To tag is made here, so every response built from this request
                    // (180, 200, 486, 487) carries it.
                    NewCall(false);
                    req.Header.To.ToTag = CallProperties.CreateNewTag();
                    (_invite, _remoteContact) = (req, req.Header.Contact[0].ContactURI);
                    CallIncoming?.Invoke(this, req);
                    break;
                // A BYE counts at any point in the call, but a CANCEL only while unanswered. Both
                // get 200, a CANCEL also ends the INVITE with 487, and other requests are ignored.
                case BYE when inCall:
                case CANCEL when inCall && _rtpRemote == null:
                    Respond(req, Ok, null);
                    if (req.Method == CANCEL)
                    {
                        Respond(_invite, RequestTerminated, null);
                    }
                    End();
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Responses to this side's INVITE until it is answered.
        /// </summary>
        private Task OnResponse(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse response)
        {
            SIPHeader h = _invite?.Header;
            // Only responses to this side's own INVITE before it is answered get through; once
            // _rtpRemote is set, retransmitted 2xx are dropped.
            if (!_outgoing || _rtpRemote != null || response.Header.CallId != h?.CallId || response.Header.CSeqMethod != INVITE)
            {
                return Task.CompletedTask;
            }

            int code = response.StatusCode;
            if (code == 100)
            {
                CallTrying?.Invoke(this);
            }
            else if (code < 200)
            {
                // Other provisional codes, such as 183, raise ringback with false.
                CallRingback?.Invoke(this, code == 180);
            }
            else if (code < 300)
            {
                (h.To, _remoteContact) = (response.Header.To, response.Header.Contact[0].ContactURI);
                // h.To now holds the far tag and _remoteContact the answer's Contact, so this ACK
                // is a new transaction to that Contact with the INVITE's CSeq.
                _transport.SendRequestAsync(InDialog(ACK, h.CSeq));
                // Once the answer's SDP sets the RTP target, SendRtp starts sending and later
                // responses are ignored.
                SetRemoteMedia(response.Body);
                CallAnswer?.Invoke(this);
            }
            else
            {
                // The ACK to a failure stays in the INVITE's transaction: the same URI, CSeq, From
                // and top Via, with the response's tagged To.
                _transport.SendRequestAsync(Request(ACK, _invite.URI, h.CSeq, h.From, response.Header.To, h.Vias[0]));
                StatusMessage?.Invoke(this, response.ShortDescription);
                End();
            }
            return Task.CompletedTask;
        }
        #endregion SIP
    }
}
