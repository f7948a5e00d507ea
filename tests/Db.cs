/*
 * Builds the test connection strings from environment variables with fixed defaults, opens
 * DbRoutine connections and asserts that they succeed, and turns the routine's last error, code
 * and warning into assertion text. It also holds three scenarios that tests run against any
 * driver: a blob round trip, a shared connection followed by a shared transaction, and error and
 * warning reporting. Each scenario ends by calling Disconnect on the routine it used.
 */
using System;
using Sybase.PowerBuilder.Db;
using Xunit;

namespace DbRoutineTests
{
    /// <summary>Connection strings for the stand-ins (stubs/start.sh), from the same settings.</summary>
    static class Db
    {
        /// <summary>
        /// Uses the default only when the variable is unset, meaning GetEnvironmentVariable returns
        /// null.
        /// </summary>
        static string Env(string name, string dflt) => Environment.GetEnvironmentVariable(name) ?? dflt;
        public static string User => Env("DB_USER", "dbtest");
        public static string Password => Env("DB_PASSWORD", "dbtest");

        /// <summary>
        /// A null password falls back to the shared Password setting. The port comes from
        /// SQLSTUB_PORT and defaults to 14330.
        /// </summary>
        public static string SqlClient(string password = null) =>
            $"Data Source=127.0.0.1,{Env("SQLSTUB_PORT", "14330")};User ID={User};Password={password ?? Password};" +
            "Initial Catalog=dbo;Encrypt=false;Connect Timeout=10";

        /// <summary>
        /// Targets the same host, login and catalog as the SqlClient string, but takes its port
        /// from DB_PORT, which defaults to 3306.
        /// </summary>
        public static string OleDb(string provider = "SQLOLEDB", string password = null) =>
            $"Provider={provider};Data Source=127.0.0.1,{Env("DB_PORT", "3306")};User ID={User};" +
            $"Password={password ?? Password};Initial Catalog=dbo";

        /// <summary>
        /// Every driver other than SqlClient gets the OleDb string.
        /// </summary>
        public static string For(DbDrivers driver) => driver == DbDrivers.SqlClient ? SqlClient() : OleDb();

        public static IDbRoutine Open(DbDrivers driver)
        {
            IDbRoutine db = new DbRoutine();
            var rc = db.Connect(For(driver), driver, IsoLevel.ReadCommitted, 30, out _);
            // Error(db) is evaluated before the assertion runs, so GetErrMessage is called even
            // when Connect succeeds.
            Assert.True(rc == DbReturn.Succeeded, Error(db));
            return db;
        }

        public static string Error(IDbRoutine db)
        {
            db.GetErrMessage(out int code, out string msg, out string warning);
            return $"{code}: {msg} / {warning}";
        }

        /// <summary>Runs a statement that must succeed.</summary>
        public static void Exec(IDbRoutine db, string sql)
        {
            // A Warning result still passes here; only Failed fails the assertion.
            var rc = db.Execute(sql, CmdType.NoQuery, 1, out _, out _);
            Assert.True(rc != DbReturn.Failed, sql + " -> " + Error(db));
        }

        /// <summary>
        /// WriteBlob, then ReadBlob, of a binary and a text value over one buffer (1,024,000), the
        /// first while a reader is open on the connection (WriteBlob then takes a second connection).
        /// </summary>
        public static void BlobRoundTrip(IDbRoutine db, string table, string placeholder, string openQuery)
        {
            // The table is recreated on each run, so row 1 always starts with both bin and txt set
            // to null.
            Exec(db, $"create or replace table {table} (id int, bin longblob, txt longtext)");
            Exec(db, $"insert into {table} values (1, null, null)");
            // Random(1) has a fixed seed, so the 1,500,000 bytes are the same on every run. The
            // text is 1,100,003 UTF-16 characters, which is 2,200,006 bytes.
            var bin = new byte[1500000];
            new Random(1).NextBytes(bin);
            byte[] text = System.Text.Encoding.Unicode.GetBytes(new string('x', 1100000) + "end");

            // The result is not checked. The call only leaves a reader open so that the first
            // WriteBlob runs while it is open.
            db.Execute(openQuery, CmdType.Query, 1, out _, out _);
            var rc = db.WriteBlob($"select bin from {table}", $"update {table} set bin = {placeholder} where id = 1", bin, out int n);
            Assert.True(rc == DbReturn.Succeeded, Error(db));
            Assert.Equal(1, n);
            // Closing the reader makes the second WriteBlob use the routine's own connection
            // instead.
            db.CloseReader();
            rc = db.WriteBlob($"select txt from {table}", $"update {table} set txt = {placeholder} where id = 1", text, out _);
            Assert.True(rc == DbReturn.Succeeded, Error(db));

            Assert.Equal(DbReturn.Succeeded, db.ReadBlob($"select bin from {table} where id = 1", out object back));
            // ReadBlob returns an object, and both values come back as byte[]. The text is
            // therefore compared as its raw UTF-16 bytes.
            Assert.Equal(bin, (byte[])back);
            Assert.Equal(DbReturn.Succeeded, db.ReadBlob($"select txt from {table} where id = 1", out back));
            Assert.Equal(text, (byte[])back);
            db.Disconnect();
        }

        /// <summary>
        /// GetConnect to a connection that the loading program opened, SetTransaction to its
        /// transaction (rolled back by the owner); then GetConnect to a transaction, committed here.
        /// </summary>
        public static void SharedConnectionThenTransaction(DbDrivers driver, Func<System.Data.IDbConnection> create, string table)
        {
            // cnn is disposed only when the method ends, which is after the check that Disconnect
            // left it open.
            using var cnn = create();
            cnn.Open();
            IDbRoutine db = new DbRoutine();
            Assert.Equal(DbReturn.Succeeded, db.GetConnect(driver, Sharing.SetSharingObject(cnn), 30, out Dbms dbms));
            Assert.Equal(Dbms.MsSql, dbms);
            Exec(db, $"create or replace table {table} (id int) engine=InnoDB");
            // ReadBlob while a reader is open takes a second connection with the shared one's login.
            db.Execute($"select * from {table}", CmdType.Query, 1, out _, out _);
            Assert.True(db.ReadBlob("select x'0102'", out object blob) == DbReturn.Succeeded, Error(db));
            Assert.Equal(new byte[] { 1, 2 }, blob);
            db.CloseReader();
            // The transaction is begun on the caller's own connection, not through the routine.
            var tran = cnn.BeginTransaction();
            // SetTransaction reports its own outcome, not an earlier call's failure.
            db.Execute("select * from no_such_table", CmdType.NoQuery, 1, out _, out _);
            Assert.Equal(DbReturn.Succeeded, db.SetTransaction(Sharing.SetSharingObject(tran)));
            Exec(db, $"insert into {table} values (1)");
            tran.Rollback();
            // Passing 0 detaches the routine from the transaction. The insert was rolled back, so
            // the count reads "0".
            db.SetTransaction(0);
            db.GetSingleData($"select count(*) from {table}", out object count);
            Assert.Equal("0", count);
            db.Disconnect();
            // Disconnect leaves a connection it was given in the Open state.
            Assert.Equal(System.Data.ConnectionState.Open, cnn.State);

            using var cnn2 = create();
            cnn2.Open();
            db = new DbRoutine();
            // Here GetConnect receives a transaction rather than a connection.
            Assert.Equal(DbReturn.Succeeded, db.GetConnect(driver, Sharing.SetSharingObject(cnn2.BeginTransaction()), 30, out _));
            Exec(db, $"insert into {table} values (2)");
            Assert.Equal(DbReturn.Succeeded, db.DoTransaction(PbTrans.Commit));
            db.GetSingleData($"select count(*) from {table}", out count);
            // The first insert was rolled back, so the committed row 2 is the only row and the
            // count is "1".
            Assert.Equal("1", count);
            db.Disconnect();
        }

        /// <summary>A failing statement gives MariaDB's code and message; `select 1/0` its warning.</summary>
        public static void ErrorThenWarning(IDbRoutine db, string errorText)
        {
            Assert.Equal(DbReturn.Failed, db.Execute("select * from no_such_table", CmdType.Query, 1, out _, out _));
            db.GetErrMessage(out int code, out string msg, out _);
            Assert.Equal(1146, code);
            Assert.Contains(errorText, msg);
            // Division by zero does not fail. Execute returns Warning, and GetErrMessage then
            // reports code 1365 with the warning text.
            Assert.Equal(DbReturn.Warning, db.Execute("select 1/0", CmdType.NoQuery, 1, out _, out _));
            db.GetErrMessage(out code, out _, out string warning);
            Assert.Equal(1365, code);
            Assert.Contains("Division by 0", warning);
            // A statement with no warning of its own does not report the earlier one.
            Assert.Equal(DbReturn.Succeeded, db.Execute("select 3", CmdType.NoQuery, 1, out _, out _));
            // Both Execute and GetSingleData are checked, so a stale warning must not show up
            // after either kind of call.
            Assert.Equal(DbReturn.Succeeded, db.GetSingleData("select 2", out _));
            db.GetErrMessage(out _, out _, out warning);
            Assert.True(string.IsNullOrEmpty(warning), warning);
            // A query's warning arrives by the end of its rows, or at CloseReader.
            Assert.Equal(DbReturn.Succeeded, db.Execute("select 5/0 as x, 7 as y", CmdType.Query, 1, out _, out _));
            // Both columns are read as INT. The result of 5/0 is null, so it comes back as
            // DBNull.Value.
            var types = new[] { (int)PBADOTYPE.INT, (int)PBADOTYPE.INT };
            db.FetchResultSet(types, RstStatus.Keep, out object[] row);
            Assert.Equal(new object[] { DBNull.Value, 7 }, row);
            var rc = db.FetchResultSet(types, RstStatus.Keep, out row);
            // The warning may arrive with the fetch that ends the rows. If it does not,
            // CloseReader must return it instead.
            if (rc != DbReturn.Warning) rc = db.CloseReader();
            Assert.Equal(DbReturn.Warning, rc);
            db.GetErrMessage(out _, out _, out warning);
            Assert.Contains("Division by 0", warning);
            db.Disconnect();
        }
    }
}
