/*
 * Reads and writes tenants, alert profiles, per-project alert configuration and alert recipients
 * in SQL Server through ADO.NET. Each method opens its own connection from the stored connection
 * string and disposes it when the method ends, so no connection or transaction spans two calls. A
 * typical flow looks up a tenant by code, gets or creates the project's profile with
 * CreateProfileForProject, links it with SaveProjectAlertConfig, and then lists and saves
 * recipients for that profile. Single-row lookups return null when nothing matches, and list
 * methods return an empty list.
 */
using Microsoft.Data.SqlClient;
using KayakAudioguide.Models;
using System.Collections.Generic;
using System.Data;

namespace KayakAudioguide.Services
{
    public sealed class AlertService
    {
        /// <summary>
        /// Set once by the constructor, which rejects a null or blank value; no connection is
        /// attempted until a method runs.
        /// </summary>
        private readonly string _connectionString;

        public AlertService(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new System.ArgumentException("ConnectionString vide.", nameof(connectionString));

            _connectionString = connectionString;
        }

        /// <summary>
        /// Only tenants with Actif = 1 are returned, sorted by Code. A DBNull Code or Nom reads as
        /// an empty string because DBNull.ToString returns one, while GetInt32 and GetBoolean would
        /// throw on a DBNull Id or Actif.
        /// </summary>
        public List<TenantModel> GetTenants()
        {
            var result = new List<TenantModel>();

            using var conn = new SqlConnection(_connectionString);

            var sql = @"
SELECT
    Id,
    Code,
    Nom,
    Actif
FROM dbo.Tenants
WHERE Actif = 1
ORDER BY Code;";

            using var cmd = new SqlCommand(sql, conn);

            conn.Open();

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new TenantModel
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    Code = reader["Code"]?.ToString() ?? "",
                    Nom = reader["Nom"]?.ToString() ?? "",
                    Actif = reader.GetBoolean(reader.GetOrdinal("Actif"))
                });
            }

            return result;
        }

        /// <summary>
        /// Unlike GetTenants, active and inactive profiles are both returned. The Nom column maps
        /// to Name, and a DBNull Description is turned into null explicitly rather than an empty
        /// string.
        /// </summary>
        public List<AlertProfileModel> GetAlertProfiles(int tenantId)
        {
            var result = new List<AlertProfileModel>();

            using var conn = new SqlConnection(_connectionString);

            var sql = @"
SELECT
    Id,
    TenantId,
    Code,
    Nom,
    Description,
    Actif
FROM dbo.AlertProfiles
WHERE TenantId = @TenantId
ORDER BY Code;";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@TenantId", SqlDbType.Int).Value = tenantId;

            conn.Open();

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new AlertProfileModel
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    TenantId = reader.GetInt32(reader.GetOrdinal("TenantId")),
                    Code = reader["Code"]?.ToString() ?? "",
                    Name = reader["Nom"]?.ToString() ?? "",
                    Description = reader["Description"] == System.DBNull.Value ? null : reader["Description"]?.ToString(),
                    Actif = reader.GetBoolean(reader.GetOrdinal("Actif"))
                });
            }

            return result;
        }

        /// <summary>
        /// The LEFT JOIN keeps a config row whose AlertProfileId is NULL or points to no profile,
        /// in which case AlertProfileCode comes back null. TOP 1 has no ORDER BY, so one matching
        /// row is taken if several exist.
        /// </summary>
        public AlertProjectConfigModel? GetProjectAlertConfig(int tenantId, string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId))
                throw new System.ArgumentException("ProjectId vide.", nameof(projectId));

            using var conn = new SqlConnection(_connectionString);

            var sql = @"
SELECT TOP 1
    pac.Id,
    pac.TenantId,
    pac.ProjectId,
    pac.ProjectName,
    pac.AlertProfileId,
    ap.Code AS AlertProfileCode,
    pac.Actif
FROM dbo.ProjectsAlertConfig pac
LEFT JOIN dbo.AlertProfiles ap
    ON ap.Id = pac.AlertProfileId
WHERE pac.TenantId = @TenantId
  AND pac.ProjectId = @ProjectId;";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@TenantId", SqlDbType.Int).Value = tenantId;
            // The parameter is typed as NVarChar(50), so the value is sent with that declared
            // size.
            cmd.Parameters.Add("@ProjectId", SqlDbType.NVarChar, 50).Value = projectId;

            conn.Open();

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            return new AlertProjectConfigModel
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                TenantId = reader.GetInt32(reader.GetOrdinal("TenantId")),
                ProjectId = reader["ProjectId"]?.ToString() ?? "",
                ProjectName = reader["ProjectName"]?.ToString() ?? "",
                AlertProfileId = reader["AlertProfileId"] == System.DBNull.Value
                    ? null
                    : System.Convert.ToInt32(reader["AlertProfileId"]),
                AlertProfileCode = reader["AlertProfileCode"] == System.DBNull.Value
                    ? null
                    : reader["AlertProfileCode"]?.ToString(),
                Actif = reader.GetBoolean(reader.GetOrdinal("Actif"))
            };
        }

        /// <summary>
        /// Upsert keyed on TenantId and ProjectId: an existing row is updated and gets a new
        /// DateModificationUtc, otherwise a row is inserted with both timestamps taken from the
        /// server's UTC clock. Both ids must be non-blank or an ArgumentException is thrown before
        /// connecting.
        /// </summary>
        public void SaveProjectAlertConfig(
            int tenantId,
            string projectId,
            string projectName,
            int? alertProfileId,
            bool actif)
        {
            if (string.IsNullOrWhiteSpace(projectId))
                throw new System.ArgumentException("ProjectId vide.", nameof(projectId));

            if (string.IsNullOrWhiteSpace(projectName))
                throw new System.ArgumentException("ProjectName vide.", nameof(projectName));

            using var conn = new SqlConnection(_connectionString);

            var sql = @"
IF EXISTS (
    SELECT 1
    FROM dbo.ProjectsAlertConfig
    WHERE TenantId = @TenantId
      AND ProjectId = @ProjectId
)
BEGIN
    UPDATE dbo.ProjectsAlertConfig
    SET
        ProjectName = @ProjectName,
        AlertProfileId = @AlertProfileId,
        Actif = @Actif,
        DateModificationUtc = SYSUTCDATETIME()
    WHERE TenantId = @TenantId
      AND ProjectId = @ProjectId;
END
ELSE
BEGIN
    INSERT INTO dbo.ProjectsAlertConfig
    (
        TenantId,
        ProjectId,
        ProjectName,
        AlertProfileId,
        Actif,
        DateCreationUtc,
        DateModificationUtc
    )
    VALUES
    (
        @TenantId,
        @ProjectId,
        @ProjectName,
        @AlertProfileId,
        @Actif,
        SYSUTCDATETIME(),
        SYSUTCDATETIME()
    );
END";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@TenantId", SqlDbType.Int).Value = tenantId;
            cmd.Parameters.Add("@ProjectId", SqlDbType.NVarChar, 50).Value = projectId;
            cmd.Parameters.Add("@ProjectName", SqlDbType.NVarChar, 100).Value = projectName;
            // The cast to object? is needed because int? and DBNull have no common type for ??; a
            // null profile id is stored as SQL NULL, unlinking the project.
            cmd.Parameters.Add("@AlertProfileId", SqlDbType.Int).Value =
                (object?)alertProfileId ?? System.DBNull.Value;
            cmd.Parameters.Add("@Actif", SqlDbType.Bit).Value = actif;

            conn.Open();
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rows are ordered by escalation order, then delay, then Id, so recipients sharing a step
        /// keep a stable order. The INNER JOIN drops recipients whose profile row no longer exists,
        /// and Convert.ToInt32 throws if OrdreEscalade or DelaiApresSec is NULL.
        /// </summary>
        public List<AlertDestinationModel> GetAlertDestinatairesByProfileId(int tenantId, int alertProfileId)
        {
            var result = new List<AlertDestinationModel>();

            using var conn = new SqlConnection(_connectionString);

            var sql = @"
SELECT
    ad.Id,
    ad.TenantId,
    ad.AlertProfileId,
    ap.Code AS AlertProfileCode,
    ad.TypeNotification,
    ad.Destination,
    ad.OrdreEscalade,
    ad.DelaiApresSec,
    ad.Libelle,
    ad.Actif
FROM dbo.AlertDestinataires ad
INNER JOIN dbo.AlertProfiles ap
    ON ap.Id = ad.AlertProfileId
WHERE ad.TenantId = @TenantId
  AND ad.AlertProfileId = @AlertProfileId
ORDER BY ad.OrdreEscalade, ad.DelaiApresSec, ad.Id;";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@TenantId", SqlDbType.Int).Value = tenantId;
            cmd.Parameters.Add("@AlertProfileId", SqlDbType.Int).Value = alertProfileId;

            conn.Open();

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new AlertDestinationModel
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    TenantId = reader.GetInt32(reader.GetOrdinal("TenantId")),
                    AlertProfileId = reader.GetInt32(reader.GetOrdinal("AlertProfileId")),
                    AlertProfileCode = reader["AlertProfileCode"]?.ToString() ?? "",
                    TypeNotification = reader["TypeNotification"]?.ToString() ?? "",
                    Destination = reader["Destination"]?.ToString() ?? "",
                    OrdreEscalade = System.Convert.ToInt32(reader["OrdreEscalade"]),
                    DelaiApresSec = System.Convert.ToInt32(reader["DelaiApresSec"]),
                    Libelle = reader["Libelle"] == System.DBNull.Value ? null : reader["Libelle"]?.ToString(),
                    Actif = reader.GetBoolean(reader.GetOrdinal("Actif"))
                });
            }

            return result;
        }

        /// <summary>
        /// An Id of 0 means a new row and triggers the INSERT; any other Id updates that row, and
        /// an Id with no row matches nothing. The insert does not read back the new identity, so
        /// the model's Id stays 0 afterwards.
        /// </summary>
        public void SaveAlertDestinataire(AlertDestinationModel model)
        {
            using var conn = new SqlConnection(_connectionString);
            conn.Open();

            if (model.Id == 0)
            {
                var insertSql = @"
INSERT INTO dbo.AlertDestinataires
(
    TenantId,
    AlertProfileId,
    TypeNotification,
    Destination,
    OrdreEscalade,
    DelaiApresSec,
    Actif,
    Libelle
)
VALUES
(
    @TenantId,
    @AlertProfileId,
    @TypeNotification,
    @Destination,
    @OrdreEscalade,
    @DelaiApresSec,
    @Actif,
    @Libelle
)";

                using var cmd = new SqlCommand(insertSql, conn);
                // AddWithValue infers each SQL type from the CLR value, unlike the typed
                // parameters used elsewhere in this class.
                cmd.Parameters.AddWithValue("@TenantId", model.TenantId);
                cmd.Parameters.AddWithValue("@AlertProfileId", model.AlertProfileId);
                // Null TypeNotification and Destination are stored as empty strings, while a null
                // Libelle is stored as SQL NULL.
                cmd.Parameters.AddWithValue("@TypeNotification", model.TypeNotification ?? "");
                cmd.Parameters.AddWithValue("@Destination", model.Destination ?? "");
                cmd.Parameters.AddWithValue("@OrdreEscalade", model.OrdreEscalade);
                cmd.Parameters.AddWithValue("@DelaiApresSec", model.DelaiApresSec);
                cmd.Parameters.AddWithValue("@Actif", model.Actif);
                cmd.Parameters.AddWithValue("@Libelle", (object?)model.Libelle ?? System.DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            else
            {
                var updateSql = @"
UPDATE dbo.AlertDestinataires
SET
    TenantId = @TenantId,
    AlertProfileId = @AlertProfileId,
    TypeNotification = @TypeNotification,
    Destination = @Destination,
    OrdreEscalade = @OrdreEscalade,
    DelaiApresSec = @DelaiApresSec,
    Actif = @Actif,
    Libelle = @Libelle
WHERE Id = @Id";

                using var cmd = new SqlCommand(updateSql, conn);
                cmd.Parameters.AddWithValue("@Id", model.Id);
                cmd.Parameters.AddWithValue("@TenantId", model.TenantId);
                cmd.Parameters.AddWithValue("@AlertProfileId", model.AlertProfileId);
                cmd.Parameters.AddWithValue("@TypeNotification", model.TypeNotification ?? "");
                cmd.Parameters.AddWithValue("@Destination", model.Destination ?? "");
                cmd.Parameters.AddWithValue("@OrdreEscalade", model.OrdreEscalade);
                cmd.Parameters.AddWithValue("@DelaiApresSec", model.DelaiApresSec);
                cmd.Parameters.AddWithValue("@Actif", model.Actif);
                cmd.Parameters.AddWithValue("@Libelle", (object?)model.Libelle ?? System.DBNull.Value);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ids of zero or below return at once without opening a connection; a positive Id with no
        /// row deletes nothing.
        /// </summary>
        public void DeleteAlertDestinataire(int id)
        {
            if (id <= 0)
                return;

            using var conn = new SqlConnection(_connectionString);
            conn.Open();

            using var cmd = new SqlCommand(
                "DELETE FROM dbo.AlertDestinataires WHERE Id = @Id ",
                conn);

            cmd.Parameters.AddWithValue("@Id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the Id of the tenant's profile coded "PRJ_" plus the project id, creating it
        /// first if it does not exist. The project id is trimmed, upper-cased and cut to 38
        /// characters, so " abc-12 " gives "PRJ_ABC-12", and the longest code, at 42 characters,
        /// fits the 50-character parameter.
        /// </summary>
        public int CreateProfileForProject(int tenantId, string projectId, string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectId))
                throw new System.ArgumentException("ProjectId vide.", nameof(projectId));

            if (string.IsNullOrWhiteSpace(projectName))
                throw new System.ArgumentException("ProjectName vide.", nameof(projectName));

            var normalizedProjectId = projectId.Trim().ToUpperInvariant();
            if (normalizedProjectId.Length > 38)
                normalizedProjectId = normalizedProjectId.Substring(0, 38);

            var profileCode = $"PRJ_{normalizedProjectId}";

            using var conn = new SqlConnection(_connectionString);
            conn.Open();

            using (var checkCmd = new SqlCommand(@"
SELECT Id
FROM dbo.AlertProfiles
WHERE TenantId = @TenantId
  AND Code = @Code", conn))
            {
                checkCmd.Parameters.Add("@TenantId", SqlDbType.Int).Value = tenantId;
                checkCmd.Parameters.Add("@Code", SqlDbType.NVarChar, 50).Value = profileCode;

                // ExecuteScalar yields null when no row matches; when one does, its Id is returned
                // and nothing is inserted, so repeated calls return the same Id.
                var existingId = checkCmd.ExecuteScalar();
                if (existingId != null)
                    return System.Convert.ToInt32(existingId);
            }

            // OUTPUT INSERTED.Id returns the new identity in the same round trip. The name is
            // "Secours " plus the untrimmed project name, and the direct cast to int expects Id to
            // come back as an int.
            using var insertCmd = new SqlCommand(@"
INSERT INTO dbo.AlertProfiles
(
    TenantId,
    Code,
    Nom,
    Actif,
    DateCreationUtc
)
OUTPUT INSERTED.Id
VALUES
(
    @TenantId,
    @Code,
    @Nom,
    1,
    SYSUTCDATETIME()
)", conn);

            insertCmd.Parameters.Add("@TenantId", SqlDbType.Int).Value = tenantId;
            insertCmd.Parameters.Add("@Code", SqlDbType.NVarChar, 50).Value = profileCode;
            insertCmd.Parameters.Add("@Nom", SqlDbType.NVarChar, 100).Value = "Secours " + projectName;

            return (int)insertCmd.ExecuteScalar();
        }

        /// <summary>
        /// Matches Code exactly whatever the Actif flag, unlike GetTenants, and returns null when
        /// no tenant has that code.
        /// </summary>
        public TenantModel? GetTenantByCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new System.ArgumentException("Code tenant vide.", nameof(code));

            using var conn = new SqlConnection(_connectionString);

            var sql = @"
SELECT TOP 1
    Id,
    Code,
    Nom,
    Actif
FROM dbo.Tenants
WHERE Code = @Code;";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@Code", SqlDbType.NVarChar, 50).Value = code;

            conn.Open();

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            return new TenantModel
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                Code = reader["Code"]?.ToString() ?? "",
                Nom = reader["Nom"]?.ToString() ?? "",
                Actif = reader.GetBoolean(reader.GetOrdinal("Actif"))
            };
        }
    }
}
