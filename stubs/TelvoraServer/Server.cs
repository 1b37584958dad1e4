// Stand-in for the Telvora server, which can't be had here: SIP registrar and relay, service codes and
// HTTP API. Settings and data come from telvora.json, read again on each request.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.SIP;
using static SIPSorcery.SIP.SIPMethodsEnum;
using static SIPSorcery.SIP.SIPResponseStatusCodesEnum;

namespace Telvora.Softphone.TelvoraServer
{
    public static class Server
    {
        private static string _dataFile;
        private static readonly SIPTransport _transport = new SIPTransport();
        /// <summary>
        /// The Contact of each registered endpoint, the extension each endpoint was handed out to,
        /// and the endpoint each logged-in extension is on.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SIPURI> _bindings = new();
        private static readonly ConcurrentDictionary<string, string> _handedOut = new(), _loggedIn = new();

        /// <summary>
        /// Runs until stopped; the one argument, when given, is the data file.
        /// </summary>
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "telvora.json"));
            Console.WriteLine("Telvora server stand-in running.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string dataFile)
        {
            _dataFile = dataFile;
            JsonNode data = Data();
            foreach (JsonNode port in data["SipPorts"].AsArray())
            {
                _transport.AddSIPChannel(new SIPUDPChannel(IPAddress.Parse((string)data["SipAddress"]), (int)port));
            }
            _transport.SIPTransportRequestReceived += OnRequest;
            _transport.SIPTransportResponseReceived += OnResponse;
            HttpListener http = new HttpListener();
            http.Prefixes.Add((string)data["ApiPrefix"]);
            http.Start();
            _ = Serve(http);
        }

        private static JsonNode Data()
        {
            return JsonNode.Parse(File.ReadAllText(_dataFile));
        }

        private static string LoggedInOn(string ep)
        {
            return _loggedIn.FirstOrDefault(e => e.Value == ep).Key ?? "";
        }

        #region API
        /// <summary>
        /// /endpoint?ext= gives the first endpoint of the pool neither registered nor handed out to
        /// another extension ("" when none), /numberingplan the np, and /extstate?ext=&amp;ep= the
        /// extension's fields, with Login true when it is logged in on ep.
        /// </summary>
        private static async Task Serve(HttpListener http)
        {
            while (true)
            {
                HttpListenerContext ctx = await http.GetContextAsync();
                try
                {
                    JsonNode data = Data();
                    string ext = ctx.Request.QueryString["ext"];
                    JsonNode reply = ctx.Request.Url.AbsolutePath switch
                    {
                        "/endpoint" => data["Pool"].AsArray().Select(ep => (string)ep)
                            .FirstOrDefault(ep => !_bindings.ContainsKey(ep) && _handedOut.GetOrAdd(ep, ext) == ext) ?? "",
                        "/numberingplan" => new JsonObject { ["np"] = data["np"].DeepClone() },
                        _ => data["Extensions"][ext].DeepClone(),
                    };
                    if (reply is JsonObject state && state.Remove("Password"))
                    {
                        state["Login"] = _loggedIn.TryGetValue(ext, out string on) && on == ctx.Request.QueryString["ep"];
                    }
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()));
                }
                catch (Exception)
                {
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }
        #endregion API

        #region SIP
        private static Task OnRequest(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest req)
        {
            JsonNode data = Data();
            string user = req.URI.UnescapedUser ?? "", from = req.Header.From.FromURI.User, login = (string)data["np"]["Login"];

            if (req.Method == REGISTER)
            {
                bool known = data["Pool"].AsArray().Any(ep => (string)ep == from);
                if (known && req.Header.Expires == 0)
                {
                    _bindings.TryRemove(from, out _);
                }
                else if (known)
                {
                    _bindings[from] = req.Header.Contact[0].ContactURI;
                }
                return Respond(req, known ? Ok : NotFound);
            }

            if (req.Method == INVITE && user.StartsWith(login) && user.EndsWith("#"))
            {
                // {Login}{ext}*{pwd}!# logs ext in on the calling endpoint, {Login}{pwd}# logs out the
                // extension logged in there; both are declined once done.
                string code = user[login.Length..^1];
                bool logsIn = code.EndsWith("!");
                string[] extPwd = code.TrimEnd('!').Split('*');
                string ext = logsIn ? extPwd[0] : LoggedInOn(from);
                bool ok = (string)data["Extensions"][ext]?["Password"] == extPwd[^1];
                if (ok && logsIn)
                {
                    _loggedIn[ext] = from;
                }
                else if (ok)
                {
                    _loggedIn.TryRemove(ext, out _);
                }
                return Respond(req, ok ? Decline : Forbidden);
            }

            if (req.Method is INVITE or CANCEL or ACK
                && _loggedIn.TryGetValue(user, out string calleeEp) && _bindings.TryGetValue(calleeEp, out SIPURI contact))
            {
                if (req.Method == INVITE)
                {
                    Respond(req, Trying);
                    string caller = LoggedInOn(from);
                    req.Header.UnknownHeaders.Add($"Remote-Party-ID: \"{data["Extensions"][caller]?["Name"]}\" <sip:{caller}@{data["SipAddress"]}>");
                }
                // Stateless: the branch is derived from the caller's, so a relayed CANCEL matches its INVITE.
                req.Header.Vias.Insert(0, new SIPViaHeader(_transport.GetSIPChannels()[0].ListeningEndPoint.ToString(), req.Header.Vias[0].Branch + ".1"));
                req.URI = contact;
                return _transport.SendRequestAsync(req);
            }

            return req.Method == ACK ? Task.CompletedTask : Respond(req, NotFound);
        }

        /// <summary>
        /// A relayed request's response goes on to the next Via, without this server's.
        /// </summary>
        private static Task OnResponse(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse response)
        {
            response.Header.Vias.RemoveAt(0);
            return response.Header.Vias.Count > 0 ? _transport.SendResponseAsync(response) : Task.CompletedTask;
        }

        private static Task Respond(SIPRequest req, SIPResponseStatusCodesEnum status)
        {
            return _transport.SendResponseAsync(SIPResponse.GetResponse(req, status, null));
        }
        #endregion SIP
    }
}
