// Stand-in for the SIPSorcery package, which the package registry here does not serve: SIP messages,
// with only the members this project calls, read from and written as RFC 3261 text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// SIPSorcery's enum also has methods such as OPTIONS, INFO and NOTIFY; here any other method
    /// name fails TryParse and is parsed as UNKNOWN.
    /// </summary>
    public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL }

    /// <summary>
    /// SIPSorcery names far more codes, 183 among them; here such a code stays a bare numeric enum
    /// value, with its reason phrase taken from the message.
    /// </summary>
    public enum SIPResponseStatusCodesEnum { Trying = 100, Ringing = 180, Ok = 200, Forbidden = 403, NotFound = 404, BusyHere = 486, RequestTerminated = 487, Decline = 603 }

    public static class CallProperties
    {
        public static string CreateNewCallId() => Guid.NewGuid().ToString("N");
        public static string CreateNewTag() => CreateNewCallId()[..10];
        public static string CreateBranchId() => "z9hG4bK" + CreateNewCallId();
    }

    /// <summary>
    /// sip:user@host:port;params, with User kept escaped and Host holding the port.
    /// </summary>
    public class SIPURI(string user, string host, string paramsAndHeaders)
    {
        public string User = user, Host = host, ParamsAndHeaders = paramsAndHeaders;
        public string UnescapedUser => User == null ? null : Uri.UnescapeDataString(User);

        public static SIPURI ParseSIPURI(string uri)
        {
            string s = uri.Trim()[(uri.Trim().IndexOf(':') + 1)..];
            int at = s.LastIndexOf('@'), semi = s.IndexOf(';', at + 1);
            return new SIPURI(at < 0 ? null : s[..at], semi < 0 ? s[(at + 1)..] : s[(at + 1)..semi], semi < 0 ? "" : s[semi..]);
        }

        public override string ToString() => "sip:" + (User == null ? "" : User + "@") + Host + ParamsAndHeaders;
    }

    /// <summary>
    /// "Name" &lt;uri&gt;;tag=x, or a bare URI: the form of From, To and Contact values.
    /// </summary>
    internal static class UserField
    {
        internal static T Parse<T>(string value, Func<string, SIPURI, string, T> create)
        {
            int lt = value.IndexOf('<'), gt = value.IndexOf('>');
            string name = lt < 0 ? "" : value[..lt].Trim().Trim('"');
            Match tag = Regex.Match(value[(gt + 1)..], ";tag=([^;]+)");
            return create(name == "" ? null : name, SIPURI.ParseSIPURI(lt < 0 ? value.Split(';')[0] : value[(lt + 1)..gt]), tag.Success ? tag.Groups[1].Value : null);
        }

        internal static string Write(string name, SIPURI uri, string tag) => (name == null ? "" : $"\"{name}\" ") + $"<{uri}>" + (tag == null ? "" : ";tag=" + tag);
    }

    public class SIPFromHeader(string fromName, SIPURI fromURI, string fromTag)
    {
        public string FromName = fromName, FromTag = fromTag;
        public SIPURI FromURI = fromURI;

        public static SIPFromHeader ParseFromHeader(string fromHeader) => UserField.Parse(fromHeader, (name, uri, tag) => new SIPFromHeader(name, uri, tag));

        public override string ToString() => UserField.Write(FromName, FromURI, FromTag);
    }

    public class SIPToHeader(string toName, SIPURI toURI, string toTag)
    {
        public string ToName = toName, ToTag = toTag;
        public SIPURI ToURI = toURI;

        public static SIPToHeader ParseToHeader(string toHeader) => UserField.Parse(toHeader, (name, uri, tag) => new SIPToHeader(name, uri, tag));

        public override string ToString() => UserField.Write(ToName, ToURI, ToTag);
    }

    public class SIPContactHeader(string contactName, SIPURI contactURI)
    {
        public SIPURI ContactURI = contactURI;

        public override string ToString() => UserField.Write(contactName, ContactURI, null);
    }

    public class SIPViaHeader(string contactAddress, string branch)
    {
        public string ContactAddress = contactAddress, Branch = branch;

        /// <summary>
        /// Always writes UDP; SIPSorcery's Via keeps its own transport and writes that.
        /// </summary>
        public override string ToString() => $"SIP/2.0/UDP {ContactAddress};branch={Branch}";
    }

    public class SIPHeader
    {
        public List<SIPViaHeader> Vias = new List<SIPViaHeader>();
        public SIPFromHeader From;
        public SIPToHeader To;
        public string CallId, ContentType;
        public int CSeq, Expires = -1;
        public SIPMethodsEnum CSeqMethod;
        public List<SIPContactHeader> Contact = new List<SIPContactHeader>();
        /// <summary>
        /// Whole lines of headers with no member here.
        /// </summary>
        public List<string> UnknownHeaders = new List<string>();

        public SIPHeader(IEnumerable<string> lines = null)
        {
            foreach (string line in lines ?? [])
            {
                string value = line[(line.IndexOf(':') + 1)..].Trim();
                switch (line[..line.IndexOf(':')].Trim().ToLowerInvariant())
                {
                    case "via": Vias.Add(new SIPViaHeader(value.Split(' ', 2)[1].Split(';')[0].Trim(), Regex.Match(value, "branch=([^;\\s]+)").Groups[1].Value)); break;
                    case "from": From = SIPFromHeader.ParseFromHeader(value); break;
                    case "to": To = SIPToHeader.ParseToHeader(value); break;
                    case "call-id": CallId = value; break;
                    case "cseq": CSeq = int.Parse(value.Split(' ')[0]); Enum.TryParse(value.Split(' ')[^1], out CSeqMethod); break;
                    case "contact": Contact.Add(UserField.Parse(value, (name, uri, tag) => new SIPContactHeader(name, uri))); break;
                    case "expires": Expires = int.Parse(value); break;
                    case "content-length": break;
                    default: UnknownHeaders.Add(line); break;
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Vias.ForEach(via => sb.Append($"Via: {via}\r\n"));
            sb.Append($"From: {From}\r\nTo: {To}\r\nCall-ID: {CallId}\r\nCSeq: {CSeq} {CSeqMethod}\r\n");
            Contact.ForEach(contact => sb.Append($"Contact: {contact}\r\n"));
            sb.Append((Expires < 0 ? "" : $"Expires: {Expires}\r\n") + (ContentType == null ? "" : $"Content-Type: {ContentType}\r\n"));
            UnknownHeaders.ForEach(line => sb.Append(line + "\r\n"));
            return sb.ToString();
        }
    }

    public class SIPRequest(SIPMethodsEnum method, SIPURI uri)
    {
        public SIPMethodsEnum Method = method;
        public SIPURI URI = uri;
        public SIPHeader Header = new SIPHeader();
        public string Body;

        public override string ToString() => SIPMessage.Write($"{Method} {URI} SIP/2.0", Header, Body);
    }

    public class SIPResponse
    {
        public SIPResponseStatusCodesEnum Status;
        public string ReasonPhrase, Body;
        public SIPHeader Header = new SIPHeader();
        public int StatusCode => (int)Status;
        public string ShortDescription => $"{StatusCode} {ReasonPhrase}";

        public static SIPResponse GetResponse(SIPRequest sipRequest, SIPResponseStatusCodesEnum responseCode, string reasonPhrase)
        {
            SIPHeader h = sipRequest.Header;
            return new SIPResponse
            {
                Status = responseCode,
                ReasonPhrase = reasonPhrase ?? responseCode.ToString(),
                Header = new SIPHeader { Vias = new List<SIPViaHeader>(h.Vias), From = h.From, To = h.To, CallId = h.CallId, CSeq = h.CSeq, CSeqMethod = h.CSeqMethod }
            };
        }

        public override string ToString() => SIPMessage.Write($"SIP/2.0 {StatusCode} {ReasonPhrase}", Header, Body);
    }

    internal static class SIPMessage
    {
        internal static string Write(string firstLine, SIPHeader header, string body) =>
            $"{firstLine}\r\n{header}Content-Length: {Encoding.UTF8.GetByteCount(body ?? "")}\r\n\r\n{body}";

        internal static object Parse(string text)
        {
            string[] lines = text[..text.IndexOf("\r\n\r\n")].Split("\r\n"), first = lines[0].Split(' ', 3);
            SIPHeader header = new SIPHeader(lines.Skip(1));
            string body = text[(text.IndexOf("\r\n\r\n") + 4)..];
            if (first[0] == "SIP/2.0")
            {
                return new SIPResponse { Status = (SIPResponseStatusCodesEnum)int.Parse(first[1]), ReasonPhrase = first[2], Header = header, Body = body };
            }
            Enum.TryParse(first[0], out SIPMethodsEnum method);
            return new SIPRequest(method, SIPURI.ParseSIPURI(first[1])) { Header = header, Body = body };
        }
    }
}
