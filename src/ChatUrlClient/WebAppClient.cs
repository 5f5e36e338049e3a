using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ChatUrlClient {
    /// <summary>
    /// Signs in to the chat web app and makes the URL that opens the chat with that sign-in.
    /// </summary>
    public class WebAppClient {
        private readonly string _baseAddress;
        private readonly string _account;
        private readonly string _pwd;

        public WebAppClient(string baseAddress, string account, string pwd) {
            _baseAddress = baseAddress.TrimEnd('/');
            _account = account;
            _pwd = pwd;
        }

        /// <summary>
        /// Throws HttpRequestException when the sign-in is refused.
        /// </summary>
        public async Task<string> CreateChatUrlAsync() {
            using (var http = new HttpClient()) {
                var response = await http.PostAsJsonAsync(_baseAddress + "/api/login", new { account = _account, password = _pwd });
                response.EnsureSuccessStatusCode();
                var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
                return _baseAddress + "/chat?token=" + Uri.EscapeDataString(answer.GetProperty("token").GetString());
            }
        }
    }
}
