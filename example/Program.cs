using System;
using System.IO;
using System.Windows.Forms;

using Drarivan.C.Core;

namespace Example
{
    /// <summary>
    /// The host's part: set Global.Config, open the connect screen, then test the database.
    /// Arguments: the database type (SQLite, Access or SQLServer), the setting file, and "new" to
    /// open the new database screen before the connect screen.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Global.Config.DatabaseType = Global.Config.GetDBTypeEnum(args.Length > 0 ? args[0] : "SQLite");
            Global.Config.dbSettingFile = Path.GetFullPath(args.Length > 1 ? args[1] : "DBSetting.xml");
            Global.Config.CompanyName = "Drarivan";
            Global.Config.ProductName = "Shop";
            Global.Config.ProductVersion = "4.5";

            if (args.Length > 2 && args[2] == "new")
                Global.newDB.Dialog.NewDB();
            Global.newDB.Dialog.DBConnect.ShowDialog();
            Console.WriteLine("TestConnectDB: " + Global.newDB.TestConnectDB());
        }
    }
}
