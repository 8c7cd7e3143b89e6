using System;

using Drarivan.C.Core;

namespace Drarivan.C.DataObject
{
    /// <summary>
    /// The Versions table: the version name of the database and the date of its last update.
    /// </summary>
    public class Versions : Base
    {
        public Versions() : base("Versions") { }
        public Versions(Global.Config.eDBType DatabaseType) : base("Versions", DatabaseType) { }

        public DateTime UpdateDate
        {
            get { return Convert.ToDateTime(GetValue("UpdateDate")); }
            set { CurrentDataRow["UpdateDate"] = value; }
        }
    }
}
