/*
 * Records the production life of modules, keyed by IMEI, in the SQL Server tables dbo.Modules and
 * dbo.Modules_History, and reads that data back. Each public method opens its own connection from
 * the stored connection string, runs a single command or batch, and disposes everything before it
 * returns, so the connection string is the only state the calls share. Detection data goes through
 * the stored procedure dbo.UpsertModuleByImei. Later steps (project upload, project assignment,
 * production done or error, manual state change) update the module row, add a history row, or
 * both. History rows take their ModuleId from dbo.Modules by IMEI, so the module row must already
 * exist, or nothing is written and no error is raised.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using KayakAudioguide.Core;
using KayakAudioguide.Models;
using Microsoft.Data.SqlClient;

namespace KayakAudioguide.Services
{
    public sealed class ModuleProductionRepository
    {
        /// <summary>
        /// Each method builds a new SqlConnection from this string, so a bad value only shows up as
        /// an exception inside a method call.
        /// </summary>
        private readonly string _connectionString;

        public ModuleProductionRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Crée ou met à jour un module au moment de la détection.
        /// Important : ce n'est PAS encore "prêt en stock".
        /// </summary>
        public async Task UpsertModuleByImeiAsync(ModuleInfo module, CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            await using var cmd = new SqlCommand("dbo.UpsertModuleByImei", cn)
            {
                CommandType = CommandType.StoredProcedure
            };

            // Values go through AddWithValue, so SQL types are inferred from the CLR values. A C#
            // null here, unlike DBNull.Value, is treated by SqlClient as a parameter that was not
            // supplied.
            cmd.Parameters.AddWithValue("@Imei", module.Imei);
            // At detection the serial number is always sent as SQL NULL, and the firmware type is
            // always the fixed label "CLIENT".
            cmd.Parameters.AddWithValue("@NumeroSerie", DBNull.Value);
            cmd.Parameters.AddWithValue("@TypeFirmware", "CLIENT");
            cmd.Parameters.AddWithValue("@VersionFirmware", module.Firmware);
            // The state written at detection is DetecteUsb, not PretEnStock. Stock readiness is
            // only set by SetModuleProductionReadyAsync.
            cmd.Parameters.AddWithValue("@EtatProduction", ModuleStates.DetecteUsb);
            cmd.Parameters.AddWithValue("@ModeleModule", module.Modele);
            cmd.Parameters.AddWithValue("@BatterieMv", module.BatterieMv);
            cmd.Parameters.AddWithValue("@Commentaire", "Détection automatique depuis " + module.PortName);

            // The row count is not checked. Whether the procedure inserts or updates is decided
            // entirely on the SQL side.
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Ajoute une entrée d'historique d'upload pour le module ciblé par IMEI.
        /// Important : ce n'est PAS le statut final de production.
        /// </summary>
        public async Task LogProjectUploadAsync(
            string imei,
            string projectId,
            string projectName,
            string firmwareVersion,
            string portName,
            string resultat = "OK",
            string detailErreur = null,
            CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            // The INSERT ... SELECT finds the module id by IMEI. An unknown IMEI inserts zero rows
            // without error, and each matching module row gets one history row. DateAction uses
            // the server's local SYSDATETIME, while module rows store UTC via SYSUTCDATETIME.
            await using var cmd = new SqlCommand(@"INSERT INTO dbo.Modules_History
(
    ModuleId,
    Action,
    Resultat,
    VersionFirmware,
    Detail,
    DateAction
)
SELECT
    m.Id,
    @Action,
    @Resultat,
    @VersionFirmware,
    @Detail,
    SYSDATETIME()
FROM dbo.Modules m
WHERE m.IMEI = @Imei;", cn);

            cmd.Parameters.Add("@Action", SqlDbType.NVarChar, 50).Value = "UPLOAD_PROJECT";
            cmd.Parameters.Add("@Resultat", SqlDbType.NVarChar, 20).Value = resultat;
            cmd.Parameters.Add("@VersionFirmware", SqlDbType.NVarChar, 50).Value = firmwareVersion;
            // detailErreur is only used when resultat equals "ERREUR", ignoring case, and falls
            // back to "Erreur upload inconnue." when null. Any other resultat builds a summary
            // instead, e.g. projectId "P1", projectName "Tour", port "COM3" gives "Projet
            // transféré | ProjectId=P1 | ProjectName=Tour | Port=COM3".
            cmd.Parameters.Add("@Detail", SqlDbType.NVarChar, -1).Value = string.Equals(resultat, "ERREUR", StringComparison.OrdinalIgnoreCase)
                ? (detailErreur ?? "Erreur upload inconnue.")
                : $"Projet transféré | ProjectId={projectId} | ProjectName={projectName} | Port={portName}";
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Same history insert as LogProjectUploadAsync, but action and detail are stored exactly
        /// as the caller passes them, with no default text. It never changes the module row itself.
        /// </summary>
        public async Task LogModuleHistoryAsync(
            string imei,
            string action,
            string resultat,
            string firmwareVersion,
            string detail,
            CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            await using var cmd = new SqlCommand(@"INSERT INTO dbo.Modules_History
(
    ModuleId,
    Action,
    Resultat,
    VersionFirmware,
    Detail,
    DateAction
)
SELECT
    m.Id,
    @Action,
    @Resultat,
    @VersionFirmware,
    @Detail,
    SYSDATETIME()
FROM dbo.Modules m
WHERE m.IMEI = @Imei;", cn);

            cmd.Parameters.Add("@Action", SqlDbType.NVarChar, 50).Value = action;
            cmd.Parameters.Add("@Resultat", SqlDbType.NVarChar, 20).Value = resultat;
            cmd.Parameters.Add("@VersionFirmware", SqlDbType.NVarChar, 50).Value = firmwareVersion;
            cmd.Parameters.Add("@Detail", SqlDbType.NVarChar, -1).Value = detail;
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Marque un module comme prêt en stock UNIQUEMENT à la fin de production.
        /// </summary>
        public async Task SetModuleProductionReadyAsync(string imei, string firmwareVersion, string portName, CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            // The UPDATE and INSERT run as one batch sharing @Imei and @VersionFirmware. The row's
            // firmware version and the history entry therefore always carry the same value.
            await using var cmd = new SqlCommand(@"UPDATE dbo.Modules
SET
    EtatProduction = @EtatProduction,
    VersionFirmware = @VersionFirmware,
    DateDerniereConnexionUtc = SYSUTCDATETIME(),
    Commentaire = @Commentaire
WHERE IMEI = @Imei;

INSERT INTO dbo.Modules_History
(
    ModuleId,
    Action,
    Resultat,
    VersionFirmware,
    Detail,
    DateAction
)
SELECT
    m.Id,
    @Action,
    @Resultat,
    @VersionFirmware,
    @Detail,
    SYSDATETIME()
FROM dbo.Modules m
WHERE m.IMEI = @Imei;", cn);

            cmd.Parameters.Add("@EtatProduction", SqlDbType.NVarChar, 50).Value = ModuleStates.PretEnStock;
            cmd.Parameters.Add("@VersionFirmware", SqlDbType.NVarChar, 50).Value = firmwareVersion;
            // The Commentaire column on the module row is overwritten, while the history row gets
            // its own Detail text. Both embed the port name.
            cmd.Parameters.Add("@Commentaire", SqlDbType.NVarChar, -1).Value = "Production terminée avec succès depuis " + portName;

            cmd.Parameters.Add("@Action", SqlDbType.NVarChar, 50).Value = "PRODUCTION_DONE";
            cmd.Parameters.Add("@Resultat", SqlDbType.NVarChar, 20).Value = "OK";
            cmd.Parameters.Add("@Detail", SqlDbType.NVarChar, -1).Value = "Module prêt en stock | Port=" + portName;
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Affecte un module à un projet.
        /// </summary>
        public async Task AssignModuleToProjectAsync(
            string imei,
            string projectId,
            string projectName,
            string firmwareVersion,
            string portName,
            CancellationToken cancellationToken = default)
        {
            // Blank or whitespace ids and names become empty strings, and others are trimmed, so
            // padding never reaches the database.
            string normalizedProjectId = string.IsNullOrWhiteSpace(projectId)
                ? string.Empty
                : projectId.Trim();

            string normalizedProjectName = string.IsNullOrWhiteSpace(projectName)
                ? string.Empty
                : projectName.Trim();

            // The label prefers the name, then "ProjectId=<id>", then empty. Example: projectId "
            // P42 " and projectName "  " give "ProjectId=P42", so the comment reads "Module
            // affecté au projet ProjectId=P42 depuis COM3".
            string projectLabel = !string.IsNullOrWhiteSpace(normalizedProjectName)
                ? normalizedProjectName
                : (!string.IsNullOrWhiteSpace(normalizedProjectId)
                    ? "ProjectId=" + normalizedProjectId
                    : string.Empty);

            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            await using var cmd = new SqlCommand(@"UPDATE dbo.Modules
SET
    ProjectId = @ProjectId,
    EtatProduction = @EtatProduction,
    DateDerniereConnexionUtc = SYSUTCDATETIME(),
    Commentaire = @Commentaire
WHERE IMEI = @Imei;

INSERT INTO dbo.Modules_History
(
    ModuleId,
    Action,
    Resultat,
    VersionFirmware,
    Detail,
    DateAction
)
SELECT
    m.Id,
    @Action,
    @Resultat,
    @VersionFirmware,
    @Detail,
    SYSDATETIME()
FROM dbo.Modules m
WHERE m.IMEI = @Imei;", cn);

            // A blank projectId is stored as an empty string, not NULL, so the ProjectId column
            // can hold '' after an assignment.
            cmd.Parameters.Add("@ProjectId", SqlDbType.NVarChar, 100).Value = normalizedProjectId;
            cmd.Parameters.Add("@EtatProduction", SqlDbType.NVarChar, 50).Value = ModuleStates.AffecteProjet;
            cmd.Parameters.Add("@Commentaire", SqlDbType.NVarChar, -1).Value =
                "Module affecté au projet " + projectLabel + " depuis " + portName;

            cmd.Parameters.Add("@Action", SqlDbType.NVarChar, 50).Value = "ASSIGN_PROJECT";
            cmd.Parameters.Add("@Resultat", SqlDbType.NVarChar, 20).Value = "OK";
            // Here firmwareVersion only reaches the history row. The module row's VersionFirmware
            // is left as it was.
            cmd.Parameters.Add("@VersionFirmware", SqlDbType.NVarChar, 50).Value = firmwareVersion;
            cmd.Parameters.Add("@Detail", SqlDbType.NVarChar, -1).Value =
                $"Module affecté | ProjectId={normalizedProjectId} | ProjectName={normalizedProjectName} | Port={portName}";
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Marque un module en erreur de production, sans afficher "prêt en stock".
        /// </summary>
        public async Task SetModuleProductionErrorAsync(string imei, string firmwareVersion, string errorMessage, CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            // Only the state and the last-connection time change on the module row. Commentaire
            // and VersionFirmware keep their earlier values, and errorMessage is kept only as the
            // history Detail.
            await using var cmd = new SqlCommand(@"UPDATE dbo.Modules
SET
    EtatProduction = @EtatProduction,
    DateDerniereConnexionUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;

INSERT INTO dbo.Modules_History
(
    ModuleId,
    Action,
    Resultat,
    VersionFirmware,
    Detail,
    DateAction
)
SELECT
    m.Id,
    @Action,
    @Resultat,
    @VersionFirmware,
    @Detail,
    SYSDATETIME()
FROM dbo.Modules m
WHERE m.IMEI = @Imei;", cn);

            cmd.Parameters.Add("@EtatProduction", SqlDbType.NVarChar, 50).Value = ModuleStates.ErreurProduction;

            cmd.Parameters.Add("@Action", SqlDbType.NVarChar, 50).Value = "PRODUCTION_ERROR";
            cmd.Parameters.Add("@Resultat", SqlDbType.NVarChar, 20).Value = "ERREUR";
            cmd.Parameters.Add("@VersionFirmware", SqlDbType.NVarChar, 50).Value = firmwareVersion;
            cmd.Parameters.Add("@Detail", SqlDbType.NVarChar, -1).Value = errorMessage;
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        public async Task<IReadOnlyList<ModuleDetails>> GetAllModulesAsync(CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            // Rows come back newest connection first. SQL Server sorts NULL as the lowest value,
            // so modules never connected come last in this DESC order.
            await using var cmd = new SqlCommand(@"SELECT
    m.IMEI,
    m.NumeroSerie,
    m.TypeFirmware,
    m.VersionFirmware,
    m.ModeleModule,
    m.BatterieMv,
    m.EtatProduction,
    m.ProjectId,
    m.DateDetection,
    m.DateDerniereConnexionUtc,
    m.Commentaire
FROM dbo.Modules m
ORDER BY m.DateDerniereConnexionUtc DESC;", cn);

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);

            var result = new List<ModuleDetails>();

            while (await reader.ReadAsync(cancellationToken))
            {
                // `as string` turns DBNull into null, and only IMEI is forced to an empty string.
                // BatterieMv goes through Convert.ToInt32, so any numeric column type maps. The
                // dates use GetDateTime and expect a date/time column.
                result.Add(new ModuleDetails
                {
                    Imei = reader["IMEI"] as string ?? string.Empty,
                    NumeroSerie = reader["NumeroSerie"] as string,
                    TypeFirmware = reader["TypeFirmware"] as string,
                    VersionFirmware = reader["VersionFirmware"] as string,
                    Modele = reader["ModeleModule"] as string,
                    BatterieMv = reader["BatterieMv"] == DBNull.Value ? null : Convert.ToInt32(reader["BatterieMv"]),
                    EtatProduction = reader["EtatProduction"] as string,
                    ProjectId = reader["ProjectId"] as string,
                    DateDetection = reader["DateDetection"] == DBNull.Value ? null : reader.GetDateTime(reader.GetOrdinal("DateDetection")),
                    DateDerniereConnexionUtc = reader["DateDerniereConnexionUtc"] == DBNull.Value ? null : reader.GetDateTime(reader.GetOrdinal("DateDerniereConnexionUtc")),
                    Commentaire = reader["Commentaire"] as string
                });
            }

            // With no rows this is an empty list, never null.
            return result;
        }

        public async Task SetModuleStateAsync(
            string imei,
            string newState,
            string detail = null,
            CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            // The old state and firmware are read into variables before the UPDATE, so the history
            // row records the state as it was. For an unknown IMEI the variables stay NULL, and
            // neither the update nor the insert touches any row.
            await using var cmd = new SqlCommand(@"DECLARE @OldState NVARCHAR(50);
DECLARE @VersionFirmware NVARCHAR(50);

SELECT TOP (1)
    @OldState = m.EtatProduction,
    @VersionFirmware = m.VersionFirmware
FROM dbo.Modules m
WHERE m.IMEI = @Imei;

UPDATE dbo.Modules
SET
    EtatProduction = @NewState,
    DateDerniereConnexionUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;

INSERT INTO dbo.Modules_History
(
    ModuleId,
    Action,
    Resultat,
    VersionFirmware,
    Detail,
    DateAction
)
SELECT
    m.Id,
    'CHANGE_STATE',
    'OK',
    @VersionFirmware,
    CONCAT(
        'Etat changé | Ancien=', COALESCE(@OldState, ''),
        ' | Nouveau=', @NewState,
        CASE
            WHEN @Detail IS NULL OR LTRIM(RTRIM(@Detail)) = '' THEN ''
            ELSE CONCAT(' | Detail=', @Detail)
        END
    ),
    SYSDATETIME()
FROM dbo.Modules m
WHERE m.IMEI = @Imei;", cn);

            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;
            cmd.Parameters.Add("@NewState", SqlDbType.NVarChar, 50).Value = newState;
            // A null or whitespace detail is sent as SQL NULL, which the CASE in the batch turns
            // into no Detail segment.
            cmd.Parameters.Add("@Detail", SqlDbType.NVarChar, -1).Value =
                string.IsNullOrWhiteSpace(detail) ? DBNull.Value : detail;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        public async Task<ModuleDetails> GetModuleByImeiAsync(string imei, CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            // TOP (1) without ORDER BY means that if several rows share an IMEI, the one returned
            // is not defined.
            await using var cmd = new SqlCommand(@"SELECT TOP (1)
    m.IMEI,
    m.NumeroSerie,
    m.TypeFirmware,
    m.VersionFirmware,
    m.ModeleModule,
    m.BatterieMv,
    m.EtatProduction,
    m.ProjectId,
    m.DateDetection,
    m.DateDerniereConnexionUtc,
    m.Commentaire
FROM dbo.Modules m
WHERE m.IMEI = @Imei;", cn);

            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);

            // A missing IMEI returns null rather than throwing, so callers must check for it.
            if (!await reader.ReadAsync(cancellationToken))
                return null;

            // This mapping repeats the one in GetAllModulesAsync, so a column change has to be
            // made in both places.
            return new ModuleDetails
            {
                Imei = reader["IMEI"] as string ?? string.Empty,
                NumeroSerie = reader["NumeroSerie"] as string,
                TypeFirmware = reader["TypeFirmware"] as string,
                VersionFirmware = reader["VersionFirmware"] as string,
                Modele = reader["ModeleModule"] as string,
                BatterieMv = reader["BatterieMv"] == DBNull.Value ? null : Convert.ToInt32(reader["BatterieMv"]),
                EtatProduction = reader["EtatProduction"] as string,
                ProjectId = reader["ProjectId"] as string,
                DateDetection = reader["DateDetection"] == DBNull.Value ? null : reader.GetDateTime(reader.GetOrdinal("DateDetection")),
                DateDerniereConnexionUtc = reader["DateDerniereConnexionUtc"] == DBNull.Value ? null : reader.GetDateTime(reader.GetOrdinal("DateDerniereConnexionUtc")),
                Commentaire = reader["Commentaire"] as string
            };
        }

        public async Task<IReadOnlyList<ModuleHistoryEntry>> GetModuleHistoryAsync(string imei, CancellationToken cancellationToken = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);

            // The join keeps only history rows whose module still matches the IMEI, newest first
            // by DateAction.
            await using var cmd = new SqlCommand(@"SELECT
    h.DateAction,
    h.Action,
    h.Resultat,
    h.VersionFirmware,
    h.Detail
FROM dbo.Modules_History h
INNER JOIN dbo.Modules m ON m.Id = h.ModuleId
WHERE m.IMEI = @Imei
ORDER BY h.DateAction DESC;", cn);

            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei;

            var result = new List<ModuleHistoryEntry>();

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                result.Add(new ModuleHistoryEntry
                {
                    DateAction = reader.GetDateTime(reader.GetOrdinal("DateAction")),
                    Action = reader["Action"] as string,
                    Resultat = reader["Resultat"] as string,
                    VersionFirmware = reader["VersionFirmware"] as string,
                    Detail = reader["Detail"] as string
                });
            }

            // An unknown IMEI or a module with no history yields an empty list.
            return result;
        }
    }
}
