/*
 * Builds a fixed dialog that lists every printer key under PRINTERS_KEY, preselects the printer
 * given by /n, and shows the backup folder from /f or its default. Choosing another printer
 * replaces the folder with that printer's default. Save copies both boxes into the form's Manager,
 * calls Save and reports the outcome in a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using BackupUtility.Properties;

namespace BackupUtility
{
    class SavePrinterDeviceSettings : Form
    {
        Manager mng = new Manager(Environment.GetCommandLineArgs());
        ComboBox printerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(80, 12), Width = 390 };
        TextBox folderBox = new TextBox { Location = new Point(80, 42), Width = 350 };

        public SavePrinterDeviceSettings()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Util.PRINTERS_KEY))
            {
                printerBox.Items.AddRange(key.GetSubKeyNames());
            }
            // Printer names are case-insensitive, as the registry's key names are.
            printerBox.SelectedIndex = printerBox.FindStringExact(mng.printerName);
            // The handler is attached only after the initial selection, so a /f folder shown here
            // is not replaced by the default folder.
            folderBox.Text = mng.folderPath;
            // The folder follows the chosen printer, so that one printer is not saved over another's backup.
            printerBox.SelectedIndexChanged += (sender, e) => folderBox.Text = new Manager(new string[] { "/n", (string)printerBox.SelectedItem }).folderPath;

            Button browse = new Button { Text = "...", Location = new Point(435, 41), Width = 35 };
            browse.Click += Browse_Click;
            Button save = new Button { Text = Resources.Save_String, Location = new Point(395, 75) };
            save.Click += Save_Click;

            Controls.AddRange(new Control[] {
                new Label { Text = Resources.Printer_String, Location = new Point(12, 15), AutoSize = true },
                new Label { Text = Resources.Folder_String, Location = new Point(12, 45), AutoSize = true },
                printerBox, folderBox, browse, save });
            Text = Resources.Title_String;
            ClientSize = new Size(484, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
        }

        void Browse_Click(object sender, EventArgs e)
        {
            // The browser opens at the folder currently in the box and changes it only when the
            // user confirms with OK.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = folderBox.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) { folderBox.Text = dialog.SelectedPath; }
            }
        }

        void Save_Click(object sender, EventArgs e)
        {
            mng.printerName = (string)printerBox.SelectedItem;
            mng.folderPath = folderBox.Text;
            IMsgBoxProvider mb = Factory.I.New_MsgBoxProvider();

            // Any nonzero result from Save, such as its 5 after an exception, shows the failure
            // message.
            if (mng.Save() == 0)
            {
                mb.Show(Resources.Save_Succeeded_String, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                mb.Show(Resources.Save_Failed_String, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
