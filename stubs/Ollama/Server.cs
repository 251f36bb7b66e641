// Stand-in for Ollama's HTTP API on 127.0.0.1 (/api/tags, /api/generate): its "model" answers from the prompt it gets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// A small Ollama: GET /api/tags lists the models asked for so far; POST /api/generate (stream false) answers with
    /// the sentence of the system text or [note] that shares most words with the question, told in the first person.
    /// </summary>
    public sealed class Ollama
    {
        readonly HttpListener m_listener = new HttpListener();
        readonly List<string> m_models = new List<string>();
        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/api/generate"; } }
        /// <summary>Each request's prompt and reply, as a line (the command prints them).</summary>
        public Action<string> Log = s => { };
        /// <summary>The prompts and their system texts received, in order (not the empty ones that only load the model).</summary>
        public readonly List<string> Prompts = new List<string>(), Systems = new List<string>();

        /// <summary>Starts listening on 127.0.0.1:port (0 = a free port).</summary>
        public static Ollama Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var o = new Ollama { Port = port };
            o.m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            o.m_listener.Start();
            new Thread(o.Serve) { IsBackground = true, Name = "Ollama" }.Start();
            return o;
        }

        public void Stop() { m_listener.Close(); }

        void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = m_listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            string json;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path == "/api/tags" && ctx.Request.HttpMethod == "GET") json = Tags();
                else if (path == "/api/generate" && ctx.Request.HttpMethod == "POST")
                {
                    string body = new System.IO.StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    json = Generate(body, out status);
                }
                else { status = 404; json = "404 page not found"; }
            }
            catch (JsonException e) { status = 400; json = Json(new Dictionary<string, object> { { "error", e.Message } }); }
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = status == 404 ? "text/plain" : "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        string Tags()
        {
            // Size is zero, modified_at is the time of asking and the digest hashes the name,
            // while Ollama describes each model's files on disk.
            lock (m_models)
                return Json(new Dictionary<string, object> { { "models", m_models.Select(m => new Dictionary<string, object> {
                    { "name", m }, { "model", m }, { "modified_at", DateTime.UtcNow.ToString("o") }, { "size", 0 },
                    { "digest", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(m))).ToLowerInvariant() },
                    { "details", new Dictionary<string, object> { { "format", "gguf" } } } }).ToList() } });
        }

        string Generate(string body, out int status)
        {
            var started = DateTime.UtcNow;
            // Only model, system and prompt are read; stream, options, format and context are
            // ignored and one JSON object comes back, whereas Ollama streams by default and
            // honours those fields.
            JsonElement req = JsonDocument.Parse(body).RootElement;
            string model = Str(req, "model");
            status = 400;
            if (model.Length == 0) return Json(new Dictionary<string, object> { { "error", "model is required" } });
            status = 200;
            // Any model name is accepted and remembered, where Ollama answers 404 for a model it
            // has not pulled.
            lock (m_models) if (!m_models.Contains(model)) m_models.Add(model);
            string system = Str(req, "system"), prompt = Str(req, "prompt");
            // an empty prompt only loads the model
            string reply = prompt.Length == 0 ? "" : Answer(system, prompt);
            if (prompt.Length > 0) lock (Prompts) { Prompts.Add(prompt); Systems.Add(system); }
            Log("[ollama] " + model + " <- \"" + prompt.Replace("\n", " / ") + "\" -> \"" + reply + "\"");
            // The counts below are words of three letters or more, not tokens as Ollama reports,
            // and load_duration is always zero.
            long ns = (DateTime.UtcNow - started).Ticks * 100;
            return Json(new Dictionary<string, object> {
                { "model", model }, { "created_at", DateTime.UtcNow.ToString("o") }, { "response", reply }, { "done", true },
                { "done_reason", prompt.Length == 0 ? "load" : "stop" }, { "total_duration", ns }, { "load_duration", 0 },
                { "prompt_eval_count", Words(system + " " + prompt).Count }, { "eval_count", Words(reply).Count }, { "eval_duration", ns } });
        }

        static readonly HashSet<string> s_stop = new HashSet<string>(("what who whom how why when where which the and are you your yours does did "
            + "have has can could would will this that there here they them with for from about into just tell say said").Split(' '));
        static readonly HashSet<string> s_toMe = new HashSet<string>("to with around near for at of behind from about after before by beside".Split(' '));

        /// <summary>The question is the prompt's last line that is not a [note]; the facts are the notes after it and the sentences
        /// of the system text after "Current situation:". The best-matching note and fact, in the first person.</summary>
        static string Answer(string system, string prompt)
        {
            var lines = prompt.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            int q = lines.FindLastIndex(l => !l.StartsWith("["));
            string question = q >= 0 ? lines[q] : "";
            var notes = lines.Skip(q + 1).Select(l => l.Trim('[', ']')).ToList();
            int colon = question.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0 && colon < 30) question = question.Substring(colon + 2);
            var asked = new HashSet<string>(Words(question).Where(w => !s_stop.Contains(w)));
            int at = system.IndexOf("Current situation:", StringComparison.Ordinal);
            var facts = Sentences(at >= 0 ? system.Substring(at + 18) : system);
            string note = Best(Sentences(string.Join("\n", notes.Select(n => n.TrimEnd('.') + "."))), asked, true);
            string fact = Best(facts, asked, false);
            if (fact == null && note == null) fact = facts.FirstOrDefault() ?? question;
            return FirstPerson(string.Join(" ", new[] { note, fact }.Where(s => s != null && s.Length > 0).Distinct()));
        }

        static string Best(List<string> sentences, HashSet<string> asked, bool any)
        {
            string best = null;
            int top = any ? -1 : 0;
            foreach (string s in sentences)
            {
                int score = Words(s).Distinct().Count(asked.Contains);
                if (score > top) { top = score; best = s; }
            }
            return best;
        }

        static List<string> Sentences(string text)
        {
            // a log line's [tag] and a list's dash are not part of what it says
            return Regex.Split(text, @"(?<=[.!?])\s+|\n").Select(s => Regex.Replace(s, @"^(\[[^\]]*\]\s*|-\s+)+", "").Trim()).Where(s => s.Length > 0).ToList();
        }

        static List<string> Words(string text)
        {
            return Regex.Matches(text.ToLowerInvariant(), "[a-z0-9']+").Select(m => m.Value.Length > 3 && m.Value.EndsWith("s") ? m.Value.TrimEnd('s') : m.Value)
                .Where(w => w.Length >= 3).ToList();
        }

        /// <summary>The facts speak to her ("you see a boar"); she answers as herself ("I see a boar").</summary>
        static string FirstPerson(string text)
        {
            string prev = "";
            return Regex.Replace(text, @"[A-Za-z']+", m =>
            {
                string w = m.Value, lw = w.ToLowerInvariant(), before = prev;
                prev = lw;
                string r = lw == "your" ? "my" : lw == "yours" ? "mine" : lw == "yourself" ? "myself" : lw == "are" && before == "you" ? "am"
                         : lw == "were" && before == "you" ? "was" : lw == "you" ? (s_toMe.Contains(before) ? "me" : "I") : null;
                if (r == null) return w;
                return char.IsUpper(w[0]) && r != "I" ? char.ToUpperInvariant(r[0]) + r.Substring(1) : r;
            });
        }

        static string Str(JsonElement e, string name)
        {
            JsonElement v;
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        }

        static string Json(object o) { return JsonSerializer.Serialize(o, s_json); }
        static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    }
}
