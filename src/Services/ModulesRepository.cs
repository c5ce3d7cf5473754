/*
 * Reads and writes module rows in the SQL Server table dbo.Modules and keeps a per-module
 * production-state history in dbo.ModuleProductionHistory. Each public method opens its own
 * connection, runs one parameterised command and disposes everything before returning. Reads ask
 * sys.columns which columns exist and build a SELECT that maps several possible column names onto
 * one fixed set of aliases, which ReadModule then turns into ModuleFleetModel objects. Methods
 * that read or write production fields first call EnsureProductionSchemaAsync, which adds missing
 * columns and the history table once per repository instance. The remaining writers update fixed
 * column names by IMEI.
 */
using System.Data;
using KayakAudioguide.Models;
using Microsoft.Data.SqlClient;

namespace KayakAudioguide.Services
{
    public sealed class ModulesRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// Set only after the schema script has run without throwing, so a failed attempt is
        /// retried on the next call. It is per instance, so a new repository runs the idempotent
        /// script again.
        /// </summary>
        private bool _productionSchemaEnsured;

        public ModulesRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns every row of dbo.Modules in the order set by BuildModulesSelectSql: most recent
        /// last contact first, then IMEI ascending. The result is empty if the table has no rows.
        /// </summary>
        public async Task<IReadOnlyList<ModuleFleetModel>> GetModulesAsync(CancellationToken ct = default)
        {
            var results = new List<ModuleFleetModel>();

            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            // This must run before the column scan, so that production columns created here are
            // already in the set and are selected as real columns rather than as NULL.
            await EnsureProductionSchemaAsync(cn, ct);

            var columns = await GetModuleColumnsAsync(cn, ct);
            var sql = BuildModulesSelectSql(columns, topOne: false, whereImei: false);

            await using var cmd = new SqlCommand(sql, cn);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                results.Add(ReadModule(reader));
            }

            return results;
        }

        /// <summary>
        /// The trimmed IMEI is compared with the same column expression used for the IMEI alias.
        /// This returns null when no row matches, and the top row by last contact when several do.
        /// </summary>
        public async Task<ModuleFleetModel?> GetModuleByImeiAsync(string imei, CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            await EnsureProductionSchemaAsync(cn, ct);

            var columns = await GetModuleColumnsAsync(cn, ct);
            var sql = BuildModulesSelectSql(columns, topOne: true, whereImei: true);

            await using var cmd = new SqlCommand(sql, cn);
            // Only surrounding whitespace is removed, so lookups are still exact on the remaining
            // characters. A null imei throws here before any query runs.
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            return await reader.ReadAsync(ct)
                ? ReadModule(reader)
                : null;
        }

        /// <summary>
        /// Inserts a module the first time an IMEI reports and refreshes its status on later
        /// reports, in one MERGE statement. Unlike the read path, this method targets fixed column
        /// names and does not run the production schema step.
        /// </summary>
        public async Task UpsertModuleStatusAsync(
            string imei,
            string? projectId,
            string? projectName,
            DateTime contactUtc,
            int? battery,
            int? signal,
            double? latitude,
            double? longitude,
            double? precisionGps,
            string? firmwareVersion,
            string? firmwareVariant,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            // HOLDLOCK keeps the key range locked between the match test and the INSERT, so two
            // concurrent first reports for the same IMEI cannot both take the NOT MATCHED branch.
            // On update, project and firmware values use COALESCE, so a null or blank argument
            // keeps the stored value. Battery, signal and position are always overwritten, even
            // with NULL. Nom is filled with "Module " plus the IMEI only when it is still NULL, so
            // a name set by UpdateModuleIdentityAsync survives. Firmware is written to both column
            // pairs.
            const string sql = @"MERGE dbo.Modules WITH (HOLDLOCK) AS target
USING (SELECT @Imei AS IMEI) AS source
ON target.IMEI = source.IMEI
WHEN MATCHED THEN
    UPDATE SET
        DernierProjetId = COALESCE(@ProjectId, target.DernierProjetId),
        DernierProjetNom = COALESCE(@ProjectName, target.DernierProjetNom),
        DernierContactUtc = @ContactUtc,
        Batterie = @Battery,
        Signal = @Signal,
        Latitude = @Latitude,
        Longitude = @Longitude,
        PrecisionGps = @PrecisionGps,
        FirmwareVersion = COALESCE(@FirmwareVersion, target.FirmwareVersion),
        FirmwareVariant = COALESCE(@FirmwareVariant, target.FirmwareVariant),
        Nom = COALESCE(target.Nom, CONCAT(N'Module ', target.IMEI)),
        VersionFirmware = COALESCE(@FirmwareVersion, target.VersionFirmware),
        TypeFirmware = COALESCE(@FirmwareVariant, target.TypeFirmware),
        DateModificationUtc = SYSUTCDATETIME()
WHEN NOT MATCHED THEN
    INSERT
    (
        IMEI,
        Nom,
        DernierProjetId,
        DernierProjetNom,
        DernierContactUtc,
        Batterie,
        Signal,
        Latitude,
        Longitude,
        PrecisionGps,
        FirmwareVersion,
        FirmwareVariant,
        VersionFirmware,
        TypeFirmware
    )
    VALUES
    (
        @Imei,
        CONCAT(N'Module ', @Imei),
        @ProjectId,
        @ProjectName,
        @ContactUtc,
        @Battery,
        @Signal,
        @Latitude,
        @Longitude,
        @PrecisionGps,
        @FirmwareVersion,
        @FirmwareVariant,
        @FirmwareVersion,
        @FirmwareVariant
    );";

            await using var cmd = new SqlCommand(sql, cn);
            AddStatusParameters(
                cmd,
                imei,
                projectId,
                projectName,
                contactUtc,
                battery,
                signal,
                latitude,
                longitude,
                precisionGps,
                firmwareVersion,
                firmwareVariant);

            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Unlike the upsert, this overwrites both firmware column pairs without COALESCE, so a
        /// null or whitespace argument clears them. An unknown IMEI updates zero rows and raises no
        /// error.
        /// </summary>
        public async Task UpdateModuleFirmwareAsync(
            string imei,
            string? firmwareVersion,
            string? firmwareVariant,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            const string sql = @"UPDATE dbo.Modules
SET
    FirmwareVersion = @FirmwareVersion,
    FirmwareVariant = @FirmwareVariant,
    VersionFirmware = @FirmwareVersion,
    TypeFirmware = @FirmwareVariant,
    DateModificationUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;";

            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();
            cmd.Parameters.Add("@FirmwareVersion", SqlDbType.NVarChar, 50).Value = DbValue(firmwareVersion);
            cmd.Parameters.Add("@FirmwareVariant", SqlDbType.NVarChar, 20).Value = DbValue(firmwareVariant);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Touches only the contact time and the modification stamp, leaving the status fields
        /// written by the upsert as they are. An IMEI with no row is ignored.
        /// </summary>
        public async Task UpdateLastContactAsync(
            string imei,
            DateTime contactUtc,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            const string sql = @"UPDATE dbo.Modules
SET
    DernierContactUtc = @ContactUtc,
    DateModificationUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;";

            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();
            // The DateTime is sent as-is to a DATETIME2 parameter, which keeps no Kind. Callers
            // must pass a UTC value, because reads label it UTC by SpecifyKind without converting
            // it.
            cmd.Parameters.Add("@ContactUtc", SqlDbType.DateTime2).Value = contactUtc;
            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Both fields are replaced outright. A null or blank nom stores NULL, and the next status
        /// upsert then puts back the default "Module &lt;IMEI&gt;" name.
        /// </summary>
        public async Task UpdateModuleIdentityAsync(
            string imei,
            string? nom,
            string? description,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            const string sql = @"UPDATE dbo.Modules
SET
    Nom = @Nom,
    Description = @Description,
    DateModificationUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;";

            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();
            cmd.Parameters.Add("@Nom", SqlDbType.NVarChar, 100).Value = DbValue(nom);
            cmd.Parameters.Add("@Description", SqlDbType.NVarChar, 500).Value = DbValue(description);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Writes the Actif bit directly. Note that a read from a table without an Actif column
        /// reports every module as active.
        /// </summary>
        public async Task SetModuleActiveAsync(
            string imei,
            bool active,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            const string sql = @"UPDATE dbo.Modules
SET
    Actif = @Actif,
    DateModificationUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;";

            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();
            cmd.Parameters.Add("@Actif", SqlDbType.Bit).Value = active;
            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Runs the schema step first because every column it sets may still be missing on an older
        /// table. Each field is overwritten, and null or whitespace strings and null dates become
        /// NULL.
        /// </summary>
        public async Task UpdateProductionInfoAsync(
            string imei,
            string? numeroSerie,
            DateTime? dateFabricationUtc,
            DateTime? dateMiseEnServiceUtc,
            string? clientNom,
            string? clientReference,
            string? commentaireProduction,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            await EnsureProductionSchemaAsync(cn, ct);

            const string sql = @"UPDATE dbo.Modules
SET
    NumeroSerie = @NumeroSerie,
    DateFabricationUtc = @DateFabricationUtc,
    DateMiseEnServiceUtc = @DateMiseEnServiceUtc,
    ClientNom = @ClientNom,
    ClientReference = @ClientReference,
    CommentaireProduction = @CommentaireProduction,
    DateModificationUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;";

            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();
            cmd.Parameters.Add("@NumeroSerie", SqlDbType.NVarChar, 50).Value = DbValue(numeroSerie);
            cmd.Parameters.Add("@DateFabricationUtc", SqlDbType.DateTime2).Value = DbValue(dateFabricationUtc);
            cmd.Parameters.Add("@DateMiseEnServiceUtc", SqlDbType.DateTime2).Value = DbValue(dateMiseEnServiceUtc);
            cmd.Parameters.Add("@ClientNom", SqlDbType.NVarChar, 150).Value = DbValue(clientNom);
            cmd.Parameters.Add("@ClientReference", SqlDbType.NVarChar, 100).Value = DbValue(clientReference);
            // Size -1 sends the parameter as NVARCHAR(MAX), matching the column type created by
            // the schema step.
            cmd.Parameters.Add("@CommentaireProduction", SqlDbType.NVarChar, -1).Value = DbValue(commentaireProduction);

            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Sets a new production state and logs the transition as one transaction, so the module
        /// row and its history row are committed or rolled back together.
        /// </summary>
        public async Task ChangeProductionStateAsync(
            string imei,
            string newState,
            string? commentaire,
            string? userName,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            await EnsureProductionSchemaAsync(cn, ct);

            await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(ct);

            try
            {
                // UPDLOCK on the read keeps the row locked until commit, so two concurrent changes
                // for the same module run one after the other and each records the state the other
                // left. DateMiseEnServiceUtc is stamped only on the first move to EN_SERVICE. An
                // existing date, whether set here or through UpdateProductionInfoAsync, is kept on
                // later moves.
                const string sql = @"DECLARE @OldState NVARCHAR(30) = NULL;

SELECT TOP (1)
    @OldState = EtatProduction
FROM dbo.Modules WITH (UPDLOCK)
WHERE IMEI = @Imei;

UPDATE dbo.Modules
SET
    EtatProduction = @NewState,
    DateMiseEnServiceUtc = CASE
        WHEN @NewState = N'EN_SERVICE' AND DateMiseEnServiceUtc IS NULL THEN SYSUTCDATETIME()
        ELSE DateMiseEnServiceUtc
    END,
    DateModificationUtc = SYSUTCDATETIME()
WHERE IMEI = @Imei;

INSERT INTO dbo.ModuleProductionHistory
(
    ModuleImei,
    AncienEtat,
    NouvelEtat,
    Commentaire,
    UserName,
    DateUtc
)
VALUES
(
    @Imei,
    @OldState,
    @NewState,
    @Commentaire,
    @UserName,
    SYSUTCDATETIME()
);";

                await using var cmd = new SqlCommand(sql, cn, tx);
                cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();
                // newState goes through Trim rather than DbValue, so it is never sent as NULL,
                // which the NOT NULL NouvelEtat column requires. A blank state is stored as an
                // empty string.
                cmd.Parameters.Add("@NewState", SqlDbType.NVarChar, 30).Value = newState.Trim();
                cmd.Parameters.Add("@Commentaire", SqlDbType.NVarChar, -1).Value = DbValue(commentaire);
                cmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = DbValue(userName);

                await cmd.ExecuteNonQueryAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch
            {
                // Rollback uses CancellationToken.None so that a cancelled ct, which may be the
                // very cause of the failure, cannot also stop the rollback. The original exception
                // is then rethrown unchanged.
                await tx.RollbackAsync(CancellationToken.None);
                throw;
            }
        }

        /// <summary>
        /// Returns the history of one module, newest first. Id DESC breaks ties when two changes
        /// share the same DateUtc, so their order stays the order of insertion. The list is empty
        /// for an IMEI that has no history.
        /// </summary>
        public async Task<IReadOnlyList<ModuleProductionHistoryEntry>> GetProductionHistoryAsync(
            string imei,
            CancellationToken ct = default)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(ct);

            await EnsureProductionSchemaAsync(cn, ct);

            var result = new List<ModuleProductionHistoryEntry>();

            const string sql = @"SELECT
    Id,
    ModuleImei,
    AncienEtat,
    NouvelEtat,
    Commentaire,
    UserName,
    DateUtc
FROM dbo.ModuleProductionHistory
WHERE ModuleImei = @Imei
ORDER BY DateUtc DESC, Id DESC;";

            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();

            await using var reader = await cmd.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                result.Add(new ModuleProductionHistoryEntry
                {
                    Id = Convert.ToInt32(reader["Id"]),
                    ModuleImei = reader["ModuleImei"] as string ?? string.Empty,
                    AncienEtat = reader["AncienEtat"] as string,
                    NouvelEtat = reader["NouvelEtat"] as string ?? string.Empty,
                    Commentaire = reader["Commentaire"] as string,
                    UserName = reader["UserName"] as string,
                    DateUtc = DateTime.SpecifyKind(Convert.ToDateTime(reader["DateUtc"]), DateTimeKind.Utc)
                });
            }

            return result;
        }

        /// <summary>
        /// Shared by the MERGE. Strings go through DbValue, so they are trimmed and blank values
        /// become NULL, which the COALESCE branches then treat as keep-existing. Nullable numbers
        /// become NULL only when absent, so 0 is still written as 0.
        /// </summary>
        private static void AddStatusParameters(
            SqlCommand cmd,
            string imei,
            string? projectId,
            string? projectName,
            DateTime contactUtc,
            int? battery,
            int? signal,
            double? latitude,
            double? longitude,
            double? precisionGps,
            string? firmwareVersion,
            string? firmwareVariant)
        {
            cmd.Parameters.Add("@Imei", SqlDbType.NVarChar, 50).Value = imei.Trim();
            cmd.Parameters.Add("@ProjectId", SqlDbType.NVarChar, 100).Value = DbValue(projectId);
            cmd.Parameters.Add("@ProjectName", SqlDbType.NVarChar, 200).Value = DbValue(projectName);
            cmd.Parameters.Add("@ContactUtc", SqlDbType.DateTime2).Value = contactUtc;
            cmd.Parameters.Add("@Battery", SqlDbType.Int).Value = DbValue(battery);
            cmd.Parameters.Add("@Signal", SqlDbType.Int).Value = DbValue(signal);
            cmd.Parameters.Add("@Latitude", SqlDbType.Float).Value = DbValue(latitude);
            cmd.Parameters.Add("@Longitude", SqlDbType.Float).Value = DbValue(longitude);
            cmd.Parameters.Add("@PrecisionGps", SqlDbType.Float).Value = DbValue(precisionGps);
            cmd.Parameters.Add("@FirmwareVersion", SqlDbType.NVarChar, 50).Value = DbValue(firmwareVersion);
            cmd.Parameters.Add("@FirmwareVariant", SqlDbType.NVarChar, 20).Value = DbValue(firmwareVariant);
        }

        /// <summary>
        /// Reads the column names of dbo.Modules into a case-insensitive set, so later lookups such
        /// as "imei" or "IMEI" match however the column was created. If the table does not exist,
        /// OBJECT_ID yields NULL and the set is empty.
        /// </summary>
        private static async Task<HashSet<string>> GetModuleColumnsAsync(
            SqlConnection cn,
            CancellationToken ct)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            const string sql = @"SELECT name
FROM sys.columns
WHERE object_id = OBJECT_ID(N'dbo.Modules');";

            await using var cmd = new SqlCommand(sql, cn);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                columns.Add(reader.GetString(0));
            }

            return columns;
        }

        /// <summary>
        /// Brings older tables up to the columns and history table that the production methods use.
        /// Every statement first checks whether its target exists, so the script can run any number
        /// of times.
        /// </summary>
        private async Task EnsureProductionSchemaAsync(
            SqlConnection cn,
            CancellationToken ct)
        {
            if (_productionSchemaEnsured)
            {
                return;
            }

            // COL_LENGTH returns NULL only when the column is absent. The history table is created
            // with an identity key and a UTC default on DateUtc.
            const string sql = @"IF COL_LENGTH(N'dbo.Modules', N'NumeroSerie') IS NULL
    ALTER TABLE dbo.Modules ADD NumeroSerie NVARCHAR(50) NULL;

IF COL_LENGTH(N'dbo.Modules', N'EtatProduction') IS NULL
    ALTER TABLE dbo.Modules ADD EtatProduction NVARCHAR(30) NULL;

IF COL_LENGTH(N'dbo.Modules', N'DateFabricationUtc') IS NULL
    ALTER TABLE dbo.Modules ADD DateFabricationUtc DATETIME2 NULL;

IF COL_LENGTH(N'dbo.Modules', N'DateMiseEnServiceUtc') IS NULL
    ALTER TABLE dbo.Modules ADD DateMiseEnServiceUtc DATETIME2 NULL;

IF COL_LENGTH(N'dbo.Modules', N'ClientNom') IS NULL
    ALTER TABLE dbo.Modules ADD ClientNom NVARCHAR(150) NULL;

IF COL_LENGTH(N'dbo.Modules', N'ClientReference') IS NULL
    ALTER TABLE dbo.Modules ADD ClientReference NVARCHAR(100) NULL;

IF COL_LENGTH(N'dbo.Modules', N'CommentaireProduction') IS NULL
    ALTER TABLE dbo.Modules ADD CommentaireProduction NVARCHAR(MAX) NULL;

IF OBJECT_ID(N'dbo.ModuleProductionHistory', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ModuleProductionHistory
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ModuleProductionHistory PRIMARY KEY,
        ModuleImei NVARCHAR(30) NOT NULL,
        AncienEtat NVARCHAR(30) NULL,
        NouvelEtat NVARCHAR(30) NOT NULL,
        Commentaire NVARCHAR(MAX) NULL,
        UserName NVARCHAR(100) NULL,
        DateUtc DATETIME2 NOT NULL CONSTRAINT DF_ModuleProductionHistory_DateUtc DEFAULT SYSUTCDATETIME()
    );
END;";

            await using var cmd = new SqlCommand(sql, cn);
            await cmd.ExecuteNonQueryAsync(ct);

            _productionSchemaEnsured = true;
        }

        /// <summary>
        /// Builds the SELECT used by both read methods from the actual column set, always producing
        /// the same aliases so that ReadModule can read any supported table layout.
        /// </summary>
        private static string BuildModulesSelectSql(
            HashSet<string> columns,
            bool topOne = false,
            bool whereImei = false)
        {
            // Looks up the exact stored spelling from the set and brackets it. Callers invoke it
            // only for names already confirmed by Contains, so First never runs out of matches.
            string Col(string name)
                => "[" + columns.First(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)) + "]";

            // Keeps the candidate names that exist, in the given priority order. For example, if
            // the table has both FirmwareVersion and VersionFirmware, the result is
            // COALESCE([FirmwareVersion], [VersionFirmware]). If it has only VersionFirmware, the
            // result is [VersionFirmware], and if it has neither, the literal NULL.
            string Expr(params string[] names)
            {
                var present = names.Where(columns.Contains).Select(Col).ToList();
                return present.Count switch
                {
                    0 => "NULL",
                    1 => present[0],
                    _ => "COALESCE(" + string.Join(", ", present) + ")"
                };
            }

            // Produces a constant bit when the column is missing. For Actif the fallback is 1, so
            // on such tables every module reads as active.
            string Bool(string name, bool fallback)
                => columns.Contains(name) ? Col(name) : fallback ? "CAST(1 AS bit)" : "CAST(0 AS bit)";

            // Tables without an Id column yield the literal 0 for every row.
            var idExpr = columns.Contains("Id") ? Col("Id") : "0";
            var imeiExpr = Expr("IMEI", "Imei");
            // Built once because it is used twice: as the DernierContactUtc alias and as the first
            // sort key.
            var lastContactExpr = Expr("DernierContactUtc", "DateDerniereConnexionUtc", "LastContactUtc");
            var topClause = topOne ? "TOP (1) " : string.Empty;
            // The filter compares the same expression that is selected as IMEI, so lookups work
            // whichever IMEI column spelling the table has.
            var whereClause = whereImei ? "WHERE " + imeiExpr + " = @Imei" : string.Empty;

            // The priority order differs by field. Battery prefers BatteriePercent over Batterie,
            // and DateModificationUtc falls back to the connection or contact time when no
            // modification column exists. With topOne, the ORDER BY makes TOP (1) pick the
            // matching row with the latest contact.
            return $@"SELECT {topClause}
    {idExpr} AS Id,
    {imeiExpr} AS IMEI,
    {Expr("Nom", "Name")} AS Nom,
    {Expr("NumeroSerie", "SerialNumber")} AS NumeroSerie,
    {Expr("Description")} AS Description,
    {Expr("FirmwareVersion", "VersionFirmware")} AS FirmwareVersion,
    {Expr("FirmwareVariant", "TypeFirmware")} AS FirmwareVariant,
    {Expr("ProjetId", "ProjectId", "DernierProjetId")} AS DernierProjetId,
    {Expr("ProjetNom", "ProjectName", "DernierProjetNom")} AS DernierProjetNom,
    {lastContactExpr} AS DernierContactUtc,
    {Expr("BatteriePercent", "BatteryPercent", "Batterie")} AS Batterie,
    {Expr("Signal", "CSQ", "SignalCsq")} AS Signal,
    {Expr("DerniereLatitude", "Latitude")} AS Latitude,
    {Expr("DerniereLongitude", "Longitude")} AS Longitude,
    {Expr("PrecisionGps", "PrecisionM")} AS PrecisionGps,
    {Bool("Actif", fallback: true)} AS Actif,
    {Expr("EtatProduction")} AS EtatProduction,
    {Expr("DateFabricationUtc")} AS DateFabricationUtc,
    {Expr("DateMiseEnServiceUtc")} AS DateMiseEnServiceUtc,
    {Expr("ClientNom")} AS ClientNom,
    {Expr("ClientReference")} AS ClientReference,
    {Expr("CommentaireProduction")} AS CommentaireProduction,
    {Expr("DateCreationUtc", "DateDetection")} AS DateCreationUtc,
    {Expr("DateModificationUtc", "DateDerniereConnexionUtc", "DernierContactUtc")} AS DateModificationUtc
FROM dbo.Modules
{whereClause}
ORDER BY {lastContactExpr} DESC, {imeiExpr} ASC;";
        }

        /// <summary>
        /// Maps one row by the fixed aliases from BuildModulesSelectSql. Any change to those
        /// aliases must be made here as well.
        /// </summary>
        private static ModuleFleetModel ReadModule(SqlDataReader reader)
        {
            return new ModuleFleetModel
            {
                Id = Convert.ToInt32(reader["Id"]),
                Imei = reader["IMEI"] as string ?? string.Empty,
                NumeroSerie = reader["NumeroSerie"] as string,
                Nom = reader["Nom"] as string,
                Description = reader["Description"] as string,
                FirmwareVersion = reader["FirmwareVersion"] as string,
                FirmwareVariant = reader["FirmwareVariant"] as string,
                DernierProjetId = reader["DernierProjetId"] as string,
                DernierProjetNom = reader["DernierProjetNom"] as string,
                DernierContactUtc = reader["DernierContactUtc"] == DBNull.Value
                    ? null
                    : DateTime.SpecifyKind(Convert.ToDateTime(reader["DernierContactUtc"]), DateTimeKind.Utc),
                Batterie = reader["Batterie"] == DBNull.Value ? null : Convert.ToInt32(reader["Batterie"]),
                Signal = reader["Signal"] == DBNull.Value ? null : Convert.ToInt32(reader["Signal"]),
                Latitude = reader["Latitude"] == DBNull.Value ? null : Convert.ToDouble(reader["Latitude"]),
                Longitude = reader["Longitude"] == DBNull.Value ? null : Convert.ToDouble(reader["Longitude"]),
                PrecisionGps = reader["PrecisionGps"] == DBNull.Value ? null : Convert.ToDouble(reader["PrecisionGps"]),
                Actif = reader["Actif"] != DBNull.Value && Convert.ToBoolean(reader["Actif"]),
                EtatProduction = reader["EtatProduction"] as string,
                DateFabricationUtc = reader["DateFabricationUtc"] == DBNull.Value
                    ? null
                    : DateTime.SpecifyKind(Convert.ToDateTime(reader["DateFabricationUtc"]), DateTimeKind.Utc),
                DateMiseEnServiceUtc = reader["DateMiseEnServiceUtc"] == DBNull.Value
                    ? null
                    : DateTime.SpecifyKind(Convert.ToDateTime(reader["DateMiseEnServiceUtc"]), DateTimeKind.Utc),
                ClientNom = reader["ClientNom"] as string,
                ClientReference = reader["ClientReference"] as string,
                CommentaireProduction = reader["CommentaireProduction"] as string,
                DateCreationUtc = reader["DateCreationUtc"] == DBNull.Value
                    ? DateTime.MinValue
                    : DateTime.SpecifyKind(Convert.ToDateTime(reader["DateCreationUtc"]), DateTimeKind.Utc),
                DateModificationUtc = reader["DateModificationUtc"] == DBNull.Value
                    ? DateTime.MinValue
                    : DateTime.SpecifyKind(Convert.ToDateTime(reader["DateModificationUtc"]), DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Trims surrounding whitespace and maps null, empty or whitespace-only strings to DBNull.
        /// For example, "  v2 " is sent as "v2" and "   " is sent as NULL.
        /// </summary>
        private static object DbValue(string? value)
            => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

        /// <summary>
        /// The value-type overloads map only a missing value to DBNull, so 0, 0.0 and real dates
        /// are sent unchanged.
        /// </summary>
        private static object DbValue(int? value)
            => value is null ? DBNull.Value : value.Value;

        private static object DbValue(double? value)
            => value is null ? DBNull.Value : value.Value;

        private static object DbValue(DateTime? value)
            => value is null ? DBNull.Value : value.Value;
    }
}
