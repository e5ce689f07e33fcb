using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdefen.Commands.Collisions;
using Evdefen.Commands.Updates;

namespace Evdefen.Cloud
{
    /// <summary>
    /// Профиль сайта на этом компьютере: вход по коду из личного кабинета, список компьютеров
    /// профиля и отправка запусков инструментов.
    /// </summary>
    internal static class EvdefenCloudService
    {
        private static readonly object Gate = new object();
        private static CloudConnectionData _cached;
        private static bool _loaded;
        private static readonly SemaphoreSlim SyncGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// EVDEFEN_CLOUD_ORIGIN points the profile at another site, for example a local stand-in.
        /// </summary>
        private static string Origin
        {
            get
            {
                string origin = Environment.GetEnvironmentVariable("EVDEFEN_CLOUD_ORIGIN");
                return string.IsNullOrWhiteSpace(origin) ? "https://app.example" : origin.Trim();
            }
        }

        /// <summary>Страница личного кабинета на сайте.</summary>
        public static string ProfileUrl
        {
            get { return Origin.TrimEnd('/') + "/profile"; }
        }

        /// <summary>
        /// The stored profile, read from disk once; null when there is none.
        /// </summary>
        public static CloudConnectionData CachedConnection
        {
            get
            {
                lock (Gate)
                {
                    if (!_loaded)
                    {
                        _cached = CloudConnectionStore.Load();
                        _loaded = true;
                    }
                    return _cached;
                }
            }
        }

        public static bool IsConnected
        {
            get
            {
                CloudConnectionData connection = CachedConnection;
                return connection != null && connection.IsValid;
            }
        }

        /// <summary>
        /// Обменивает код из личного кабинета на токен этого компьютера и сохраняет профиль.
        /// Ошибку сети или неверный код отдаёт вызывающему.
        /// </summary>
        public static async Task ConnectAsync(string code, CancellationToken cancellationToken)
        {
            using (var client = new EvdefenCloudClient(Origin))
            {
                DeviceAuthorization authorization = await client.ExchangeCodeAsync(code, cancellationToken, Environment.MachineName).ConfigureAwait(false);
                CloudProfile profile = await client.GetProfileAsync(authorization.Token, cancellationToken).ConfigureAwait(false);
                var connection = new CloudConnectionData
                {
                    Token = authorization.Token,
                    ExpiresAtUtc = DateTime.UtcNow.AddSeconds(authorization.ExpiresIn).ToString("o", CultureInfo.InvariantCulture),
                    DisplayName = profile?.User?.DisplayName,
                    Email = profile?.User?.Email,
                    RegisteredAt = profile?.User?.RegisteredAt,
                    ToolRuns = profile?.Stats?.ToolRuns ?? 0,
                    SavedMinutes = profile?.Stats?.SavedMinutes ?? 0,
                    LastEventAt = profile?.Stats?.LastEventAt
                };
                CloudConnectionStore.Save(connection);
                lock (Gate)
                {
                    _cached = connection;
                    _loaded = true;
                }
            }
            SyncInBackground();
        }

        /// <summary>Забывает профиль на этом компьютере.</summary>
        public static void Disconnect()
        {
            CloudConnectionStore.Delete();
            lock (Gate)
            {
                _cached = null;
                _loaded = true;
            }
        }

        /// <summary>Компьютеры профиля; null, когда профиль не подключён.</summary>
        public static async Task<CloudDevice[]> GetDevicesAsync(CancellationToken cancellationToken)
        {
            CloudConnectionData connection = CachedConnection;
            if (connection == null || !connection.IsValid) return null;
            using (var client = new EvdefenCloudClient(Origin))
            {
                return await client.GetDevicesAsync(connection.Token, Environment.MachineName, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The run waits in the local queue and goes out with the next successful sync, so runs
        /// made offline or before the profile was connected are not lost.
        /// </summary>
        public static void TrackToolRun(string evdefenButtonId)
        {
            CloudSyncStore.EnqueueToolRun(evdefenButtonId, 0);
            SyncInBackground();
        }

        internal static void SyncInBackground()
        {
            if (!IsConnected) return;
            Task.Run(SyncAsync);
        }

        /// <summary>
        /// Applies a reset made on the site after this computer's basis, then sends the queued tool
        /// runs in batches of 100, a queued achievement reset and the achievements that changed.
        /// Syncs run one after another, so a run queued during a sync goes out with the next one; a
        /// failure keeps the rest queued.
        /// </summary>
        internal static async Task SyncAsync()
        {
            await SyncGate.WaitAsync().ConfigureAwait(false);
            try
            {
                CloudConnectionData connection = CachedConnection;
                if (connection == null || !connection.IsValid) return;
                Func<List<CloudAchievementSnapshot>> achievements = () => EvdefenUsageTracker.Achievements().Select(row => new CloudAchievementSnapshot
                {
                    Id = row.Name, Title = row.Name, Description = row.Description, Icon = row.IconGlyph, Source = row.SourceText,
                    RarityName = row.RarityName, Secret = row.Secret, Earned = row.Earned, CurrentValue = row.CurrentValue, TargetValue = row.TargetValue
                }).ToList();
                using (var client = new EvdefenCloudClient(Origin))
                {
                    CloudProfile profile = await client.GetProfileAsync(connection.Token).ConfigureAwait(false);
                    CloudSyncStore.PrepareAchievementOwner(profile?.User?.Email);
                    DateTime remoteReset, basis;
                    if (DateTime.TryParse(profile?.AchievementResetAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out remoteReset)
                        && (!DateTime.TryParse(CloudSyncStore.AchievementResetBasis(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out basis) || remoteReset > basis))
                    {
                        CloudSyncStore.ApplyRemoteAchievementReset(remoteReset, achievements());
                        EvdefenUsageTracker.Reset();
                        RevitAchievementTracker.Reset(remoteReset);
                    }
                    List<CloudPendingToolRun> runs;
                    while ((runs = CloudSyncStore.PendingToolRuns(100)).Count > 0)
                    {
                        await client.SendToolRunsAsync(connection.Token, runs).ConfigureAwait(false);
                        CloudSyncStore.RemoveToolRuns(runs.Select(run => run.Id));
                    }
                    CloudPendingAchievementReset reset = CloudSyncStore.PendingAchievementReset();
                    List<CloudAchievementSnapshot> snapshots = achievements();
                    if (reset != null)
                    {
                        await client.ResetAchievementsAsync(connection.Token, reset).ConfigureAwait(false);
                        CloudSyncStore.MarkAchievementResetSynced(reset.Id, snapshots);
                    }
                    List<CloudAchievementSnapshot> changed = CloudSyncStore.ChangedAchievements(snapshots);
                    await client.SyncAchievementProgressAsync(connection.Token, changed, CloudSyncStore.AchievementResetBasis()).ConfigureAwait(false);
                    CloudSyncStore.MarkAchievementsSynced(changed);
                    CloudSyncStore.MarkSuccessfulSync();
                }
            }
            catch (Exception e)
            {
                EvdefenLogger.Info("Синхронизация с сайтом отложена: " + e.Message);
            }
            finally
            {
                SyncGate.Release();
            }
        }
    }
}
