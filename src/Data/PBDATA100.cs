/*
 * Declares the shared types of a database command interface that is exposed to COM with fixed
 * identifiers. These are enums for command kinds, drivers, return status, schema requests, server
 * kinds, isolation levels, column types and transaction steps, plus one interface that uses them.
 * Each interface member except one reports its outcome as a DbReturn and hands results back
 * through out parameters. Because the enum values cross that interface, their numbers are part of
 * the contract.
 */
namespace Sybase.PowerBuilder.Db.Data
{
	using System;
	using System.Data;
	using System.Runtime.InteropServices;

	[Guid("99EE2E4E-0244-4efc-AC6A-C8EE36AC9F45")]
	public enum CmdType
	{
		NoQuery,
		Single,
		Query,
		SP,
		Prepare,
		Parse
	}

	[Guid("FA61B445-9DB0-4224-82F3-2988F362F53E")]
	public enum DbDrivers
	{
		OleDb,
		Odbc,
		SqlClient,
		OracleClient
	}

	[Guid("25B752E4-27D8-484b-8EFE-F03A948D8AE5")]
	public enum DbReturn
	{
		/// <summary>
		/// The sign carries the outcome: negative fails, zero succeeds and positive warns.
		/// </summary>
		Failed = -1,
		Succeeded = 0,
		Warning = 1
	}

	[Guid("BB1AF31F-FE5F-4f86-8D42-1A34371F1610")]
	public enum DbSchema
	{
		Columns,
		Indexes,
		PrimaryKeys,
		ForeignKeys,
		Procedures,
		ProcParms,
		Tables,
		Types,
		Literal,
		ResultSet
	}

	[Guid("F3308419-A677-422d-9A2F-73DF35EC0D96")]
	public enum Dbms
	{
		Unknown,
		Ase,
		Asa,
		MsSql,
		Oracle,
		Informix,
		Db2,
		Access,
		Error
	}

	[Guid("A83C6307-FA9C-4642-BAD1-44F67FC74F8E")]
	public interface IDbCommand
	{
		/// <summary>
		/// dbms comes back as a Dbms value, and that enum includes Unknown and Error alongside the
		/// named servers.
		/// </summary>
		DbReturn Connect(string cnnStr, DbDrivers type, IsoLevel level, int iBlobLen, out Dbms dbms);

		DbReturn Disconnect();

		DbReturn Execute(string strCommand, CmdType type, out int iNumber);

		DbReturn GetSchemaData(DbSchema type, object[] restrictions, out int count);

		DbReturn FetchSchemaResultSet(out object[] datas);

		DbReturn FetchResultSet(int[] dataTypes, int iClose, out object[] datas);

		DbReturn FetchNextResultSet(out int iFields);

		DbReturn GetAssignedResult(int iResult, out int iFields);

		DbReturn FetchSPParmValue(int[] types, out object[] values);

		DbReturn DoTransaction(PbTrans oper);

		DbReturn RpcExecute(string name, object[] paramsInfo, out object[] values);

		DbReturn ExecuteProcedure(string procName, object[] parameters, out object[] parmInfo, out int fields);

		DbReturn ExecuteWithParms(string strCmd, object[] paramsInfo, CmdType type, out int iNumber);

		DbReturn GetCaseSensitive(out int iCase);

		DbReturn GetDbUserName(out string name);

		DbReturn GetUniqueKey(string owner, string name, out string keys);

		DbReturn GetObjectText(string syntax, out string text);

		DbReturn GetResultDatas(string syntax, out object[] datas, out int iCount);

		DbReturn IsRowsExist(string syntax, out int iCount);

		DbReturn CloseReader();

		DbReturn ReadBlob(string sCommand, out object blob);

		DbReturn WriteBlob(string sCommand, object blob, out int iAffected);

		DbReturn GetBlobColumnType(object[] restrictions, out PBADOTYPE dbType);

		DbReturn GetColDefault(string strCmd, out object[] datas);

		DbReturn GetConnect(DbDrivers type, int cnnId, int iBlobLen, out Dbms dbms);

		DbReturn SetTransaction(int tranId);

		/// <summary>
		/// This is the only member that returns no DbReturn. It hands back the error code, the
		/// error text and the warning text through out parameters instead.
		/// </summary>
		void GetErrMessage(out int errCode, out string errMsg, out string warningMsg);
	}

	[Guid("477673FB-BD2A-45c1-B307-173756600BC2")]
	public enum IsoLevel
	{
		Unknown = -1,
		/// <summary>
		/// Unknown is pinned to -1, so the members after it count up from zero: Chaos is 0 and
		/// Serializable is 4.
		/// </summary>
		Chaos,
		ReadCommitted,
		ReadUncommitted,
		RepeatableRead,
		Serializable
	}

	[Guid("DE10E9E9-916D-477c-8694-0981FAE3D3EE")]
	public enum PBADOTYPE
	{
		BOOL,
		CHAR,
		NCHAR,
		VARCHAR,
		NVARCHAR,
		LONGVARCHAR,
		LONGNVARCHAR,
		DECIMAL,
		MONEY,
		NUMERIC,
		VARNUMERIC,
		REAL,
		DOUBLE,
		INT,
		UNSIGNEDINT,
		SMALLINT,
		UNSIGNEDSMALLINT,
		TINYINT,
		UNSIGNEDTINYINT,
		BIGINT,
		UNSIGNEDBIGINT,
		DATE,
		DBDATE,
		DBTIME,
		DBTIMESTAMP,
		BINARY,
		VARBINARY,
		LONGVARBINARY,
		GUID,
		VARIANT,
		/// <summary>
		/// The members above count from zero, BOOL 0 through VARIANT 29, so these explicit values
		/// never collide with them.
		/// </summary>
		UNSIGNEDTINYINTIDENTITY = 118,
		SMALLINTIDENTITY = 115,
		INTIDENTITY = 113,
		BIGINTIDENTITY = 119,
		DECIMALIDENTITY = 107,
		NUMERICIDENTITY = 109,
		SMALLMONEY = 200,
		SMALLDATETIME = 201,
		SQLTIMESTAMP = 202,
		ORA_BFILE = 203,
		ORA_LONG = 204,
		ORA_LONGRAW = 205,
		/// <summary>
		/// -1 lies outside every other member's value.
		/// </summary>
		INVALID = -1
	}

	[Guid("918FFF42-01A2-40db-A51A-ED447A9B038A")]
	public enum PbTrans
	{
		Begin,
		Commit,
		Rollback
	}
}
