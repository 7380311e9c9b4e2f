/*
 * Runs a command-line printer-settings backup tool and returns an exit code to the caller. Main
 * lets one instance at a time do work through a machine-wide named mutex. The first argument picks
 * the job: a settings form, a prompt to save changed device settings, or a save (/S) or restore
 * (/R) job that needs a printer name and a folder. A second start either brings the running
 * instance's window forward or shows a message. RegistryData is a serialisable record of printer
 * settings whose int fields start at -1, including after deserialisation.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using BackupUtility.Properties;

namespace BackupUtility
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static int Main()
        {
            // The "Global\" prefix puts the mutex name in the machine-wide namespace, so starts
            // from other sessions on the machine also see it.
            string MutexName = @"Global\MivaDex.BackupUtility.Program.IsAppAlreadyRunning.NamedMutex";
            int result = 0;
            // Unlike the args of Main, GetCommandLineArgs includes the executable path at index 0.
            string[] args = Environment.GetCommandLineArgs();
            // Manager is built from the full argument array before any argument is checked.
            Manager mng = new Manager(args);
            IMsgBoxProvider mb = Factory.I.New_MsgBoxProvider();

            try
            {
                // A start with no arguments has the wrong arguments.
                if (args.Length < 2) { return 3; }

                // The mutex is created unowned, so this instance owns it only if WaitOne succeeds.
                // It keeps ownership until the using block disposes the handle at the end of the
                // run.
                using (Mutex mutex = new Mutex(false, MutexName))
                {
                    // A zero timeout makes this a test that returns at once; false means another
                    // instance holds the mutex.
                    if (!mutex.WaitOne(0, false))
                    {
                        // args[0] is the executable path, so args[1] is the first real argument.
                        if (args[1].Contains("/DeviceSettingApply"))
                        {
                            // A true result ends the run with 6 before the running-utility check,
                            // so no message box appears.
                            if (Util.IsDisplayedMessageBox(1)) { return 6; }

                            // BackupUtilityが起動中の場合はメッセージボックスを表示
                            if (Util.IsRunningUtility())
                            {
                                mb.Show(BackupUtility.Properties.Resources.String_Could_Not_Backup, BackupUtility.Properties.Resources.Information_String, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }

                            return 6;
                        }
                        else if (args[1].Contains("/PrinterDriver"))
                        {
                            // A null result or a zero window handle falls through to the message
                            // box instead of a window switch.
                            System.Diagnostics.Process pt = GetPreviousProcess();

                            if (pt != null && pt.MainWindowHandle != IntPtr.Zero)
                            {
                                WakeupWindow(pt.MainWindowHandle);
                                return 6;
                            }
                            else
                            {
                                // 既にBackupUtilityが起動している場合はメッセージボックスを表示
                                if (Util.IsDisplayedMessageBox(2)) { return 6; }
                                
                                mb.Show(BackupUtility.Properties.Resources.Already_Running_String, BackupUtility.Properties.Resources.Information_String, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return 6;
                            }
                        }
                        else
                        {
                            // Any other argument, including /S and /R, ends silently with 6 while
                            // another instance holds the mutex.
                            return 6;
                        }
                    }

                    // Without the mutex, /DeviceSettingApply was tested first; here /PrinterDriver
                    // is tested first. An argument containing both strings therefore opens the
                    // form.
                    if (args[1].Contains("/PrinterDriver"))
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);

                        // Application.Run blocks until the form closes. This path leaves result at
                        // 0.
                        Application.Run(new SavePrinterDeviceSettings());
                    }
                    else if (args[1].Contains("/DeviceSettingApply"))
                    {
                        // The user is asked only when the setting has changed. Save runs only on
                        // Yes, and its return value is discarded, so this path also exits with 0.
                        if (Util.IsChangedDeviceSetting(mng.printerName))
                        {
                            if (Util.ShowMessageBoxWithCheckBox(null, mng.printerName, false) == DialogResult.Yes)
                            {
                                mng.Save();
                            }
                        }
                    }
                    else
                    {
                        // A valid job has exactly six entries, for example exe, "/S", "/n",
                        // "Printer A", "/f", "D:\bk". Five or seven entries give 3.
                        if (args.Length != 6) { return 3; }

                        if (args[1] == "/S" || args[1] == "/R")
                        {
                            // The switches are compared exactly and case-sensitively, so "/N"
                            // gives 3. The printer is checked before the folder, so when both are
                            // wrong the result is 4.
                            if (args[2] == "/n" && args[4] == "/f")
                            {
                                if (!Util.IsExsitPrinterName(args[3])) { return 4; }
                                if (!Util.IsExsitFolderPath(args[5])) { return 2; }
                            }
                            else
                            {
                                return 3;
                            }
                        }
                        else
                        {
                            return 3;
                        }

                        if (args[1] == "/S")
                        {
                            // Because of the short-circuit, the registry value is looked up only
                            // for printers that Util.IsZoomDriverBase accepts. If it is missing,
                            // the job ends with 8 and Save is skipped.
                            if (Util.IsZoomDriverBase(mng.printerName) && !Util.IsExistRegistryValueHKLM(mng.printerName, mng.zoomDriverRegistryValue))
                            {
                                result = 8;
                            }

                            // At this point result is still 0 unless it was set to 8 above.
                            if (result != 8) { result = mng.Save(); }
                        }
                        else if (args[1] == "/R")
                        {
                            // With args[5] = "D:\bk", each path becomes "D:\bk\" followed by the
                            // Util file-name constant.
                            string prstFilePath = args[5] + @"\" + Util.BACKUPFILENAME_PRINTERSETTINGS;
                            string regFilePath = args[5] + @"\" + Util.BACKUPFILENAME_REGISTRYDATA;

                            // Both backup files must exist. If either is missing, nothing is
                            // restored and the result is 1.
                            if (Util.IsExsitFile(prstFilePath) && Util.IsExsitFile(regFilePath))
                            {
                                // Util.ClosePrinterProperties is called before every Restore.
                                Util.ClosePrinterProperties();

                                result = mng.Restore();
                            }
                            else
                            {
                                result = 1;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception in a /S or /R job is that job's failure, as Save and Restore report it.
                if (args[1] == "/S") { result = 5; }
                else if (args[1] == "/R") { result = 7; }
                // This box uses MessageBox directly rather than mb. For jobs other than /S and /R,
                // result keeps the value it already had.
                MessageBox.Show(exception.Message);
            }

            // The exit code is 0 unless a check above set it, or it is the value returned by Save
            // or Restore.
            return result;
        }

        [System.Runtime.InteropServices.DllImport("USER32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("USER32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("USER32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool IsIconic(IntPtr hWnd);


        /// <summary>
        /// In the Win32 ShowWindow commands, 9 restores a minimised window to its former size and
        /// position.
        /// </summary>
        const int SW_RESTORE = 9;

        /// <summary>
        /// Returns the first other process that has the current process name and the same
        /// executable path, or null if there is none. Exceptions other than Win32Exception reach
        /// the caller's catch block.
        /// </summary>
        public static System.Diagnostics.Process GetPreviousProcess()
        {
            // 現在のプロセスを取得
            System.Diagnostics.Process curProcess =
                System.Diagnostics.Process.GetCurrentProcess();
            // 同じ名前のプロセスをすべて取得
            System.Diagnostics.Process[] ps =
                System.Diagnostics.Process.GetProcessesByName(curProcess.ProcessName);

            // 配列 psの中から、現在のプロセス以外を探す
            foreach (System.Diagnostics.Process p in ps)
            {
                if (p.Id != curProcess.Id)
                {
                    // 実行ファイルのパスが同じでプロセスＩＤが違うときは、
                    // 二重起動されている
                    // Another user's process can't be read: it is not counted, and Main shows its
                    // message box instead.
                    string p1;
                    try { p1 = p.MainModule.FileName; }
                    catch (System.ComponentModel.Win32Exception) { continue; }
                    // Processes with the same name but a different executable path are not
                    // counted; the comparison ignores case, as Windows paths do.
                    string p2 = curProcess.MainModule.FileName;
                    if (string.Compare(p1, p2, true) == 0)
                    {
                        return p;
                    }
                }
            }

            //二重起動されていない
            return null;
        }

        public static void WakeupWindow(IntPtr hWnd)
        {
            // SetForegroundWindow alone leaves a minimised window minimised, so the window is
            // restored first. ShowWindowAsync posts the request and does not wait for the target's
            // thread.
            if (IsIconic(hWnd))
            {
                ShowWindowAsync(hWnd, SW_RESTORE);
            }
            // The call's bool result is ignored, so a refused foreground switch goes unnoticed,
            // and Main still returns 6.
            SetForegroundWindow(hWnd);
        }
    }


    /// <summary>
    /// Each int field starts at -1 until it is assigned or read from serialised data. The two byte
    /// arrays and the string array start as null, and the two size fields start at 0. No shown code
    /// ties the size fields to their array lengths.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    class RegistryData
    {
        [System.Runtime.Serialization.DataMember()]
        public int PrintSpeed = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PrintDensity = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PrintPosition = -1;

        [System.Runtime.Serialization.DataMember()]
        public int VerticalMount = -1;

        [System.Runtime.Serialization.DataMember()]
        public int DataTreatmentRecover = -1;

        [System.Runtime.Serialization.DataMember()]
        public int TopSearch = -1;

        [System.Runtime.Serialization.DataMember()]
        public int BMDetection = -1;

        [System.Runtime.Serialization.DataMember()]
        public int ScalingFactor = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PaperCutterPageType = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PaperCutterDocType = -1;

        [System.Runtime.Serialization.DataMember()]
        public int NvLogoDocTopPosition = -1;
        [System.Runtime.Serialization.DataMember()]
        public int NvLogoDocTopNumber = -1;

        [System.Runtime.Serialization.DataMember()]
        public int NvLogoPageTopPosition = -1;
        [System.Runtime.Serialization.DataMember()]
        public int NvLogoPageTopNumber = -1;

        [System.Runtime.Serialization.DataMember()]
        public int NvLogoPageBottomPosition = -1;
        [System.Runtime.Serialization.DataMember()]
        public int NvLogoPageBottomNumber = -1;

        [System.Runtime.Serialization.DataMember()]
        public int NvLogoDocBottomPosition = -1;
        [System.Runtime.Serialization.DataMember()]
        public int NvLogoDocBottomNumber = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SoftLogoGenerate = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SoftLogoDocTop = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SoftLogoPageTop = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SoftLogoPageBottom = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SoftLogoDocBottom = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PeripheralUnit1Type = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PeripheralUnit1Timing = -1;

        [System.Runtime.Serialization.DataMember()]
        public int CashDrawer1PulseWidth = -1;

        [System.Runtime.Serialization.DataMember()]
        public int Buzzer1OnTime = -1;

        [System.Runtime.Serialization.DataMember()]
        public int Buzzer1OffTime = -1;

        [System.Runtime.Serialization.DataMember()]
        public int Buzzer1Repeat = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PeripheralUnit2Type = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PeripheralUnit2Timing = -1;

        [System.Runtime.Serialization.DataMember()]
        public int CashDrawer2PulseWidth = -1;

        [System.Runtime.Serialization.DataMember()]
        public int Buzzer2OnTime = -1;

        [System.Runtime.Serialization.DataMember()]
        public int Buzzer2OffTime = -1;

        [System.Runtime.Serialization.DataMember()]
        public int Buzzer2Repeat = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PresenterMode = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PresenterFunction = -1;

        [System.Runtime.Serialization.DataMember()]
        public int PresenterPaperHoldTime = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SnoutControl = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SnoutGreenIntarval = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SnoutRedIntarval = -1;

        [System.Runtime.Serialization.DataMember()]
        public int SnoutIdleIntarval = -1;

        [System.Runtime.Serialization.DataMember()]
        public int MelodySpeakerRepeat = -1;

        [System.Runtime.Serialization.DataMember()]
        public int MelodySpeakerSoundArea = -1;

        [System.Runtime.Serialization.DataMember()]
        public int MelodySpeakerSoundNumber = -1;

        [System.Runtime.Serialization.DataMember()]
        public int MelodySpeakerSoundVolume = -1;

        [System.Runtime.Serialization.DataMember()]
        public int BezelPaperHoldStatus = -1;

        [System.Runtime.Serialization.DataMember()]
        public byte[] FeatureKeyword;

        [System.Runtime.Serialization.DataMember()]
        public int FeatureKeywordSize;

        [System.Runtime.Serialization.DataMember()]
        public byte[] TrayFormKeyword;

        [System.Runtime.Serialization.DataMember()]
        public int TrayFormKeywordSize;

        [System.Runtime.Serialization.DataMember()]
        public string[] TrayFormTable;

        /// <summary>
        /// DataContractSerializer runs no field initialiser, so the initial values are set here.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing()]
        void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
        {
            // A fresh instance runs the field initialisers, so its values serve as the template
            // for this one.
            RegistryData initial = new RegistryData();
            foreach (System.Reflection.FieldInfo field in GetType().GetFields())
            {
                // OnDeserializing runs before members are read, so values present in the stream
                // overwrite these. For example, data without BezelPaperHoldStatus leaves that
                // field at -1 rather than 0. GetFields() returns only public fields, and every
                // field here is public.
                field.SetValue(this, field.GetValue(initial));
            }
        }
    }
}
