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
            // an application domain of a test's own (AlertTests) uses the listener of the tests' domain
            string shared = (string)System.AppDomain.CurrentDomain.GetData("connectionstring");
            if (shared != null)
                return shared;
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
