/*
 * Writes a project's runtime configuration to SQL Server through the stored procedure
 * dbo.UpsertProjectRuntimeConfig, sending the project payload and the ordered track points as two
 * JSON documents. TryUpsert wraps the async upsert for synchronous callers and turns any failure
 * into a log message.
 */
using System.Data;
using System.Text.Json;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using Microsoft.Data.SqlClient;

namespace KayakAudioguide.Services;

public sealed class ProjectRuntimeConfigSqlService
{
    private readonly string _connectionString;

    public ProjectRuntimeConfigSqlService(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("ConnectionString vide.", nameof(connectionString));
        }

        _connectionString = connectionString;
    }

    public async Task UpsertAsync(ProjectModel project, CancellationToken ct = default)
    {
        if (project is null) throw new ArgumentNullException(nameof(project));
        // A blank ProjectId is skipped silently rather than sent.
        if (string.IsNullOrWhiteSpace(project.ProjectId)) return;

        // This changes the caller's project, so the serialized payload always carries a zone
        // security block with an alert profile code.
        project.ZoneSecurity ??= new ZoneSecurityConfig();
        if (string.IsNullOrWhiteSpace(project.ZoneSecurity.AlertProfileCode))
        {
            project.ZoneSecurity.AlertProfileCode = "DEFAULT";
        }

        var projectJson = JsonSerializer.Serialize(ExportPayloadFactory.BuildProjectPayload(project), JsonOptions.Pretty);
        var trackJson = JsonSerializer.Serialize(BuildTrackPayload(project), JsonOptions.Pretty);

        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync(ct).ConfigureAwait(false);

        await using var cmd = new SqlCommand("dbo.UpsertProjectRuntimeConfig", cn)
        {
            CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.Add("@ProjectId", SqlDbType.NVarChar, 100).Value = project.ProjectId;
        // Size -1 maps to NVARCHAR(MAX), so the JSON is not truncated.
        cmd.Parameters.Add("@ProjectJson", SqlDbType.NVarChar, -1).Value = projectJson;
        cmd.Parameters.Add("@TrackJson", SqlDbType.NVarChar, -1).Value = trackJson;

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public static string BuildTrackJson(ProjectModel project) => JsonSerializer.Serialize(BuildTrackPayload(project), JsonOptions.Pretty);

    private static List<object> BuildTrackPayload(ProjectModel project)
    {
        if (project.RoutePoints is null || project.RoutePoints.Count == 0)
        {
            return [];
        }

        return project.RoutePoints
            .OrderBy(p => p.Order)
            .Select((p, index) => (object)new
            {
                lat = p.Lat,
                lon = p.Lon,
                order = p.Order > 0 ? p.Order : index + 1
            })
            .ToList();
    }

    public static void TryUpsert(ProjectModel project, Action<string>? log = null)
    {
        try
        {
            var runtimeService = new ProjectRuntimeConfigSqlService(System.Configuration.ConfigurationManager.ConnectionStrings["DORREZA"].ConnectionString);
            // This blocks on the async call. Any exception, including one from reading the
            // connection string, is reported through log as a warning and never rethrown.
            runtimeService.UpsertAsync(project).GetAwaiter().GetResult();

            log?.Invoke($"[RUNTIME SQL] Configuration projet synchronisée pour {project.ProjectId}.");
        }
        catch (Exception ex)
        {
            log?.Invoke($"[RUNTIME SQL] Warning: synchronisation ProjectRuntimeConfig impossible pour {project.ProjectId}. {ex.Message}");
        }
    }
}
