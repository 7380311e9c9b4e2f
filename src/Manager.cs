/*
 * Saves and restores one printer's settings as two files in one folder. The first file holds the
 * raw Default DevMode value of its HKLM printer key. The second holds the values of its
 * PrinterDriverData subkey, gathered through RegistryData's public fields and written with
 * DataContractSerializer. Callers may overwrite printerName and folderPath after construction and
 * before Save or Restore, and both of those methods turn any exception into a nonzero return code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace BackupUtility
{
    class Manager
    {
        public string printerName;
        public string folderPath;
        public string zoomDriverRegistryValue = "ScalingFactor";

        public Manager(string[] args)
        {
            // IndexOf takes the first exact, case-sensitive match; a flag that is the last
            // argument has no value and is ignored, so a trailing /n leaves printerName null.
            int n = Array.IndexOf(args, "/n");
            int f = Array.IndexOf(args, "/f");
            if (n >= 0 && n + 1 < args.Length) { printerName = args[n + 1]; }

            // Without /f the printer's default backup folder is used.
            folderPath = (f >= 0 && f + 1 < args.Length) ? args[f + 1]
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\BackupUtility\" + printerName;
        }

        public int Save()
        {
            try
            {
                Directory.CreateDirectory(folderPath);
                using (RegistryKey key = Util.OpenPrinterKey(printerName, false))
                {
                    // A missing printer key or a Default DevMode value that is not binary throws
                    // here and becomes return code 5.
                    File.WriteAllBytes(folderPath + @"\" + Util.BACKUPFILENAME_PRINTERSETTINGS, (byte[])key.GetValue("Default DevMode"));
                }
                File.WriteAllBytes(folderPath + @"\" + Util.BACKUPFILENAME_REGISTRYDATA, SerializeRegistryData());
                return 0;
            }
            catch (Exception)
            {
                return 5;
            }
        }

        public int Restore()
        {
            try
            {
                // Both backup files are read and parsed before any key is opened, so a missing or
                // unreadable backup returns 7 with the registry untouched.
                byte[] devMode = File.ReadAllBytes(folderPath + @"\" + Util.BACKUPFILENAME_PRINTERSETTINGS);
                RegistryData data;
                using (FileStream stream = File.OpenRead(folderPath + @"\" + Util.BACKUPFILENAME_REGISTRYDATA))
                {
                    data = (RegistryData)new DataContractSerializer(typeof(RegistryData)).ReadObject(stream);
                }

                using (RegistryKey key = Util.OpenPrinterKey(printerName, true))
                {
                    key.SetValue("Default DevMode", devMode);
                }
                using (RegistryKey key = Util.OpenPrinterKey(printerName + @"\PrinterDriverData", true))
                {
                    // A member left at -1 or null was not in the backup: that value is left alone.
                    foreach (FieldInfo field in typeof(RegistryData).GetFields())
                    {
                        object value = field.GetValue(data);
                        // Each field's name is used as the value name, and SetValue picks the
                        // registry type from the field's .NET type, such as binary for byte[] and
                        // multi-string for string[].
                        if (value != null && !value.Equals(-1)) { key.SetValue(field.Name, value); }
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 7;
            }
        }

        /// <summary>
        /// The printer's device settings as Save writes them to BACKUPFILENAME_REGISTRYDATA.
        /// </summary>
        public byte[] SerializeRegistryData()
        {
            RegistryData data = new RegistryData();
            using (RegistryKey key = Util.OpenPrinterKey(printerName + @"\PrinterDriverData", false))
            {
                foreach (FieldInfo field in typeof(RegistryData).GetFields())
                {
                    // Registry value names must equal RegistryData's field names; a value whose
                    // type does not fit its field makes SetValue throw.
                    object value = key.GetValue(field.Name);
                    if (value != null) { field.SetValue(data, value); }
                }
            }
            using (MemoryStream stream = new MemoryStream())
            {
                // Util.IsChangedDeviceSetting compares these bytes with a saved RegistryData.xml,
                // so both sides of that comparison come from this method.
                new DataContractSerializer(typeof(RegistryData)).WriteObject(stream, data);
                return stream.ToArray();
            }
        }
    }
}
