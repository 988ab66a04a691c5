/*
 * The shop's side of the job loop: every call is a JSON POST to the shop address plus /bridge plus
 * the path, carrying the device key and this computer's name in headers, and the answer's JSON
 * object comes back as a dictionary. Refusals and failures come back as the exceptions below,
 * which JobRunner tells apart.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelreVan
{
    public class BridgeClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _base;
        private readonly string _key;

        public BridgeClient(string shopUrl, string deviceKey)
        {
            _base = (shopUrl ?? "").Trim().TrimEnd('/') + "/bridge";
            _key = deviceKey;
        }

        public Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            return Post(path, body, CancellationToken.None);
        }

        private Dictionary<string, object> Post(string path, Dictionary<string, object> body, CancellationToken token)
        {
            var json = new JavaScriptSerializer();
            HttpResponseMessage answer;
            string text;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, _base + path)
                {
                    Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json")
                };
                request.Headers.Add("X-Device-Key", _key);
                request.Headers.Add("X-Device-Name", Environment.MachineName);
                answer = Http.SendAsync(request, token).GetAwaiter().GetResult();
                text = answer.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is OperationCanceledException || ex is UriFormatException || ex is InvalidOperationException)
            {
                // Refused, unreachable, a bad address or a time-out.
                throw new BridgeNetworkException("The shop could not be reached: " + ex.Message, ex);
            }
            Dictionary<string, object> result;
            try { result = json.Deserialize<Dictionary<string, object>>(text); }
            catch (Exception) { result = null; }
            if (result == null) result = new Dictionary<string, object>();
            string message = Slips.S(result, "message");
            int code = (int)answer.StatusCode;
            if (code == 401 || code == 403) throw new NotPairedException("Not paired: check the shop address and device key in Settings.");
            if (code == 409) throw new DeviceInUseException(message != "" ? message : "This device key is in use on another computer.");
            if (code >= 500) throw new BridgeNetworkException("The shop answered " + code + " " + answer.ReasonPhrase + ".", new HttpRequestException(text));
            if (!answer.IsSuccessStatusCode) throw new InvalidOperationException("The shop answered " + code + (message != "" ? ": " + message : "."));
            return result;
        }

        // The next job for these printers, or null; changed tells that the shop held the request before answering.
        public Dictionary<string, object> Next(List<string> printers, CancellationToken token, out bool changed)
        {
            var r = Post("/next", new Dictionary<string, object> { ["printers"] = printers }, token);
            object held;
            changed = r.TryGetValue("held", out held) && held is bool && (bool)held;
            return Slips.Obj(r, "job");
        }

        public Dictionary<string, object> Result(string id, string status, string message)
        {
            return Post("/result", new Dictionary<string, object> { ["id"] = id, ["status"] = status, ["message"] = message });
        }

        // The shop's signed licence text, for Licence.Accept.
        public string Licence()
        {
            return Slips.S(Post("/licence", new Dictionary<string, object>()), "licence");
        }
    }

    public class NotPairedException : Exception
    {
        public NotPairedException(string m) : base(m) { }
    }

    public class DeviceInUseException : Exception
    {
        public DeviceInUseException(string m) : base(m) { }
    }

    public class BridgeNetworkException : Exception
    {
        public BridgeNetworkException(string m, Exception inner) : base(m, inner) { }
    }
}
