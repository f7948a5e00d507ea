/*
 * Drives DbRoutine through the OLE DB driver against a live server. It covers connecting and
 * reading the Dbms from the provider, refusing providers the block does not handle, and running
 * queries, parameterised commands, procedures and positional RPC calls. It also checks schema
 * rowsets reshaped into fixed column positions, unique keys, case sensitivity, blobs, cursor
 * blocks, shared connections and messages. WithObjects rebuilds the tables and procedures these
 * tests read on every call, so each test starts from the same rows.
 */
using System.Data.OleDb;
using Sybase.PowerBuilder.Db;
using Xunit;

namespace DbRoutineTests
{
    /// <summary>The jobs whose path through OleDbBlock is its own, through the OLE DB replacement.</summary>
    public class OleDbTests
    {
        /// <summary>
        /// Passed to every Connect and Db.Open in this class so each job takes the OLE DB path.
        /// </summary>
        const DbDrivers Driver = DbDrivers.OleDb;

        [Fact]
        public void ConnectFindsTheDbmsFromTheProvider()
        {
            IDbRoutine db = new DbRoutine();
            // The out Dbms is worked out from the connection's provider; for this provider it is
            // MsSql.
            Assert.Equal(DbReturn.Succeeded, db.Connect(Db.OleDb(), Driver, IsoLevel.ReadCommitted, 30, out Dbms dbms));
            Assert.Equal(Dbms.MsSql, dbms);
            Assert.Equal(DbReturn.Succeeded, db.Disconnect());

            db = new DbRoutine();
            // A fresh DbRoutine judges the failed login on its own; the server's native code 1045
            // comes back through GetErrMessage together with its text.
            Assert.Equal(DbReturn.Failed, db.Connect(Db.OleDb(password: "wrong"), Driver, IsoLevel.ReadCommitted, 30, out _));
            db.GetErrMessage(out int code, out string msg, out _);
            Assert.Equal(1045, code);
            Assert.Contains("Access denied for user", msg);
        }

        [Fact]
        public void UnsupportedProviderFails()
        {
            IDbRoutine db = new DbRoutine();
            // The provider named here is outside the set the block accepts, so Connect fails with
            // a message naming it.
            Assert.Equal(DbReturn.Failed, db.Connect(Db.OleDb("MSDASQL"), Driver, IsoLevel.ReadCommitted, 30, out _));
            db.GetErrMessage(out _, out string msg, out _);
            Assert.Contains("doesn't support provider MSDASQL", msg);
        }

        /// <summary>
        /// Builds od_key with a two-column primary key and three rows, od_uniq with a unique and a
        /// plain index, od_child with a cascading foreign key to od_key, od_proc returning rows
        /// plus an output string, and od_rpc with in, inout and out parameters. od_child is dropped
        /// first because it references od_key, which is then replaced.
        /// </summary>
        static IDbRoutine WithObjects()
        {
            var db = Db.Open(Driver);
            Db.Exec(db, "drop table if exists od_child");
            Db.Exec(db, "create or replace table od_key (a int, b int, c varchar(10), d decimal(6,2), primary key (a, b)) engine=InnoDB");
            Db.Exec(db, "create or replace table od_uniq (x int, y int, z int, unique key uq_yz (y, z), key ix_x (x))");
            Db.Exec(db, "create table od_child (id int primary key, a int, b int, " +
                "constraint fk_od foreign key (a, b) references od_key (a, b) on delete cascade) engine=InnoDB");
            Db.Exec(db, "insert into od_key values (1, 1, 'one', 1.50), (2, 1, 'two', -2.25), (3, 1, 'three', 0)");
            Db.Exec(db, "create or replace procedure od_proc(in p_in int, out p_out varchar(40)) " +
                "begin select a, c from od_key where a >= p_in order by a; set p_out = concat('from ', p_in); end");
            Db.Exec(db, "create or replace procedure od_rpc(in p_a int, inout p_b int, out p_sum int) " +
                "begin set p_sum = p_a + p_b; set p_b = p_b * 2; end");
            return db;
        }

        [Fact]
        public void ExecuteQueryDescribesAndFetches()
        {
            var db = WithObjects();
            // Each desc entry is an object[] for one column, with the name at 0 and the PB type at
            // 6; the decimal(6,2) column d is described as NUMERIC, while the fetch below asks for
            // it as DECIMAL.
            Assert.Equal(DbReturn.Succeeded, db.Execute("select a, c, d from od_key order by a", CmdType.Query, 1, out int fields, out object[] desc));
            Assert.Equal(3, fields);
            Assert.Equal("d", ((object[])desc[2])[0]);
            Assert.Equal((int)PBADOTYPE.NUMERIC, ((object[])desc[2])[6]);
            int[] types = { (int)PBADOTYPE.INT, (int)PBADOTYPE.VARCHAR, (int)PBADOTYPE.DECIMAL };
            // The type array gives the PB type for each column in order; the decimal comes back as
            // text that keeps its scale, so 1.50 keeps its trailing zero.
            db.FetchResultSet(types, RstStatus.Keep, out object[] row);
            Assert.Equal(new object[] { 1, "one", "1.50" }, row);
            db.CloseReader();
            db.Disconnect();
        }

        [Fact]
        public void ExecuteWithParmsBindsInOrder()
        {
            var db = WithObjects();
            // Parameters are flat pairs of PB type then value, one pair per ? placeholder in
            // order; the decimal is passed as text.
            object[] parms = { (int)PBADOTYPE.INT, 9, (int)PBADOTYPE.INT, 9, (int)PBADOTYPE.VARCHAR, "nine", (int)PBADOTYPE.DECIMAL, "9.75" };
            // For NoQuery the out count is the number of rows affected.
            var rc = db.ExecuteWithParms("insert into od_key values (?, ?, ?, ?)", parms, CmdType.NoQuery, out int n, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            Assert.Equal(1, n);
            rc = db.ExecuteWithParms("select c, d from od_key where a = ?", new object[] { (int)PBADOTYPE.INT, 9 }, CmdType.Query, out int fields, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            // With RstStatus.Close the first row is still returned, and the same DbRoutine then
            // runs the next command.
            db.FetchResultSet(new[] { (int)PBADOTYPE.VARCHAR, (int)PBADOTYPE.DECIMAL }, RstStatus.Close, out object[] row);
            Assert.Equal(new object[] { "nine", "9.75" }, row);
            // The VARBINARY byte array binds as raw bytes; hex() echoes them as 0100FF, so all
            // three bytes, the zero included, reach the server.
            db.ExecuteWithParms("select hex(?)", new object[] { (int)PBADOTYPE.VARBINARY, new byte[] { 1, 0, 255 } }, CmdType.Query, out _, out _);
            db.FetchResultSet(new[] { (int)PBADOTYPE.VARCHAR }, RstStatus.Close, out row);
            Assert.Equal(new object[] { "0100FF" }, row);
            db.Disconnect();
        }

        [Fact]
        public void ExecuteProcedureGivesRowsThenOutputs()
        {
            var db = WithObjects();
            // Procedure parameters are triples of name, direction flag (1 for output) and value:
            // @p_in 0 with 2, @p_out 1 with null. parmInfo lists the PB type of each output in
            // order.
            var rc = db.ExecuteProcedure("od_proc", new object[] { "@p_in", 0, 2, "@p_out", 1, null }, 1, out object[] parmInfo, out int fields, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            Assert.Equal(2, fields);
            int[] types = { (int)PBADOTYPE.INT, (int)PBADOTYPE.VARCHAR };
            db.FetchResultSet(types, RstStatus.Close, out object[] row);
            Assert.Equal(new object[] { 2, "two" }, row);
            while (row != null) db.FetchResultSet(types, RstStatus.Close, out row);
            // parmInfo[0] supplies the PB type for the single output, so it arrives as the string
            // od_proc builds from p_in, "from 2".
            Assert.Equal(DbReturn.Succeeded, db.FetchSPParmValue(new[] { (int)parmInfo[0] }, out object[] values));
            Assert.Equal(new object[] { "from 2" }, values);

            // Flag 1 asks for @p_in as an output, but the procedure declares it as input, so the
            // call fails.
            Assert.Equal(DbReturn.Failed, db.ExecuteProcedure("od_proc", new object[] { "@p_in", 1, 1 }, 1, out _, out _, out _));
            db.GetErrMessage(out _, out string msg, out _);
            Assert.Contains("as OUTPUT but it is not defined as OUTPUT in the procedure", msg);
            // Names must follow the declared order: one that comes before the last match is not found.
            Assert.Equal(DbReturn.Failed, db.ExecuteProcedure("od_proc", new object[] { "@p_out", 1, null, "@p_in", 0, 1 }, 1, out _, out _, out _));
            db.GetErrMessage(out _, out msg, out _);
            Assert.Contains("@p_in is not a parameter for procedure od_proc", msg);
            db.Disconnect();
        }

        [Fact]
        public void RpcExecuteBindsByPosition()
        {
            var db = WithObjects();
            // RPC parameters are triples of direction, PB type and value, bound by position: p_a
            // in with 2, p_b inout with 3, p_sum out with null.
            object[] parms = { 0, (int)PBADOTYPE.INT, 2, 1, (int)PBADOTYPE.INT, 3, 1, (int)PBADOTYPE.INT, null };
            var rc = db.RpcExecute("od_rpc", parms, out object[] values, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            // The outputs come back in declared order: p_b doubled is 3 * 2 = 6, and p_sum is 2 +
            // 3 = 5, computed before p_b changed.
            Assert.Equal(new object[] { 6, 5 }, values);
            db.Disconnect();
        }

        [Fact]
        public void SchemaRowsetsAreReshaped()
        {
            var db = WithObjects();
            // Returns one row, chosen by index, of the reshaped rowset for a schema kind, and
            // fails the test with the block's message if the call fails.
            object[] Row(DbSchema kind, int index, params object[] restrictions)
            {
                var rc = db.GetSchemaData(kind, restrictions, RstStatus.Keep, out int count, out object[] datas);
                Assert.True(rc == DbReturn.Succeeded, kind + ": " + Db.Error(db));
                return (object[])datas[index];
            }
            Assert.Equal("od_key", Row(DbSchema.Tables, 0, null, "dbo", "od_key", null)[2]);
            // Row 3 of od_key's columns is d, decimal(6,2); its PB type at position 11 is NUMERIC,
            // matching what Execute reported for it.
            Assert.Equal((int)PBADOTYPE.NUMERIC, Row(DbSchema.Columns, 3, null, "dbo", "od_key", null)[11]);
            Assert.Equal(System.DBNull.Value, Row(DbSchema.Columns, 2, null, "dbo", "od_key", null)[8]); // no default
            // Primary keys: column at 3, key sequence at 4, key name at 5.
            Assert.Equal(new object[] { "b", 2, "PRIMARY" }, Row(DbSchema.PrimaryKeys, 1, null, "dbo", "od_key")[3..]);
            // Indexes: non-unique flag at 3, position at 7, column at 8, A/D at 9, primary key at 10.
            Assert.Equal(new object[] { 0, 2, "b", "A", true }, Pick(Row(DbSchema.Indexes, 1, null, "dbo", null, null, "od_key"), 3, 7, 8, 9, 10));
            // Row 2 of od_uniq's index rows is ix_x on x: non-unique 1, first position, ascending
            // and not the primary key.
            Assert.Equal(new object[] { 1, 1, "x", "A", false }, Pick(Row(DbSchema.Indexes, 2, null, "dbo", null, null, "od_uniq"), 3, 7, 8, 9, 10));
            // Foreign keys: 13 columns, the delete rule as a number at 10 (0 cascade), the update rule kept as text.
            var fk = Row(DbSchema.ForeignKeys, 0, null, "dbo", "od_key", null, null, null);
            Assert.Equal(13, fk.Length);
            Assert.Equal(new object[] { "od_child", "a", 1, "NO ACTION", 0, "fk_od" }, Pick(fk, 6, 7, 8, 9, 10, 11));
            // Procedure names come back with ;1 appended.
            Assert.Equal("od_proc;1", Row(DbSchema.Procedures, 0, null, "dbo", "od_proc")[2]);
            // Procedure parameters: name, kind (3 output), PB type, type name.
            Assert.Equal(new object[] { "@p_out", 3, (int)PBADOTYPE.NVARCHAR, "varchar" }, Pick(Row(DbSchema.ProcParms, 1, null, "dbo", "od_proc"), 3, 4, 5, 6));
            Assert.Equal((int)PBADOTYPE.INT, Row(DbSchema.Types, 0, null)[1]);
            // Row 9 of the Literal kind holds a backquote at position 1.
            Assert.Equal("`", Row(DbSchema.Literal, 9, null)[1]);

            // With RstStatus.Close the count still comes back, but no data array is built.
            Assert.Equal(DbReturn.Succeeded, db.GetSchemaData(DbSchema.Tables, new object[] { null, "dbo", "od_key", null }, RstStatus.Close, out int n, out object[] none));
            Assert.Equal(1, n);
            Assert.Null(none);
            db.Disconnect();
        }

        /// <summary>
        /// Gathers the values at the listed positions of a row, in the listed order, so asserts
        /// compare only the columns they need.
        /// </summary>
        static object[] Pick(object[] row, params int[] at) => System.Array.ConvertAll(at, i => row[i]);

        [Fact]
        public void UniqueKeyFromPrimaryKeyOrFirstUniqueIndex()
        {
            var db = WithObjects();
            // The primary key columns come back comma-joined in key order; od_uniq has no primary
            // key, so its first unique index uq_yz gives y,z and the plain index on x is passed
            // over.
            db.GetUniqueKey("dbo", "od_key", out string keys);
            Assert.Equal("a,b", keys);
            db.GetUniqueKey("dbo", "od_uniq", out keys);
            Assert.Equal("y,z", keys);
            db.Disconnect();
        }

        [Fact]
        public void CaseSensitivityByProvider()
        {
            var db = Db.Open(Driver);
            db.GetCaseSensitive(out int sensitive);
            // The default provider reports case-sensitive names as 1; the ASAProv connection below
            // reports Dbms Asa and 0, so both answers follow the provider chosen.
            Assert.Equal(1, sensitive);
            db.Disconnect();

            db = new DbRoutine();
            Assert.Equal(DbReturn.Succeeded, db.Connect(Db.OleDb("ASAProv"), Driver, IsoLevel.ReadCommitted, 30, out Dbms dbms));
            Assert.Equal(Dbms.Asa, dbms);
            Assert.Equal(DbReturn.Succeeded, db.GetCaseSensitive(out sensitive));
            Assert.Equal(0, sensitive);
            db.Disconnect();
        }

        [Fact]
        public void BlobsOverOneBufferRoundTrip() => Db.BlobRoundTrip(WithObjects(), "od_blob", "?", "select * from od_key");

        [Fact]
        public void CursorBlockOnTheSameConnection()
        {
            var db = WithObjects();
            // Cursor id 3 with 1 creates a block, and the query after it runs through that block
            // on the same connection and still sees od_key's rows; CursorDisconnect(3) then
            // releases it.
            Assert.Equal(DbReturn.Succeeded, db.GetNeededBlock(3, 1));
            db.GetSingleData("select c from od_key where a = 3", out object c);
            Assert.Equal("three", c);
            Assert.Equal(DbReturn.Succeeded, db.CursorDisconnect(3));
            db.Disconnect();
        }

        [Fact]
        public void SharedConnectionAndTransaction() =>
            Db.SharedConnectionThenTransaction(Driver, () => new OleDbConnection(Db.OleDb()), "od_share");

        [Fact]
        public void ErrorAndWarningMessages() => Db.ErrorThenWarning(Db.Open(Driver), "NativeError: 1146");
    }
}
