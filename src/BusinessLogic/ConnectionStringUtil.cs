/*
 * Masks the password inside a datasource's connection string in place, so the object afterwards
 * carries asterisks where the secret was.
 */
using System;
using System.Data.SqlClient;
using obviLor.Models;

namespace obviLor.BusinessLogic
{
    public class ConnectionStringUtil
    {
        public static void ObfuscateConnectionString(Datasource ds)
        {
            string orig = ds.ConnectionString;
            if (orig != null)
            {
                // A null string is skipped before this point, and a string the SQL builder cannot
                // parse throws and stays unchanged.
                try
                {
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(orig);
                    // remove the password from the connection string
                    builder.Password = "********";
                    ds.ConnectionString = builder.ToString();
                }
                catch (Exception)
                {
                    // Not interested
                }
                
            }
        }
    }
}
