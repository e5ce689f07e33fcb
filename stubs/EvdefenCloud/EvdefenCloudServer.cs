// Stands in for the Evdefen cloud profile (sign-in) service that Evdefen.Cloud.EvdefenCloudClient calls:
// api/revit/exchange, me, devices, events, PATCH achievements and achievements/reset, with in-memory
// state. The site's part (a signed-in user gets a one-time 8-character code) is IssueCode, which a
// test calls directly or the console program calls from its arguments and stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using static Evdefen.Stubs.LocalHttpServer;

namespace Evdefen.Stubs
{
    public sealed class EvdefenCloudServer : IDisposable
    {
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
        private readonly LocalHttpServer _http;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Pending> _codes = new Dictionary<string, Pending>(StringComparer.Ordinal);
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>(StringComparer.Ordinal);

        private sealed class Pending { public string Email, Name; public DateTime ExpiresAt; }
        private sealed class Device { public User User; public string Name; public DateTime CreatedAt, LastSeenAt, ExpiresAt; }
        private sealed class Achievement { public long Current, Target; public DateTime? UnlockedAt; }
        private sealed class User
        {
            public string Email, DisplayName;
            public DateTime RegisteredAt, LastSeenAt;
            public DateTime? LastEventAt, AchievementResetAt;
            public long ToolRuns, SavedMinutes;
            public readonly HashSet<string> EventIds = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> ResetIds = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, Achievement> Achievements = new Dictionary<string, Achievement>(StringComparer.Ordinal);
        }

        public int Port { get { return _http.Port; } }
        /// <summary>What EVDEFEN_CLOUD_ORIGIN should hold: "http://127.0.0.1:PORT".</summary>
        public string Origin { get { return _http.BaseUrl.TrimEnd('/'); } }
        /// <summary>Lifetime of the tokens that exchange hands out (30 days unless a test shortens it).</summary>
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromDays(30);

        private EvdefenCloudServer(int port) { _http = LocalHttpServer.Start(port, Handle); }

        public static EvdefenCloudServer Start(int port = 0) { return new EvdefenCloudServer(port); }

        public void Dispose() { _http.Dispose(); }

        /// <summary>What the site does for a signed-in user: a one-time code valid for 10 minutes.</summary>
        public string IssueCode(string email, string displayName = null)
        {
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("email is required", "email");
            string code = new string(RandomBytes(8).Select(b => CodeAlphabet[b % CodeAlphabet.Length]).ToArray());
            lock (_gate) _codes[code] = new Pending { Email = email.Trim(), Name = displayName, ExpiresAt = DateTime.UtcNow + CodeLifetime };
            return code;
        }

        private void Handle(HttpListenerContext context)
        {
            string expected;
            Action<HttpListenerContext, Device> handler;
            switch (RawPath(context.Request).TrimEnd('/'))
            {
                case "/api/revit/exchange": expected = "POST"; handler = null; break;
                case "/api/revit/me": expected = "GET"; handler = Me; break;
                case "/api/revit/devices": expected = "GET"; handler = Devices; break;
                case "/api/revit/events": expected = "POST"; handler = Events; break;
                case "/api/revit/achievements": expected = "PATCH"; handler = Achievements; break;
                case "/api/revit/achievements/reset": expected = "POST"; handler = Reset; break;
                default: Fail(context, 404, "not_found"); return;
            }
            if (context.Request.HttpMethod != expected) { Fail(context, 405, "method_not_allowed"); return; }
            lock (_gate)
            {
                if (handler == null) { Exchange(context); return; }
                Device device = Authorize(context);
                if (device == null) return;
                device.LastSeenAt = device.User.LastSeenAt = DateTime.UtcNow;
                handler(context, device);
            }
        }

        private void Exchange(HttpListenerContext context)
        {
            Dictionary<string, object> body = ReadJson(context);
            string code = (Text(body, "code") ?? "").Trim().ToUpperInvariant();
            Pending pending;
            if (!_codes.TryGetValue(code, out pending)) { Fail(context, 400, "invalid_code"); return; }
            _codes.Remove(code);
            if (pending.ExpiresAt <= DateTime.UtcNow) { Fail(context, 400, "code_expired"); return; }
            DateTime now = DateTime.UtcNow;
            User user;
            if (!_users.TryGetValue(pending.Email, out user))
                _users[pending.Email] = user = new User { Email = pending.Email, DisplayName = pending.Name ?? pending.Email, RegisteredAt = now };
            else if (!string.IsNullOrWhiteSpace(pending.Name)) user.DisplayName = pending.Name;
            user.LastSeenAt = now;
            string token = string.Concat(RandomBytes(32).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            _devices[token] = new Device { User = user, Name = (Text(body, "deviceName") ?? "").Trim(), CreatedAt = now, LastSeenAt = now, ExpiresAt = now + TokenLifetime };
            WriteJson(context, 200, new Dictionary<string, object> { { "token", token }, { "expiresIn", (int)TokenLifetime.TotalSeconds } });
        }

        private Device Authorize(HttpListenerContext context)
        {
            string header = context.Request.Headers["Authorization"] ?? "";
            Device device;
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !_devices.TryGetValue(header.Substring(7).Trim(), out device))
            {
                Fail(context, 401, "unauthorized");
                return null;
            }
            if (device.ExpiresAt > DateTime.UtcNow) return device;
            Fail(context, 401, "token_expired");
            return null;
        }

        private void Me(HttpListenerContext context, Device device)
        {
            User user = device.User;
            WriteJson(context, 200, new Dictionary<string, object> {
                { "user", new Dictionary<string, object> {
                    { "displayName", user.DisplayName }, { "email", user.Email }, { "avatarUrl", null },
                    { "registeredAt", Iso(user.RegisteredAt) }, { "lastSeenAt", Iso(user.LastSeenAt) } } },
                // Only tool runs reach this service (events of type tool_batch); the other counters stay 0.
                { "stats", new Dictionary<string, object> {
                    { "toolRuns", Clamp(user.ToolRuns) }, { "lessonsCompleted", 0 }, { "savedMinutes", Clamp(user.SavedMinutes) },
                    { "openings", 0 }, { "collisions", 0 }, { "lastEventAt", Iso(user.LastEventAt) } } },
                { "achievements", user.Achievements.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new Dictionary<string, object> {
                    { "id", x.Key }, { "currentValue", Clamp(x.Value.Current) }, { "targetValue", Clamp(x.Value.Target) },
                    { "unlockedAt", Iso(x.Value.UnlockedAt) } }).ToArray() },
                { "achievementResetAt", Iso(user.AchievementResetAt) }
            });
        }

        /// <summary>The user's computers; the one holding this token is current and takes the name the client sends.</summary>
        private void Devices(HttpListenerContext context, Device current)
        {
            User user = current.User;
            string name;
            if (Query(context.Request).TryGetValue("name", out name) && !string.IsNullOrWhiteSpace(name)) current.Name = name.Trim();
            WriteJson(context, 200, new Dictionary<string, object> {
                { "devices", _devices.Values.Where(d => d.User == user).OrderBy(d => d.CreatedAt).Select(d => new Dictionary<string, object> {
                    { "name", d.Name }, { "createdAt", Iso(d.CreatedAt) }, { "lastSeenAt", Iso(d.LastSeenAt) }, { "current", d == current } }).ToArray() }
            });
        }

        /// <summary>Events count once per id, so a batch the client resends after a lost answer is not added twice.</summary>
        private void Events(HttpListenerContext context, Device device)
        {
            User user = device.User;
            var events = Field(ReadJson(context), "events") as object[];
            if (events == null) { Fail(context, 400, "invalid_body"); return; }
            int accepted = 0, duplicates = 0;
            foreach (Dictionary<string, object> item in events.OfType<Dictionary<string, object>>())
            {
                string id = Text(item, "id");
                if (string.IsNullOrWhiteSpace(id)) continue;
                if (!user.EventIds.Add(id)) { duplicates++; continue; }
                accepted++;
                if (Text(item, "type") == "tool_batch")
                {
                    user.ToolRuns += Math.Max(0, Number(item, "value"));
                    user.SavedMinutes += Math.Max(0, Number(Field(item, "payload") as Dictionary<string, object>, "savedMinutes"));
                }
                DateTime occurred;
                if (ParseUtc(Text(item, "occurredAt"), out occurred) && (user.LastEventAt == null || occurred > user.LastEventAt)) user.LastEventAt = occurred;
            }
            Ok(context, new Dictionary<string, object> { { "accepted", accepted }, { "duplicates", duplicates } });
        }

        /// <summary>Progress counted before the latest reset (a resetBasis older than it) is refused with 409.</summary>
        private void Achievements(HttpListenerContext context, Device device)
        {
            User user = device.User;
            Dictionary<string, object> body = ReadJson(context);
            var rows = Field(body, "achievements") as object[];
            if (rows == null) { Fail(context, 400, "invalid_body"); return; }
            DateTime basis;
            if (user.AchievementResetAt != null && (!ParseUtc(Text(body, "resetBasis"), out basis) || basis < user.AchievementResetAt.Value.AddSeconds(-1)))
            {
                Fail(context, 409, "reset_basis_stale");
                return;
            }
            int updated = 0;
            foreach (Dictionary<string, object> row in rows.OfType<Dictionary<string, object>>())
            {
                string id = Text(row, "id");
                if (string.IsNullOrWhiteSpace(id)) continue;
                Achievement achievement;
                if (!user.Achievements.TryGetValue(id, out achievement)) user.Achievements[id] = achievement = new Achievement();
                achievement.Current = Math.Max(0, Number(row, "currentValue"));
                achievement.Target = Math.Max(1, Number(row, "targetValue"));
                bool earned = Field(row, "earned") is bool && (bool)Field(row, "earned");
                achievement.UnlockedAt = earned ? achievement.UnlockedAt ?? DateTime.UtcNow : (DateTime?)null;
                updated++;
            }
            Ok(context, new Dictionary<string, object> { { "updated", updated } });
        }

        /// <summary>Zeroes the user's achievements; one reset per 24 hours (429 with Retry-After), the same id twice is one reset.</summary>
        private void Reset(HttpListenerContext context, Device device)
        {
            User user = device.User;
            Dictionary<string, object> body = ReadJson(context);
            string id = Text(body, "id");
            DateTime resetAt;
            if (string.IsNullOrWhiteSpace(id) || !ParseUtc(Text(body, "resetAt"), out resetAt)) { Fail(context, 400, "invalid_body"); return; }
            if (user.ResetIds.Contains(id)) { Ok(context, new Dictionary<string, object> { { "resetAt", Iso(user.AchievementResetAt) } }); return; }
            DateTime now = DateTime.UtcNow;
            if (resetAt > now) resetAt = now;
            if (user.AchievementResetAt != null && resetAt < user.AchievementResetAt.Value.AddDays(1))
            {
                TimeSpan wait = user.AchievementResetAt.Value.AddDays(1) - now;
                context.Response.AddHeader("Retry-After", Math.Max(1, (long)Math.Ceiling(wait.TotalSeconds)).ToString(CultureInfo.InvariantCulture));
                Fail(context, 429, "reset_too_soon");
                return;
            }
            user.ResetIds.Add(id);
            user.AchievementResetAt = resetAt;
            foreach (Achievement achievement in user.Achievements.Values) { achievement.Current = 0; achievement.UnlockedAt = null; }
            Ok(context, new Dictionary<string, object> { { "resetAt", Iso(resetAt) } });
        }

        private static void Ok(HttpListenerContext context, object body) { WriteJson(context, 200, body); }

        private static void Fail(HttpListenerContext context, int status, string error)
        {
            WriteJson(context, status, new Dictionary<string, object> { { "error", error } });
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }

        private static int Clamp(long value) { return (int)Math.Min(int.MaxValue, value); }

        private static string Iso(DateTime? time)
        {
            return time == null ? null : time.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        private static bool ParseUtc(string text, out DateTime utc)
        {
            bool ok = DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out utc);
            utc = utc.ToUniversalTime();
            return ok;
        }

        /// <summary>EvdefenCloud.exe [PORT] [EMAIL [NAME]]: prints the origin and a code; each stdin line "EMAIL [NAME]" issues another.</summary>
        public static int Main(string[] args)
        {
            using (EvdefenCloudServer server = Start(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 0))
            {
                Console.WriteLine("EVDEFEN_CLOUD_ORIGIN=" + server.Origin);
                if (args.Length > 1) Console.WriteLine("code " + server.IssueCode(args[1], args.Length > 2 ? string.Join(" ", args.Skip(2)) : null) + " for " + args[1]);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0) Console.WriteLine("code " + server.IssueCode(parts[0], parts.Length > 1 ? parts[1] : null) + " for " + parts[0]);
                }
                WaitForever();
            }
            return 0;
        }
    }
}
