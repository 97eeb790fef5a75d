/*
 * A window that lists the locations to decrypt, with one button that adds a chosen folder and one
 * that hands the whole list to the decrypter and shows each file's outcome. The list is read
 * afresh on every Decrypt click, so a run covers the command-line locations plus every folder
 * added so far. Each run's report replaces the last one.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DecrypterComponents;

namespace STOPDjvu
{
    /// <summary>
    /// The locations to decrypt, the two buttons and the outcome of the last run.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly BaseDecrypter decrypter;
        private readonly ListBox locationList = new ListBox { Dock = DockStyle.Top, Height = 120 };
        private readonly TextBox resultsBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false
        };

        public MainForm(BaseDecrypter decrypter, BaseConfig config, string[] locations)
        {
            this.decrypter = decrypter;
            // The title is built from the family name, so a RansomwareName of X shows "X
            // Decrypter".
            Text = config.RansomwareName + " Decrypter";
            ClientSize = new Size(720, 480);
            locationList.Items.AddRange(locations);

            Button addFolderButton = new Button { Text = "Add folder", AutoSize = true };
            addFolderButton.Click += AddFolder;
            Button decryptButton = new Button { Text = "Decrypt", AutoSize = true };
            decryptButton.Click += Decrypt;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { addFolderButton, decryptButton });

            // Docking lays out the last added control first, so the filling box comes first.
            Controls.AddRange(new Control[] { resultsBox, buttons, locationList });
        }

        private void AddFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    locationList.Items.Add(dialog.SelectedPath);
                }
            }
        }

        private void Decrypt(object sender, EventArgs e)
        {
            // Decrypt runs on the UI thread, so the window stays busy until every file is done and
            // the wait cursor is the only sign of progress.
            Cursor = Cursors.WaitCursor;
            StringBuilder report = new StringBuilder();
            foreach (DecryptResult result in decrypter.Decrypt(locationList.Items.Cast<string>()))
            {
                report.AppendLine(result.FilePath);
                // Error is set only for failures, so a null Error means success and the decrypted
                // path is shown instead.
                report.AppendLine(result.Error ?? "Decrypted to " + result.DecryptedPath);
                report.AppendLine();
            }
            resultsBox.Text = report.ToString();
            Cursor = Cursors.Default;
        }
    }
}
