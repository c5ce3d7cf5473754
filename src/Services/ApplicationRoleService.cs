/*
 * Keeps the process-wide role in static state, checks admin credentials against application
 * settings, switches between admin and client, and gates admin-only features. RoleChanged fires
 * with a null sender only when a switch actually changes the role, and EnsureAdmin shows an
 * information box when the current role is not admin.
 */
using System;
using System.Windows.Forms;

namespace KayakAudioguide.Services
{
    public static class ApplicationRoleService
    {
        // The admin account lives in the application settings (App.config), not in the code.
        private static readonly string TemporaryAdminLogin = System.Configuration.ConfigurationManager.AppSettings["TemporaryAdminLogin"];
        private static readonly string TemporaryAdminPassword = System.Configuration.ConfigurationManager.AppSettings["TemporaryAdminPassword"];

        private static Role _currentRole;

        public static event EventHandler? RoleChanged;

        public static Role CurrentRole => _currentRole;

        public static bool IsAdmin => _currentRole == Role.Admin;

        public static string DisplayMode => IsAdmin ? "Administrateur" : "Client";

        /// <summary>
        /// The login is trimmed and the password is not; both comparisons are ordinal, so they are
        /// case-sensitive.
        /// </summary>
        public static bool ValidateTemporaryAdminCredentials(string? login, string? password)
        {
            return string.Equals(login?.Trim(), TemporaryAdminLogin, StringComparison.Ordinal)
                && string.Equals(password, TemporaryAdminPassword, StringComparison.Ordinal);
        }

        /// <summary>
        /// The early return means subscribers are not notified when the role is already Admin;
        /// SwitchToClient follows the same rule.
        /// </summary>
        public static void SwitchToAdmin()
        {
            if (_currentRole == Role.Admin)
                return;

            _currentRole = Role.Admin;
            RoleChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void SwitchToClient()
        {
            if (_currentRole == Role.Client)
                return;

            _currentRole = Role.Client;
            RoleChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true at once for an admin; otherwise it shows the message, owned by owner when
        /// one is given, and returns false so the caller can stop.
        /// </summary>
        public static bool EnsureAdmin(IWin32Window? owner = null)
        {
            if (IsAdmin)
                return true;

            MessageBox.Show(
                owner,
                "Cette fonctionnalite est reservee au mode administrateur.",
                "Mode administrateur",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return false;
        }
    }
}
