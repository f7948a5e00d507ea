/*
 * Defines the contract a caller uses to drive a database connection. It covers connecting with a
 * driver, isolation level and timeout, and running commands, procedures and RPCs. It also fetches
 * result sets, schema and procedure output values, reads and writes blobs, manages transactions
 * and reads the last error. Every member except GetErrMessage returns a DbReturn and hands its
 * results back through out parameters, mostly object arrays.
 */
using System.Runtime.InteropServices;


namespace Sybase.PowerBuilder.Db
{
    [GuidAttribute("A83C6307-FA9C-4642-BAD1-44F67FC74F8E")]    
    public interface IDbRoutine
    {
        DbReturn Connect(string cnnStr, DbDrivers type, IsoLevel level, int iCmdTimeOut, out Dbms dbms);
        DbReturn GetNeededBlock(uint id, int create);
        DbReturn CursorDisconnect(uint id);
        DbReturn Disconnect();
        DbReturn GetSchemaData(DbSchema type, object[] restrictions, RstStatus flag, out int iCount,out  object[] datas);
        DbReturn FetchResultSet(int[] dataTypes, RstStatus flag, out object[] datas);
        DbReturn FetchNextResultSet(out int iFields, out object[] datas);
        DbReturn FetchSPParmValue(int[] types, out object[] values);
        DbReturn DoTransaction(PbTrans oper);
        /// <summary>
        /// paramsInfo is read in groups of DbVal.TOTAL slots (direction as PBVALUE, type, value),
        /// so two parameters take six elements.
        /// </summary>
        DbReturn RpcExecute(string name, object[] paramsInfo, out object[] values, out int iNumber);
        DbReturn Execute(string strCommand, CmdType type, int iRst, out int iNumber, out object[] datas);        
        DbReturn ExecuteProcedure(string procName, object[] parameters,int iRst ,out  object[] parmInfo, out int iNumber, out object[] datas);
        DbReturn ExecuteWithParms(string strCmd, object[] paramsInfo, CmdType type, out int iNumber, out object[] datas);
        DbReturn GetCaseSensitive(out int iCase);
        DbReturn GetDbUserName(out string name);
        DbReturn GetUniqueKey(string owner, string name, out string keys);
        DbReturn GetObjectText(string syntax, out string text);
        DbReturn GetResultDatas(string syntax,out object[] datas, out int iCount);
        DbReturn IsRowsExist(string syntax, out int iCount);
        DbReturn GetSingleData(string cmd,out object data);
        DbReturn CloseReader();
        DbReturn ReadBlob(string sCommand, out object blob);
        DbReturn WriteBlob(string sSchema, string sCommand,object blob, out int iAffected);
        DbReturn GetColDefault(string strCmd,out object[] datas);
        DbReturn GetConnect(DbDrivers type,int cnnId, int iCmdTimeOut, out Dbms dbms);
        DbReturn SetTransaction(int tranId);
        /// <summary>
        /// Unlike the other members it returns nothing and passes the code, error text and warning
        /// text out.
        /// </summary>
        void GetErrMessage(out int errCode, out string errMsg, out string warningMsg);
    }
}
