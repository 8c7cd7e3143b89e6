using System;
using System.IO;
using System.Windows.Forms;

using Drarivan.C.FileSetting;

namespace Drarivan.C.Core
{
    /// <summary>
    /// What the hosting program sets at start (Config) and the shared helpers every part of the
    /// database layer uses: the one DBManager, message boxes, file names and file checks.
    /// </summary>
    public static class Global
    {
        public static class Config
        {
            /// <summary>
            /// default(eDBType) is no member: the code reads it as "use the configured type".
            /// </summary>
            public enum eDBType { SQLServer = 1, Access, SQLite, Template, Backup, Web }
            public enum eEdition { Standard, Professional }

            public static eDBType DatabaseType { get; set; }
            public static string dbSettingFile { get; set; }
            public static string CompanyName { get; set; }
            public static string ProductName { get; set; }
            public static string ProductVersion { get; set; }
            public static eEdition Edition { get; set; }
            public static DB.LinkDB usedLinkDB { get; set; }

            /// <summary>
            /// Also the version name looked up in the Versions table, for example
            /// "Drarivan Shop Manager 4.5".
            /// </summary>
            public static string MessageBoxTitle
            {
                get { return CompanyName + " " + ProductName + " Manager " + ProductVersion; }
            }

            public static bool IsUsedLinkDB
            {
                get { return usedLinkDB != null; }
            }

            public static eDBType GetDBTypeEnum(string DBType)
            {
                return (eDBType)Enum.Parse(typeof(eDBType), DBType, true);
            }

            /// <summary>
            /// The Access password of a product version: "Shop" and "4.5" give "Shop45".
            /// </summary>
            public static string LinkAppCode(string ProductName, string ProductVersion)
            {
                return ProductName + ProductVersion.Replace(".", "");
            }

            public static string ApplicationCode
            {
                get { return LinkAppCode(ProductName, ProductVersion); }
            }
        }

        private static DBManager _newDB;
        /// <summary>
        /// The one DBManager, created on first use after the host has set Config. A restore left
        /// pending before a restart is applied when it is created.
        /// </summary>
        public static DBManager newDB
        {
            get
            {
                if (_newDB == null)
                {
                    _newDB = new DBManager();
                    ApplyPendingRestore();
                }
                return _newDB;
            }
            set { _newDB = value; }
        }

        private static void ApplyPendingRestore()
        {
            DeviceSetting device = new DeviceSetting();
            string file = device.Pending.RestoreDB;
            if (string.IsNullOrEmpty(file))
                return;
            DB.CurrentDBConnection current = _newDB.DBSetting.currentDBConnection;
            current.CreateFilePath = Path.GetDirectoryName(file);
            current.DatabaseName = Path.GetFileName(file);
            _newDB.DBSetting.Save();
            device.Pending.RestoreDB = "";
            device.SaveChange();
        }

        public static class UI
        {
            /// <summary>
            /// Message boxes titled with Config.MessageBoxTitle.
            /// </summary>
            public static class MessageBox
            {
                public static DialogResult Show(string text)
                {
                    return System.Windows.Forms.MessageBox.Show(text, Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                public static class Question
                {
                    public static DialogResult Show(string text)
                    {
                        return System.Windows.Forms.MessageBox.Show(text, Config.MessageBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    }
                }

                public static class Warning
                {
                    public static DialogResult Show(string text)
                    {
                        return System.Windows.Forms.MessageBox.Show(text, Config.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        public static class utFormat
        {
            /// <summary>
            /// The file itself when it does not exist, else the first free "Copy of name",
            /// "Copy (2) of name", ... in the same folder. The name begins after the last '\' or
            /// '/': the program joins its paths with '\'.
            /// </summary>
            public static string CopyOfFileName(string file)
            {
                if (!File.Exists(file))
                    return file;
                int name = file.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                string copy = file.Insert(name, "Copy of ");
                for (int i = 2; File.Exists(copy); i++)
                    copy = file.Insert(name, "Copy (" + i + ") of ");
                return copy;
            }
        }

        public static class Utility
        {
            /// <summary>
            /// True when a file can be created in the folder.
            /// </summary>
            public static bool CanWriteFile(string folder)
            {
                try
                {
                    string file = Path.Combine(folder, Path.GetRandomFileName());
                    File.WriteAllText(file, "");
                    File.Delete(file);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// True when the file exists and cannot be opened for exclusive read and write.
            /// </summary>
            public static bool IsFileLocked(string file)
            {
                if (!File.Exists(file))
                    return false;
                try
                {
                    using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    return false;
                }
                catch (IOException)
                {
                    return true;
                }
            }

            /// <summary>
            /// Starts the program or document; false when it could not be started.
            /// </summary>
            public static bool ProcessStart(string path)
            {
                try
                {
                    return System.Diagnostics.Process.Start(path) != null;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
            }
        }
    }
}
