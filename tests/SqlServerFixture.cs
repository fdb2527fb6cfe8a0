using BraroRo.Data;
using SqlServerStandIn;

// Starts the SQL Server stand-in once for the test run, in front of the PostgreSQL database that .ci/run prepares.
public static class SqlServerFixture
{
    private static TdsServer _server;

    public static string ConnectionString
    {
        get
        {
            lock (typeof(SqlServerFixture))
            {
                if (_server == null)
                {
                    _server = new TdsServer(0, "Host=127.0.0.1;Port=5432");
                    _server.Start();
                }
                return "Data Source=127.0.0.1," + _server.Port + ";Initial Catalog=pam;User Id=pam;Password=pam;Encrypt=false;";
            }
        }
    }

    public static PamDBConnection Open()
    {
        PamDBConnection connection = new PamDBConnection(DatabaseType.MSSQL);
        connection.ConnectionString = ConnectionString;
        connection.Open();
        return connection;
    }
}
