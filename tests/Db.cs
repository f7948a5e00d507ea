using System;
using Sybase.PowerBuilder.Db;
using Xunit;

namespace DbRoutineTests
{
    /// <summary>Connection strings for the stand-ins (stubs/start.sh), from the same settings.</summary>
    static class Db
    {
        static string Env(string name, string dflt) => Environment.GetEnvironmentVariable(name) ?? dflt;
        public static string User => Env("DB_USER", "dbtest");
        public static string Password => Env("DB_PASSWORD", "dbtest");

        public static string SqlClient(string password = null) =>
            $"Data Source=127.0.0.1,{Env("SQLSTUB_PORT", "14330")};User ID={User};Password={password ?? Password};" +
            "Initial Catalog=dbo;Encrypt=false;Connect Timeout=10";

        public static string OleDb(string provider = "SQLOLEDB", string password = null) =>
            $"Provider={provider};Data Source=127.0.0.1,{Env("DB_PORT", "3306")};User ID={User};" +
            $"Password={password ?? Password};Initial Catalog=dbo";

        public static string For(DbDrivers driver) => driver == DbDrivers.SqlClient ? SqlClient() : OleDb();

        public static IDbRoutine Open(DbDrivers driver)
        {
            IDbRoutine db = new DbRoutine();
            var rc = db.Connect(For(driver), driver, IsoLevel.ReadCommitted, 30, out _);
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
            var rc = db.Execute(sql, CmdType.NoQuery, 1, out _, out _);
            Assert.True(rc != DbReturn.Failed, sql + " -> " + Error(db));
        }
    }
}
