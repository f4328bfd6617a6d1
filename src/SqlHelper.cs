/*
 * Runs a named stored procedure over a caller-supplied connection and optional transaction, and
 * collects every result set it returns into a DataSet. OpenConnection returns a connection that is
 * already open, which ExecuteDataset then uses. The caller owns that connection and must close or
 * dispose it.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace Helper
{
    public class SqlHelper
    {
        /// <summary>
        /// Reads the connection string by name from the application config and opens it before
        /// returning. An unknown name makes the indexer return null, so the lookup throws before
        /// any connection exists.
        /// </summary>
        public SqlConnection OpenConnection(string strConnName) {
            SqlConnection objConn = new SqlConnection(ConfigurationManager.ConnectionStrings[strConnName].ConnectionString);
            objConn.Open();
            return objConn;
        }

        // Runs spName with the values in the order given (as "EXEC spName @p0, @p1, ..."), every result set into the DataSet.
        public DataSet ExecuteDataset(SqlConnection objConn, SqlTransaction objTrans, string spName, params object[] parameterValues) {
            DataSet ds = new DataSet();
            StringBuilder strSql = new StringBuilder("EXEC " + spName);
            using (SqlCommand objCmd = new SqlCommand()) {
                objCmd.Connection = objConn;
                objCmd.Transaction = objTrans;
                for (int i = 0; i < parameterValues.Length; i++) {
                    // Builds the positional argument list, e.g. three values give "EXEC spName
                    // @p0, @p1, @p2", and each name matches the parameter added next.
                    strSql.Append((i == 0 ? " @p" : ", @p") + i);
                    // AddWithValue infers each SQL type from the runtime type of the value.
                    objCmd.Parameters.AddWithValue("@p" + i, parameterValues[i]);
                }
                objCmd.CommandText = strSql.ToString();
                using (SqlDataAdapter objAdapter = new SqlDataAdapter(objCmd)) {
                    // Fill opens a closed connection and closes it again, but leaves an already
                    // open one open, so the transaction's connection stays usable afterwards.
                    objAdapter.Fill(ds);
                }
            }
            return ds;
        }
    }
}
