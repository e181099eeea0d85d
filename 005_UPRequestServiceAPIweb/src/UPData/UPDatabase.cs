using System;
using System.Data.SqlClient;

namespace UPData
{
  /// <summary>
  /// SQL on the database of a company of the companies file
  /// </summary>
  internal static class UPDatabase
  {
    /// <summary>
    /// Runs the SQL, with the parameters given as name, value pairs, on the company's database; Read, when given, reads
    /// the rows of the answer
    /// </summary>
    /// <returns>Returns the rows affected</returns>
    internal static int Execute(UPCompany Company, string SQL, Action<SqlDataReader> Read, params object[] Parameters)
    {
      SqlConnection Connection = Company.sql != null ? Company.sql.NewSQLConnection() : null;
      if (Connection == null)
        throw new InvalidOperationException("Company " + Company.name + " has no SQL database.");
      using (Connection)
      using (SqlCommand Command = new SqlCommand(SQL, Connection) { CommandTimeout = Company.sql.timeout })
      {
        Connection.Open();
        for (int i = 0; i < Parameters.Length; i += 2)
          Command.Parameters.AddWithValue((string)Parameters[i], Parameters[i + 1] ?? DBNull.Value);
        if (Read == null)
          return Command.ExecuteNonQuery();
        using (SqlDataReader Reader = Command.ExecuteReader())
        {
          while (Reader.Read())
            Read(Reader);
          return Reader.RecordsAffected;
        }
      }
    }
  }
}
