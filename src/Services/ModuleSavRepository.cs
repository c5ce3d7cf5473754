/*
 * Keeps service tickets for modules in the SQL Server table dbo.ModuleSavTickets, looked up by
 * module IMEI or by ticket Id. Each public method opens its own connection and calls
 * EnsureSchemaAsync, which creates the table and its two indexes on the first call per repository
 * instance. It then runs one parameterized command. Writes pass text through DbValue, which turns
 * blank input into NULL, and create and update return the row as re-read by GetTicketAsync. Status
 * CLOTURE sets the close date and any other status clears it, while CloseTicketAsync is a read
 * followed by UpdateTicketAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KayakAudioguide.Models;
using Microsoft.Data.SqlClient;

namespace KayakAudioguide.Services
{
    public sealed class ModuleSavRepository
    {
        /// <summary>
        /// Allowed status values; NormalizeStatus maps anything else to OUVERT, and CLOTURE is the
        /// only value the SQL below treats as closed.
        /// </summary>
        public static readonly string[] Statuts = new[]
        {
            "OUVERT",
            "DIAGNOSTIC",
            "REPARATION",
            "TEST",
            "CLOTURE"
        };

        private readonly string _connectionString;
        /// <summary>
        /// Set only after the schema script succeeds, so later calls skip it; if the script throws
        /// it stays false and the next call runs the script again.
        /// </summary>
        private bool _schemaEnsured;

        public ModuleSavRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        public async Task<IReadOnlyList<ModuleSavTicketModel>> GetTicketsForModuleAsync(
            string imei,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            // Runs before the query on the same open connection because on a fresh database the
            // table does not exist yet.
            await EnsureSchemaAsync(cn, ct);

            var result = new List<ModuleSavTicketModel>();
            // Newest tickets first; Id breaks ties between tickets that share a creation
            // timestamp.
            await using var cmd = new SqlCommand(
                @"SELECT
    Id,
    ModuleImei,
    NumeroSerie,
    DateCreationUtc,
    DateClotureUtc,
    Statut,
    Motif,
    Description,
    Diagnostic,
    ActionRealisee,
    Technicien
FROM dbo.ModuleSavTickets
WHERE ModuleImei = @Imei
ORDER BY DateCreationUtc DESC, Id DESC;",
                cn);

            // Trimmed so that ' 123 ' matches a stored '123', since CreateTicketAsync trims the
            // IMEI the same way before storing it.
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 30).Value = imei.Trim();

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // No matching rows leaves the list empty rather than returning null.
            while (await reader.ReadAsync(ct))
            {
                result.Add(ReadTicket(reader));
            }

            return result;
        }

        public async Task<ModuleSavTicketModel?> GetTicketAsync(int id, CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            await EnsureSchemaAsync(cn, ct);

            await using var cmd = new SqlCommand(
                @"SELECT
    Id,
    ModuleImei,
    NumeroSerie,
    DateCreationUtc,
    DateClotureUtc,
    Statut,
    Motif,
    Description,
    Diagnostic,
    ActionRealisee,
    Technicien
FROM dbo.ModuleSavTickets
WHERE Id = @Id;",
                cn);

            cmd.Parameters.Add("@Id", SqlDbType.Int).Value = id;

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // Id is the primary key, so there is at most one row; an unknown id gives null.
            return await reader.ReadAsync(ct) ? ReadTicket(reader) : null;
        }

        public async Task<ModuleSavTicketModel> CreateTicketAsync(
            string moduleImei,
            string? numeroSerie,
            string? motif,
            string? description,
            string? technicien,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            await EnsureSchemaAsync(cn, ct);

            // The creation date comes from the server clock in UTC and the status always starts at
            // OUVERT; OUTPUT INSERTED.Id hands back the new identity value as the scalar result.
            await using var cmd = new SqlCommand(
                @"INSERT INTO dbo.ModuleSavTickets
(
    ModuleImei,
    NumeroSerie,
    DateCreationUtc,
    Statut,
    Motif,
    Description,
    Technicien
)
OUTPUT INSERTED.Id
VALUES
(
    @ModuleImei,
    @NumeroSerie,
    SYSUTCDATETIME(),
    N'OUVERT',
    @Motif,
    @Description,
    @Technicien
);",
                cn);

            cmd.Parameters.Add("@ModuleImei", SqlDbType.NVarChar, 30).Value = moduleImei.Trim();
            cmd.Parameters.Add("@NumeroSerie", SqlDbType.NVarChar, 50).Value = DbValue(numeroSerie);
            cmd.Parameters.Add("@Motif", SqlDbType.NVarChar, 200).Value = DbValue(motif);
            // A size of -1 maps to NVARCHAR(MAX), matching the unbounded text columns of the
            // table.
            cmd.Parameters.Add("@Description", SqlDbType.NVarChar, -1).Value = DbValue(description);
            cmd.Parameters.Add("@Technicien", SqlDbType.NVarChar, 100).Value = DbValue(technicien);

            var id = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            // Re-reading returns the stored row, with the trimmed values, NULLs and the server-set
            // date, using a second connection.
            return (await GetTicketAsync(id, ct))
                ?? throw new InvalidOperationException("Ticket SAV cree mais introuvable.");
        }

        public async Task<ModuleSavTicketModel> UpdateTicketAsync(
            int id,
            string statut,
            string? motif,
            string? description,
            string? diagnostic,
            string? actionRealisee,
            string? technicien,
            CancellationToken ct = default)
        {
            // Normalized before any database work, so an unknown status such as 'done' is saved as
            // OUVERT rather than rejected.
            var normalizedStatus = NormalizeStatus(statut);

            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            await EnsureSchemaAsync(cn, ct);

            // Close date rule: the first move to CLOTURE stamps it, a repeated CLOTURE keeps the
            // first stamp, and any other status sets it back to NULL, so reopening a ticket
            // removes its close date.
            await using var cmd = new SqlCommand(
                @"UPDATE dbo.ModuleSavTickets
SET
    Statut = @Statut,
    Motif = @Motif,
    Description = @Description,
    Diagnostic = @Diagnostic,
    ActionRealisee = @ActionRealisee,
    Technicien = @Technicien,
    DateClotureUtc = CASE
        WHEN @Statut = N'CLOTURE' AND DateClotureUtc IS NULL THEN SYSUTCDATETIME()
        WHEN @Statut <> N'CLOTURE' THEN NULL
        ELSE DateClotureUtc
    END
WHERE Id = @Id;",
                cn);

            // Every text column is overwritten, and a null or blank argument stores NULL, so a
            // caller must pass current values for fields it wants to keep.
            cmd.Parameters.Add("@Id", SqlDbType.Int).Value = id;
            cmd.Parameters.Add("@Statut", SqlDbType.NVarChar, 30).Value = normalizedStatus;
            cmd.Parameters.Add("@Motif", SqlDbType.NVarChar, 200).Value = DbValue(motif);
            cmd.Parameters.Add("@Description", SqlDbType.NVarChar, -1).Value = DbValue(description);
            cmd.Parameters.Add("@Diagnostic", SqlDbType.NVarChar, -1).Value = DbValue(diagnostic);
            cmd.Parameters.Add("@ActionRealisee", SqlDbType.NVarChar, -1).Value = DbValue(actionRealisee);
            cmd.Parameters.Add("@Technicien", SqlDbType.NVarChar, 100).Value = DbValue(technicien);

            await cmd.ExecuteNonQueryAsync(ct);
            // An id that matches no row updates nothing; the re-read then returns null and this
            // throws.
            return (await GetTicketAsync(id, ct))
                ?? throw new InvalidOperationException("Ticket SAV mis a jour mais introuvable.");
        }

        public async Task<ModuleSavTicketModel> CloseTicketAsync(
            int id,
            string? diagnostic,
            string? actionRealisee,
            string? technicien,
            CancellationToken ct = default)
        {
            // Motif and Description are read first because UpdateTicketAsync overwrites every
            // column; diagnostic, action and technician come from the caller. A missing ticket
            // throws before anything is written.
            var ticket = await GetTicketAsync(id, ct)
                ?? throw new InvalidOperationException("Ticket SAV introuvable.");

            return await UpdateTicketAsync(
                id,
                "CLOTURE",
                ticket.Motif,
                ticket.Description,
                diagnostic,
                actionRealisee,
                technicien,
                ct);
        }

        /// <summary>
        /// Any status other than CLOTURE counts as open, including DIAGNOSTIC, REPARATION and TEST.
        /// </summary>
        public async Task<bool> HasOpenTicketAsync(string imei, CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            await EnsureSchemaAsync(cn, ct);

            await using var cmd = new SqlCommand(
                @"SELECT CASE WHEN EXISTS
(
    SELECT 1
    FROM dbo.ModuleSavTickets
    WHERE ModuleImei = @Imei
      AND Statut <> N'CLOTURE'
)
THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END;",
                cn);

            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 30).Value = imei.Trim();
            return Convert.ToBoolean(await cmd.ExecuteScalarAsync(ct));
        }

        private async Task EnsureSchemaAsync(SqlConnection cn, CancellationToken ct)
        {
            if (_schemaEnsured)
            {
                return;
            }

            // Each CREATE is guarded by an existence check, so the script can run against an
            // existing database without changing it; the two indexes serve the IMEI lookups and
            // the Statut filter.
            await using var cmd = new SqlCommand(
                @"IF OBJECT_ID(N'dbo.ModuleSavTickets', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ModuleSavTickets
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ModuleSavTickets PRIMARY KEY,
        ModuleImei NVARCHAR(30) NOT NULL,
        NumeroSerie NVARCHAR(50) NULL,
        DateCreationUtc DATETIME2 NOT NULL,
        DateClotureUtc DATETIME2 NULL,
        Statut NVARCHAR(30) NOT NULL,
        Motif NVARCHAR(200) NULL,
        Description NVARCHAR(MAX) NULL,
        Diagnostic NVARCHAR(MAX) NULL,
        ActionRealisee NVARCHAR(MAX) NULL,
        Technicien NVARCHAR(100) NULL
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ModuleSavTickets') AND name = N'IX_ModuleSavTickets_ModuleImei')
    CREATE INDEX IX_ModuleSavTickets_ModuleImei ON dbo.ModuleSavTickets(ModuleImei);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ModuleSavTickets') AND name = N'IX_ModuleSavTickets_Statut')
    CREATE INDEX IX_ModuleSavTickets_Statut ON dbo.ModuleSavTickets(Statut);",
                cn);

            await cmd.ExecuteNonQueryAsync(ct);
            _schemaEnsured = true;
        }

        /// <summary>
        /// Columns are read by name, so both SELECT lists above work. DATETIME2 values come back
        /// with unspecified kind and are marked UTC here, while a NULL close date stays null. A
        /// NULL ModuleImei or Statut would fall back to empty and OUVERT.
        /// </summary>
        private static ModuleSavTicketModel ReadTicket(SqlDataReader reader)
        {
            return new ModuleSavTicketModel
            {
                Id = Convert.ToInt32(reader["Id"]),
                ModuleImei = reader["ModuleImei"] as string ?? string.Empty,
                NumeroSerie = reader["NumeroSerie"] as string,
                DateCreationUtc = DateTime.SpecifyKind(
                    Convert.ToDateTime(reader["DateCreationUtc"]),
                    DateTimeKind.Utc),
                DateClotureUtc = reader["DateClotureUtc"] == DBNull.Value
                    ? null
                    : DateTime.SpecifyKind(
                        Convert.ToDateTime(reader["DateClotureUtc"]),
                        DateTimeKind.Utc),
                Statut = reader["Statut"] as string ?? "OUVERT",
                Motif = reader["Motif"] as string,
                Description = reader["Description"] as string,
                Diagnostic = reader["Diagnostic"] as string,
                ActionRealisee = reader["ActionRealisee"] as string,
                Technicien = reader["Technicien"] as string
            };
        }

        /// <summary>
        /// Example: ' test ' becomes 'TEST' and is kept; null, blank or 'closed' become OUVERT.
        /// Upper-casing first means the returned text always has the exact spelling used in
        /// Statuts.
        /// </summary>
        private static string NormalizeStatus(string? statut)
        {
            var normalized = string.IsNullOrWhiteSpace(statut)
                ? "OUVERT"
                : statut.Trim().ToUpperInvariant();

            return Statuts.Contains(normalized, StringComparer.OrdinalIgnoreCase)
                ? normalized
                : "OUVERT";
        }

        /// <summary>
        /// Null or '   ' becomes DBNull.Value, stored as SQL NULL, while ' abc ' is stored as
        /// 'abc'.
        /// </summary>
        private static object DbValue(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? DBNull.Value
                : value.Trim();
        }
    }
}
