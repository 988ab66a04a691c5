/*
 * STAND-IN SHOP: a small console program that serves the shop's /bridge calls on 127.0.0.1, so the
 * program's job loop can run without the real shop. It checks the device key, refuses a key that
 * another computer used within the last minute, hands out each queued job once, holds /next for a
 * while when there is none, records every /result (queueing a "retry" again after retry_in
 * seconds), answers /menu from a list of category names and always refuses /licence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelreVan.Shop
{
    public class Shop
    {
        public int HoldMs = 3000;
        public int RetryIn = 5;
        public readonly List<string[]> Results = new List<string[]>();   // id, status, message

        private readonly HttpListener _http = new HttpListener();
        private readonly string _key;
        private readonly List<string> _menu;
        private readonly List<Tuple<DateTime, Dictionary<string, object>>> _queue = new List<Tuple<DateTime, Dictionary<string, object>>>();
        private readonly Dictionary<string, Dictionary<string, object>> _handedOut = new Dictionary<string, Dictionary<string, object>>();
        private string _lastName;
        private DateTime _lastSeen;

        public Shop(int port, string key, List<string> menu)
        {
            _key = key;
            _menu = menu;
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        // Usage: Shop.exe PORT KEY JOBS.json MENU.json [HOLD-SECONDS]
        public static void Main(string[] args)
        {
            var json = new JavaScriptSerializer();
            var shop = new Shop(int.Parse(args[0]), args[1], json.Deserialize<List<string>>(File.ReadAllText(args[3])));
            if (args.Length > 4) shop.HoldMs = int.Parse(args[4]) * 1000;
            foreach (var job in json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(args[2]))) shop.Add(job);
            shop.Start();
            Console.WriteLine("Shop on http://127.0.0.1:" + args[0] + " - Enter ends it.");
            Console.ReadLine();
            shop.Stop();
        }

        public void Add(Dictionary<string, object> job)
        {
            lock (_queue) _queue.Add(Tuple.Create(DateTime.UtcNow, job));
        }

        public void Start()
        {
            _http.Start();
            new Thread(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _http.GetContext(); } catch (Exception) { return; }
                    Task.Run(() => Serve(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { _http.Close(); }

        private void Serve(HttpListenerContext ctx)
        {
            var json = new JavaScriptSerializer();
            int code = 200;
            var answer = new Dictionary<string, object>();
            try
            {
                string name = ctx.Request.Headers["X-Device-Name"] ?? "";
                Dictionary<string, object> body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? new Dictionary<string, object>();
                if (ctx.Request.Headers["X-Device-Key"] != _key) { code = 401; answer["message"] = "Unknown device key."; }
                else if (InUse(name)) { code = 409; answer["message"] = "This device key is in use on another computer."; }
                else switch (ctx.Request.Url.AbsolutePath)
                {
                    case "/bridge/next": answer["job"] = Next(out bool held); answer["held"] = held; break;
                    case "/bridge/result": answer = Result(body); break;
                    case "/bridge/menu": answer["categories"] = _menu.Select(n => new Dictionary<string, object> { ["name"] = n }).ToList(); break;
                    case "/bridge/licence": code = 404; answer["message"] = "No signed licence for this shop."; break;
                    default: code = 404; answer["message"] = "Not found."; break;
                }
            }
            catch (Exception ex) { code = 500; answer["message"] = ex.Message; }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        // A second computer name within a minute of the last call is refused; the first keeps the key.
        private bool InUse(string name)
        {
            lock (_queue)
            {
                if (_lastName != null && _lastName != name && DateTime.UtcNow - _lastSeen < TimeSpan.FromMinutes(1)) return true;
                _lastName = name;
                _lastSeen = DateTime.UtcNow;
                return false;
            }
        }

        // The first job that is due, handed out once; with none, the request is held until one is due or HoldMs ends.
        private Dictionary<string, object> Next(out bool held)
        {
            var until = DateTime.UtcNow.AddMilliseconds(HoldMs);
            held = false;
            while (true)
            {
                lock (_queue)
                {
                    var due = _queue.FirstOrDefault(q => q.Item1 <= DateTime.UtcNow);
                    if (due != null)
                    {
                        _queue.Remove(due);
                        _handedOut[Convert.ToString(due.Item2["id"])] = due.Item2;
                        return due.Item2;
                    }
                }
                if (DateTime.UtcNow >= until) { held = true; return null; }
                Thread.Sleep(100);
            }
        }

        private Dictionary<string, object> Result(Dictionary<string, object> body)
        {
            string id = Convert.ToString(body["id"]), status = Convert.ToString(body["status"]);
            Console.WriteLine("Result " + id + ": " + status + " - " + body["message"]);
            Dictionary<string, object> job;
            lock (_queue)
            {
                lock (Results) Results.Add(new[] { id, status, Convert.ToString(body["message"]) });
                if (status == "retry" && _handedOut.TryGetValue(id, out job))
                {
                    _queue.Add(Tuple.Create(DateTime.UtcNow.AddSeconds(RetryIn), job));
                    return new Dictionary<string, object> { ["status"] = "queued", ["retry_in"] = RetryIn };
                }
            }
            return new Dictionary<string, object> { ["status"] = status };
        }
    }
}
