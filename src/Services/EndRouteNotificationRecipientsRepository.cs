/*
 * Replaces the stored end-of-route notification recipients of one project with the list in its
 * settings. When notification is enabled, each phone number is checked against an international
 * format before any database work. Then, in one transaction, all existing rows of the project are
 * set inactive and the current recipients are inserted as active rows numbered from 1 in list
 * order. Old rows are kept, not deleted. When notification is disabled, the transaction commits
 * right after deactivation, so no active recipient remains.
 */
using Microsoft.Data.SqlClient;
using KayakAudioguide.Models;
using System.Text.RegularExpressions;

namespace KayakAudioguide.Services
{
    public sealed class EndRouteNotificationRecipientsRepository
    {
        /// <summary>
        /// Accepts a plus sign followed by 8 to 15 digits and nothing else: '+12345678' passes,
        /// while '+1234567' (7 digits) fails, as do spaces, dashes or a missing plus.
        /// </summary>
        private static readonly Regex InternationalPhoneRegex =
            new(@"^\+\d{8,15}$", RegexOptions.Compiled);

        private readonly string _connectionString;

        public EndRouteNotificationRecipientsRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("ConnectionString vide.", nameof(connectionString));

            _connectionString = connectionString;
        }

        public async Task SyncEndRouteNotificationRecipientsAsync(
            ProjectModel project,
            Action<string>? log = null,
            CancellationToken cancellationToken = default)
        {
            if (project == null)
                throw new ArgumentNullException(nameof(project));

            // A project without an id is skipped silently, before any log line or database access.
            if (string.IsNullOrWhiteSpace(project.ProjectId))
                return;

            log?.Invoke("[ENDROUTE SQL] Synchronisation destinataires...");

            var settings = project.EndRouteNotification ?? new EndRouteNotificationModel();
            var recipients = settings.Recipients ?? new List<EndRouteRecipient>();

            // Validation runs before the connection opens, so an invalid number throws without
            // changing any row. A disabled setting skips it because nothing will be inserted.
            if (settings.Enabled)
                ValidateRecipients(recipients);

            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // Deactivation comes first so the earlier list is replaced rather than extended;
                // on the disabled path this step alone is committed.
                await DisableExistingRecipientsAsync(cn, tx, project.ProjectId, cancellationToken).ConfigureAwait(false);

                if (!settings.Enabled)
                {
                    await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                    log?.Invoke("[ENDROUTE SQL] Notification désactivée, destinataires désactivés");
                    return;
                }

                // Ordre is the 1-based list position: three recipients get 1, 2 and 3.
                for (var i = 0; i < recipients.Count; i++)
                {
                    await InsertRecipientAsync(
                        cn,
                        tx,
                        project.ProjectId,
                        recipients[i],
                        i + 1,
                        cancellationToken).ConfigureAwait(false);
                }

                await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                log?.Invoke($"[ENDROUTE SQL] {recipients.Count} destinataire(s) synchronisé(s)");
            }
            catch
            {
                // CancellationToken.None lets the rollback run even when the failure came from the
                // caller's cancelled token; the original exception is then rethrown.
                await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }

        private static async Task DisableExistingRecipientsAsync(
            SqlConnection cn,
            SqlTransaction tx,
            string projectId,
            CancellationToken cancellationToken)
        {
            const string sql = @"UPDATE dbo.EndRouteNotificationRecipients
SET Actif = 0
WHERE ProjectId = @ProjectId;";

            await using var cmd = new SqlCommand(sql, cn, tx);
            cmd.Parameters.Add("@ProjectId", System.Data.SqlDbType.NVarChar, 100).Value = projectId;
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        private static async Task InsertRecipientAsync(
            SqlConnection cn,
            SqlTransaction tx,
            string projectId,
            EndRouteRecipient recipient,
            int order,
            CancellationToken cancellationToken)
        {
            const string sql = @"INSERT INTO dbo.EndRouteNotificationRecipients
(
    ProjectId,
    TypeNotification,
    Destination,
    Libelle,
    Ordre,
    Actif,
    DateCreationUtc
)
VALUES
(
    @ProjectId,
    @TypeNotification,
    @Destination,
    @Libelle,
    @Ordre,
    1,
    SYSUTCDATETIME()
);";

            await using var cmd = new SqlCommand(sql, cn, tx);
            cmd.Parameters.Add("@ProjectId", System.Data.SqlDbType.NVarChar, 100).Value = projectId;
            cmd.Parameters.Add("@TypeNotification", System.Data.SqlDbType.NVarChar, 20).Value = NormalizeChannel(recipient.Channel);
            // A validated number has no surrounding spaces, so the trim changes nothing. The regex
            // caps it at 16 characters, within the 30 the parameter declares.
            cmd.Parameters.Add("@Destination", System.Data.SqlDbType.NVarChar, 30).Value = recipient.Phone.Trim();
            cmd.Parameters.Add("@Libelle", System.Data.SqlDbType.NVarChar, 100).Value = NormalizeName(recipient.Name);
            cmd.Parameters.Add("@Ordre", System.Data.SqlDbType.Int).Value = order;

            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Throws at the first invalid entry, where a null entry or a null phone also counts as
        /// invalid. The message uses the trimmed name when one is set, or generic text otherwise.
        /// </summary>
        private static void ValidateRecipients(IReadOnlyCollection<EndRouteRecipient> recipients)
        {
            foreach (var recipient in recipients)
            {
                if (recipient == null || !InternationalPhoneRegex.IsMatch(recipient.Phone ?? ""))
                {
                    throw new InvalidOperationException(
                        (string.IsNullOrWhiteSpace(recipient?.Name) ? "Un destinataire" : recipient!.Name.Trim()) +
                        " a un numéro de téléphone invalide. Le format attendu est international, par exemple +33612345678.");
                }
            }
        }

        /// <summary>
        /// A blank name is stored as an empty string, not NULL.
        /// </summary>
        private static string NormalizeName(string? value) =>
            string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

        /// <summary>
        /// A blank channel becomes SMS; any other value is only trimmed, not checked.
        /// </summary>
        private static string NormalizeChannel(string? value) =>
            string.IsNullOrWhiteSpace(value) ? "SMS" : value.Trim();
    }
}
