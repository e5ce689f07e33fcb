/*
 * Wraps an HttpClient around a remote JSON API. It exchanges a one-time code for a device token,
 * reads the device list and profile, uploads batched tool runs, and syncs or resets achievement
 * progress. Each request is built relative to the base address and, except for the code exchange,
 * carries the caller's token as a Bearer header. It is sent through SendAsync and handed to
 * ReadSuccessAsync, which returns the body on success or throws CloudApiException. One
 * JavaScriptSerializer both writes request bodies and parses responses into the plain data classes
 * below, and the client owns its HttpClient until disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Evdefen.Cloud
{
    /// <summary>
    /// Holds no token or session state; callers pass the device token into every authenticated
    /// call, so one instance can serve any number of tokens.
    /// </summary>
    internal sealed class EvdefenCloudClient : IDisposable
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Shared by JsonContent for request bodies and by every method that parses a response.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        public EvdefenCloudClient(string origin)
        {
            // Null, empty or whitespace-only origins are rejected here rather than failing later
            // inside Uri.
            if (string.IsNullOrWhiteSpace(origin)) throw new ArgumentException("Cloud origin is required.", "origin");
            // Trailing slashes are trimmed and exactly one is added, so relative paths resolve
            // beneath the origin's path: an origin ending in "/base//" becomes "/base/", and
            // "api/revit/me" then lands at "/base/api/revit/me" instead of replacing the "base"
            // segment. Every request also shares a 15-second timeout.
            _http=new HttpClient {
                BaseAddress=new Uri(origin.TrimEnd('/')+"/"),
                Timeout=TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// The code is trimmed and upper-cased, so " ab12 " is sent as "AB12"; a null code or
        /// device name is sent as an empty string. No Authorization header is set, since the token
        /// is what this call obtains.
        /// </summary>
        public async Task<DeviceAuthorization> ExchangeCodeAsync(string code, CancellationToken cancellationToken=default(CancellationToken), string deviceName=null)
        {
            var body = new Dictionary<string, object>{
                {"code", (code ?? "").Trim().ToUpperInvariant()},
                {"deviceName", deviceName ?? ""}
            };
            var request=new HttpRequestMessage(HttpMethod.Post, "api/revit/exchange"){
                Content=JsonContent(body)
            };
            using(var response=await SendAsync(request, cancellationToken).ConfigureAwait(false)){
                var body2=await ReadSuccessAsync(response).ConfigureAwait(false);
                return _json.Deserialize<DeviceAuthorization>(body2);
            }
        }

        public async Task<CloudDevice[]> GetDevicesAsync(string deviceToken, string thisDeviceName, CancellationToken cancellationToken=default(CancellationToken))
        {
            // A null device name is sent as an empty query value, and the name is escaped so
            // spaces or ampersands cannot break the query string.
            using(var request=new HttpRequestMessage(HttpMethod.Get, "api/revit/devices?name="+Uri.EscapeDataString(thisDeviceName ?? ""))){
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer", deviceToken);
                using(var response=await SendAsync(request, cancellationToken).ConfigureAwait(false)){
                    var body=await ReadSuccessAsync(response).ConfigureAwait(false);
                    var result=_json.Deserialize<CloudDevicesResponse>(body);
                    // A null parse result or a missing Devices array both yield an empty array, so
                    // callers can iterate without null checks.
                    return result==null ? new CloudDevice[0] : (result.Devices ?? new CloudDevice[0]);
                }
            }
        }

        public async Task<CloudProfile> GetProfileAsync(string deviceToken, CancellationToken cancellationToken=default(CancellationToken))
        {
            using(var request=new HttpRequestMessage(HttpMethod.Get, "api/revit/me")){
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer", deviceToken);
                using(var response=await SendAsync(request, cancellationToken).ConfigureAwait(false)){
                    var body=await ReadSuccessAsync(response).ConfigureAwait(false);
                    return _json.Deserialize<CloudProfile>(body);
                }
            }
        }

        /// <summary>
        /// Sends one aggregate event for the whole list, and only after the server accepts it does
        /// the call complete without throwing.
        /// </summary>
        public async Task SendToolRunsAsync(string deviceToken, IList<CloudPendingToolRun> toolRuns, CancellationToken cancellationToken=default(CancellationToken))
        {
            // A null or empty list returns at once without sending any request.
            if (toolRuns==null || toolRuns.Count==0) return;
            // Runs are grouped by tool, with blank or null names pooled under "unknown". Saved
            // minutes have negatives clamped to 0, are summed as long and capped at int.MaxValue
            // before the int cast. For example, runs (A, 10), (A, -5) and (blank, 3) give A with 2
            // runs and 10 minutes, and unknown with 1 run and 3 minutes.
            var groupedTools = toolRuns.GroupBy(item => string.IsNullOrWhiteSpace(item.Tool) ? "unknown" : item.Tool)
                .Select(group => new Dictionary<string, object>{
                    {"tool", group.Key},
                    {"runs", group.Count()},
                    {"savedMinutes", (int)Math.Min(int.MaxValue, group.Sum(item => (long)Math.Max(0, item.SavedMinutes)))}
                })
                .ToList();
            // The event id comes from the run ids, so resending the same set of runs produces the
            // same id. The value field is the total run count. The occurredAt field is the
            // ordinally largest OccurredAtUtc string, with nulls treated as empty.
            var aggregate=new Dictionary<string, object>{
                {"id", AggregateId(toolRuns)},
                {"type", "tool_batch"},
                {"tool", "aggregate"},
                {"projectHash", ""},
                {"value", toolRuns.Count},
                {"occurredAt", toolRuns.Select(item=>item.OccurredAtUtc ?? "").OrderBy(value=>value, StringComparer.Ordinal).LastOrDefault()},
                {"payload", new Dictionary<string, object>{
                    {"savedMinutes", (int)Math.Min(int.MaxValue, toolRuns.Sum(item=>(long)Math.Max(0, item.SavedMinutes)))},
                    {"tools", groupedTools}
                }}
            };
            using(var request=new HttpRequestMessage(HttpMethod.Post, "api/revit/events")){
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer", deviceToken);
                request.Content=JsonContent(new Dictionary<string, object>{
                    {"events", new[]{aggregate}}
                });
                using(var response=await SendAsync(request, cancellationToken).ConfigureAwait(false)){
                    // The body is ignored; the call is kept only so that a non-success status
                    // throws.
                    await ReadSuccessAsync(response).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Run ids are sorted ordinally and joined with "|" before hashing, so the order of the
        /// list does not change the result; null runs or ids contribute an empty segment. The
        /// SHA-256 hex is cut to its first 32 characters, lower-cased and prefixed with "batch_".
        /// </summary>
        private static string AggregateId(IEnumerable<CloudPendingToolRun> toolRuns)
        {
            var material=string.Join("|", (toolRuns ?? Enumerable.Empty<CloudPendingToolRun>())
                .Select(item=>item?.Id ?? "")
                .OrderBy(value=>value, StringComparer.Ordinal));
            using(var sha=SHA256.Create()){
                return "batch_"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "").Substring(0,32).ToLowerInvariant();
            }
        }

        public async Task SyncAchievementProgressAsync(string deviceToken, IList<CloudAchievementSnapshot> achievements, string resetBasis, CancellationToken cancellationToken=default(CancellationToken))
        {
            if (achievements==null || achievements.Count==0) return;
            // Each achievement sends only its id, progress and earned flag. The current value is
            // clamped to at least 0 and the target to at least 1, so a target of 0 or less is sent
            // as 1.
            var rows=new List<Dictionary<string, object>>();
            foreach(var achievement in achievements){
                rows.Add(new Dictionary<string, object>{
                    {"id", achievement.Id},
                    {"currentValue", Math.Max(0, achievement.CurrentValue)},
                    {"targetValue", Math.Max(1, achievement.TargetValue)},
                    {"earned", achievement.Earned}
                });
            }
            // PATCH is built from the verb string because HttpMethod exposes no ready-made
            // property for it here.
            using(var request=new HttpRequestMessage(new HttpMethod("PATCH"), "api/revit/achievements")){
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer", deviceToken);
                request.Content=JsonContent(new Dictionary<string, object>{
                    {"resetBasis", resetBasis ?? ""},
                    {"achievements", rows}
                });
                using(var response=await SendAsync(request, cancellationToken).ConfigureAwait(false)){
                    await ReadSuccessAsync(response).ConfigureAwait(false);
                }
            }
        }

        public async Task ResetAchievementsAsync(string deviceToken, CloudPendingAchievementReset reset, CancellationToken cancellationToken=default(CancellationToken))
        {
            // A missing reset or a blank id is skipped silently, with no request sent.
            if (reset==null || string.IsNullOrWhiteSpace(reset.Id)) return;
            using(var request=new HttpRequestMessage(HttpMethod.Post, "api/revit/achievements/reset")){
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer", deviceToken);
                request.Content=JsonContent(new Dictionary<string, object>{
                    {"id", reset.Id},
                    {"resetAt", reset.ResetAtUtc}
                });
                using(var response=await SendAsync(request, cancellationToken).ConfigureAwait(false)){
                    await ReadSuccessAsync(response).ConfigureAwait(false);
                }
            }
        }

        private StringContent JsonContent(object body)
        {
            return new StringContent(_json.Serialize(body), Encoding.UTF8, "application/json");
        }

        private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return _http.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Reads the body before checking the status so that an error payload is still available
        /// when the request fails.
        /// </summary>
        private async Task<string> ReadSuccessAsync(HttpResponseMessage response)
        {
            var body=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return body;
            string code="request_failed";
            // Tries to read an "error" member from a JSON object body. Non-JSON bodies, parse
            // errors or a missing member leave the code as "request_failed".
            try {
                var payload=_json.Deserialize<Dictionary<string, object>>(body);
                object value;
                if (payload!=null && payload.TryGetValue("error", out value)) code=Convert.ToString(value);
            } catch {}
            // A delta Retry-After is used as is. A date form becomes the time remaining until that
            // date, which is negative if the date has passed. A missing header gives null.
            var retryAfter=response.Headers.RetryAfter==null ? null : (response.Headers.RetryAfter.Delta ??
                (response.Headers.RetryAfter.Date.HasValue ? response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow : (TimeSpan?)null));
            // The response itself is disposed by the caller's using block as this exception
            // propagates.
            throw new CloudApiException((int)response.StatusCode, code, retryAfter);
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// Carries the HTTP status, the server's error code and an optional retry delay, so callers can
    /// tell failure kinds apart and back off.
    /// </summary>
    internal sealed class CloudApiException : Exception
    {
        public int StatusCode { get; private set; }
        public string ErrorCode { get; private set; }
        public TimeSpan? RetryAfter { get; private set; }
        public CloudApiException(int statusCode, string errorCode, TimeSpan? retryAfter=null)
            : base("Evdefen Cloud returned " + statusCode + " (" + errorCode + ").")
        {
            StatusCode=statusCode;
            // A null error code is stored as "request_failed", so ErrorCode is never null.
            ErrorCode=errorCode ?? "request_failed";
            RetryAfter=retryAfter;
        }
    }

    /// <summary>
    /// The JavaScriptSerializer fills these response classes by matching property names to JSON
    /// members; dates and times arrive as unparsed strings.
    /// </summary>
    internal sealed class CloudDevice {
        public string Name { get; set; }
        public string CreatedAt { get; set; }
        public string LastSeenAt { get; set; }
        public bool Current { get; set; }
    }
    internal sealed class CloudDevicesResponse {
        public CloudDevice[] Devices { get; set; }
    }
    internal sealed class DeviceAuthorization {
        public string Token { get; set; }
        public int ExpiresIn { get; set; }
    }
    internal sealed class CloudProfile {
        public CloudUser User { get; set; }
        public CloudStats Stats { get; set; }
        public List<CloudAchievement> Achievements { get; set; }
        public string AchievementResetAt { get; set; }
    }
    internal sealed class CloudUser {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string AvatarUrl { get; set; }
        public string RegisteredAt { get; set; }
        public string LastSeenAt { get; set; }
    }
    internal sealed class CloudStats {
        public int ToolRuns { get; set; }
        public int LessonsCompleted { get; set; }
        public int SavedMinutes { get; set; }
        public int Openings { get; set; }
        public int Collisions { get; set; }
        public string LastEventAt { get; set; }
    }
    internal sealed class CloudAchievement {
        public string Id { get; set; }
        public int CurrentValue { get; set; }
        public int TargetValue { get; set; }
        public string UnlockedAt { get; set; }
    }
    /// <summary>
    /// Besides the progress fields, this class carries display fields such as title, icon and
    /// rarity. SyncAchievementProgressAsync sends only Id, CurrentValue, TargetValue and Earned
    /// from it.
    /// </summary>
    internal sealed class CloudAchievementSnapshot {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string Source { get; set; }
        public string RarityName { get; set; }
        public bool Secret { get; set; }
        public bool Earned { get; set; }
        public int CurrentValue { get; set; }
        public int TargetValue { get; set; }
    }
}
