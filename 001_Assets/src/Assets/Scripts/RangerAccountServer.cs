/*
 * Runs a loopback-only HTTP login service that registers and verifies named accounts, keeps salted
 * PBKDF2-SHA256 hashes in a JSON file, and issues short-lived single-use tickets. Start opens the
 * listener and launches Listen, which accepts requests and hands each to Handle on a worker task,
 * with at most four running at once. Handle checks the route and body and calls Authenticate,
 * which applies a per-name rate limit, hashes the password, saves new accounts and returns a
 * ticket. ConsumeTicket later redeems that ticket once. The account, ticket and attempt tables are
 * shared across threads and are only touched inside the gate lock, while the slow hashing runs
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NomadGame.Multiplayer
{
    // Local-only custom-login service. Passwords are never stored.
    public sealed class RangerAccountServer : IDisposable
    {
        /// <summary>
        /// Absolute path of the account store; a sibling file with a ".tmp" suffix is used while
        /// rewriting it.
        /// </summary>
        private readonly string path;
        private HttpListener listener;
        private readonly object gate = new object();
        /// <summary>
        /// Keyed case-insensitively, so "Ana" and "ana" resolve to the same account.
        /// </summary>
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the SHA-256 of the ticket string, so the raw ticket is only held by the client
        /// that received it.
        /// </summary>
        private readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>();
        /// <summary>
        /// Per-name timestamps of recent attempts, used as a one-minute sliding window; the table
        /// itself is capped at 1024 names.
        /// </summary>
        private readonly Dictionary<string, Queue<DateTime>> attempts = new Dictionary<string, Queue<DateTime>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Limits concurrent handlers to four; Listen answers 429 at once rather than queueing more
        /// requests.
        /// </summary>
        private readonly SemaphoreSlim workers = new SemaphoreSlim(4);
        /// <summary>
        /// PBKDF2 rounds for new accounts, and the lowest count the constructor accepts from the
        /// store.
        /// </summary>
        private const int Iterations = 600000;

        private sealed class Request { public string name = "", password = ""; }
        /// <summary>
        /// Salt and hash are held as Base64, and the round count is kept per account so a stored
        /// hash is recomputed with its own count.
        /// </summary>
        private sealed class Account { public string name, salt, hash; public int iterations; }
        private sealed class Ticket { public string name; public DateTime expires; }

        /// <summary>
        /// Serialized as the JSON response body; code becomes the HTTP status and is kept out of
        /// the body by JsonIgnore.
        /// </summary>
        public sealed class Reply
        {
            public bool ok;
            public string name, ticket, error;
            [Newtonsoft.Json.JsonIgnore]
            public int code = 200;
        }

        public RangerAccountServer(string path)
        {
            // Creates the store's directory up front, so a later save does not fail on a missing
            // folder; a missing file just means no accounts yet.
            this.path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(this.path));
            if (!File.Exists(this.path)) return;
            List<Account> saved = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(this.path)) ?? new List<Account>();
            foreach (Account a in saved)
            {
                // An unreadable credential store must stop the service, not be
                // silently replaced by an empty one on the next registration.
                if (!ValidName(a.name) || a.iterations < Iterations || a.iterations > 2000000 ||
                    Convert.FromBase64String(a.salt).Length != 24 || Convert.FromBase64String(a.hash).Length != 32)
                    throw new InvalidDataException("Invalid account store; refusing to overwrite it.");
                // Add throws on a duplicate name, including one that differs only in case, so such
                // a store also stops construction.
                accounts.Add(a.name, a);
            }
        }

        /// <summary>
        /// Accepts 2 to 24 ASCII letters, digits, '_', '-' or '.'; for example "ab" passes and "a
        /// b" fails on the space.
        /// </summary>
        public static bool ValidName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length < 2 || name.Length > 24) return false;
            foreach (char c in name)
                if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '_' && c != '-' && c != '.') return false;
            return true;
        }

        /// <summary>
        /// ok stays false, so every failure reply carries only the status and the error text.
        /// </summary>
        private static Reply Fail(int code, string error) => new Reply { code = code, error = error };
        private static byte[] RandomBytes(int count) { byte[] value = new byte[count]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(value); return value; }
        /// <summary>
        /// PBKDF2 with HMAC-SHA256, producing a 32-byte hash that matches the length checked when
        /// the store is loaded.
        /// </summary>
        private static byte[] HashPassword(string password, byte[] salt, int count)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, count, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(32);
        }
        private static string TokenHash(string token) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token))); }

        /// <summary>
        /// ORs the XOR of every byte pair, so the loop always runs the full length and the timing
        /// does not reveal where two equal-length arrays first differ.
        /// </summary>
        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        public Reply Authenticate(string name, string password, bool register)
        {
            // Names are trimmed before validation and lookup, so " ab " is treated as "ab".
            name = name?.Trim();
            if (!ValidName(name)) return Fail(400, "Nume: 2-24 litere, cifre, punct, - sau _.");
            if (password == null || password.Length < 8 || password.Length > 128) return Fail(400, "Parola trebuie sa aiba intre 8 si 128 de caractere.");

            Account existing;
            byte[] salt, hash;
            lock (gate)
            {
                if (!attempts.TryGetValue(name, out Queue<DateTime> tried))
                {
                    // When 1024 names are tracked, names whose attempts are all older than a
                    // minute are dropped; if none can be dropped, the request is refused.
                    if (attempts.Count >= 1024)
                    {
                        var expired = new List<string>();
                        foreach (var item in attempts)
                        {
                            while (item.Value.Count > 0 && item.Value.Peek() < DateTime.UtcNow.AddMinutes(-1)) item.Value.Dequeue();
                            if (item.Value.Count == 0) expired.Add(item.Key);
                        }
                        foreach (string key in expired) attempts.Remove(key);
                        if (attempts.Count >= 1024) return Fail(429, "Prea multe incercari. Incearca peste un minut.");
                    }
                    attempts[name] = tried = new Queue<DateTime>();
                }
                while (tried.Count > 0 && tried.Peek() < DateTime.UtcNow.AddMinutes(-1)) tried.Dequeue();
                // The attempt is recorded before the password is checked, so successful logins
                // also count toward the limit of eight per minute.
                if (tried.Count >= 8) return Fail(429, "Prea multe incercari. Incearca peste un minut.");
                tried.Enqueue(DateTime.UtcNow);
                accounts.TryGetValue(name, out existing);
                if (register && existing != null) return Fail(409, "Numele este deja folosit. Alege Login.");
                if (register && accounts.Count >= 500) return Fail(403, "Inregistrarea este momentan inchisa.");
            }
            // Never let a missing account become a free CPU/memory endpoint.
            salt = register ? RandomBytes(24) : (existing != null ? Convert.FromBase64String(existing.salt) : new byte[24]);
            // Logins reuse the account's stored round count; registrations use Iterations.
            hash = HashPassword(password, salt, existing != null ? existing.iterations : Iterations);
            if (!register && (existing == null || !Equal(hash, Convert.FromBase64String(existing.hash))))
                return Fail(401, "Nume sau parola incorecte.");

            // Hashing ran without the lock, so another request may have registered the same name
            // or filled the 500 slots in between; both checks are repeated here.
            lock (gate)
            {
                if (register)
                {
                    if (accounts.ContainsKey(name)) return Fail(409, "Numele este deja folosit. Alege Login.");
                    if (accounts.Count >= 500) return Fail(403, "Inregistrarea este momentan inchisa.");
                    existing = new Account { name = name, salt = Convert.ToBase64String(salt), hash = Convert.ToBase64String(hash), iterations = Iterations };
                    accounts.Add(name, existing);
                    try
                    {
                        // The whole store is written to a temporary file and then swapped in, so a
                        // failed write leaves the previous file in place. On any exception the new
                        // account is removed from memory, keeping memory in step with disk, and
                        // the exception is rethrown for Handle to turn into a 500.
                        string tmp = path + ".tmp";
                        File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(accounts.Values, Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
                        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                    }
                    catch { accounts.Remove(name); throw; }
                }

                // Drops expired tickets and any earlier ticket for the same account, so each
                // account holds at most one live ticket.
                var expired = new List<string>();
                foreach (var item in tickets) if (item.Value.expires < DateTime.UtcNow || item.Value.name.Equals(existing.name, StringComparison.OrdinalIgnoreCase)) expired.Add(item.Key);
                foreach (string key in expired) tickets.Remove(key);
                if (tickets.Count >= 512) return Fail(429, "Server ocupat. Incearca din nou.");
                // 32 random bytes give 44 Base64 characters with one '=' pad; trimming it and
                // swapping '+' and '/' leaves a 43-character URL-safe token, within
                // ConsumeTicket's 64-character limit.
                string token = Convert.ToBase64String(RandomBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                tickets.Add(TokenHash(token), new Ticket { name = existing.name, expires = DateTime.UtcNow.AddSeconds(60) });
                return new Reply { ok = true, name = existing.name, ticket = token };
            }
        }

        /// <summary>
        /// Succeeds only for a known, unexpired ticket issued to this name, compared
        /// case-insensitively, and removes it, so a second call with the same ticket fails. A
        /// failed call leaves the ticket in place; expired ones are removed by Authenticate.
        /// </summary>
        public bool ConsumeTicket(string name, string ticket)
        {
            // Over-long input is rejected before it is hashed.
            if (string.IsNullOrEmpty(ticket) || ticket.Length > 64) return false;
            lock (gate)
            {
                string key = TokenHash(ticket);
                Ticket saved;
                if (!tickets.TryGetValue(key, out saved) || saved.expires < DateTime.UtcNow || !string.Equals(saved.name, name, StringComparison.OrdinalIgnoreCase)) return false;
                tickets.Remove(key);
                return true;
            }
        }

        public void Start(int port = 7781)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Listen();
        }

        private async Task Listen()
        {
            // Dispose clears listener and stops it; the pending GetContextAsync then throws, and
            // the catch blocks end the loop.
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                // Wait(0) does not block: when four handlers are busy, the 429 is written here on
                // the accept loop.
                if (!workers.Wait(0)) { Send(context, Fail(429, "Server ocupat. Incearca din nou.")); continue; }
                // The slot is released in finally, so a throwing handler cannot permanently use up
                // one of the four slots.
                _ = Task.Run(() => { try { Handle(context); } finally { workers.Release(); } });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                string route = request.Url.AbsolutePath;
                if (request.HttpMethod != "POST" || (route != "/auth/login" && route != "/auth/register")) { Send(context, Fail(404, "Adresa inexistenta.")); return; }
                // A request with no declared length, such as a chunked one, reports -1 and is
                // rejected along with bodies over 2048 bytes.
                if (request.ContentLength64 < 1 || request.ContentLength64 > 2048 || request.ContentType == null || !request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                { Send(context, Fail(400, "Cerere invalida.")); return; }
                Request body;
                // A JSON null body yields null here; the null name then fails ValidName and gets a
                // 400.
                using (var input = new StreamReader(request.InputStream, Encoding.UTF8)) body = Newtonsoft.Json.JsonConvert.DeserializeObject<Request>(input.ReadToEnd());
                Send(context, Authenticate(body?.name, body?.password, route == "/auth/register"));
            }
            catch (Newtonsoft.Json.JsonException) { Send(context, Fail(400, "Cerere invalida.")); }
            catch { Send(context, Fail(500, "Autentificarea nu este disponibila momentan.")); }
        }

        /// <summary>
        /// Transport errors while writing abort the connection instead of propagating into the
        /// worker task.
        /// </summary>
        private static void Send(HttpListenerContext context, Reply reply)
        {
            try
            {
                // Newtonsoft serializes the complete reply in one string.
                byte[] bytes = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(reply));
                context.Response.StatusCode = reply.code;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is IOException or HttpListenerException or ObjectDisposedException) { context.Response.Abort(); }
        }

        public void Dispose()
        {
            // The field is cleared before stopping, so the Listen loop condition fails on its next
            // check.
            HttpListener value = listener;
            listener = null;
            if (value != null) { value.Stop(); value.Close(); }
        }
    }
}
