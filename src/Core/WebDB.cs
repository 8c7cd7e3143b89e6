using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Drarivan.Core.Global.DB
{
    /// <summary>
    /// The web database: a SQL Server reached through the host's config connection string named
    /// "WebDB".
    /// </summary>
    public static class WebDB
    {
        public static SqlConnection GetConnection
        {
            get { return new SqlConnection(ConfigurationManager.ConnectionStrings["WebDB"].ConnectionString); }
        }

        /// <summary>
        /// Runs the command on the transaction's connection, or a new web connection, and returns
        /// the filled table; null on failure.
        /// </summary>
        public static DataTable Excecute(SqlCommand cmd, SqlTransaction Trans)
        {
            try
            {
                if (Trans != null)
                {
                    cmd.Connection = Trans.Connection;
                    cmd.Transaction = Trans;
                }
                else
                    cmd.Connection = GetConnection;
                DataTable dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }
    }
}
