// Stand-in for SQL Server (System.Data.SqlClient), a server that can't be had here. It holds only
// the members Import_Accounts calls and hands the connection string and the SQL, as given, to
// SQLite through Microsoft.Data.Sqlite; "Data Source=Accounts.db" names the database file.
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public SqlConnection(string connectionString)
        {
            Connection = new SqliteConnection(connectionString);
        }

        public void Open() => Connection.Open();

        public void Dispose() => Connection.Dispose();
    }

    public class SqlCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            command = new SqliteCommand(commandText, connection.Connection);
        }

        public SqliteParameterCollection Parameters => command.Parameters;

        public int ExecuteNonQuery() => command.ExecuteNonQuery();

        public void Dispose() => command.Dispose();
    }
}
