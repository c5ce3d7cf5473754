/*
 * Stores firmware releases and per-IMEI OTA assignments in SQL Server, and records audit events
 * for assignment changes. Each public method opens its own connection. Several methods first check
 * whether the FirmwareVariant and Progress columns exist, then pick SQL that fits the schema.
 * Where FirmwareVariant is missing, the variant is kept as a "[VARIANT=...]" prefix at the head of
 * ReleaseNotes: AddVariantPrefix writes it and ExtractVariantFromReleaseNotes reads it back.
 * Creating an assignment, updating its status, resetting it or failing it logs an event through
 * SystemEventsRepository, and errors from that write are swallowed.
 */
using System.Data;
using KayakAudioguide.Models;
using Microsoft.Data.SqlClient;

namespace KayakAudioguide.Services;

public sealed class FirmwareVersionsRepository
{
    /// <summary>
    /// Every public method opens a new SqlConnection from this string and disposes it before
    /// returning; no connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Built from the same connection string and used only by AddOtaEventSafeAsync to write OTA
    /// audit rows.
    /// </summary>
    private readonly SystemEventsRepository _eventsRepository;

    /// <summary>
    /// No validation is done here, so a bad connection string only fails when the first query opens
    /// a connection.
    /// </summary>
    public FirmwareVersionsRepository(string connectionString)
    {
        _connectionString = connectionString;
        _eventsRepository = new SystemEventsRepository(connectionString);
    }

    /// <summary>
    /// Returns the active releases, grouped by code, variant and module type. Within each group the
    /// newest version comes first. When the variant column is absent, the variant comes from the
    /// release-notes prefix inside ReadFirmwareVersion.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareVersionModel>> GetActiveFirmwareVersionsAsync(
        CancellationToken cancellationToken = default)
    {
        var results = new List<FirmwareVersionModel>();

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);
        // The schema check runs on every call and is not cached, so a column added while the
        // program runs is picked up by the next call.
        var hasVariantColumn = await HasFirmwareVersionsVariantColumnAsync(cn, cancellationToken);

        // Without the variant column, the query still returns a FirmwareVariant column as NULL
        // cast, so ReadFirmwareVersion can read one shape for both schemas.
        await using var cmd = new SqlCommand(hasVariantColumn
            ? @"SELECT
    Id,
    FirmwareCode,
    Version,
    ModuleType,
    FirmwareVariant,
    BinUrl,
    Sha256,
    IsActive,
    IsMandatory,
    ReleaseNotes,
    CreatedAtUtc
FROM dbo.FirmwareVersions
WHERE IsActive = 1
ORDER BY FirmwareCode, FirmwareVariant, ModuleType, Version DESC, CreatedAtUtc DESC;"
            : @"SELECT
    Id,
    FirmwareCode,
    Version,
    ModuleType,
    CAST(NULL AS NVARCHAR(20)) AS FirmwareVariant,
    BinUrl,
    Sha256,
    IsActive,
    IsMandatory,
    ReleaseNotes,
    CreatedAtUtc
FROM dbo.FirmwareVersions
WHERE IsActive = 1
ORDER BY FirmwareCode, ModuleType, Version DESC, CreatedAtUtc DESC;",
            cn);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(ReadFirmwareVersion(reader));
        }

        // Version is a text column, so SQL sorts 1.9 before 1.10: each group, kept in SQL order,
        // is sorted again on the version number (a version that does not parse keeps its place
        // after the numbered ones).
        return results
            .GroupBy(f => (f.FirmwareCode, f.FirmwareVariant, f.ModuleType))
            .SelectMany(g => g.OrderByDescending(f => System.Version.TryParse(f.Version, out var number) ? number : null))
            .ToList();
    }

    /// <summary>
    /// Form-level overload: it builds an active FirmwareVersionModel and hands it to the model
    /// overload, which does the URL, variant and duplicate checks. ModuleType and Sha256 are not
    /// set here, so they keep the model's defaults.
    /// </summary>
    public Task<int> AddFirmwareVersionAsync(
        string firmwareCode,
        string version,
        string binFileName,
        string firmwareVariant,
        string binUrl,
        bool isMandatory,
        string? releaseNotes,
        CancellationToken cancellationToken = default)
    {
        // The file name is required even when binUrl is given. A blank binUrl falls back to the
        // file name, which EnsureFirmwareBinUrl then turns into a public URL.
        if (string.IsNullOrWhiteSpace(binFileName))
        {
            throw new ArgumentException("Fichier firmware obligatoire.", nameof(binFileName));
        }

        return AddFirmwareVersionAsync(new FirmwareVersionModel
        {
            FirmwareCode = firmwareCode,
            Version = version,
            BinUrl = string.IsNullOrWhiteSpace(binUrl) ? binFileName : binUrl,
            FirmwareVariant = firmwareVariant,
            IsMandatory = isMandatory,
            ReleaseNotes = releaseNotes,
            IsActive = true
        }, cancellationToken);
    }

    /// <summary>
    /// Validates and completes the model in place (BinUrl, FirmwareVariant and, on the old schema,
    /// ReleaseNotes are rewritten). It then refuses a duplicate code/version/variant and inserts
    /// the row, returning the new Id taken from OUTPUT INSERTED.Id.
    /// </summary>
    public async Task<int> AddFirmwareVersionAsync(
        FirmwareVersionModel firmwareVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(firmwareVersion);
        // Runs before any connection opens, so a missing public OTA URL or a local URL fails
        // without touching the database.
        EnsureFirmwareBinUrl(firmwareVersion);
        // After this the variant is always NORMAL, SOS or FULL, so the duplicate check and the
        // insert compare and store the same value.
        firmwareVersion.FirmwareVariant = NormalizeFirmwareVariant(firmwareVersion.FirmwareVariant);

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);
        var hasVariantColumn = await HasFirmwareVersionsVariantColumnAsync(cn, cancellationToken);

        // The duplicate check and the insert are separate statements with no transaction around
        // them.
        if (await FirmwareVersionExistsAsync(cn, firmwareVersion, hasVariantColumn, cancellationToken))
        {
            throw new InvalidOperationException("Cette version firmware existe déjà pour cette variante.");
        }

        // The prefix is added only after the duplicate check, which builds its own prefix from the
        // variant, so existing notes do not affect the comparison.
        if (!hasVariantColumn)
        {
            firmwareVersion.ReleaseNotes = AddVariantPrefix(firmwareVersion.ReleaseNotes, firmwareVersion.FirmwareVariant);
        }

        await using var cmd = new SqlCommand(hasVariantColumn
            ? @"INSERT INTO dbo.FirmwareVersions
(
    FirmwareCode,
    Version,
    ModuleType,
    FirmwareVariant,
    BinUrl,
    Sha256,
    IsActive,
    IsMandatory,
    ReleaseNotes
)
OUTPUT INSERTED.Id
VALUES
(
    @FirmwareCode,
    @Version,
    @ModuleType,
    @FirmwareVariant,
    @BinUrl,
    @Sha256,
    @IsActive,
    @IsMandatory,
    @ReleaseNotes
);"
            : @"INSERT INTO dbo.FirmwareVersions
(
    FirmwareCode,
    Version,
    ModuleType,
    BinUrl,
    Sha256,
    IsActive,
    IsMandatory,
    ReleaseNotes
)
OUTPUT INSERTED.Id
VALUES
(
    @FirmwareCode,
    @Version,
    @ModuleType,
    @BinUrl,
    @Sha256,
    @IsActive,
    @IsMandatory,
    @ReleaseNotes
);",
            cn);

        AddFirmwareVersionParameters(cmd, firmwareVersion);

        // OUTPUT INSERTED.Id makes the INSERT return the identity as a single scalar, which is
        // converted to int.
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Queues a firmware for one module by inserting a PENDING row. The returned assignment Id
    /// shows up in GetPendingAssignmentsByImeiAsync for that IMEI and in the monitor list.
    /// </summary>
    public async Task<int> AssignFirmwareToModuleAsync(
        string imei,
        int firmwareVersionId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(imei))
        {
            throw new ArgumentException("IMEI obligatoire.", nameof(imei));
        }

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);
        // An unknown firmwareVersionId yields an empty string here rather than an exception, and
        // that string goes to the local-URL check.
        var binUrl = await GetFirmwareBinUrlAsync(cn, firmwareVersionId, cancellationToken);
        if (FirmwareHttpServerService.IsLocalOrPrivateFirmwareUrl(binUrl))
        {
            throw new InvalidOperationException("L'URL firmware est locale. Elle ne sera pas accessible par les modules 4G.");
        }

        await using var cmd = new SqlCommand(@"INSERT INTO dbo.ModuleFirmwareAssignments
(
    Imei,
    FirmwareVersionId,
    Status
)
OUTPUT INSERTED.Id
VALUES
(
    @Imei,
    @FirmwareVersionId,
    'PENDING'
);", cn);

        cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 30).Value = imei.Trim();
        cmd.Parameters.Add("@FirmwareVersionId", SqlDbType.Int).Value = firmwareVersionId;

        // The event is written only after the insert succeeds, and an audit failure does not undo
        // or block the assignment.
        var assignmentId = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
        await AddOtaEventSafeAsync(
            "OTA_REQUESTED",
            SystemEventsRepository.SeverityInfo,
            "Demande OTA creee",
            $"AssignmentId={assignmentId}; FirmwareVersionId={firmwareVersionId}",
            imei,
            cancellationToken);

        return assignmentId;
    }

    /// <summary>
    /// Deletes by Id only, and a missing Id affects no rows without error. Assignments pointing at
    /// the deleted row disappear from GetOtaAssignmentsAsync because that query uses an INNER JOIN.
    /// </summary>
    public async Task DeleteFirmwareVersionAsync(
        int firmwareVersionId,
        CancellationToken cancellationToken = default)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(@"DELETE FROM dbo.FirmwareVersions
WHERE Id = @FirmwareVersionId;", cn);

        cmd.Parameters.Add("@FirmwareVersionId", SqlDbType.Int).Value = firmwareVersionId;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the PENDING queue for one module, oldest first. Ties on RequestedAtUtc are broken by
    /// Id, so rows inserted in the same instant keep insertion order.
    /// </summary>
    public async Task<IReadOnlyList<ModuleFirmwareAssignmentModel>> GetPendingAssignmentsByImeiAsync(
        string imei,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(imei))
        {
            throw new ArgumentException("IMEI obligatoire.", nameof(imei));
        }

        var results = new List<ModuleFirmwareAssignmentModel>();

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        // Only the exact status PENDING is returned here. The monitor's "pending" filter also
        // includes SENT.
        await using var cmd = new SqlCommand(@"SELECT
    Id,
    Imei,
    FirmwareVersionId,
    Status,
    RequestedAtUtc,
    StartedAtUtc,
    CompletedAtUtc,
    ErrorMessage
FROM dbo.ModuleFirmwareAssignments
WHERE Imei = @Imei
  AND Status = 'PENDING'
ORDER BY RequestedAtUtc ASC, Id ASC;", cn);

        cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 30).Value = imei.Trim();

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(ReadModuleFirmwareAssignment(reader));
        }

        return results;
    }

    /// <summary>
    /// Lists assignments joined to their firmware, newest request first, optionally filtered by a
    /// UI status label. Assignments whose firmware row no longer exists are not returned because of
    /// the INNER JOIN.
    /// </summary>
    public async Task<IReadOnlyList<OtaAssignmentMonitorModel>> GetOtaAssignmentsAsync(
        string? statusFilter = null,
        CancellationToken cancellationToken = default)
    {
        // An unknown or null label gives an empty list, which turns the filter off rather than
        // returning nothing.
        var statuses = ResolveMonitorStatuses(statusFilter);
        var results = new List<OtaAssignmentMonitorModel>();

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);
        var hasProgressColumn = await HasModuleFirmwareAssignmentsProgressColumnAsync(cn, cancellationToken);
        var hasVariantColumn = await HasFirmwareVersionsVariantColumnAsync(cn, cancellationToken);

        // With the Progress column, a SUCCESS row always reports 100 whatever was stored; without
        // it Progress comes back as NULL.
        var sql = hasProgressColumn
            ? @"SELECT
    a.Id,
    a.Imei,
    f.FirmwareCode,
    f.Version,
    f.FirmwareVariant,
    f.BinUrl,
    a.Status,
    CASE
        WHEN a.Status = 'SUCCESS' THEN 100
        ELSE a.Progress
    END AS Progress,
    a.StartedAtUtc,
    a.CompletedAtUtc,
    a.RequestedAtUtc,
    a.ErrorMessage
FROM dbo.ModuleFirmwareAssignments a
INNER JOIN dbo.FirmwareVersions f ON f.Id = a.FirmwareVersionId
WHERE (@UseStatusFilter = 0 OR a.Status IN
(
    SELECT value FROM STRING_SPLIT(@Statuses, ',')
))
ORDER BY a.RequestedAtUtc DESC;"
            : @"SELECT
    a.Id,
    a.Imei,
    f.FirmwareCode,
    f.Version,
    CAST(NULL AS NVARCHAR(20)) AS FirmwareVariant,
    f.BinUrl,
    a.Status,
    CAST(NULL AS INT) AS Progress,
    a.StartedAtUtc,
    a.CompletedAtUtc,
    a.RequestedAtUtc,
    a.ErrorMessage
FROM dbo.ModuleFirmwareAssignments a
INNER JOIN dbo.FirmwareVersions f ON f.Id = a.FirmwareVersionId
WHERE (@UseStatusFilter = 0 OR a.Status IN
(
    SELECT value FROM STRING_SPLIT(@Statuses, ',')
))
ORDER BY a.RequestedAtUtc DESC;";

        // The two templates assume both columns are present or both absent, so the mixed cases are
        // patched by text replacement. With Progress but no variant, the variant column becomes a
        // NULL cast. With the variant but no Progress, the NULL cast is swapped back for the real
        // column.
        if (!hasVariantColumn)
        {
            sql = sql.Replace("f.FirmwareVariant,", "CAST(NULL AS NVARCHAR(20)) AS FirmwareVariant,");
        }
        else if (!hasProgressColumn)
        {
            sql = sql.Replace("CAST(NULL AS NVARCHAR(20)) AS FirmwareVariant,", "f.FirmwareVariant,");
        }

        await using var cmd = new SqlCommand(sql, cn);
        // The flag and the comma list travel together: for "EN COURS" the list is
        // "RECEIVED,STARTED,DOWNLOADING,INSTALLING", which STRING_SPLIT breaks back into rows for
        // the IN test.
        cmd.Parameters.Add("@UseStatusFilter", SqlDbType.Bit).Value = statuses.Count > 0;
        cmd.Parameters.Add("@Statuses", SqlDbType.NVarChar, 200).Value = statuses.Count == 0
            ? DBNull.Value
            : string.Join(",", statuses);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(ReadOtaAssignmentMonitor(reader));
        }

        return results;
    }

    /// <summary>
    /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases read
    /// as false.
    /// </summary>
    private static async Task<bool> HasModuleFirmwareAssignmentsProgressColumnAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var cmd = new SqlCommand(@"SELECT CONVERT(bit, CASE WHEN COL_LENGTH(N'dbo.ModuleFirmwareAssignments', N'Progress') IS NULL THEN 0 ELSE 1 END);", connection);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        // Any result that is not a boxed true, including DBNull, counts as false.
        return value is bool b && b;
    }

    private static async Task<bool> HasFirmwareVersionsVariantColumnAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var cmd = new SqlCommand(@"SELECT CONVERT(bit, CASE WHEN COL_LENGTH(N'dbo.FirmwareVersions', N'FirmwareVariant') IS NULL THEN 0 ELSE 1 END);", connection);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return value is bool b && b;
    }

    /// <summary>
    /// Counts releases with the same trimmed code and version and the same variant, and reports
    /// whether any exists.
    /// </summary>
    private static async Task<bool> FirmwareVersionExistsAsync(
        SqlConnection connection,
        FirmwareVersionModel model,
        bool hasVariantColumn,
        CancellationToken cancellationToken)
    {
        var variant = NormalizeFirmwareVariant(model.FirmwareVariant);
        // Without the variant column, the match is on release notes that begin with the same
        // prefix, e.g. "[VARIANT=SOS]". The second alternative matches rows with no prefix when
        // the variant parameter is empty.
        var sql = hasVariantColumn
            ? @"SELECT COUNT(1)
FROM dbo.FirmwareVersions
WHERE FirmwareCode = @FirmwareCode
  AND Version = @Version
  AND ISNULL(FirmwareVariant, N'') = ISNULL(@FirmwareVariant, N'');"
            : @"SELECT COUNT(1)
FROM dbo.FirmwareVersions
WHERE FirmwareCode = @FirmwareCode
  AND Version = @Version
  AND (
      LEFT(ISNULL(ReleaseNotes, N''), LEN(@VariantPrefix)) = @VariantPrefix
      OR (@FirmwareVariant = N'' AND (ReleaseNotes IS NULL OR LEFT(ReleaseNotes, 9) <> N'[VARIANT='))
  );";

        await using var cmd = new SqlCommand(sql, connection);
        cmd.Parameters.Add("@FirmwareCode", SqlDbType.NVarChar, 50).Value = model.FirmwareCode.Trim();
        cmd.Parameters.Add("@Version", SqlDbType.NVarChar, 50).Value = model.Version.Trim();
        cmd.Parameters.Add("@FirmwareVariant", SqlDbType.NVarChar, 20).Value = variant;
        // The prefix is built here from the normalized variant and is sent with both queries, even
        // though only the old-schema query uses it.
        cmd.Parameters.Add("@VariantPrefix", SqlDbType.NVarChar, 40).Value = "[VARIANT=" + variant + "]";

        return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken)) > 0;
    }

    /// <summary>
    /// Sets a new status and stamps the timing columns. StartedAtUtc is set only on the first
    /// STARTED. CompletedAtUtc is rewritten on every SUCCESS or FAILED. A null or blank
    /// errorMessage keeps the stored message.
    /// </summary>
    public async Task UpdateAssignmentStatusAsync(
        int assignmentId,
        string status,
        string? errorMessage = null,
        CancellationToken cancellationToken = default)
    {
        // The check runs on the raw value, before it is trimmed and upper-cased below, so
        // membership depends on how OtaAssignmentStatus.All compares strings.
        if (!OtaAssignmentStatus.All.Contains(status))
        {
            throw new ArgumentException("Statut OTA invalide : " + status, nameof(status));
        }

        var normalizedStatus = status.Trim().ToUpperInvariant();

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        // The update does not check the current status, so any transition allowed by the list
        // above is written as given; an unknown assignmentId changes no row.
        await using var cmd = new SqlCommand(@"UPDATE dbo.ModuleFirmwareAssignments
SET
    Status = @Status,
    StartedAtUtc = CASE
        WHEN @Status = 'STARTED' AND StartedAtUtc IS NULL THEN SYSUTCDATETIME()
        ELSE StartedAtUtc
    END,
    CompletedAtUtc = CASE
        WHEN @Status IN ('SUCCESS', 'FAILED') THEN SYSUTCDATETIME()
        ELSE CompletedAtUtc
    END,
    ErrorMessage = CASE
        WHEN @ErrorMessage IS NOT NULL THEN @ErrorMessage
        ELSE ErrorMessage
    END
WHERE Id = @AssignmentId;", cn);

        cmd.Parameters.Add("@AssignmentId", SqlDbType.Int).Value = assignmentId;
        cmd.Parameters.Add("@Status", SqlDbType.NVarChar, 30).Value = normalizedStatus;
        cmd.Parameters.Add("@ErrorMessage", SqlDbType.NVarChar, -1).Value = DbValue(errorMessage);

        await cmd.ExecuteNonQueryAsync(cancellationToken);
        // The audit event is written after the update, using the normalized status to choose the
        // event type.
        await AddOtaStatusEventSafeAsync(assignmentId, normalizedStatus, errorMessage, cancellationToken);
    }

    /// <summary>
    /// Puts an assignment back into the queue and clears its progress, timing and error fields.
    /// Because RequestedAtUtc is set to now, the row moves to the end of the pending queue and to
    /// the top of the monitor list.
    /// </summary>
    public async Task ResetAssignmentToPendingAsync(
        int assignmentId,
        CancellationToken cancellationToken = default)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        var hasProgressColumn = await HasModuleFirmwareAssignmentsProgressColumnAsync(cn, cancellationToken);

        // The Progress column is cleared only when it exists, so the same reset works on both
        // schemas.
        await using var cmd = new SqlCommand(hasProgressColumn
            ? @"UPDATE dbo.ModuleFirmwareAssignments
SET
    Status = 'PENDING',
    Progress = NULL,
    RequestedAtUtc = SYSUTCDATETIME(),
    StartedAtUtc = NULL,
    CompletedAtUtc = NULL,
    ErrorMessage = NULL
WHERE Id = @AssignmentId;"
            : @"UPDATE dbo.ModuleFirmwareAssignments
SET
    Status = 'PENDING',
    RequestedAtUtc = SYSUTCDATETIME(),
    StartedAtUtc = NULL,
    CompletedAtUtc = NULL,
    ErrorMessage = NULL
WHERE Id = @AssignmentId;", cn);

        cmd.Parameters.Add("@AssignmentId", SqlDbType.Int).Value = assignmentId;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        await AddOtaStatusEventSafeAsync(assignmentId, OtaAssignmentStatus.Pending, null, cancellationToken);
    }

    /// <summary>
    /// Unlike UpdateAssignmentStatusAsync, this always overwrites ErrorMessage, so a null or blank
    /// message clears the stored one.
    /// </summary>
    public async Task MarkAssignmentFailedAsync(
        int assignmentId,
        string? errorMessage,
        CancellationToken cancellationToken = default)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(@"UPDATE dbo.ModuleFirmwareAssignments
SET
    Status = 'FAILED',
    CompletedAtUtc = SYSUTCDATETIME(),
    ErrorMessage = @ErrorMessage
WHERE Id = @AssignmentId;", cn);

        cmd.Parameters.Add("@AssignmentId", SqlDbType.Int).Value = assignmentId;
        cmd.Parameters.Add("@ErrorMessage", SqlDbType.NVarChar, -1).Value = DbValue(errorMessage);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        await AddOtaStatusEventSafeAsync(assignmentId, OtaAssignmentStatus.Failed, errorMessage, cancellationToken);
    }

    /// <summary>
    /// Marks the assignment CANCELLED with a fixed user-cancel message and no audit event;
    /// CANCELLED is also not among the statuses mapped in AddOtaStatusEventSafeAsync.
    /// </summary>
    public async Task CancelAssignmentAsync(
        int assignmentId,
        CancellationToken cancellationToken = default)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(@"UPDATE dbo.ModuleFirmwareAssignments
SET
    Status = 'CANCELLED',
    CompletedAtUtc = SYSUTCDATETIME(),
    ErrorMessage = N'Annulé par l''utilisateur'
WHERE Id = @AssignmentId;", cn);

        cmd.Parameters.Add("@AssignmentId", SqlDbType.Int).Value = assignmentId;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Removes the assignment row outright, with no audit event.
    /// </summary>
    public async Task DeleteAssignmentAsync(
        int assignmentId,
        CancellationToken cancellationToken = default)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(@"DELETE FROM dbo.ModuleFirmwareAssignments
WHERE Id = @AssignmentId;", cn);

        cmd.Parameters.Add("@AssignmentId", SqlDbType.Int).Value = assignmentId;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    private static void AddFirmwareVersionParameters(SqlCommand cmd, FirmwareVersionModel model)
    {
        cmd.Parameters.Add("@FirmwareCode", SqlDbType.NVarChar, 50).Value = model.FirmwareCode.Trim();
        cmd.Parameters.Add("@Version", SqlDbType.NVarChar, 50).Value = model.Version.Trim();
        cmd.Parameters.Add("@ModuleType", SqlDbType.NVarChar, 50).Value = DbValue(model.ModuleType);
        cmd.Parameters.Add("@FirmwareVariant", SqlDbType.NVarChar, 20).Value = DbValue(model.FirmwareVariant);
        cmd.Parameters.Add("@BinUrl", SqlDbType.NVarChar, 500).Value = model.BinUrl.Trim();
        cmd.Parameters.Add("@Sha256", SqlDbType.NVarChar, 100).Value = DbValue(model.Sha256);
        cmd.Parameters.Add("@IsActive", SqlDbType.Bit).Value = model.IsActive;
        cmd.Parameters.Add("@IsMandatory", SqlDbType.Bit).Value = model.IsMandatory;
        cmd.Parameters.Add("@ReleaseNotes", SqlDbType.NVarChar, -1).Value = DbValue(model.ReleaseNotes);
    }

    /// <summary>
    /// Anything other than NORMAL, SOS or FULL, including null or "", becomes NORMAL. For example "
    /// sos " becomes "SOS" and "beta" becomes "NORMAL".
    /// </summary>
    private static string NormalizeFirmwareVariant(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return normalized is "NORMAL" or "SOS" or "FULL" ? normalized : "NORMAL";
    }

    /// <summary>
    /// Builds the release notes stored on the old schema. Notes "Fix GPS" with variant "sos" become
    /// "[VARIANT=SOS]\r\nFix GPS", and empty notes become just "[VARIANT=SOS]".
    /// </summary>
    private static string? AddVariantPrefix(string? releaseNotes, string? firmwareVariant)
    {
        var variant = NormalizeFirmwareVariant(firmwareVariant);
        var notes = releaseNotes?.Trim() ?? string.Empty;
        // Notes that already start with any variant tag are kept as they are, so the tag is never
        // doubled even if it names another variant.
        if (notes.StartsWith("[VARIANT=", StringComparison.OrdinalIgnoreCase))
        {
            return notes;
        }

        return string.IsNullOrWhiteSpace(notes)
            ? "[VARIANT=" + variant + "]"
            : "[VARIANT=" + variant + "]\r\n" + notes;
    }

    /// <summary>
    /// Makes model.BinUrl an absolute http or https URL. A URL the caller supplied is kept but must
    /// not be local or private. Anything else is rebuilt from the configured public OTA base.
    /// </summary>
    private static void EnsureFirmwareBinUrl(FirmwareVersionModel model)
    {
        // Only http and https absolute URLs are accepted as-is. A file path or a ftp URL goes to
        // the rebuilding branch below.
        if (!string.IsNullOrWhiteSpace(model.BinUrl) &&
            Uri.TryCreate(model.BinUrl.Trim(), UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            model.BinUrl = model.BinUrl.Trim();
            if (FirmwareHttpServerService.IsLocalOrPrivateFirmwareUrl(model.BinUrl))
            {
                throw new InvalidOperationException("L'URL firmware est locale. Elle ne sera pas accessible par les modules 4G.");
            }

            return;
        }

        // Rebuilding needs the public base URL, so without one the add fails here rather than
        // storing an address modules cannot reach.
        if (string.IsNullOrWhiteSpace(FirmwareHttpServerService.Current.OtaPublicBaseUrl))
        {
            throw new InvalidOperationException("Aucune URL publique OTA configurée. Les modules 4G ne pourront pas télécharger le firmware.");
        }

        // A blank value gets a name built from code and version. Otherwise only the last path
        // segment is kept, e.g. "uploads/fw_1.2.bin" gives "fw_1.2.bin".
        var fileName = string.IsNullOrWhiteSpace(model.BinUrl)
            ? FirmwareHttpServerService.BuildFirmwareFileName(model.FirmwareCode, model.Version)
            : Path.GetFileName(model.BinUrl.Trim());

        model.BinUrl = FirmwareHttpServerService.Current.BuildPublicFirmwareUrl(fileName);
    }

    /// <summary>
    /// Reads a release's URL on the caller's open connection. A missing row or a NULL value both
    /// come back as an empty string.
    /// </summary>
    private static async Task<string> GetFirmwareBinUrlAsync(
        SqlConnection cn,
        int firmwareVersionId,
        CancellationToken cancellationToken)
    {
        await using var cmd = new SqlCommand(@"SELECT BinUrl
FROM dbo.FirmwareVersions
WHERE Id = @FirmwareVersionId;", cn);

        cmd.Parameters.Add("@FirmwareVersionId", SqlDbType.Int).Value = firmwareVersionId;
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return value as string ?? string.Empty;
    }

    /// <summary>
    /// Turns a status change into an audit event with the assignment's IMEI and firmware as
    /// context. Statuses without a mapping below write nothing.
    /// </summary>
    private async Task AddOtaStatusEventSafeAsync(
        int assignmentId,
        string status,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        // PENDING maps to OTA_REQUESTED, so a reset is logged as a new request, the same type
        // AssignFirmwareToModuleAsync writes.
        var eventType = status switch
        {
            OtaAssignmentStatus.Started => "OTA_STARTED",
            OtaAssignmentStatus.Success => "OTA_SUCCESS",
            OtaAssignmentStatus.Failed => "OTA_FAILED",
            OtaAssignmentStatus.Pending => "OTA_REQUESTED",
            _ => null
        };

        if (eventType is null)
        {
            return;
        }

        var severity = eventType == "OTA_FAILED" ? SystemEventsRepository.SeverityError : SystemEventsRepository.SeverityInfo;
        var title = eventType switch
        {
            "OTA_STARTED" => "OTA demarree",
            "OTA_SUCCESS" => "OTA reussie",
            "OTA_FAILED" => "OTA en echec",
            _ => "Demande OTA creee"
        };

        // The context is read on a separate connection after the update, so the event shows the
        // assignment as it is once the update has run.
        var context = await GetAssignmentEventContextAsync(assignmentId, cancellationToken);
        await AddOtaEventSafeAsync(
            eventType,
            severity,
            title,
            $"AssignmentId={assignmentId}; Statut={status}; Firmware={context.FirmwareText}; Erreur={errorMessage ?? "-"}",
            context.Imei,
            cancellationToken);
    }

    /// <summary>
    /// Writes one event as user SYSTEM. Any exception from the write, cancellation included, is
    /// caught and dropped, so callers never see audit failures.
    /// </summary>
    private async Task AddOtaEventSafeAsync(
        string eventType,
        string severity,
        string title,
        string details,
        string? imei,
        CancellationToken cancellationToken)
    {
        try
        {
            await _eventsRepository.AddEventAsync(
                eventType,
                severity,
                title,
                details,
                imei,
                null,
                userName: "SYSTEM",
                ct: cancellationToken);
        }
        catch
        {
            // L'OTA ne doit jamais etre bloquee par l'audit.
        }
    }

    /// <summary>
    /// Returns the assignment's IMEI and a short firmware label for event details, or (null, "-")
    /// when the assignment does not exist.
    /// </summary>
    private async Task<(string? Imei, string FirmwareText)> GetAssignmentEventContextAsync(
        int assignmentId,
        CancellationToken cancellationToken)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(@"SELECT TOP (1)
    a.Imei,
    f.FirmwareCode,
    f.Version,
    f.FirmwareVariant
FROM dbo.ModuleFirmwareAssignments a
LEFT JOIN dbo.FirmwareVersions f ON f.Id = a.FirmwareVersionId
WHERE a.Id = @AssignmentId;", cn);
        cmd.Parameters.Add("@AssignmentId", SqlDbType.Int).Value = assignmentId;

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return (null, "-");
        }

        // LEFT JOIN keeps the assignment even when its firmware row is gone: code, version and
        // variant "FW1", "1.2" and "SOS" give "FW1 1.2 SOS", and a missing firmware gives "-".
        var firmware = $"{reader["FirmwareCode"] as string ?? "-"} {reader["Version"] as string ?? string.Empty} {reader["FirmwareVariant"] as string ?? string.Empty}".Trim();
        return (reader["Imei"] as string, firmware);
    }

    private static FirmwareVersionModel ReadFirmwareVersion(SqlDataReader reader)
    {
        // FirmwareCode, Version, BinUrl, IsActive, IsMandatory and CreatedAtUtc are read with
        // typed getters, which throw on NULL. The other columns are read with "as" casts, which
        // give null for DBNull.
        return new FirmwareVersionModel
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            FirmwareCode = reader.GetString(reader.GetOrdinal("FirmwareCode")),
            Version = reader.GetString(reader.GetOrdinal("Version")),
            ModuleType = reader["ModuleType"] as string,
            FirmwareVariant = reader["FirmwareVariant"] as string ?? ExtractVariantFromReleaseNotes(reader["ReleaseNotes"] as string),
            BinUrl = reader.GetString(reader.GetOrdinal("BinUrl")),
            Sha256 = reader["Sha256"] as string,
            IsActive = reader.GetBoolean(reader.GetOrdinal("IsActive")),
            IsMandatory = reader.GetBoolean(reader.GetOrdinal("IsMandatory")),
            ReleaseNotes = reader["ReleaseNotes"] as string,
            CreatedAtUtc = reader.GetDateTime(reader.GetOrdinal("CreatedAtUtc"))
        };
    }

    /// <summary>
    /// Maps one row of the pending-queue query. Imei, Status and RequestedAtUtc must be non-NULL,
    /// while the timestamps and error are optional.
    /// </summary>
    private static ModuleFirmwareAssignmentModel ReadModuleFirmwareAssignment(SqlDataReader reader)
    {
        return new ModuleFirmwareAssignmentModel
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Imei = reader.GetString(reader.GetOrdinal("Imei")),
            FirmwareVersionId = reader.GetInt32(reader.GetOrdinal("FirmwareVersionId")),
            Status = reader.GetString(reader.GetOrdinal("Status")),
            RequestedAtUtc = reader.GetDateTime(reader.GetOrdinal("RequestedAtUtc")),
            StartedAtUtc = reader["StartedAtUtc"] as DateTime?,
            CompletedAtUtc = reader["CompletedAtUtc"] as DateTime?,
            ErrorMessage = reader["ErrorMessage"] as string
        };
    }

    /// <summary>
    /// Progress is null when the column is absent or holds NULL, and FirmwareVariant is null on the
    /// old schema because this query does not read release notes.
    /// </summary>
    private static OtaAssignmentMonitorModel ReadOtaAssignmentMonitor(SqlDataReader reader)
    {
        return new OtaAssignmentMonitorModel
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Imei = reader.GetString(reader.GetOrdinal("Imei")),
            FirmwareCode = reader.GetString(reader.GetOrdinal("FirmwareCode")),
            Version = reader.GetString(reader.GetOrdinal("Version")),
            FirmwareVariant = reader["FirmwareVariant"] as string,
            BinUrl = reader.GetString(reader.GetOrdinal("BinUrl")),
            Status = reader.GetString(reader.GetOrdinal("Status")),
            Progress = reader["Progress"] as int?,
            RequestedAtUtc = reader.GetDateTime(reader.GetOrdinal("RequestedAtUtc")),
            StartedAtUtc = reader["StartedAtUtc"] as DateTime?,
            CompletedAtUtc = reader["CompletedAtUtc"] as DateTime?,
            ErrorMessage = reader["ErrorMessage"] as string
        };
    }

    /// <summary>
    /// Maps a monitor filter label, in English or French with or without accents, to stored status
    /// codes. Matching is case-insensitive through ToUpperInvariant, and the "pending" group also
    /// includes SENT.
    /// </summary>
    private static IReadOnlyList<string> ResolveMonitorStatuses(string? statusFilter)
    {
        return statusFilter?.Trim().ToUpperInvariant() switch
        {
            "EN ATTENTE" or "PENDING" => new[] { "PENDING", "SENT" },
            "RUNNING" or "EN COURS" => new[] { "RECEIVED", "STARTED", "DOWNLOADING", "INSTALLING" },
            "SUCCESS" or "RÉUSSIES" or "REUSSIES" => new[] { "SUCCESS" },
            "ECHOUEES" or "ÉCHOUÉES" or "FAILED" => new[] { "FAILED" },
            "ANNULEES" or "CANCELLED" => new[] { "CANCELLED" },
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Blank or whitespace strings become DBNull and the rest are trimmed, so optional columns
    /// never store empty text.
    /// </summary>
    private static object DbValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    }

    /// <summary>
    /// Recovers the variant from a "[VARIANT=...]" prefix. Text without the prefix gives null, so
    /// the model's FirmwareVariant stays null rather than defaulting.
    /// </summary>
    private static string? ExtractVariantFromReleaseNotes(string? releaseNotes)
    {
        if (string.IsNullOrWhiteSpace(releaseNotes) ||
            !releaseNotes.StartsWith("[VARIANT=", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var end = releaseNotes.IndexOf(']');
        // The tag "[VARIANT=" is 9 characters, so the name starts at index 9. For
        // "[VARIANT=SOS]\r\nnotes" the bracket is at 12 and Substring(9, 3) gives "SOS". An empty
        // tag "[VARIANT=]" has its bracket at 9 and yields null, while an unknown name is
        // normalized to NORMAL.
        return end <= 9 ? null : NormalizeFirmwareVariant(releaseNotes.Substring(9, end - 9));
    }
}
