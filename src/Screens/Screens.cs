using System.Windows.Forms;

namespace Drarivan.C
{
    // The database screens; what they do comes with the screens issue.
    public class frmLookup : Form
    {
        public frmLookup(UserControl control) { }
    }
    public class uSQLiteConnect : UserControl { }
    public class uAccessConnect : UserControl { }
    public class uSQLConnect : UserControl { }
    public class uSQLNewDB : UserControl { }
    public class uRestoreDB : UserControl { }
    public class uBackupDB : UserControl { }
}
