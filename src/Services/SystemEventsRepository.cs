/*
 * Stores and reads application events in the SQL Server table dbo.SystemEvents, opening a new
 * connection for each call. Before each insert or query, EnsureSchemaAsync runs on the open
 * connection and creates the table and its two indexes if they are absent. After one success it is
 * skipped for the rest of this instance's life. AddEventAsync trims, cuts and normalizes its
 * inputs to fit the columns and returns the new identity value. GetEventsAsync turns each null
 * parameter into a disabled filter, returns rows newest first and maps each row through ReadEvent.
 * Blank optional strings are stored as NULL, and severity is reduced to INFO, WARNING or ERROR.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

public sealed class SystemEventsRepository
{
    /// <summary>
    /// These are the only severity values written by AddEventAsync; NormalizeSeverity maps any
    /// other input to INFO.
    /// </summary>
    public const string SeverityInfo = "INFO";
    public const string SeverityWarning = "WARNING";
    public const string SeverityError = "ERROR";

    private readonly string _connectionString;
    /// <summary>
    /// Set only after the schema script completes. The script's IF guards make a second run
    /// harmless, so two first calls at the same time can both run it.
    /// </summary>
    private bool _schemaEnsured;

    public SystemEventsRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<long> AddEventAsync(
        string eventType,
        string severity,
        string title,
        string? details = null,
        string? moduleImei = null,
        string? projectId = null,
        string? userName = null,
        DateTime? eventUtc = null,
        CancellationToken ct = default)
    {
        // Whitespace-only values are rejected here, before any connection is opened.
        if (string.IsNullOrWhiteSpace(eventType)) throw new ArgumentException("Type evenement obligatoire.", nameof(eventType));
        if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("Titre evenement obligatoire.", nameof(title));

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Must run after OpenAsync because it executes on this connection, and before the INSERT
        // so the table exists.
        await EnsureSchemaAsync(cn, ct);

        await using var cmd = new SqlCommand(@"
INSERT INTO dbo.SystemEvents
(
    EventUtc,
    EventType,
    Severity,
    ModuleImei,
    ProjectId,
    UserName,
    Title,
    Details
)
OUTPUT INSERTED.Id
VALUES
(
    @EventUtc,
    @EventType,
    @Severity,
    @ModuleImei,
    @ProjectId,
    @UserName,
    @Title,
    @Details
);", cn);

        // A missing time defaults to the current UTC time; a supplied value is stored as given,
        // and its Kind is not converted.
        cmd.Parameters.Add("@EventUtc", SqlDbType.DateTime2).Value = eventUtc ?? DateTime.UtcNow;
        // Trimmed, then cut to the column width: a 60-character type is stored as its first 50
        // characters.
        cmd.Parameters.Add("@EventType", SqlDbType.NVarChar, 50).Value = TrimToMaxLength(eventType, 50);
        // For example, " warning " becomes "WARNING", while null, blank or "debug" become INFO.
        cmd.Parameters.Add("@Severity", SqlDbType.NVarChar, 20).Value = NormalizeSeverity(severity);
        // Blank optional values become NULL; any other value is trimmed.
        cmd.Parameters.Add("@ModuleImei", SqlDbType.NVarChar, 30).Value = DbValue(moduleImei);
        cmd.Parameters.Add("@ProjectId", SqlDbType.NVarChar, 100).Value = DbValue(projectId);
        cmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = DbValue(userName);
        cmd.Parameters.Add("@Title", SqlDbType.NVarChar, 200).Value = TrimToMaxLength(title, 200);
        // A size of -1 matches the NVARCHAR(MAX) column.
        cmd.Parameters.Add("@Details", SqlDbType.NVarChar, -1).Value = DbValue(details);

        // OUTPUT INSERTED.Id makes the scalar result the identity value just generated.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    public async Task<IReadOnlyList<SystemEventModel>> GetEventsAsync(
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        string? moduleImei = null,
        string? eventType = null,
        string? severity = null,
        int limit = 500,
        CancellationToken ct = default)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await EnsureSchemaAsync(cn, ct);

        const string sql = @"SELECT TOP (@Limit)
    Id,
    EventUtc,
    EventType,
    Severity,
    ModuleImei,
    ProjectId,
    UserName,
    Title,
    Details
FROM dbo.SystemEvents
WHERE (@FromUtc IS NULL OR EventUtc >= @FromUtc)
  AND (@ToUtc IS NULL OR EventUtc <= @ToUtc)
  AND (@ModuleImei IS NULL OR ModuleImei LIKE @ModuleImeiLike)
  AND (@EventType IS NULL OR EventType = @EventType)
  AND (@Severity IS NULL OR Severity = @Severity)
ORDER BY EventUtc DESC, Id DESC;";

        await using var cmd = new SqlCommand(sql, cn);
        // The limit is kept between 1 and 5000: 0 becomes 1 and 10000 becomes 5000.
        cmd.Parameters.Add("@Limit", SqlDbType.Int).Value = Math.Clamp(limit, 1, 5000);
        cmd.Parameters.Add("@FromUtc", SqlDbType.DateTime2).Value = DbValue(fromUtc);
        cmd.Parameters.Add("@ToUtc", SqlDbType.DateTime2).Value = DbValue(toUtc);
        // This parameter only switches the module filter on or off in the WHERE clause; the match
        // itself uses @ModuleImeiLike.
        cmd.Parameters.Add("@ModuleImei", SqlDbType.NVarChar, 30).Value = DbValue(moduleImei);
        // This is a substring match, so "1234" becomes "%1234%". The width of 40 leaves room for
        // the two wildcards around a 30-character value.
        cmd.Parameters.Add("@ModuleImeiLike", SqlDbType.NVarChar, 40).Value =
            string.IsNullOrWhiteSpace(moduleImei) ? DBNull.Value : $"%{moduleImei.Trim()}%";
        cmd.Parameters.Add("@EventType", SqlDbType.NVarChar, 50).Value = DbValue(eventType);
        // Blank means no severity filter. Any unrecognized value is normalized to INFO, so
        // filtering on "debug" returns INFO events.
        cmd.Parameters.Add("@Severity", SqlDbType.NVarChar, 20).Value = DbValue(NormalizeSeverityOrNull(severity));

        var results = new List<SystemEventModel>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(ReadEvent(reader));

        return results;
    }

    /// <summary>
    /// Passes only a module filter, leaving event type and severity unfiltered.
    /// </summary>
    public Task<IReadOnlyList<SystemEventModel>> GetModuleEventsAsync(
        string moduleImei,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int limit = 500,
        CancellationToken ct = default)
        => GetEventsAsync(fromUtc, toUtc, moduleImei, null, null, limit, ct);

    private async Task EnsureSchemaAsync(SqlConnection cn, CancellationToken ct)
    {
        // If the script throws, the flag stays false and the next call tries again.
        if (_schemaEnsured) return;

        // Each CREATE is guarded by an existence check, so the script can be rerun against an
        // existing database without errors.
        const string sql = @"IF OBJECT_ID(N'dbo.SystemEvents', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SystemEvents
    (
        Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SystemEvents PRIMARY KEY,
        EventUtc DATETIME2 NOT NULL,
        EventType NVARCHAR(50) NOT NULL,
        Severity NVARCHAR(20) NOT NULL,
        ModuleImei NVARCHAR(30) NULL,
        ProjectId NVARCHAR(100) NULL,
        UserName NVARCHAR(100) NULL,
        Title NVARCHAR(200) NOT NULL,
        Details NVARCHAR(MAX) NULL
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.SystemEvents') AND name = N'IX_SystemEvents_EventUtc')
    CREATE INDEX IX_SystemEvents_EventUtc ON dbo.SystemEvents(EventUtc DESC);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.SystemEvents') AND name = N'IX_SystemEvents_ModuleImei')
    CREATE INDEX IX_SystemEvents_ModuleImei ON dbo.SystemEvents(ModuleImei);";

        await using var cmd = new SqlCommand(sql, cn);
        await cmd.ExecuteNonQueryAsync(ct);
        _schemaEnsured = true;
    }

    /// <summary>
    /// DATETIME2 stores no time zone, so EventUtc is marked Utc on the way out. NULL text columns
    /// fall back to an empty string or INFO.
    /// </summary>
    private static SystemEventModel ReadEvent(SqlDataReader reader)
        => new()
        {
            Id = Convert.ToInt64(reader["Id"]),
            EventUtc = DateTime.SpecifyKind(Convert.ToDateTime(reader["EventUtc"]), DateTimeKind.Utc),
            EventType = reader["EventType"] as string ?? string.Empty,
            Severity = reader["Severity"] as string ?? SeverityInfo,
            ModuleImei = reader["ModuleImei"] as string,
            ProjectId = reader["ProjectId"] as string,
            UserName = reader["UserName"] as string,
            Title = reader["Title"] as string ?? string.Empty,
            Details = reader["Details"] as string
        };

    private static string NormalizeSeverity(string? severity)
        => NormalizeSeverityOrNull(severity) ?? SeverityInfo;

    private static string? NormalizeSeverityOrNull(string? severity)
    {
        if (string.IsNullOrWhiteSpace(severity)) return null;
        var normalized = severity.Trim().ToUpperInvariant();
        // Only WARNING and ERROR pass through; any other non-blank value becomes INFO.
        return normalized is SeverityWarning or SeverityError ? normalized : SeverityInfo;
    }

    private static string TrimToMaxLength(string value, int maxLength)
    {
        var normalized = value.Trim();
        // For example, a value of "  abc  " with maxLength 2 is trimmed to "abc" and then cut to
        // "ab".
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    private static object DbValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// A null date becomes DBNull, so the matching SQL filter is skipped.
    /// </summary>
    private static object DbValue(DateTime? value)
        => value.HasValue ? value.Value : DBNull.Value;
}
