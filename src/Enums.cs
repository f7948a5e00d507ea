/*
 * Declares the codes that IDbRoutine members take and return: driver choice, call outcome, schema
 * kind, detected DBMS, isolation level, column types, transaction step and result-set handling.
 * Each public enum carries a fixed GuidAttribute for COM interop. Three internal enums give names
 * to the numbers used in stored-procedure parameter handling.
 */
using System;
using Sybase.PowerBuilder;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace Sybase.PowerBuilder.Db
{
    [GuidAttribute("FA61B445-9DB0-4224-82F3-2988F362F53E")]
    public enum DbDrivers
    {
        OleDb,
        Odbc,
        AseClient,
        SqlClient,
        OracleClient
    }
    [GuidAttribute("25B752E4-27D8-484b-8EFE-F03A948D8AE5")]
    public enum DbReturn
    {
        /// <summary>
        /// Failed is pinned to -1, so implicit numbering makes Succeeded 0 and Warning 1.
        /// </summary>
        Failed=-1,
        Succeeded,
        Warning
    }
    [GuidAttribute("BB1AF31F-FE5F-4f86-8D42-1A34371F1610")]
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
    [GuidAttribute("F3308419-A677-422d-9A2F-73DF35EC0D96")]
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
    [GuidAttribute("477673FB-BD2A-45c1-B307-173756600BC2")]
    public enum IsoLevel
    {
        /// <summary>
        /// Unknown is pinned to -1, so Chaos is 0 and Serializable is 4.
        /// </summary>
        Unknown=-1,
        Chaos,
        ReadCommitted,
        ReadUncommitted,
        RepeatableRead,
        Serializable
    }
    [GuidAttribute("DE10E9E9-916D-477c-8694-0981FAE3D3EE")]
    public enum PBADOTYPE 
    {
        /// <summary>
        /// Starting at 1 numbers the run on from here as VARCHAR 1, CHAR 2, and so on up to VARIANT
        /// 30.
        /// </summary>
        VARCHAR=1,
        CHAR,
        NCHAR,
        NVARCHAR,
        BOOL,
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
        /// The identity variants take explicit values above 30, so their order of declaration does
        /// not change their numbers.
        /// </summary>
        UNSIGNEDTINYINTIDENTITY = 119,
        SMALLINTIDENTITY = 116,
        INTIDENTITY=114,
        BIGINTIDENTITY=120,
        DECIMALIDENTITY = 108,
        NUMERICIDENTITY = 110,
        /// <summary>
        /// SMALLMONEY is 200, so the members after it count on: SMALLDATETIME 201, SQLTIMESTAMP
        /// 202, up to ORA_LONGRAW 208.
        /// </summary>
        SMALLMONEY = 200,
        SMALLDATETIME=201,
        SQLTIMESTAMP,
        SYSNAME,
        UNICHAR,
        UNIVARCHAR,
        ORA_BFILE,
        ORA_LONG,
        ORA_LONGRAW,
        /// <summary>
        /// INVALID is -1, which lies outside both numbered runs.
        /// </summary>
        INVALID=-1
    }
    [GuidAttribute("918FFF42-01A2-40db-A51A-ED447A9B038A")]
    public enum PbTrans
    {
        /// <summary>
        /// With no explicit values, Begin is 0, Commit 1 and Rollback 2.
        /// </summary>
        Begin,
        Commit,
        Rollback
    }
    [GuidAttribute("A0791F3A-5103-452e-A059-E4B224DB6D70")]
    public enum RstStatus
    {
        Keep,
        Close
    }
    /// <summary>
    /// Parameter direction codes that the caller passes: 0 input, 1 output, 2 return value.
    /// </summary>
    internal enum PBVALUE
    {
        INPUT,
        OUTPUT,
        RETURN
    }
    /// <summary>
    /// TOTAL is the number of slots in each (direction, type, value) triplet of RpcExecute's
    /// paramsInfo.
    /// </summary>
    internal enum DbVal
    {
        TOTAL = 3
    }
    /// <summary>
    /// Parameter kinds in column 4 (COLUMN_TYPE) of sp_sproc_columns, ODBC's codes: 2 input/output,
    /// 4 output, 5 return value.
    /// </summary>
    internal enum SPParmType
    {
        INOUT = 2,
        OUTIN = 4,
        RETURN = 5
    }
}
