// One phone per run. Arguments: extension, password, SIP port. TELVORA_SERVER, TELVORA_API and
// TELVORA_STUN override the stand-ins' addresses on this machine.
using System;
using Telvora.Softphone.CONFIGS;
using Telvora.Softphone.DAL;
using Telvora.Softphone.LOGGING;
using Telvora.Softphone.SIP;

// The ?? only replaces an unset variable; a variable set to an empty string is used as it is.
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;
void Print(string what, object value = null) => Console.WriteLine($"{what}: {value}");

Logger logger = new Logger(Level.Release);
logger.LogEntry += (sender, e) => Print($"[{e.Level}] {sender}", e.Message);
// args[0] to args[2] must all be given or the indexing throws, and a port that is not a number
// makes int.Parse throw.
TelvoraSoftphone phone = new TelvoraSoftphone(
    new LiveConfig { ExtId = args[0], ExtPassword = args[1] },
    new ServerConfig { TelvoraServer = Setting("TELVORA_SERVER", "127.0.0.2"), DefaultSipPort = int.Parse(args[2]), StunServer = Setting("TELVORA_STUN", "127.0.0.1:3478") },
    new ClientConfig { RefreshInterval = 5 },
    new HttpClientHelper(Setting("TELVORA_API", "http://127.0.0.1:8075/")),
    logger);
// Handlers are attached before Start, so anything Start raises reaches them.
phone.StatusMessage += (sender, msg) => Print("Status", msg);
phone.Registered += registered => Print("Registered", registered);
phone.Login += (login, name) => Print("Login", $"{login} {name}");
phone.RemotePartyIdReceived += (number, name) => Print("Caller", $"{number} {name}");
phone.CallIncoming += (sender, req) => Print("Incoming call");
phone.CallIncomingCanceled += req => Print("Incoming call canceled");
phone.ReadyState += reason => Print("ReadyState", reason);
phone.CallWaiting += on => Print("CallWaiting", on);
phone.DialLock += on => Print("DialLock", on);
phone.Forward += fwd => Print("Forward", fwd);
phone.MailboxMessages += messages => Print("MailboxMessages", messages);
await phone.Start();
Print("Commands", "dial N, answer, reject, hangup, cancel, hold, quit");
// The loop ends on quit, or at end of input when ReadLine gives null.
while (Console.ReadLine() is string line && line != "quit")
{
    // Only the first space splits, so "dial 12 34" passes "12 34" on as the number.
    string[] words = line.Split(' ', 2);
    // Any other first word is ignored.
    switch (words[0])
    {
        // A bare "dial" passes an empty string.
        case "dial": await phone.DtmfDial(words.Length > 1 ? words[1] : ""); break;
        case "answer": phone.AnswerCall(); break;
        case "reject": phone.RejectCall(); break;
        case "hangup": phone.EndCall(); break;
        case "cancel": phone.CancelCall(); break;
        case "hold": await phone.ToggleHold(); break;
    }
}
await phone.Stop(true);
phone.Dispose();
