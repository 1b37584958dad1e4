using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Telvora.Softphone.DAL
{
    /// <summary>
    /// Calls of the Telvora server's HTTP API, answered in JSON.
    /// </summary>
    public class HttpClientHelper
    {
        private readonly HttpClient _client;

        public HttpClientHelper(string baseAddress)
        {
            _client = new HttpClient { BaseAddress = new Uri(baseAddress) };
        }

        /// <summary>
        /// An endpoint free for the extension, or "" when none is.
        /// </summary>
        public Task<string> GetFreeEndpoint(string extId)
        {
            return _client.GetFromJsonAsync<string>($"endpoint?ext={extId}");
        }

        public Task<TelvoraServerParam> GetNumberingPlan()
        {
            return _client.GetFromJsonAsync<TelvoraServerParam>("numberingplan");
        }

        public Task<LiveExtState> GetCurrentExtState(string extId, string epId)
        {
            return _client.GetFromJsonAsync<LiveExtState>($"extstate?ext={extId}&ep={epId}");
        }
    }
}
