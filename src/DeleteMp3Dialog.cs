/*
 * Modal dialog that asks how one MP3 should be removed and stores the pick in Choice, which the
 * caller reads after the dialog closes; either removal option returns DialogResult OK and
 * cancelling returns Cancel.
 */
using System.Windows.Forms;

namespace KayakAudioguide
{
    public sealed class DeleteMp3Dialog : Form
    {
        public enum DeleteChoice
        {
            Cancel,
            RemoveEverywhere,
            RemoveFromProjectOnly
        }

        /// <summary>
        /// If the window is closed with its title-bar button, no handler runs, so this keeps its
        /// default value Cancel, the enum's first member.
        /// </summary>
        public DeleteChoice Choice { get; private set; }

        public DeleteMp3Dialog(string mp3File)
        {
            Text = "Suppression MP3";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            Width = 520;
            Height = 230;

            var lbl = new Label
            {
                Left = 15,
                Top = 15,
                Width = 470,
                Height = 70,
                Text = $"Que veux-tu faire avec :\r\n\r\n{mp3File}\r\n"
            };
            Controls.Add(lbl);

            var btnAll = new Button
            {
                Left = 15,
                Top = 95,
                Width = 470,
                Height = 32,
                Text = "Supprimer partout (retirer du projet + retirer des points + supprimer le fichier)"
            };
            // The dialog deletes nothing itself; it only records the choice, so the caller must do
            // the removal and file deletion for RemoveEverywhere.
            btnAll.Click += (_, __) => { Choice = DeleteChoice.RemoveEverywhere; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnAll);

            var btnOnly = new Button
            {
                Left = 15,
                Top = 133,
                Width = 470,
                Height = 32,
                Text = "Retirer du projet uniquement (garder les points + ne pas supprimer le fichier)"
            };
            // According to its label, this option keeps the points and leaves the file on disk.
            btnOnly.Click += (_, __) => { Choice = DeleteChoice.RemoveFromProjectOnly; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnOnly);

            var btnCancel = new Button
            {
                Left = 385,
                Top = 171,
                Width = 100,
                Height = 28,
                Text = "Annuler"
            };
            btnCancel.Click += (_, __) => { Choice = DeleteChoice.Cancel; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            // Enter triggers the full removal, and Escape runs the cancel handler, so Choice is
            // set to Cancel.
            AcceptButton = btnAll;
            CancelButton = btnCancel;
        }
    }
}
