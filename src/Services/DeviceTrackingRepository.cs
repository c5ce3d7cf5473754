/*
 * Reads and writes device tracking data in SQL Server: modules, their last reported status, a
 * position history and an event log. Each public method opens its own connection from the stored
 * connection string and runs one parameterized statement. Methods that read then map each row into
 * a model object, so the only state shared between calls is that string.
 * InsertSosAckOperatorEventAsync and GetLiveModuleStatusesAsync are linked through the event
 * table. The acknowledgement row the first writes is what the second reads back as the last
 * acknowledgement time, returned next to the last SOS time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services
{
    public sealed class DeviceTrackingRepository
    {
        private readonly string _connectionString;

        /// <summary>
        /// The string is stored as given; a null or malformed value fails only inside a later
        /// method call, when a connection is built or opened from it.
        /// </summary>
        public DeviceTrackingRepository(string connectionString)
        {
            _connectionString = connectionString;
        }
        /// <summary>
        /// Status columns are null for a module with no DeviceLastStatus row. LastSosUtc or
        /// LastAckUtc is null when no matching event exists, because OUTER APPLY keeps the module
        /// and MAX over no rows gives NULL.
        /// </summary>
        public async Task<IReadOnlyList<ModuleLiveStatusModel>> GetLiveModuleStatusesAsync(string? projectId)
        {
            var results = new List<ModuleLiveStatusModel>();

            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The query starts from Modules, so a device known only to DeviceLastStatus never
            // appears. An event other than SOS_ACK_OPERATOR counts as an SOS if its code is SOS,
            // its label contains SOS, or its severity is SOS or CRITICAL. The checks ignore case
            // and treat NULL as empty text. The acknowledgement time is the newest
            // SOS_ACK_OPERATOR event, which InsertSosAckOperatorEventAsync writes. A null project
            // returns every module. A module matches a project through either its own ProjectId or
            // the one in its last status.
            const string sql = @"SELECT
    COALESCE(m.Imei, dls.DeviceId) AS DeviceId,
    m.Imei,
    m.Nom AS NomModule,
    COALESCE(dls.ProjectId, m.ProjectId) AS ProjectId,
    dls.ProjectName,
    m.EtatProduction,
    m.VersionFirmware,
    m.ModeleModule,
    dls.BatteryPercent,
    dls.SignalCsq,
    dls.Latitude,
    dls.Longitude,
    dls.PrecisionM,
    dls.PreciseValid,
    dls.TrackValid,
    dls.DateReceptionUtc,
    m.DateDerniereConnexionUtc,
    sos.LastSosUtc,
    ack.LastAckUtc
FROM dbo.Modules m
LEFT JOIN dbo.DeviceLastStatus dls ON m.Imei = dls.DeviceId
OUTER APPLY
(
    SELECT MAX(de.DateReceptionUtc) AS LastSosUtc
    FROM dbo.DeviceEvents de
    WHERE de.DeviceId = COALESCE(m.Imei, dls.DeviceId)
      AND UPPER(COALESCE(de.EventCode, '')) <> 'SOS_ACK_OPERATOR'
      AND (
          UPPER(COALESCE(de.EventCode, '')) = 'SOS'
          OR UPPER(COALESCE(de.EventLabel, '')) LIKE '%SOS%'
          OR UPPER(COALESCE(de.Severity, '')) IN ('SOS', 'CRITICAL')
      )
) sos
OUTER APPLY
(
    SELECT MAX(de.DateReceptionUtc) AS LastAckUtc
    FROM dbo.DeviceEvents de
    WHERE de.DeviceId = COALESCE(m.Imei, dls.DeviceId)
      AND UPPER(COALESCE(de.EventCode, '')) = 'SOS_ACK_OPERATOR'
) ack
WHERE (@ProjectId IS NULL OR m.ProjectId = @ProjectId OR dls.ProjectId = @ProjectId);";
            await using var command = new SqlCommand(sql, connection);
            // A null project must go in as DBNull.Value so that '@ProjectId IS NULL' is true and
            // every module passes; AddWithValue with a plain null would leave the parameter unsent
            // and fail the query.
            command.Parameters.AddWithValue("@ProjectId", (object?)projectId ?? DBNull.Value);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The 'as' casts turn DBNull into null for optional columns, but they give a value
                // only when the column's CLR type is exactly the cast type, so the SQL types must
                // map to double, int and bool. Imei falls back to the coalesced DeviceId when the
                // module's own column is null.
                results.Add(new ModuleLiveStatusModel
                {
                    DeviceId = reader.GetString(reader.GetOrdinal("DeviceId")),
                    Imei = reader["Imei"] as string ?? reader.GetString(reader.GetOrdinal("DeviceId")),
                    NomModule = reader["NomModule"] as string,
                    ProjectId = reader["ProjectId"] as string,
                    ProjectName = reader["ProjectName"] as string,
                    EtatProduction = reader["EtatProduction"] as string,
                    VersionFirmware = reader["VersionFirmware"] as string,
                    ModeleModule = reader["ModeleModule"] as string,
                    Latitude = reader["Latitude"] as double?,
                    Longitude = reader["Longitude"] as double?,
                    PrecisionM = reader["PrecisionM"] as double?,
                    SignalCsq = reader["SignalCsq"] as int?,
                    BatteryPercent = reader["BatteryPercent"] as int?,
                    PreciseValid = reader["PreciseValid"] as bool?,
                    TrackValid = reader["TrackValid"] as bool?,
                    DateReceptionUtc = UtcRelativeTimeFormatter.EnsureUtc(reader["DateReceptionUtc"] as DateTime?),
                    DateDerniereConnexionUtc = UtcRelativeTimeFormatter.EnsureUtc(reader["DateDerniereConnexionUtc"] as DateTime?),
                    LastSosUtc = UtcRelativeTimeFormatter.EnsureUtc(reader["LastSosUtc"] as DateTime?),
                    LastAckUtc = UtcRelativeTimeFormatter.EnsureUtc(reader["LastAckUtc"] as DateTime?)
                });
            }

            // The query has no ORDER BY, so the list comes back in whatever order the server
            // produced.
            return results;
        }

        /// <summary>
        /// Returns at most maxPoints positions for one device received at or after sinceUtc, oldest
        /// first. Rows with a missing coordinate, or with both coordinates exactly 0, are dropped
        /// before the limit, so they never use a slot. Example: with 800 valid rows in range and
        /// maxPoints 500, the CTE keeps the newest 500 by descending time. The outer query re-sorts
        /// them ascending, so the track ends at the latest point.
        /// </summary>
        public async Task<IReadOnlyList<DeviceStatusHistoryModel>> GetStatusHistoryAsync(
            string deviceId,
            DateTime sinceUtc,
            int maxPoints = 500)
        {
            var results = new List<DeviceStatusHistoryModel>();

            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = @"WITH LastPoints AS
(
    SELECT TOP (@MaxPoints)
        Id,
        DeviceId,
        ProjectId,
        ProjectName,
        MessageId,
        GpsSource,
        Latitude,
        Longitude,
        PrecisionM,
        Satellites,
        SignalCsq,
        BatteryPercent,
        PreciseValid,
        TrackValid,
        DateReceptionUtc,
        RawJson
    FROM dbo.DeviceStatusHistory
    WHERE DeviceId = @DeviceId
      AND DateReceptionUtc >= @SinceUtc
      AND Latitude IS NOT NULL
      AND Longitude IS NOT NULL
      AND NOT (Latitude = 0 AND Longitude = 0)
    ORDER BY DateReceptionUtc DESC
)
SELECT
    Id,
    DeviceId,
    ProjectId,
    ProjectName,
    MessageId,
    GpsSource,
    Latitude,
    Longitude,
    PrecisionM,
    Satellites,
    SignalCsq,
    BatteryPercent,
    PreciseValid,
    TrackValid,
    DateReceptionUtc,
    RawJson
FROM LastPoints
ORDER BY DateReceptionUtc ASC;";

            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@DeviceId", deviceId);
            // AddWithValue types a DateTime as SQL datetime, so a sinceUtc before 1753, such as
            // DateTime.MinValue, makes the call fail; the value's Kind plays no part in the
            // comparison.
            command.Parameters.AddWithValue("@SinceUtc", sinceUtc);
            // maxPoints feeds TOP: 0 returns an empty list, and SQL Server rejects a negative
            // value.
            command.Parameters.AddWithValue("@MaxPoints", maxPoints);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                results.Add(new DeviceStatusHistoryModel
                {
                    Id = reader.GetInt64(reader.GetOrdinal("Id")),
                    DeviceId = reader.GetString(reader.GetOrdinal("DeviceId")),
                    ProjectId = reader["ProjectId"] as string,
                    ProjectName = reader["ProjectName"] as string,
                    MessageId = reader["MessageId"] as string,
                    GpsSource = reader["GpsSource"] as int?,
                    Latitude = Convert.ToDouble(reader["Latitude"]),
                    Longitude = Convert.ToDouble(reader["Longitude"]),
                    PrecisionM = reader["PrecisionM"] as double?,
                    Satellites = reader["Satellites"] as int?,
                    SignalCsq = reader["SignalCsq"] as int?,
                    BatteryPercent = reader["BatteryPercent"] as int?,
                    PreciseValid = reader["PreciseValid"] as bool?,
                    TrackValid = reader["TrackValid"] as bool?,
                    DateReceptionUtc = UtcRelativeTimeFormatter.EnsureUtc(reader.GetDateTime(reader.GetOrdinal("DateReceptionUtc"))),
                    RawJson = reader["RawJson"] as string
                });
            }

            return results;
        }
        /// <summary>
        /// Lists the newest events of one device, newest first, capped at maxRows. Acknowledgement
        /// rows written by InsertSosAckOperatorEventAsync are included like any other event.
        /// </summary>
        public async Task<IReadOnlyList<DeviceEventModel>> GetDeviceEventsAsync(string deviceId, int maxRows = 200)
        {
            var results = new List<DeviceEventModel>();

            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = @"SELECT TOP (@MaxRows)
    Id,
    MessageId,
    DeviceId,
    ProjectId,
    EventCode,
    EventLabel,
    Severity,
    Latitude,
    Longitude,
    BatteryPercent,
    SignalCsq,
    DateReceptionUtc,
    RawJson,
    ProjectName
FROM dbo.DeviceEvents
WHERE DeviceId = @DeviceId
ORDER BY DateReceptionUtc DESC;";

            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@DeviceId", deviceId);
            command.Parameters.AddWithValue("@MaxRows", maxRows);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Id, DeviceId and DateReceptionUtc use typed getters, so a NULL in any of them
                // throws while mapping; the other fields accept NULL.
                results.Add(new DeviceEventModel
                {
                    Id = reader.GetInt64(reader.GetOrdinal("Id")),
                    MessageId = reader["MessageId"] as string,
                    DeviceId = reader.GetString(reader.GetOrdinal("DeviceId")),
                    ProjectId = reader["ProjectId"] as string,
                    EventCode = reader["EventCode"] as string,
                    EventLabel = reader["EventLabel"] as string,
                    Severity = reader["Severity"] as string,
                    Latitude = reader["Latitude"] as double?,
                    Longitude = reader["Longitude"] as double?,
                    BatteryPercent = reader["BatteryPercent"] as int?,
                    SignalCsq = reader["SignalCsq"] as int?,
                    DateReceptionUtc = UtcRelativeTimeFormatter.EnsureUtc(reader.GetDateTime(reader.GetOrdinal("DateReceptionUtc"))),
                    RawJson = reader["RawJson"] as string,
                    ProjectName = reader["ProjectName"] as string
                });
            }

            return results;
        }
        /// <summary>
        /// Same columns and mapping as GetDeviceEventsAsync, but across all devices. The project
        /// filter reads only DeviceEvents.ProjectId, unlike the live status query, so an event
        /// whose own ProjectId is NULL is returned only when projectId is null.
        /// </summary>
        public async Task<IReadOnlyList<DeviceEventModel>> GetRecentEventsAsync(string? projectId, int maxRows = 200)
        {
            var results = new List<DeviceEventModel>();

            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = @"SELECT TOP (@MaxRows)
    Id,
    MessageId,
    DeviceId,
    ProjectId,
    EventCode,
    EventLabel,
    Severity,
    Latitude,
    Longitude,
    BatteryPercent,
    SignalCsq,
    DateReceptionUtc,
    RawJson,
    ProjectName
FROM dbo.DeviceEvents
WHERE (@ProjectId IS NULL OR ProjectId = @ProjectId)
ORDER BY DateReceptionUtc DESC;";

            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@ProjectId", (object?)projectId ?? DBNull.Value);
            command.Parameters.AddWithValue("@MaxRows", maxRows);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                results.Add(new DeviceEventModel
                {
                    Id = reader.GetInt64(reader.GetOrdinal("Id")),
                    MessageId = reader["MessageId"] as string,
                    DeviceId = reader.GetString(reader.GetOrdinal("DeviceId")),
                    ProjectId = reader["ProjectId"] as string,
                    EventCode = reader["EventCode"] as string,
                    EventLabel = reader["EventLabel"] as string,
                    Severity = reader["Severity"] as string,
                    Latitude = reader["Latitude"] as double?,
                    Longitude = reader["Longitude"] as double?,
                    BatteryPercent = reader["BatteryPercent"] as int?,
                    SignalCsq = reader["SignalCsq"] as int?,
                    DateReceptionUtc = UtcRelativeTimeFormatter.EnsureUtc(reader.GetDateTime(reader.GetOrdinal("DateReceptionUtc"))),
                    RawJson = reader["RawJson"] as string,
                    ProjectName = reader["ProjectName"] as string
                });
            }

            return results;
        }
        /// <summary>
        /// Records an operator acknowledgement of a device's SOS by adding a new event row with
        /// severity INFO; existing rows are neither updated nor removed.
        /// </summary>
        public async Task InsertSosAckOperatorEventAsync(string deviceId, string? projectId)
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The one-row FROM with LEFT JOINs on 1 = 1 makes the INSERT write exactly one row
            // even when the device has no status or module row; the missing columns are then NULL.
            // ProjectId takes the argument first, then the latest status, then the module, while
            // ProjectName comes only from the status snapshot. The label contains SOS, which is
            // why the live status query excludes the SOS_ACK_OPERATOR code before its SOS label
            // test. Without that exclusion, each acknowledgement would also count as a new SOS.
            const string sql = @";WITH Snapshot AS
(
    SELECT TOP (1)
        dls.ProjectId,
        dls.ProjectName,
        dls.Latitude,
        dls.Longitude,
        dls.BatteryPercent,
        dls.SignalCsq
    FROM dbo.DeviceLastStatus dls
    WHERE dls.DeviceId = @DeviceId
    ORDER BY dls.DateReceptionUtc DESC
),
ModuleFallback AS
(
    SELECT TOP (1)
        m.ProjectId
    FROM dbo.Modules m
    WHERE m.Imei = @DeviceId
)
INSERT INTO dbo.DeviceEvents
(
    MessageId,
    DeviceId,
    ProjectId,
    EventCode,
    EventLabel,
    Severity,
    Latitude,
    Longitude,
    BatteryPercent,
    SignalCsq,
    DateReceptionUtc,
    RawJson,
    ProjectName
)
SELECT
    @MessageId,
    @DeviceId,
    COALESCE(@ProjectId, s.ProjectId, mf.ProjectId),
    'SOS_ACK_OPERATOR',
    'SOS acquitté opérateur',
    'INFO',
    s.Latitude,
    s.Longitude,
    s.BatteryPercent,
    s.SignalCsq,
    SYSUTCDATETIME(),
    @RawJson,
    s.ProjectName
FROM (SELECT 1 AS X) x
LEFT JOIN Snapshot s ON 1 = 1
LEFT JOIN ModuleFallback mf ON 1 = 1;";

            await using var command = new SqlCommand(sql, connection);
            // The message id joins the device id and the Unix time in milliseconds; device A1 at
            // 1000 ms gives ACK-A1-1000.
            var ackMessageId = $"ACK-{deviceId}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // The doubled braces produce literal braces in the interpolated string. operatorUtc
            // comes from the application clock in round-trip format, while the row's
            // DateReceptionUtc comes from the database server's clock, so the two can differ
            // slightly.
            var rawJson = $"{{\"type\":\"SOS_ACK_OPERATOR\",\"deviceId\":\"{deviceId}\",\"operatorUtc\":\"{DateTime.UtcNow:O}\"}}";

            command.Parameters.AddWithValue("@MessageId", ackMessageId);
            command.Parameters.AddWithValue("@DeviceId", deviceId);
            command.Parameters.AddWithValue("@ProjectId", (object?)projectId ?? DBNull.Value);
            command.Parameters.AddWithValue("@RawJson", rawJson);

            await command.ExecuteNonQueryAsync();
        }

    }
}
