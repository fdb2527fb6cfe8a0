using System;
using System.Data;
using System.Data.SqlClient;
using BraroRo.Data;
using Xunit;

// The data layer on its MSSQL path, as the plug-ins use it, against the SQL Server stand-in.
public class PamDBTests
{
    static PamDBTests()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
            new PamDBCommand(@"DROP SCHEMA IF EXISTS pamdbtests CASCADE; CREATE SCHEMA pamdbtests;
                CREATE TABLE pamdbtests.items (itemid serial PRIMARY KEY, name varchar(50), note varchar(50), amount numeric(10,2), created timestamp);
                CREATE FUNCTION pamdbtests.sp_additem(name varchar, amount numeric, OUT itemid integer, OUT total numeric) LANGUAGE sql AS
                    $$ INSERT INTO pamdbtests.items (name, amount) VALUES (name, amount) RETURNING itemid, (SELECT coalesce(sum(i.amount), 0) FROM pamdbtests.items i) + amount $$;
                CREATE FUNCTION pamdbtests.sp_getitems(minamount numeric) RETURNS SETOF pamdbtests.items LANGUAGE sql AS
                    $$ SELECT * FROM pamdbtests.items WHERE amount >= minamount ORDER BY itemid $$;", connection).ExecuteNonQuery();
    }

    private static int Insert(PamDBConnection connection, string name, decimal amount)
    {
        PamDBCommand insert = new PamDBCommand("INSERT INTO [pamdbtests].[items] (name, amount) VALUES (:NAME, :AMOUNT); SELECT SCOPE_IDENTITY()", connection);
        insert.AddParameter("NAME", FieldType.VARCHAR, 50);
        insert.AddParameter("AMOUNT", FieldType.DECIMAL);
        insert.SetParameter("NAME", name);
        insert.SetParameter("AMOUNT", amount);
        return Convert.ToInt32(insert.ExecuteScalar());
    }

    [Fact]
    public void TextCommandsRunThroughScalarNonQueryAndReader()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
        {
            Assert.Equal(ConnectionState.Open, connection.State);
            int id = Insert(connection, "first", 12.5m);

            PamDBCommand update = new PamDBCommand("UPDATE pamdbtests.items WITH (NOLOCK) SET note = :NOTE, created = :CREATED WHERE itemid = :ID", connection);
            update.AddParameter("NOTE", FieldType.NVARCHAR, 50);
            update.AddParameter("CREATED", FieldType.DATE);
            update.AddParameter("ID", FieldType.INTEGER);
            update.SetParameter("NOTE", "[note]");
            update.SetParameter("CREATED", new DateTime(2021, 3, 4, 5, 6, 7));
            update.SetParameter("ID", id);
            Assert.Equal(1, update.ExecuteNonQuery());

            PamDBCommand select = new PamDBCommand("SELECT itemid, name, note, amount, created FROM pamdbtests.items WHERE itemid = :ID", connection);
            select.AddParameter("ID", FieldType.LONGINT);
            select.SetParameter("ID", (long)id);
            using (PamDBDataReader reader = select.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal(id, reader.GetInt32(reader.GetOrdinal("ITEMID")));
                Assert.Equal("first", reader.GetString(1));
                Assert.Equal("[note]", reader.GetString(2));
                Assert.Equal(12.5m, reader.GetDecimal(3));
                Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7), reader.GetDateTime(4));
                Assert.False(reader.Read());
            }
            connection.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);
        }
    }

    [Fact]
    public void StoredProceduresReturnOutputParametersAndRows()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
        {
            PamDBCommand add = new PamDBCommand("[pamdbtests].SP_ADDITEM", connection);
            add.CommandType = CommandType.StoredProcedure;
            add.AddParameter("NAME", FieldType.NVARCHAR, 50);
            add.AddParameter("AMOUNT", FieldType.DECIMAL);
            add.AddParameter("ITEMID", FieldType.INTEGER);
            add.AddParameter("TOTAL", FieldType.DECIMAL);
            add.SetParameterDirection("ITEMID", ParameterDirection.Output);
            add.SetParameterDirection("TOTAL", ParameterDirection.Output);
            add.SetParameter("NAME", "big");
            add.SetParameter("AMOUNT", 1000.25m);
            add.ExecuteNonQuery();
            int id = (int)add.GetParameterValueEx("ITEMID");
            Assert.True(id > 0);
            Assert.True((decimal)add.GetParameterValueEx("TOTAL") >= 1000.25m);

            PamDBCommand get = new PamDBCommand("[pamdbtests].SP_GETITEMS", connection);
            get.CommandType = CommandType.StoredProcedure;
            get.AddParameter("MINAMOUNT", FieldType.DECIMAL);
            get.SetParameter("MINAMOUNT", 1000m);
            DataSet set = new DataSet();
            new PamDBDataAdapter(get).Fill(set, "ITEMS");
            Assert.Equal(set.Tables[0].Rows.Count, new PamDBDataAdapter(get).Fill(new DataSet()));
            DataRow row = set.Tables[0].Select("ITEMID = " + id)[0];
            Assert.Equal("big", row["NAME"]);
            Assert.Equal(1000.25m, row["AMOUNT"]);
            Assert.Equal(DBNull.Value, row["NOTE"]);
        }
    }

    [Fact]
    public void AnEmptyAnsiStringIsSentAsNull()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
        {
            PamDBCommand command = new PamDBCommand("SELECT coalesce(:NOTE, 'was null')", connection);
            command.AddParameter("NOTE", FieldType.VARCHAR, 50);
            command.SetParameter("NOTE", "");
            Assert.Equal("was null", command.ExecuteScalar());
        }
    }

    [Fact]
    public void TransactionsCommitAndRollBack()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
        {
            IDbTransaction kept = connection.BeginTransaction();
            int keptId = InsertIn(connection, kept, "kept");
            kept.Commit();
            IDbTransaction dropped = connection.BeginTransaction();
            int droppedId = InsertIn(connection, dropped, "dropped");
            dropped.Rollback();

            PamDBCommand count = new PamDBCommand("SELECT count(*) FROM pamdbtests.items WHERE itemid IN (:A, :B)", connection);
            count.AddParameter("A", FieldType.INTEGER);
            count.AddParameter("B", FieldType.INTEGER);
            count.SetParameter("A", keptId);
            count.SetParameter("B", droppedId);
            Assert.Equal(1L, count.ExecuteScalar());
        }
    }

    [Fact]
    public void ACommandThatFailsInATransactionLeavesItOpen()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
        {
            IDbTransaction transaction = connection.BeginTransaction();
            int id = InsertIn(connection, transaction, "kept");
            // a reader still open on the connection
            using (PamDBDataReader reader = new PamDBCommand("SELECT itemid FROM pamdbtests.items", connection, transaction).ExecuteReader())
                Assert.Throws<InvalidOperationException>(() => InsertIn(connection, transaction, "second"));
            transaction.Commit();

            PamDBCommand count = new PamDBCommand("SELECT count(*) FROM pamdbtests.items WHERE itemid = :ID", connection);
            count.AddParameter("ID", FieldType.INTEGER);
            count.SetParameter("ID", id);
            Assert.Equal(1L, count.ExecuteScalar());
        }
    }

    private static int InsertIn(PamDBConnection connection, IDbTransaction transaction, string name)
    {
        PamDBCommand insert = new PamDBCommand("INSERT INTO pamdbtests.items (name) VALUES (:NAME) RETURNING itemid", connection, transaction);
        insert.AddParameter("NAME", FieldType.NVARCHAR, 50);
        insert.SetParameter("NAME", name);
        return (int)insert.ExecuteScalar();
    }

    [Fact]
    public void AFailingStatementCarriesTheServerMessage()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
        {
            Exception error = Assert.ThrowsAny<Exception>(() => new PamDBCommand("SELECT * FROM pamdbtests.missing", connection).ExecuteNonQuery());
            Assert.Contains("pamdbtests.missing", error.Message);
            Assert.Equal(1, Convert.ToInt32(new PamDBCommand("SELECT 1", connection).ExecuteScalar()));
        }
    }

    [Fact]
    public void InsertUpdateAndDeleteCommandsAreBuiltFromAOneRowTable()
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
        {
            DataTable table = new DataTable("pamdbtests.items");
            table.Columns.Add("ITEMID", typeof(int)).ExtendedProperties["IDENTITY"] = true;
            table.Columns.Add("NAME", typeof(string)).MaxLength = 50;
            table.Columns.Add("AMOUNT", typeof(decimal));
            table.PrimaryKey = new[] { table.Columns["ITEMID"] };
            table.Rows.Add(0, "built", 3m);
            Assert.Equal(1, PamDBCommand.GetInsertCommand(connection, table).ExecuteNonQuery());

            PamDBCommand last = new PamDBCommand("SELECT max(itemid) FROM pamdbtests.items WHERE name = 'built'", connection);
            int id = (int)last.ExecuteScalar();
            table.Rows[0]["ITEMID"] = id;
            table.AcceptChanges();
            // a value given with a decimal comma, in a culture that writes one
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { PamDBCommand.UpdateColumn(table.Rows[0], table.Columns["AMOUNT"], "4,5", null, null); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(1, PamDBCommand.GetUpdateCommand(connection, table, "user", "host").ExecuteNonQuery());

            PamDBCommand amount = new PamDBCommand("SELECT amount FROM pamdbtests.items WHERE itemid = " + id, connection);
            Assert.Equal(4.5m, amount.ExecuteScalar());

            Assert.Equal(1, PamDBCommand.GetDeleteCommand(connection, table).ExecuteNonQuery());
            Assert.Null(amount.ExecuteScalar());
        }
    }
}
