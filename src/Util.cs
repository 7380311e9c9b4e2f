/*
 * Collects helpers around the printers' registry keys: locating a printer key, existence and
 * driver checks, and detecting whether PrinterDriverData differs from the backup in the printer's
 * default folder. It also asks per printer, unless an answer is remembered in HKCU, whether to
 * back up changed settings. Further helpers ask rundll32 processes to close their windows and use
 * the USER32 window searches to spot the utility's own window or an open message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using BackupUtility.Properties;

namespace BackupUtility
{
    static class Util
    {
        public const string BACKUPFILENAME_PRINTERSETTINGS = "PrinterSettings.dat";
        public const string BACKUPFILENAME_REGISTRYDATA = "RegistryData.xml";
        /// <summary>
        /// Relative to HKLM; each subkey is one printer, named as the printer, and the settings
        /// form lists them.
        /// </summary>
        public const string PRINTERS_KEY = @"SYSTEM\CurrentControlSet\Control\Print\Printers";

        [System.Runtime.InteropServices.DllImport("USER32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [System.Runtime.InteropServices.DllImport("USER32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// The printer's key under PRINTERS_KEY (or a subkey of it), or null when it does not exist.
        /// </summary>
        public static RegistryKey OpenPrinterKey(string printerName, bool writable)
        {
            return Registry.LocalMachine.OpenSubKey(PRINTERS_KEY + @"\" + printerName, writable);
        }

        public static bool IsExsitPrinterName(string printerName)
        {
            // A null key is fine in a using block: Dispose is skipped and the method returns
            // false.
            using (RegistryKey key = OpenPrinterKey(printerName, false))
            {
                return key != null;
            }
        }

        public static bool IsExsitFolderPath(string folderPath)
        {
            return Directory.Exists(folderPath);
        }

        public static bool IsExsitFile(string filePath)
        {
            return File.Exists(filePath);
        }

        public static bool IsZoomDriverBase(string printerName)
        {
            using (RegistryKey key = OpenPrinterKey(printerName, false))
            {
                // Contains is case-sensitive, so a driver name with "zoom" in lower case gives
                // false; a missing Printer Driver value reads as empty, also false.
                return ((string)key.GetValue("Printer Driver", "")).Contains("Zoom");
            }
        }

        public static bool IsExistRegistryValueHKLM(string printerName, string valueName)
        {
            using (RegistryKey key = OpenPrinterKey(printerName + @"\PrinterDriverData", false))
            {
                // Checking the key first makes a printer without a PrinterDriverData subkey report
                // false rather than throw.
                return key != null && key.GetValue(valueName) != null;
            }
        }

        public static void ClosePrinterProperties()
        {
            // Printer property sheets run in rundll32 processes.
            foreach (Process process in Process.GetProcessesByName("rundll32"))
            {
                // Every process named rundll32 gets the close request, whatever window it shows;
                // CloseMainWindow returns false for one without a main window, and no process is
                // killed.
                process.CloseMainWindow();
            }
        }

        public static bool IsChangedDeviceSetting(string printerName)
        {
            // Only /n is given, so the comparison uses the default folder, never a folder chosen
            // with /f.
            Manager mng = new Manager(new string[] { "/n", printerName });
            string filePath = mng.folderPath + @"\" + BACKUPFILENAME_REGISTRYDATA;

            // A missing backup counts as changed; otherwise the saved bytes must match a fresh
            // serialization exactly, so a PrintSpeed saved as 2 and now 9 gives true.
            return !IsExsitFile(filePath) || !File.ReadAllBytes(filePath).SequenceEqual(mng.SerializeRegistryData());
        }

        /// <summary>
        /// Asks whether to back up the changed device settings. With "Do not ask again" ticked the
        /// answer is kept under HKCU\Software\BackupUtility and returned from then on without asking.
        /// </summary>
        public static DialogResult ShowMessageBoxWithCheckBox(IWin32Window owner, string printerName, bool isChecked)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\BackupUtility"))
            {
                object answer = key.GetValue(printerName);
                // The stored value is the DialogResult as a DWORD, for example 6 for Yes and 7 for
                // No, and it is returned without showing anything.
                if (answer != null) { return (DialogResult)(int)answer; }

                using (Form form = new Form())
                {
                    CheckBox check = new CheckBox { Text = Resources.Do_Not_Ask_Again_String, Checked = isChecked, Location = new System.Drawing.Point(12, 60), AutoSize = true };
                    Button yes = new Button { Text = Resources.Yes_String, DialogResult = DialogResult.Yes, Location = new System.Drawing.Point(216, 90) };
                    Button no = new Button { Text = Resources.No_String, DialogResult = DialogResult.No, Location = new System.Drawing.Point(297, 90) };
                    form.Controls.AddRange(new Control[] {
                        new Label { Text = string.Format(Resources.Device_Setting_Changed_String, printerName), Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(360, 40) },
                        check, yes, no });
                    form.Text = Resources.Information_String;
                    form.ClientSize = new System.Drawing.Size(384, 125);
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.StartPosition = FormStartPosition.CenterScreen;
                    // Enter answers Yes and Escape answers No; closing the window from its title
                    // bar yields Cancel instead.
                    form.AcceptButton = yes;
                    form.CancelButton = no;

                    DialogResult result = form.ShowDialog(owner);
                    // Only a ticked box stores the answer, so an unticked dialog asks again next
                    // time.
                    if (check.Checked) { key.SetValue(printerName, (int)result); }
                    return result;
                }
            }
        }

        public static bool IsRunningUtility()
        {
            // Matches any top-level window titled Title_String, which is also the settings form's
            // caption.
            return FindWindow(null, Resources.Title_String) != IntPtr.Zero;
        }

        /// <summary>
        /// Whether a message box of Main's is open: kind 1 String_Could_Not_Backup, kind 2 Already_Running_String.
        /// </summary>
        public static bool IsDisplayedMessageBox(int kind)
        {
            string text = (kind == 1) ? Resources.String_Could_Not_Backup : Resources.Already_Running_String;

            // A message box is a dialog of class #32770 that shows its text in a Static control.
            IntPtr hWnd = IntPtr.Zero;
            // FindWindowEx with a zero parent walks the top-level windows, each call starting
            // after the previous match, until it returns zero.
            while ((hWnd = FindWindowEx(IntPtr.Zero, hWnd, "#32770", Resources.Information_String)) != IntPtr.Zero)
            {
                if (FindWindowEx(hWnd, IntPtr.Zero, "Static", text) != IntPtr.Zero) { return true; }
            }
            return false;
        }
    }
}
