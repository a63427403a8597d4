/*
 * Sends JSON requests to a server over HTTP and turns each reply into a dictionary. Login stores
 * the returned token and username on the instance, and every later request carries that token as a
 * Bearer header. LastId and Codes read the newest sequence number and the items that arrived after
 * a given number. Failures surface as exceptions from Send. Login turns them into readable text
 * through ErrorText, while LastId and Codes pass them on to their caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Kodolvaso
{
    // A szerver API – a hívások a bejelentkezett felhasználó tokenjével mennek.
    internal class Api
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public string Base;
        public string Token;
        public string Username;

        /// <summary>
        /// One client per instance with a 20-second timeout. A timed-out request fails with
        /// TaskCanceledException, which ErrorText reports as the server not responding.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Trailing slashes are removed so that paths starting with '/' join without a double
        /// slash, even when the address was typed ending in '/'.
        /// </summary>
        public Api(string server) { Base = server.TrimEnd('/'); }

        private async Task<Dictionary<string, object>> Send(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, Base + path);
            if (Token != null) request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            if (body != null)
                request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");

            var response = await http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            Dictionary<string, object> data;
            // An empty or unparseable body becomes an empty dictionary, so the status checks below
            // still run and the error text falls back to the HTTP code.
            try { data = Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
            catch { data = new Dictionary<string, object>(); }

            // A 401 on any path except login becomes UnauthorizedException, so callers can tell an
            // expired session apart. A rejected login goes through the generic branch and carries
            // the server's "error" text instead.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && path != "/api/login")
                throw new UnauthorizedException();
            if (!response.IsSuccessStatusCode)
                throw new Exception(data.ContainsKey("error") ? Convert.ToString(data["error"]) : "A szerver hibát adott: HTTP " + (int)response.StatusCode);
            return data;
        }

        // Belépés – null a siker (Token/Username beállítva), egyébként a hibaüzenet.
        public async Task<string> Login(string username, string password)
        {
            try
            {
                var res = await Send(HttpMethod.Post, "/api/login", new Dictionary<string, string>
                {
                    { "username", username },
                    { "password", password }
                });
                // If the reply has no "token" key, the indexer throws and the catch returns that
                // exception's message.
                Token = Convert.ToString(res["token"]);
                Username = Convert.ToString(res["username"]);
                return null;
            }
            catch (Exception e) { return ErrorText(e); }
        }

        // A szerveren lévő legutóbbi elem sorszáma.
        public async Task<long> LastId()
        {
            var status = await Send(HttpMethod.Get, "/api/status", null);
            return Convert.ToInt64(status["lastId"]);
        }

        // Ami a sorszám után beérkezett.
        public async Task<Tuple<long, List<CodeItem>>> Codes(long since)
        {
            var data = await Send(HttpMethod.Get, "/api/codes?since=" + since, null);
            var items = new List<CodeItem>();
            // A missing "items" key throws. A null or non-list value yields no items, and entries
            // that are not objects are skipped.
            var arr = data["items"] as IList ?? new ArrayList();
            foreach (var o in arr)
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                // Missing text fields become empty strings, but "id" is required and m["id"]
                // throws when it is absent.
                Func<string, string> get = k => m.ContainsKey(k) ? Convert.ToString(m[k]) : string.Empty;
                items.Add(new CodeItem
                {
                    Id = Convert.ToInt64(m["id"]), Code = get("code"),
                    NodeId = get("nodeId"), User = get("user"), Ts = get("ts")
                });
            }
            // The server's lastId is returned with the items so the caller can pass it as the next
            // since value.
            return Tuple.Create(Convert.ToInt64(data["lastId"]), items);
        }

        public static string ErrorText(Exception e)
        {
            // Unwraps AggregateException and inner exceptions down to the innermost one, but stops
            // at UnauthorizedException. For example, an HttpRequestException wrapping a
            // SocketException ends at the SocketException.
            while (e is AggregateException || (e.InnerException != null && !(e is UnauthorizedException)))
                e = e.InnerException;
            if (e is TaskCanceledException) return "A szerver nem válaszol (időtúllépés).";
            if (e is System.Net.WebException || e is System.Net.Sockets.SocketException || e is HttpRequestException)
                return "A szerver nem érhető el: nincs internet, vagy rossz a cím.";
            return e.Message;
        }
    }
}
