/*
 * Decides whether paid mode is on for this computer and keeps the on-disk state behind that
 * decision up to date. A signed key file, a DPAPI-protected activation record and a clock stamp
 * kept in both a file and the registry live under the user's local application data; Read feeds
 * them, with the cached site connection, into Evaluate, and Status caches the result for up to
 * five minutes. EnterKey, StartTrial, InstallAccountKey, Activate and Check talk to the license
 * server through Post, turn its reply into a message with Explain, then save or delete the
 * activation record and call Refresh so the next Status read sees the change. An activation record
 * is written only after a 200 reply and stops counting a day after it was written, so the computer
 * must reach the server at least daily to stay in paid mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Evdefen.Commands.Collisions;
using Evdefen.Cloud;

namespace Evdefen.Licensing
{
    /// <summary>
    /// Состояние лицензии на этом компьютере.
    /// </summary>
    internal sealed class LicenseStatus
    {
        /// <summary>
        /// State is the outcome of Evaluate's checks; License is filled whenever the key's
        /// signature verified, even when the state is not Valid, and stays null for a missing or
        /// unreadable key.
        /// </summary>
        public LicenseState State { get; set; }
        public LicenseData License { get; set; }

        /// <summary>Почему платный режим выключен, словами для человека.</summary>
        public string Problem { get; set; }

        /// <summary>
        /// Pro features are on only for Valid; every other state, including NotActivated and
        /// ClockRolledBack, counts as not paid.
        /// </summary>
        public bool IsPro
        {
            get { return State == LicenseState.Valid; }
        }
    }

    /// <summary>
    /// Проверка и активация ключа лицензии.
    /// </summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Guards the cached status and its read time; SaveActivation takes it too, and because
        /// Monitor locks are re-entrant its nested Refresh call does not block.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// How long an activation record counts without a new server confirmation: a record stamped
        /// 23 hours ago is still valid, one stamped 25 hours ago makes the state NotActivated.
        /// </summary>
        private static readonly TimeSpan OfflineLimit = TimeSpan.FromDays(1);
        /// <summary>
        /// Allowed backward drift, used both for the stored clock stamp and for an activation stamp
        /// that lies in the future.
        /// </summary>
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(2);
        /// <summary>
        /// Start time of the last background check, read only by the throttled path of
        /// CheckInBackground; MinValue lets the first call through.
        /// </summary>
        private static System.DateTime _lastCheckUtc = System.DateTime.MinValue;
        /// <summary>
        /// Shared by the Status cache lifetime and the background check throttle.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
        private static LicenseStatus _status;
        private static DateTime _statusReadUtc;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked so that at most one background check runs
        /// at a time.
        /// </summary>
        private static int _recheckRunning;

        /// <summary>
        /// Открытые ключи, которыми проверяют подпись ключа лицензии.
        /// </summary>
        internal static IEnumerable<string> PublicKeys = LicensePublicKeys.Trusted;
        /// <summary>
        /// Trial-only keys passed to LicenseKey.Verify; like PublicKeys it is a writable field, and
        /// VerifyKey checks against whatever it holds at call time.
        /// </summary>
        internal static IEnumerable<string> TrialKeys = LicensePublicKeys.Trial;

        /// <summary>
        /// Every key check in this class goes through here, so both key lists are applied the same
        /// way everywhere; it throws LicenseFormatException for a malformed, badly signed or
        /// incomplete key.
        /// </summary>
        internal static LicenseData VerifyKey(string key)
        {
            return LicenseKey.Verify(key, PublicKeys, TrialKeys);
        }

        private static string Folder
        {
            // Per-user local application data folder named after the product; the key, the
            // activation record and the clock file all live here.
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), EvdefenProduct.Name); }
        }

        private static string KeyPath
        {
            get { return Path.Combine(Folder, "license.key"); }
        }

        private static string ActivationPath
        {
            get { return Path.Combine(Folder, "activation.dat"); }
        }

        private static string ClockPath
        {
            get { return Path.Combine(Folder, "clock.dat"); }
        }

        private static string ClockRegistryPath
        {
            // Subkey under HKEY_CURRENT_USER that holds the second copy of the clock stamp.
            get { return @"Software\" + EvdefenProduct.Name; }
        }

        /// <summary>Текущее состояние лицензии. Читается с диска не чаще, чем раз в пять минут.</summary>
        public static LicenseStatus Status
        {
            get
            {
                lock (Gate)
                {
                    DateTime now = DateTime.UtcNow;
                    // Re-read when nothing is cached, when five minutes have passed, or when the
                    // clock now reads earlier than the last read; without that last test the
                    // difference would be negative and the cache would never expire.
                    if (_status == null || now < _statusReadUtc || now - _statusReadUtc >= CheckInterval)
                    {
                        // Read runs under the lock, so concurrent callers wait for one disk read
                        // and clock check instead of each doing their own.
                        _status = Read();
                        _statusReadUtc = now;
                    }
                    return _status;
                }
            }
        }

        /// <summary>Пересчитать, не дожидаясь следующей проверки по расписанию.</summary>
        public static void Refresh()
        {
            lock (Gate)
            {
                // Clearing both fields makes the next Status call re-read from disk; nothing is
                // read here.
                _status = null;
                _statusReadUtc = DateTime.MinValue;
            }
        }

        /// <summary>Ключ, который лежит на диске, или null.</summary>
        internal static string StoredKey
        {
            get
            {
                // Any read error is treated like a missing file, so callers only ever see null or
                // the trimmed text.
                try { return File.Exists(KeyPath) ? File.ReadAllText(KeyPath).Trim() : null; }
                catch { return null; }
            }
        }

        /// <summary>
        /// Вставить ключ лицензии: проверить подпись, привязать к компьютеру и записать
        /// компьютер на сайт.
        /// </summary>
        public static LicenseStatus EnterKey(string key)
        {
            LicenseData license;
            // VerifyKey treats null as an empty string, which fails the format check, so a null
            // key returns Invalid here and never reaches the Trim below.
            try { license = VerifyKey(key); }
            catch (LicenseFormatException e) { return new LicenseStatus { State = LicenseState.Invalid, Problem = e.Message }; }

            // A key for another product is rejected before anything is written, so the stored key
            // stays as it was.
            if (!string.Equals(license.Product, EvdefenProduct.Name, StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseStatus { State = LicenseState.OtherProduct, License = license, Problem = "Ключ выдан для другого продукта." };
            }

            Directory.CreateDirectory(Folder);
            File.WriteAllText(KeyPath, key.Trim());
            // The old activation record is dropped so the new key starts as NotActivated and must
            // be confirmed by the server, even when it carries the same license id.
            DeleteActivation();
            // Forces Status to evaluate the newly written key instead of returning a cached
            // result.
            Refresh();

            LicenseStatus status = Status;
            // Only NotActivated leads to a server call; states such as Expired, NoProfile or
            // EmailMismatch are returned without contacting the server.
            if (status.State == LicenseState.NotActivated)
            {
                status = Activate();
            }
            return status;
        }

        /// <summary>
        /// Записать этот компьютер на сайт под лицензию с ключа.
        /// </summary>
        public static LicenseStatus Activate()
        {
            return CallAndApply("activate");
        }

        /// <summary>
        /// Перепроверить ключ на сайте.
        /// </summary>
        public static LicenseStatus Check()
        {
            return CallAndApply("check");
        }

        /// <summary>
        /// Проверить лицензию в фоне: забрать ключ из личного кабинета или перепроверить
        /// сохранённый. С <paramref name="throttled"/> не чаще, чем раз в <see cref="CheckInterval"/>.
        /// </summary>
        public static void CheckInBackground(bool throttled = false)
        {
            // _lastCheckUtc is read outside any lock and only affects throttling; the Interlocked
            // flag below is what keeps runs from overlapping.
            if (throttled && System.DateTime.UtcNow - _lastCheckUtc < CheckInterval)
            {
                return;
            }

            // Exchange returns the previous value, so 1 means another check is still running and
            // this call does nothing.
            if (System.Threading.Interlocked.Exchange(ref _recheckRunning, 1) == 1)
            {
                return;
            }
            // The timestamp is set only by the call that won the flag, so skipped calls do not
            // push the next allowed check further out.
            _lastCheckUtc = System.DateTime.UtcNow;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Without a site connection neither an account key nor a check is possible, so
                    // the run ends and only the flag is reset.
                    if (!EvdefenCloudService.IsConnected)
                    {
                        return;
                    }
                    // A key newly taken from the account is entered and activated by
                    // InstallAccountKey itself, so Check runs only when none was installed and a
                    // key is already stored.
                    if (!InstallAccountKey() && !string.IsNullOrWhiteSpace(StoredKey))
                    {
                        Check();
                    }
                }
                catch (Exception e)
                {
                    EvdefenLogger.Info("Проверка лицензии при запуске отложена: " + e.Message);
                }
                finally
                {
                    // Reset in finally so a failed or skipped run does not block every later
                    // background check.
                    System.Threading.Interlocked.Exchange(ref _recheckRunning, 0);
                }
            });
        }

        /// <summary>
        /// Пробный период: ключ, который сайт выдаёт подключённому профилю.
        /// </summary>
        public static LicenseStatus StartTrial()
        {
            var connection = EvdefenCloudService.CachedConnection;
            // Without a valid site connection nothing is sent; the caller gets the current status
            // with its own problem text.
            if (connection == null || !connection.IsValid)
            {
                Refresh();
                return Status;
            }

            string problem;
            string issued = null;
            try
            {
                // Sends the device code and machine name; the reply may carry a trial key, an
                // error code, or both.
                Tuple<int, string> reply = Post("trial", connection.Token,
                    new Dictionary<string, string>
                    {
                        ["device"] = DeviceCode.Current,
                        ["name"] = System.Environment.MachineName
                    });

                var data = new JavaScriptSerializer().DeserializeObject(reply.Item2 ?? "") as Dictionary<string, object>;
                // The key is read before the status code is looked at, because a reply other than
                // 200 can still carry one.
                if (data != null && data.TryGetValue("key", out object k)) issued = Convert.ToString(k, CultureInfo.InvariantCulture);

                problem = Explain(reply.Item1, reply.Item2, out bool revoked);
                // 401, or 404 whose body mentions profile_not_found, means the site profile is
                // gone, so the cached connection is dropped.
                if (reply.Item1 == 401 || (reply.Item1 == 404 && (reply.Item2 ?? "").Contains("profile_not_found")))
                {
                    EvdefenCloudService.Disconnect();
                }
            }
            catch (Exception e)
            {
                EvdefenLogger.Info("Пробный период: " + e.Message);
                problem = "Нет связи с сервером лицензий. Проверьте интернет и попробуйте ещё раз.";
            }

            // A returned key is verified locally before being written; if it fails, its error text
            // replaces the server's message and the stored key is left alone.
            if (!string.IsNullOrWhiteSpace(issued))
            {
                try
                {
                    LicenseData license = VerifyKey(issued);
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(KeyPath, issued.Trim());
                    DeleteActivation();
                    // An activation record is saved only after a 200 reply; otherwise the key is
                    // stored but stays without activation until a later check.
                    if (problem == null)
                    {
                        SaveActivation(license, connection.Email);
                    }

                    // When the server says the license expired yet still hands back the key, the
                    // message is cleared so the status computed from the stored key keeps its own
                    // text, which for an expired key includes the end date.
                    if (problem == "Срок лицензии закончился.") problem = null;
                }
                catch (LicenseFormatException e)
                {
                    problem = e.Message;
                }
            }

            Refresh();
            LicenseStatus status = Status;
            // The server's explanation replaces the local text only when the local state is not
            // Valid, so a Valid status keeps a null problem.
            if (problem != null && !status.IsPro) status.Problem = problem;
            return status;
        }

        /// <summary>
        /// Если в личном кабинете появился ключ, записать его в плагин прямо сейчас.
        /// </summary>
        /// <remarks>
        /// Без сети или без входа возвращается false, и всё остаётся как было.
        /// </remarks>
        public static bool InstallAccountKey()
        {
            CloudConnectionData connection = EvdefenCloudService.CachedConnection;
            if (connection == null || !connection.IsValid) return false;
            try
            {
                // Null fields make Post send a GET with no body.
                Tuple<int, string> reply = Post("mine", connection.Token, null);
                if (reply.Item1 != 200) return false;

                var data = new JavaScriptSerializer().DeserializeObject(reply.Item2 ?? "")
                    as Dictionary<string, object>;
                string issued = data != null && data.TryGetValue("key", out object k) ? Convert.ToString(k, CultureInfo.InvariantCulture)?.Trim() : null;
                // An empty answer, or the key already stored, leaves everything as it is and
                // returns false.
                if (string.IsNullOrWhiteSpace(issued) || issued == StoredKey) return false;

                // A malformed or badly signed account key throws here; the outer catch logs it and
                // returns false without touching the stored key.
                LicenseData fresh = VerifyKey(issued);
                // Купленный ключ с тем же или более поздним сроком не заменяется.
                LicenseData current = null;
                // A stored key that no longer verifies counts as absent, so any valid account key
                // may replace it.
                try { if (!string.IsNullOrWhiteSpace(StoredKey)) current = VerifyKey(StoredKey); }
                catch (LicenseFormatException) { }
                // A stored trial key never blocks, so it is replaced by any different verified
                // key, even one ending earlier; a paid key is replaced only by one ending strictly
                // later.
                if (current != null && !current.IsTrial && current.Expires >= fresh.Expires) return false;

                // True is returned once EnterKey has run, whatever state it reports, including
                // OtherProduct, where the key was not written.
                EnterKey(issued);
                return true;
            }
            catch (Exception e)
            {
                EvdefenLogger.Info("Ключ из личного кабинета не получен: " + e.Message);
                return false;
            }
        }

        private static LicenseStatus CallAndApply(string action)
        {
            string key = StoredKey;
            var connection = EvdefenCloudService.CachedConnection;
            // Without a stored key or a valid connection the server is not called; the caller just
            // gets a freshly read status.
            if (string.IsNullOrWhiteSpace(key) || connection == null || !connection.IsValid)
            {
                Refresh();
                return Status;
            }

            bool revoked, profileGone;
            string problem = CallServer(action, key, connection.Token, out revoked, out profileGone);

            // A null problem means a 200 reply, so the activation record is rewritten with the
            // current time, which restarts the one-day offline window.
            if (problem == null)
            {
                SaveActivation(VerifyKey(key), connection.Email);
            }
            else if (revoked || profileGone)
            {
                // After a refusal or a lost profile the record goes at once; a network failure
                // sets neither flag, so an existing record stays and keeps paid mode until it is a
                // day old.
                DeleteActivation();
            }
            if (profileGone)
            {
                // Drops the cached connection, so later reads report NoProfile until the user
                // connects again.
                EvdefenCloudService.Disconnect();
            }

            Refresh();
            LicenseStatus status = Status;
            // Same rule as in StartTrial: the server's text is shown only when the local state is
            // not Valid.
            if (problem != null && !status.IsPro)
            {
                status.Problem = problem;
            }
            return status;
        }

        /// <summary>
        /// Состояние, как оно есть на этот момент: проверка ключа, сверка с профилем и
        /// записью об активации. Сервера не касается.
        /// </summary>
        private static LicenseStatus Read()
        {
            try
            {
                string key = StoredKey;
                // A blank key file gives None without verifying anything.
                if (string.IsNullOrWhiteSpace(key))
                {
                    return new LicenseStatus { State = LicenseState.None, Problem = "Ключ лицензии не введён." };
                }

                CloudConnectionData connection = EvdefenCloudService.CachedConnection;
                // The profile email is passed only for a valid connection, so a missing or invalid
                // one leads Evaluate to NoProfile; local time is passed, and it is converted to
                // UTC where stamps are compared.
                return Evaluate(key,
                    connection != null && connection.IsValid ? connection.Email : null,
                    DeviceCode.Current, DateTime.Now, true, ReadActivation());
            }
            catch (Exception e)
            {
                // Any exception from the steps above is logged and reported as Invalid instead of
                // reaching the caller.
                EvdefenLogger.Info("Лицензия не прочитана: " + e.Message);
                return new LicenseStatus { State = LicenseState.Invalid, Problem = "Лицензию не удалось прочитать." };
            }
        }

        /// <summary>
        /// Решение по ключу, профилю и записи об активации.
        /// </summary>
        internal static LicenseStatus Evaluate(string key, string profileEmail, string device,
            DateTime now, bool checkClock, Activation activation)
        {
            // The checks run in a fixed order and the first failure decides the state: signature
            // and content, product, clock, expiry, profile, email, then the activation record; an
            // expired key therefore reports Expired even when no profile is connected.
            LicenseData license;
            try { license = VerifyKey(key); }
            catch (LicenseFormatException e) { return new LicenseStatus { State = LicenseState.Invalid, Problem = e.Message }; }

            var status = new LicenseStatus { License = license };

            if (!string.Equals(license.Product, EvdefenProduct.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Set(status, LicenseState.OtherProduct, "Ключ выдан для другого продукта.");
            }
            // Passing false skips ClockRolledBack, which reads and may rewrite the clock file and
            // registry value.
            if (checkClock && ClockRolledBack(now))
            {
                return Set(status, LicenseState.ClockRolledBack, "Дата на компьютере раньше, чем при прошлом запуске. Проверьте часы Windows.");
            }
            // Only dates are compared, so a key is good through its whole last day: a key ending
            // on day D passes on D and fails from the day after.
            if (now.Date > license.Expires.Date)
            {
                return Set(status, LicenseState.Expired,
                    (license.IsTrial
                        ? "Пробный период закончился " + license.Expires.ToString("dd.MM.yyyy") +
                          ". Чтобы продолжить работу с Pro, вставьте купленный ключ."
                        : "Срок лицензии закончился " + license.Expires.ToString("dd.MM.yyyy") + "."));
            }
            if (string.IsNullOrWhiteSpace(profileEmail))
            {
                return Set(status, LicenseState.NoProfile,
                    "Подключите профиль сайта, на почту которого выдан ключ (" + license.Email + ").");
            }
            // SameEmail trims and ignores case, so an address differing only in capitals or
            // surrounding spaces still matches.
            if (!SameEmail(profileEmail, license.Email))
            {
                return Set(status, LicenseState.EmailMismatch,
                    "Ключ выдан на " + license.Email + ", а подключён профиль " + profileEmail + ".");
            }

            // Time from the last server confirmation to now, in UTC; with no record it is zero,
            // but the null test below already decides that case.
            TimeSpan since = activation == null ? TimeSpan.Zero : now.ToUniversalTime() - activation.CheckedUtc;
            // The record must name this license id, this device and the key's email, and be no
            // more than two hours in the future and under one day old: confirmed 23 hours ago
            // passes, 25 hours ago or 3 hours ahead gives NotActivated.
            if (activation == null || activation.Id != license.Id || !DeviceCode.Same(activation.Device, device) ||
                !SameEmail(activation.Email, license.Email) || since < -ClockTolerance || since >= OfflineLimit)
            {
                return Set(status, LicenseState.NotActivated,
                    "Этот компьютер не активирован для ключа (нужен интернет).");
            }

            return Set(status, LicenseState.Valid, null);
        }

        /// <summary>
        /// Fills state and text on the status that already carries the license, so callers see the
        /// key data for every state past the signature check.
        /// </summary>
        private static LicenseStatus Set(LicenseStatus status, LicenseState state, string problem)
        {
            status.State = state;
            status.Problem = problem;
            return status;
        }

        private static bool SameEmail(string a, string b)
        {
            // A blank first address never matches, and a null second one is treated as empty, so
            // it matches no real address either.
            return !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Вызов сервера. Причина для человека, а не HTTP.
        /// </summary>
        private static string CallServer(string action, string key, string token,
            out bool revoked, out bool profileGone)
        {
            // Both flags are cleared first so every path, including the exception one, leaves them
            // defined.
            revoked = false;
            profileGone = false;
            try
            {
                Tuple<int, string> reply = Post(action, token, new Dictionary<string, string>
                {
                    ["key"] = key, ["device"] = DeviceCode.Current, ["name"] = System.Environment.MachineName
                });

                // Same profile-gone rule as in StartTrial: 401, or 404 whose body names
                // profile_not_found.
                profileGone = reply.Item1 == 401 ||
                              (reply.Item1 == 404 && (reply.Item2 ?? "").Contains("profile_not_found"));
                return Explain(reply.Item1, reply.Item2, out revoked);
            }
            catch (Exception e)
            {
                // Any exception, including a timeout or an unreadable body in Explain, is logged
                // and reported as no connection, with both flags false.
                EvdefenLogger.Info("Активация лицензии: " + e.Message);
                return "Нет связи с сервером лицензий. Проверьте интернет и попробуйте ещё раз.";
            }
        }

        /// <summary>
        /// POST с телом json по токену (без полей — GET), ответ: код и текст.
        /// </summary>
        private static Tuple<int, string> Post(string action, string token, Dictionary<string, string> fields)
        {
            // Null fields means no body and a GET; otherwise the dictionary is sent as a JSON
            // object in a POST.
            string body = fields == null ? null : new JavaScriptSerializer().Serialize(fields);
            // The request runs on the thread pool while the caller blocks on it; with
            // ConfigureAwait(false) the awaits do not need the caller's synchronization context,
            // so blocking a UI thread here does not deadlock.
            return Task.Run(async () =>
            {
                // A new client per call with a 20-second timeout; a timeout surfaces as an
                // exception from GetResult, which the callers catch.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                using (var request = new HttpRequestMessage(
                    body == null ? HttpMethod.Get : HttpMethod.Post,
                    "https://app.example".TrimEnd('/') + "/api/revit/license/" + action))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    if (body != null)
                    {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    }

                    using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Error statuses do not throw; the code and body are returned for Explain
                        // and the callers to interpret.
                        return Tuple.Create((int)response.StatusCode, text);
                    }
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ответ сервера словами для человека.
        /// </summary>
        private static string Explain(int status, string text, out bool revoked)
        {
            revoked = false;
            // 200 is the only success: revoked stays false and no message is produced.
            if (status == 200)
            {
                return null;
            }

            var fields = new JavaScriptSerializer().DeserializeObject(text ?? "") as Dictionary<string, object>;
            // A body that is not a JSON object yields an empty error code and falls to the default
            // branch.
            string error = fields != null && fields.TryGetValue("error", out object raw)
                ? Convert.ToString(raw, CultureInfo.InvariantCulture) : "";

            // revoked starts true for 400, 403 and 409 and is cleared again in the profile and
            // unknown-error branches, so 403 with revoked sets it, while 403 with an unknown code
            // or 500 with revoked does not.
            revoked = status == 403 || status == 409 || status == 400;
            switch (error)
            {
                case "device_limit":
                    // Lists the computer names the server reports, joined with commas; without a
                    // devices array the message carries no list.
                    string names = fields.TryGetValue("devices", out object list) && list is object[] items
                        ? string.Join(", ", items.OfType<Dictionary<string, object>>().Select(d => Convert.ToString(d["name"], CultureInfo.InvariantCulture)))
                        : "";
                    return "Ключ уже активирован на максимальном числе компьютеров" +
                           (names.Length > 0 ? " (" + names + ")" : "") +
                           ". Освободите место в личном кабинете на сайте и попробуйте ещё раз.";
                case "released":
                    return "Этот компьютер отвязан от лицензии в личном кабинете. Чтобы снова работать с Pro здесь, нажмите «Активировать этот компьютер».";
                case "email_mismatch": return "Ключ выдан на другую почту, чем у подключённого профиля сайта.";
                case "trial_used_on_device":
                    return "На этом компьютере пробный период уже был использован с другим профилем сайта.";
                case "revoked": return "Лицензия отозвана. Если это ошибка, напишите в поддержку.";
                case "trial_unavailable": return "Пробный период сейчас недоступен. Попробуйте позже.";
                case "expired": return "Срок лицензии закончился.";
                case "invalid_key": return "Сервер не принял ключ.";
                // These are profile problems, so revoked is cleared; whether the record is deleted
                // then depends on profileGone alone.
                case "invalid_device_token":
                case "profile_not_found":
                    revoked = false;
                    return "Профиль сайта отключён в личном кабинете: подключите его заново.";
                default:
                    revoked = false;
                    return "Сервер лицензий ответил ошибкой " + status + ".";
            }
        }

        /// <summary>
        /// Запись активации, защищённая <c>ProtectedData</c> для текущего пользователя.
        /// </summary>
        private static Activation ReadActivation()
        {
            try
            {
                // No file means no activation, which Evaluate reports as NotActivated.
                if (!File.Exists(ActivationPath)) return null;

                // DPAPI with CurrentUser scope: only the same Windows user can decrypt it, so a
                // file from another account fails and counts as no activation.
                byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(ActivationPath), null, DataProtectionScope.CurrentUser);
                // Fields are id, device, email and UTC ticks, one per line, in the order
                // SaveActivation writes them; a missing line or bad number throws and ends in
                // null.
                string[] p = Encoding.UTF8.GetString(clear).Split('\n');
                return new Activation
                {
                    Id = p[0],
                    Device = p[1],
                    Email = p[2],
                    CheckedUtc = new DateTime(long.Parse(p[3], CultureInfo.InvariantCulture), DateTimeKind.Utc)
                };
            }
            catch
            {
                return null;
            }
        }

        private static void SaveActivation(LicenseData license, string email)
        {
            lock (Gate)
            {
                DateTime utc = DateTime.UtcNow;
                Directory.CreateDirectory(Folder);
                // The clock stamp moves to now with each confirmed activation, so the clock check
                // starts from the confirmed time.
                WriteClock(utc);

                // An empty email is stored when none is given; Evaluate then fails the email match
                // and reports NotActivated.
                string payload = string.Join("\n", new[]
                {
                    license.Id, DeviceCode.Current, email ?? "",
                    utc.Ticks.ToString(CultureInfo.InvariantCulture)
                });
                File.WriteAllBytes(ActivationPath, 
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), null, DataProtectionScope.CurrentUser));
                // Makes the next Status read see the new record.
                Refresh();
            }
        }

        private static void DeleteActivation()
        {
            // Errors are swallowed: a record that cannot be deleted remains and is judged by
            // Evaluate as usual.
            try { if (File.Exists(ActivationPath)) File.Delete(ActivationPath); }
            catch { }
        }

        /// <summary>
        /// True, когда дата на компьютере раньше, чем помнит плагин.
        /// </summary>
        private static bool ClockRolledBack(DateTime now)
        {
            try
            {
                DateTime? file = null;
                // A missing file or folder just means no stamp there; any other error, such as a
                // failed decryption or wrong length, reaches the outer catch and counts as rolled
                // back.
                try { file = DecodeClock(File.ReadAllBytes(ClockPath)); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }

                DateTime? registry = null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClockRegistryPath))
                {
                    // A Clock value of the wrong kind or type is reported as rolled back; an
                    // absent value only means no stamp.
                    if (key != null && key.GetValueNames().Contains("Clock", StringComparer.OrdinalIgnoreCase))
                    {
                        if (key.GetValueKind("Clock") != Microsoft.Win32.RegistryValueKind.Binary)
                        {
                            return true;
                        }
                        if (!(key.GetValue("Clock") is byte[] encrypted))
                        {
                            return true;
                        }

                        registry = DecodeClock(encrypted);
                    }
                }

                DateTime current = now.ToUniversalTime();

                // The later of the two stamps counts, so losing one copy does not reset the check;
                // with neither stamp, last is the minimum date and any current time passes.
                DateTime last = new DateTime(Math.Max(file?.Ticks ?? 0, registry?.Ticks ?? 0), DateTimeKind.Utc);
                // Rolled back only when the stored time is more than two hours ahead: stamp 10:00
                // and now 9:00 passes, now 7:30 fails.
                if (last - current > ClockTolerance) return true;

                // The stamp only moves forward, so in the 9:00 case it stays at 10:00; both stores
                // are rewritten only when either differs, which also restores a missing copy.
                DateTime latest = current > last ? current : last;
                if (file != latest || registry != latest) WriteClock(latest);
                return false;
            }
            catch (Exception e)
            {
                EvdefenLogger.Info("Ошибка контроля даты лицензии: " + e.Message);
                // A failed check counts as rolled back, so paid mode stays off until the clock can
                // be read.
                return true;
            }
        }

        private static DateTime DecodeClock(byte[] encrypted)
        {
            byte[] clear = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            // A valid record is exactly the eight bytes of a tick count; anything else throws.
            if (clear.Length != 8)
            {
                throw new InvalidDataException("Invalid license clock record length.");
            }

            // BitConverter uses machine byte order, the same order WriteClock used.
            return new DateTime(BitConverter.ToInt64(clear, 0), DateTimeKind.Utc);
        }

        private static void WriteClock(DateTime utc)
        {
            // The same encrypted bytes go to both the file and the registry value, so either copy
            // can stand in for the other on the next check.
            byte[] encrypted = ProtectedData.Protect(BitConverter.GetBytes(utc.Ticks), null,
                DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(ClockPath, encrypted);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClockRegistryPath))
            {
                key.SetValue("Clock", encrypted, Microsoft.Win32.RegistryValueKind.Binary);
            }
        }

        /// <summary>Одна запись о привязке ключа.</summary>
        internal sealed class Activation
        {
            /// <summary>
            /// Id and Email come from the key, Device from DeviceCode.Current, and CheckedUtc is
            /// when the server last confirmed this computer.
            /// </summary>
            public string Id { get; set; }
            public string Device { get; set; }
            public string Email { get; set; }
            public DateTime CheckedUtc { get; set; }
        }
    }

}
