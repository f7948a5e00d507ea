/*
 * Drives DbRoutine through the SqlClient driver against a live server. It covers connect and
 * reconnect, fetching with type conversion, affected counts, batches with several result sets,
 * prepare and parse modes, transactions, small query helpers and cursor blocks. It also covers
 * binding by @ParmN names, procedures, positional RPC, schema rowsets, unique keys and blobs.
 * Fetching follows one order: Execute, then FetchResultSet until a null row, then
 * FetchNextResultSet or FetchSPParmValue. Several tests show a DbRoutine staying usable after a
 * failed connect or a disconnect.
 */
using System.Data.SqlClient;
using Sybase.PowerBuilder.Db;
using Xunit;

namespace DbRoutineTests
{
    /// <summary>The jobs through the SqlClient driver (SqlBlock), against the SQL Server stand-in.</summary>
    public class SqlClientTests
    {
        const DbDrivers Driver = DbDrivers.SqlClient;
        /// <summary>
        /// One PB type per sc_fetch column in table order; under these types the bigint, decimal
        /// and datetime come back as text.
        /// </summary>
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
            // Connect again on the same object opens a new connection.
            Assert.Equal(DbReturn.Succeeded, db.Connect(Db.SqlClient(), Driver, IsoLevel.ReadCommitted, 30, out _));
            Assert.Equal(DbReturn.Succeeded, db.GetDbUserName(out _));
            db.Disconnect();
        }

        [Fact]
        public void WrongPasswordFailsWithServerMessage()
        {
            IDbRoutine db = new DbRoutine();
            // The failure keeps native code 1045, and the same object can connect on the next call
            // with the right password.
            Assert.Equal(DbReturn.Failed, db.Connect(Db.SqlClient("wrong"), Driver, IsoLevel.ReadCommitted, 30, out _));
            db.GetErrMessage(out int code, out string msg, out _);
            Assert.Equal(1045, code);
            Assert.Contains("Access denied for user", msg);
            // A retry with the right password connects.
            Assert.Equal(DbReturn.Succeeded, db.Connect(Db.SqlClient(), Driver, IsoLevel.ReadCommitted, 30, out _));
            Assert.Equal(DbReturn.Succeeded, db.GetDbUserName(out _));
            db.Disconnect();
        }

        /// <summary>
        /// Replaces sc_fetch with two rows covering int, bigint, decimal, datetime, varchar and
        /// varbinary; the second row has a negative amount and a null binary.
        /// </summary>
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
            // Dates come back as text without zero padding and with six fraction digits, so
            // 2024-03-05 09:07:02 becomes 2024-3-5 9:7:2.000000; 9000000000 and 12.50 also come as
            // text, and the varbinary as bytes.
            Assert.Equal(new object[] { 1, "9000000000", "12.50", "2024-3-5 9:7:2.000000", "one", new byte[] { 10, 11 } }, row);
            // With null types the second row converts just as the first did: text for bigint,
            // decimal and date, and DBNull for the null binary.
            Assert.Equal(DbReturn.Succeeded, db.FetchResultSet(null, RstStatus.Keep, out row));
            Assert.Equal(new object[] { 2, "-5", "-0.25", "1999-12-31 23:59:59.000000", "two", System.DBNull.Value }, row);
            // Past the last row the fetch still succeeds; the end shows only as a null row.
            Assert.Equal(DbReturn.Succeeded, db.FetchResultSet(null, RstStatus.Close, out row));
            Assert.Null(row);
            db.Disconnect();
        }

        [Fact]
        public void NoQueryGivesAffectedCount()
        {
            var db = WithFetchTable();
            // For NoQuery the out count is the rows changed by the update, not a field count as
            // for Query.
            Assert.Equal(DbReturn.Succeeded, db.Execute("update sc_fetch set name = 'x'", CmdType.NoQuery, 1, out int n, out _));
            Assert.Equal(2, n);
            db.Disconnect();
        }

        [Fact]
        public void BatchMovesOnToNextResultSetAndIrstSkips()
        {
            var db = Db.Open(Driver);
            // Two statements in one batch give two result sets: one int column, then a string and
            // an int.
            const string sql = "select 1 as a; select 'b' as b, 2 as c";
            int[] intType = { (int)PBADOTYPE.INT };
            Assert.Equal(DbReturn.Succeeded, db.Execute(sql, CmdType.Query, 1, out int fields, out _));
            Assert.Equal(1, fields);
            db.FetchResultSet(intType, RstStatus.Keep, out object[] row);
            Assert.Equal(new object[] { 1 }, row);
            // The first set's end shows as a null row; FetchNextResultSet then moves on and
            // returns the next set's field count and descriptions.
            db.FetchResultSet(intType, RstStatus.Keep, out row);
            Assert.Null(row);
            Assert.Equal(DbReturn.Succeeded, db.FetchNextResultSet(out fields, out object[] desc));
            Assert.Equal(2, fields);
            Assert.Equal("b", ((object[])desc[0])[0]);
            db.FetchResultSet(new[] { (int)PBADOTYPE.VARCHAR, (int)PBADOTYPE.INT }, RstStatus.Keep, out row);
            Assert.Equal(new object[] { "b", 2 }, row);
            // With no set left, FetchNextResultSet reports 0 fields.
            db.FetchNextResultSet(out fields, out _);
            Assert.Equal(0, fields);

            // Result set number 2 skips the first set, so Execute describes the second set
            // directly.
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
            // Prepare describes the columns but yields no rows, so the fetch below gives null.
            var rc = db.Execute("select id, name from sc_fetch", CmdType.Prepare, 1, out int fields, out object[] desc);
            Assert.True(DbReturn.Succeeded == rc, Db.Error(db));
            Assert.Equal(2, fields);
            Assert.Equal("name", ((object[])desc[1])[0]);
            Assert.Equal(DbReturn.Succeeded, db.FetchResultSet(FetchTypes, RstStatus.Keep, out object[] row));
            Assert.Null(row);
            // Parse on a delete leaves the table untouched, so IsRowsExist still finds rows.
            Assert.Equal(DbReturn.Succeeded, db.Execute("delete from sc_fetch", CmdType.Parse, 1, out _, out _));
            // exists is 1 when the query returns any row and 0 otherwise.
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
            // count(*) comes back from GetSingleData as text, so it is compared with "0".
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
            // GetObjectText joins the values of all rows with no separator, so one and two give
            // onetwo.
            Assert.Equal(DbReturn.Succeeded, db.GetObjectText("select name from sc_fetch order by id", out string text));
            Assert.Equal("onetwo", text);
            // rows holds one object[] per row, and count gives how many there are.
            Assert.Equal(DbReturn.Succeeded, db.GetResultDatas("select id, name from sc_fetch order by id", out object[] rows, out int count));
            Assert.Equal(2, count);
            Assert.Equal(new object[] { 2, "two" }, rows[1]);
            db.IsRowsExist("select * from sc_fetch where id = 3", out int exists);
            Assert.Equal(0, exists);
            // A bigint read by GetSingleData comes back as text.
            db.GetSingleData("select big from sc_fetch where id = 1", out object big);
            Assert.Equal("9000000000", big);
            // GetColDefault returns the select's row values as an array, with null kept as DBNull.
            Assert.Equal(DbReturn.Succeeded, db.GetColDefault("select 'dflt', null", out object[] defaults));
            Assert.Equal(new object[] { "dflt", System.DBNull.Value }, defaults);
            db.Disconnect();
        }

        [Fact]
        public void CursorBlocksShareTheConnection()
        {
            var db = WithFetchTable();
            // Cursor block 5 is created and made current, and queries then run through it on the
            // shared connection.
            Assert.Equal(DbReturn.Succeeded, db.GetNeededBlock(5, 1));
            Assert.Equal(DbReturn.Succeeded, db.GetSingleData("select name from sc_fetch where id = 2", out object name));
            Assert.Equal("two", name);
            // (0, 0) returns to the main block and (5, 0) selects block 5 again without creating
            // it. After CursorDisconnect(5) the block is gone, so selecting it fails, and the main
            // block is selected again before disconnecting.
            Assert.Equal(DbReturn.Succeeded, db.GetNeededBlock(0, 0));
            Assert.Equal(DbReturn.Succeeded, db.GetNeededBlock(5, 0));
            Assert.Equal(DbReturn.Succeeded, db.CursorDisconnect(5));
            Assert.Equal(DbReturn.Failed, db.GetNeededBlock(5, 0));
            db.GetNeededBlock(0, 0);
            db.Disconnect();
        }

        [Fact]
        public void SharedConnectionAndTransaction() =>
            Db.SharedConnectionThenTransaction(Driver, () => new SqlConnection(Db.SqlClient()), "sc_share");

        [Fact]
        public void ErrorAndWarningMessages() => Db.ErrorThenWarning(Db.Open(Driver), "no_such_table' doesn't exist");

        /// <summary>
        /// Builds the same objects as the OLE DB tests under sc_ names, without the decimal column:
        /// sc_key with a composite primary key and three rows, sc_uniq with unique and plain
        /// indexes, sc_child with a cascading foreign key, and sc_proc and sc_rpc.
        /// </summary>
        static IDbRoutine WithCatalogObjects()
        {
            var db = Db.Open(Driver);
            Db.Exec(db, "drop table if exists sc_child");
            Db.Exec(db, "create or replace table sc_key (a int, b int, c varchar(10), primary key (a, b)) engine=InnoDB");
            Db.Exec(db, "create or replace table sc_uniq (x int, y int, z int, unique key uq_yz (y, z), key ix_x (x))");
            Db.Exec(db, "create table sc_child (id int primary key, a int, b int, " +
                "constraint fk_sc foreign key (a, b) references sc_key (a, b) on delete cascade) engine=InnoDB");
            Db.Exec(db, "insert into sc_key values (1, 1, 'one'), (2, 1, 'two'), (3, 1, 'three')");
            Db.Exec(db, "create or replace procedure sc_proc(in p_in int, out p_out varchar(40)) " +
                "begin select a, c from sc_key where a >= p_in order by a; set p_out = concat('from ', p_in); end");
            Db.Exec(db, "create or replace procedure sc_rpc(in p_a int, inout p_b int, out p_sum int) " +
                "begin set p_sum = p_a + p_b; set p_b = p_b * 2; end");
            return db;
        }

        [Fact]
        public void ExecuteWithParmsBindsValues()
        {
            var db = Db.Open(Driver);
            Db.Exec(db, "create or replace table sc_parm (id int, name varchar(20), amount decimal(8,2), d datetime)");
            // Pairs of PB type then value are matched to @Parm1, @Parm2 and onward by position;
            // the decimal and timestamp values are passed as text.
            object[] parms = { (int)PBADOTYPE.INT, 5, (int)PBADOTYPE.VARCHAR, "five", (int)PBADOTYPE.DECIMAL, "5.25",
                (int)PBADOTYPE.DBTIMESTAMP, "2020-01-02 03:04:05" };
            var rc = db.ExecuteWithParms("insert into sc_parm values (@Parm1, @Parm2, @Parm3, @Parm4)", parms, CmdType.NoQuery, out int n, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            Assert.Equal(1, n);

            // Only @Parm1 appears in this query, so one pair is enough.
            rc = db.ExecuteWithParms("select name, amount, d from sc_parm where id = @Parm1", new object[] { (int)PBADOTYPE.INT, 5 },
                CmdType.Query, out int fields, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            Assert.Equal(3, fields);
            db.FetchResultSet(new[] { (int)PBADOTYPE.VARCHAR, (int)PBADOTYPE.DECIMAL, (int)PBADOTYPE.DBTIMESTAMP }, RstStatus.Close, out object[] row);
            // The datetime read back uses the unpadded text form with six fraction digits.
            Assert.Equal(new object[] { "five", "5.25", "2020-1-2 3:4:5.000000" }, row);
            db.Disconnect();
        }

        [Fact]
        public void ExecuteWithParmsConvertsEachType()
        {
            var db = Db.Open(Driver);
            Db.Exec(db, "create or replace table sc_types (b bit, f double, r float, s smallint, t tinyint unsigned, g bigint, " +
                "c char(3), l longtext, d datetime, v varbinary(10))");
            // Each PB type carries its value into a different column: BOOL 1 into a bit,
            // UNSIGNEDTINYINT 200 into an unsigned tinyint, BIGINT from text, DBDATE from a date
            // string, VARBINARY from bytes.
            object[] parms =
            {
                (int)PBADOTYPE.BOOL, 1, (int)PBADOTYPE.DOUBLE, 2.5, (int)PBADOTYPE.REAL, 1.25f, (int)PBADOTYPE.SMALLINT, -7,
                (int)PBADOTYPE.UNSIGNEDTINYINT, 200, (int)PBADOTYPE.BIGINT, "9000000000", (int)PBADOTYPE.CHAR, "abc",
                (int)PBADOTYPE.LONGVARCHAR, "long text", (int)PBADOTYPE.DBDATE, "2021-06-07", (int)PBADOTYPE.VARBINARY, new byte[] { 1, 0, 255 }
            };
            var rc = db.ExecuteWithParms("insert into sc_types values (@Parm1, @Parm2, @Parm3, @Parm4, @Parm5, @Parm6, @Parm7, @Parm8, @Parm9, @Parm10)",
                parms, CmdType.NoQuery, out int n, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            db.GetResultDatas("select * from sc_types", out object[] rows, out _);
            // GetResultDatas gives native .NET values, unlike FetchResultSet: bit as bool,
            // smallint as short, unsigned tinyint as byte, bigint as long, and the DBDATE value as
            // a DateTime at midnight.
            Assert.Equal(new object[] { true, 2.5, 1.25f, (short)-7, (byte)200, 9000000000L, "abc", "long text", new System.DateTime(2021, 6, 7),
                new byte[] { 1, 0, 255 } },
                (object[])rows[0]);
            db.Disconnect();
        }

        [Fact]
        public void ExecuteProcedureGivesRowsThenOutputs()
        {
            var db = WithCatalogObjects();
            // Triples of name, direction flag and value; parmInfo receives the PB type of each
            // output, VARCHAR for p_out.
            var rc = db.ExecuteProcedure("sc_proc", new object[] { "@p_in", 0, 2, "@p_out", 1, null }, 1,
                out object[] parmInfo, out int fields, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            Assert.Equal(2, fields);
            Assert.Equal((int)PBADOTYPE.VARCHAR, parmInfo[0]);
            int[] types = { (int)PBADOTYPE.INT, (int)PBADOTYPE.VARCHAR };
            db.FetchResultSet(types, RstStatus.Close, out object[] row);
            Assert.Equal(new object[] { 2, "two" }, row);
            // With p_in 2 the rows are 2 and 3, so two more fetches reach the end: row 3, then
            // null.
            db.FetchResultSet(types, RstStatus.Close, out row);
            db.FetchResultSet(types, RstStatus.Close, out row);
            Assert.Null(row);
            // Outputs are read once the rows are exhausted, each converted to the PB type given.
            Assert.Equal(DbReturn.Succeeded, db.FetchSPParmValue(new[] { (int)PBADOTYPE.VARCHAR }, out object[] values));
            Assert.Equal(new object[] { "from 2" }, values);
            db.Disconnect();
        }

        [Fact]
        public void ExecuteProcedureRejectsUnknownAndInputOnlyNames()
        {
            var db = WithCatalogObjects();
            // The unknown-name message here names the procedure with its ;1 suffix and says "of",
            // where the OLE DB message says "for" and has no suffix.
            Assert.Equal(DbReturn.Failed, db.ExecuteProcedure("sc_proc", new object[] { "@nope", 0, 1 }, 1, out _, out _, out _));
            db.GetErrMessage(out _, out string msg, out _);
            Assert.Contains("@nope is not a parameter of procedure sc_proc;1", msg);
            Assert.Equal(DbReturn.Failed, db.ExecuteProcedure("sc_proc", new object[] { "@p_in", 1, 1 }, 1, out _, out _, out _));
            db.GetErrMessage(out _, out msg, out _);
            Assert.Contains("as OUTPUT but it is not defined as OUTPUT in the procedure", msg);
            db.Disconnect();
        }

        [Fact]
        public void RpcExecuteReturnsOutputValues()
        {
            var db = WithCatalogObjects();
            // Triples of direction, PB type and value by position: p_a in with 2, p_b inout with
            // 3, p_sum out. The values come back in order: p_b doubled to 6, then p_sum 2 + 3 = 5.
            object[] parms = { 0, (int)PBADOTYPE.INT, 2, 1, (int)PBADOTYPE.INT, 3, 1, (int)PBADOTYPE.INT, null };
            var rc = db.RpcExecute("sc_rpc", parms, out object[] values, out _);
            Assert.True(rc == DbReturn.Succeeded, Db.Error(db));
            Assert.Equal(new object[] { 6, 5 }, values);
            db.Disconnect();
        }

        [Fact]
        public void SchemaDataOfEachKind()
        {
            var db = WithCatalogObjects();
            // Returns every reshaped row of a schema kind, and checks that the reported count
            // matches the array length.
            object[] Rows(DbSchema kind, params object[] restrictions)
            {
                var rc = db.GetSchemaData(kind, restrictions, RstStatus.Keep, out int count, out object[] datas);
                Assert.True(rc == DbReturn.Succeeded, kind + ": " + Db.Error(db));
                Assert.Equal(count, datas.Length);
                return datas;
            }
            object[] row = (object[])Rows(DbSchema.Tables, null, "dbo", "sc_key", null)[0];
            // A Tables row holds catalog, schema, name and type; both catalog and schema read dbo
            // here.
            Assert.Equal(new object[] { "dbo", "dbo", "sc_key", "TABLE" }, row);
            var cols = Rows(DbSchema.Columns, null, "dbo", "sc_key", null);
            Assert.Equal(3, cols.Length);
            // SqlClient column rows have 17 values, with the type name at 5 and the default at 12,
            // DBNull when none is set; these positions differ from the OLE DB rows.
            Assert.Equal(17, ((object[])cols[2]).Length);
            Assert.Equal("varchar", ((object[])cols[2])[5]);
            Assert.Equal(System.DBNull.Value, ((object[])cols[2])[12]); // no default
            var keys = Rows(DbSchema.PrimaryKeys, null, "dbo", "sc_key");
            Assert.Equal("b", ((object[])keys[1])[3]);
            var indexes = Rows(DbSchema.Indexes, null, "dbo", null, null, "sc_key");
            Assert.Equal(true, ((object[])indexes[0])[10]);
            var fkeys = Rows(DbSchema.ForeignKeys, null, "dbo", "sc_key", null, null, null);
            // Foreign key rows hold the referencing table, column and key sequence at 6, 7 and 8;
            // the sequence is a long here, where the OLE DB rows give an int.
            Assert.Equal(new object[] { "sc_child", "a", 1L }, new[] { ((object[])fkeys[0])[6], ((object[])fkeys[0])[7], ((object[])fkeys[0])[8] });
            Assert.Equal("sc_proc;1", ((object[])Rows(DbSchema.Procedures, null, "dbo", "sc_proc")[0])[2]);
            // The ProcParms restriction takes the name with its ;1 suffix, and the output
            // parameter's kind reads 4, where OLE DB reports 3.
            var parms = Rows(DbSchema.ProcParms, null, "dbo", "sc_proc;1");
            Assert.Equal("@p_out", ((object[])parms[1])[3]);
            Assert.Equal(4, System.Convert.ToInt32(((object[])parms[1])[4]));

            Assert.Equal(DbReturn.Succeeded, db.GetSchemaData(DbSchema.Columns, new object[] { null, "dbo", "sc_key", null },
                RstStatus.Close, out int count, out object[] none));
            Assert.Equal(1, count);
            Assert.Null(none);
            db.Disconnect();
        }

        [Fact]
        public void UniqueKeyFromPrimaryKeyOrFirstUniqueIndex()
        {
            var db = WithCatalogObjects();
            // The result is the primary key columns joined by commas, or, for sc_uniq with no
            // primary key, the unique index uq_yz.
            Assert.Equal(DbReturn.Succeeded, db.GetUniqueKey("dbo", "sc_key", out string keys));
            Assert.Equal("a,b", keys);
            Assert.Equal(DbReturn.Succeeded, db.GetUniqueKey("dbo", "sc_uniq", out keys));
            Assert.Equal("y,z", keys);
            db.Disconnect();
        }

        [Fact]
        public void BlobsOverOneBufferRoundTrip() => Db.BlobRoundTrip(WithFetchTable(), "sc_blob", "@Parm", "select * from sc_fetch");
    }
}
