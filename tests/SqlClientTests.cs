using System.Data.SqlClient;
using Sybase.PowerBuilder.Db;
using Xunit;

namespace DbRoutineTests
{
    /// <summary>The jobs through the SqlClient driver (SqlBlock), against the SQL Server stand-in.</summary>
    public class SqlClientTests
    {
        const DbDrivers Driver = DbDrivers.SqlClient;
        static readonly int[] FetchTypes =
        {
            (int)PBADOTYPE.INT, (int)PBADOTYPE.BIGINT, (int)PBADOTYPE.DECIMAL, (int)PBADOTYPE.DBTIMESTAMP,
            (int)PBADOTYPE.VARCHAR, (int)PBADOTYPE.BINARY
        };

        [Fact]
        public void ConnectAndDisconnect()
        {
            IDbRoutine db = new DbRoutine();
            Assert.Equal(DbReturn.Succeeded, db.Connect(Db.SqlClient(), Driver, IsoLevel.ReadCommitted, 30, out Dbms dbms));
            Assert.Equal(Dbms.MsSql, dbms);
            Assert.Equal(DbReturn.Succeeded, db.Disconnect());
        }

        [Fact]
        public void WrongPasswordFailsWithServerMessage()
        {
            IDbRoutine db = new DbRoutine();
            Assert.Equal(DbReturn.Failed, db.Connect(Db.SqlClient("wrong"), Driver, IsoLevel.ReadCommitted, 30, out _));
            db.GetErrMessage(out int code, out string msg, out _);
            Assert.Equal(1045, code);
            Assert.Contains("Access denied for user", msg);
        }

        static IDbRoutine WithFetchTable()
        {
            var db = Db.Open(Driver);
            Db.Exec(db, "create or replace table sc_fetch (id int, big bigint, amount decimal(10,2), d datetime, " +
                "name varchar(20), bin varbinary(10))");
            Db.Exec(db, "insert into sc_fetch values (1, 9000000000, 12.50, '2024-03-05 09:07:02', 'one', x'0A0B'), " +
                "(2, -5, -0.25, '1999-12-31 23:59:59', 'two', null)");
            return db;
        }

        [Fact]
        public void ExecuteQueryFetchesConvertedRows()
        {
            var db = WithFetchTable();
            Assert.Equal(DbReturn.Succeeded, db.Execute("select * from sc_fetch order by id", CmdType.Query, 1, out int fields, out object[] desc));
            Assert.Equal(6, fields);
            Assert.Equal("amount", ((object[])desc[2])[0]);
            Assert.Equal((int)PBADOTYPE.DECIMAL, ((object[])desc[2])[6]);

            Assert.Equal(DbReturn.Succeeded, db.FetchResultSet(FetchTypes, RstStatus.Keep, out object[] row));
            Assert.Equal(new object[] { 1, "9000000000", "12.50", "2024-3-5 9:7:2.000000", "one", new byte[] { 10, 11 } }, row);
            Assert.Equal(DbReturn.Succeeded, db.FetchResultSet(null, RstStatus.Keep, out row));
            Assert.Equal(new object[] { 2, "-5", "-0.25", "1999-12-31 23:59:59.000000", "two", System.DBNull.Value }, row);
            Assert.Equal(DbReturn.Succeeded, db.FetchResultSet(null, RstStatus.Close, out row));
            Assert.Null(row);
            db.Disconnect();
        }

        [Fact]
        public void NoQueryGivesAffectedCount()
        {
            var db = WithFetchTable();
            Assert.Equal(DbReturn.Succeeded, db.Execute("update sc_fetch set name = 'x'", CmdType.NoQuery, 1, out int n, out _));
            Assert.Equal(2, n);
            db.Disconnect();
        }

        [Fact]
        public void BatchMovesOnToNextResultSetAndIrstSkips()
        {
            var db = Db.Open(Driver);
            const string sql = "select 1 as a; select 'b' as b, 2 as c";
            int[] intType = { (int)PBADOTYPE.INT };
            Assert.Equal(DbReturn.Succeeded, db.Execute(sql, CmdType.Query, 1, out int fields, out _));
            Assert.Equal(1, fields);
            db.FetchResultSet(intType, RstStatus.Keep, out object[] row);
            Assert.Equal(new object[] { 1 }, row);
            db.FetchResultSet(intType, RstStatus.Keep, out row);
            Assert.Null(row);
            Assert.Equal(DbReturn.Succeeded, db.FetchNextResultSet(out fields, out object[] desc));
            Assert.Equal(2, fields);
            Assert.Equal("b", ((object[])desc[0])[0]);
            db.FetchResultSet(new[] { (int)PBADOTYPE.VARCHAR, (int)PBADOTYPE.INT }, RstStatus.Keep, out row);
            Assert.Equal(new object[] { "b", 2 }, row);
            db.FetchNextResultSet(out fields, out _);
            Assert.Equal(0, fields);

            Assert.Equal(DbReturn.Succeeded, db.Execute(sql, CmdType.Query, 2, out fields, out desc));
            Assert.Equal(2, fields);
            Assert.Equal("c", ((object[])desc[1])[0]);
            db.CloseReader();
            db.Disconnect();
        }

        [Fact]
        public void PrepareDescribesAndParseRunsNothing()
        {
            var db = WithFetchTable();
            var rc = db.Execute("select id, name from sc_fetch", CmdType.Prepare, 1, out int fields, out object[] desc);
            Assert.True(DbReturn.Succeeded == rc, Db.Error(db));
            Assert.Equal(2, fields);
            Assert.Equal("name", ((object[])desc[1])[0]);
            Assert.Equal(DbReturn.Succeeded, db.FetchResultSet(FetchTypes, RstStatus.Keep, out object[] row));
            Assert.Null(row);
            Assert.Equal(DbReturn.Succeeded, db.Execute("delete from sc_fetch", CmdType.Parse, 1, out _, out _));
            db.IsRowsExist("select * from sc_fetch", out int exists);
            Assert.Equal(1, exists);
            db.Disconnect();
        }

        [Fact]
        public void RollbackUndoesAndCommitKeeps()
        {
            var db = Db.Open(Driver);
            Db.Exec(db, "create or replace table sc_tran (id int) engine=InnoDB");
            Assert.Equal(DbReturn.Succeeded, db.DoTransaction(PbTrans.Begin));
            Db.Exec(db, "insert into sc_tran values (1)");
            Assert.Equal(DbReturn.Succeeded, db.DoTransaction(PbTrans.Rollback));
            db.GetSingleData("select count(*) from sc_tran", out object count);
            Assert.Equal("0", count);

            db.DoTransaction(PbTrans.Begin);
            Db.Exec(db, "insert into sc_tran values (2)");
            Assert.Equal(DbReturn.Succeeded, db.DoTransaction(PbTrans.Commit));
            db.GetSingleData("select count(*) from sc_tran", out count);
            Assert.Equal("1", count);
            db.Disconnect();
        }

        [Fact]
        public void UserNameAndCaseSensitivity()
        {
            var db = Db.Open(Driver);
            Assert.Equal(DbReturn.Succeeded, db.GetDbUserName(out string name));
            Assert.Equal(Db.User, name);
            Assert.Equal(DbReturn.Succeeded, db.GetCaseSensitive(out int sensitive));
            Assert.Equal(1, sensitive);
            db.Disconnect();
        }

        [Fact]
        public void SmallQueryHelpers()
        {
            var db = WithFetchTable();
            Assert.Equal(DbReturn.Succeeded, db.GetObjectText("select name from sc_fetch order by id", out string text));
            Assert.Equal("onetwo", text);
            Assert.Equal(DbReturn.Succeeded, db.GetResultDatas("select id, name from sc_fetch order by id", out object[] rows, out int count));
            Assert.Equal(2, count);
            Assert.Equal(new object[] { 2, "two" }, rows[1]);
            db.IsRowsExist("select * from sc_fetch where id = 3", out int exists);
            Assert.Equal(0, exists);
            db.GetSingleData("select big from sc_fetch where id = 1", out object big);
            Assert.Equal("9000000000", big);
            Assert.Equal(DbReturn.Succeeded, db.GetColDefault("select 'dflt', null", out object[] defaults));
            Assert.Equal(new object[] { "dflt", System.DBNull.Value }, defaults);
            db.Disconnect();
        }

        [Fact]
        public void CursorBlocksShareTheConnection()
        {
            var db = WithFetchTable();
            Assert.Equal(DbReturn.Succeeded, db.GetNeededBlock(5, 1));
            Assert.Equal(DbReturn.Succeeded, db.GetSingleData("select name from sc_fetch where id = 2", out object name));
            Assert.Equal("two", name);
            Assert.Equal(DbReturn.Succeeded, db.GetNeededBlock(0, 0));
            Assert.Equal(DbReturn.Succeeded, db.GetNeededBlock(5, 0));
            Assert.Equal(DbReturn.Succeeded, db.CursorDisconnect(5));
            Assert.Equal(DbReturn.Failed, db.GetNeededBlock(5, 0));
            db.GetNeededBlock(0, 0);
            db.Disconnect();
        }

        [Fact]
        public void SharedConnectionAndTransaction()
        {
            using var cnn = new SqlConnection(Db.SqlClient());
            cnn.Open();
            IDbRoutine db = new DbRoutine();
            Assert.Equal(DbReturn.Succeeded, db.GetConnect(Driver, Sharing.SetSharingObject(cnn), 30, out Dbms dbms));
            Assert.Equal(Dbms.MsSql, dbms);
            Db.Exec(db, "create or replace table sc_share (id int) engine=InnoDB");

            var tran = cnn.BeginTransaction();
            Assert.Equal(DbReturn.Succeeded, db.SetTransaction(Sharing.SetSharingObject(tran)));
            Db.Exec(db, "insert into sc_share values (1)");
            tran.Rollback();
            db.SetTransaction(0);
            db.GetSingleData("select count(*) from sc_share", out object count);
            Assert.Equal("0", count);
            db.Disconnect();
            Assert.Equal(System.Data.ConnectionState.Open, cnn.State);
        }

        [Fact]
        public void ErrorAndWarningMessages()
        {
            var db = Db.Open(Driver);
            Assert.Equal(DbReturn.Failed, db.Execute("select * from no_such_table", CmdType.Query, 1, out _, out _));
            db.GetErrMessage(out int code, out string msg, out _);
            Assert.Equal(1146, code);
            Assert.Contains("no_such_table' doesn't exist", msg);

            Assert.Equal(DbReturn.Warning, db.Execute("select 1/0", CmdType.NoQuery, 1, out _, out _));
            db.GetErrMessage(out code, out _, out string warning);
            Assert.Equal(1365, code);
            Assert.Contains("Division by 0", warning);
            db.Disconnect();
        }
    }
}
