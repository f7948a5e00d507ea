/*
 * Routes database calls from a COM-facing wrapper to a selected command block and turns each
 * outcome into a DbReturn plus stored error text. Connect or GetConnect creates the connection
 * block, GetNeededBlock creates or selects cursor blocks that share it, and every data method then
 * forwards to whichever block is current, so the caller must select the right block before each
 * operation. After a forwarded call, GetMessage copies the block's error code, messages and return
 * value into this object, where GetErrMessage reads them; exceptions are caught and reported as
 * Failed with the exception text. Sharing keeps a static, thread-keyed table for handing one
 * object from a setter to a later reader.
 */
using System;
using System.Data;
using System.Collections;

using Sybase.PowerBuilder.Db.Data;

namespace Sybase.PowerBuilder.Db
{
	/// <summary>
	/// Exposed to COM with no generated class interface, so COM clients reach the class only
	/// through IDbRoutine.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("13B236BD-1AA9-4ea2-8ADB-0A12510C8CBE")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	public class DbRoutine:IDbRoutine
	{
		#region  Global data
		/// <summary>
		/// Block that every forwarded call goes to: the connection block after connecting, or a
		/// cursor block once GetNeededBlock selects one. Null means not connected, which Connect
		/// and GetConnect test.
		/// </summary>
		private DbBlock m_dbCmdBlk = null;
		/// <summary>
		/// Block made by Connect or GetConnect; cursor blocks are built on it, and CursorDisconnect
		/// returns to it.
		/// </summary>
		private DbBlock m_cnnCmdBlk = null;
		/// <summary>
		/// Outcome of the last call, filled by GetMessage or by a catch block and read back through
		/// GetErrMessage. The catch paths set only the message and the return value, so m_errCode
		/// keeps what GetMessage last copied.
		/// </summary>
		private string m_errMsg;
		private string m_warningMsg;
		private int m_errCode;
		/// <summary>
		/// Status that each public method returns; forwarded calls take it from the block's
		/// ReturnVal.
		/// </summary>
		private DbReturn m_return;
		
		/// <summary>
		/// Cursor blocks created by GetNeededBlock and searched by ID; the connection block is
		/// never added here.
		/// </summary>
		private ArrayList m_blkList = new ArrayList();
		#endregion

		#region Connect/Disconnect method
		/// <summary>
		/// Connect database
		/// </summary>
		/// <param name="cnnStr">Connection String</param>
		/// <param name="type">driver: OLEDB or SQLServer.NET</param>
		/// <param name="level">Transaction Isolation Level</param>
		/// <param name="iCmdTimeOut">Database command time out value</param>
		/// <param name="dbms">Dbms type</param>
		/// <returns>DbReturn type</returns>
		/// <remarks>Must invoke this method before other</remarks>
		public DbReturn Connect(String cnnStr,DbDrivers type,IsoLevel level,int iCmdTimeOut,out Dbms dbms)
		{
			dbms = Dbms.Unknown;

			try
			{
				// A call on an already connected object makes no new block and reports Succeeded,
				// leaving dbms as Unknown.
				if(this.m_dbCmdBlk == null)
				{
					// SqlClient gets a SqlBlock; any other driver value gets an OleDbBlock.
					if (type == DbDrivers.SqlClient)
					{
						m_cnnCmdBlk = new Sybase.PowerBuilder.Db.Block.SqlBlock(iCmdTimeOut);
					}
					else
					{
						m_cnnCmdBlk = new Sybase.PowerBuilder.Db.Block.OleDbBlock(iCmdTimeOut);
					}

					this.m_dbCmdBlk = this.m_cnnCmdBlk;
					this.m_dbCmdBlk.Connect(cnnStr,level,out dbms);
					// The result comes from the block's ReturnVal, so a connect that does not
					// throw can still report Failed.
					this.GetMessage();
				}
				else
				{
					this.m_return = DbReturn.Succeeded;
				}
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			// A block whose connect failed is dropped, so that a retry connects.
			if (this.m_return == DbReturn.Failed)
				this.m_dbCmdBlk = null;
			
			return	this.m_return;
		}//end Connect

		/// <summary>
		/// Works like Connect but attaches through cnnId instead of a connection string; no
		/// isolation level is passed.
		/// </summary>
		public DbReturn GetConnect(DbDrivers type,int cnnId,int iCmdTimeOut,out Dbms dbms)
		{
			dbms = Dbms.Unknown;

			try
			{
				if(this.m_dbCmdBlk == null)
				{
					if(type == DbDrivers.SqlClient)
					{
						m_cnnCmdBlk = new Sybase.PowerBuilder.Db.Block.SqlBlock(iCmdTimeOut);
					}
					else
					{
						m_cnnCmdBlk = new Sybase.PowerBuilder.Db.Block.OleDbBlock(iCmdTimeOut);
					}
					
					this.m_dbCmdBlk = this.m_cnnCmdBlk;
					this.m_dbCmdBlk.GetConnect(cnnId,out dbms);
					this.GetMessage();
				}
				else
				{
					this.m_return = DbReturn.Succeeded;
				}
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			// As in Connect, a failed block is dropped so that a retry builds a new one.
			if (this.m_return == DbReturn.Failed)
				this.m_dbCmdBlk = null;
			
			return	this.m_return;
		}//endGetConnect

		/// <summary>
		/// With create set to 1, builds a new cursor block on the connection block, makes it
		/// current and registers it; any other create value selects an existing block. Id 0 stands
		/// for the connection block: it is rejected when creating and selects the connection block
		/// when looking up.
		/// </summary>
		public DbReturn GetNeededBlock(uint id,int create)
		{
			// Preset because the selection paths report only through this field and never call
			// GetMessage.
			this.m_return=DbReturn.Succeeded;

			//Get Needed DB Command block
			try
			{
				if(create == 1)
				{
					if(id == 0)
					{
						// Caught below and reported as Failed with the exception text.
						throw(new Exception("wrong cursor id number."));
					}
			
					// The cursor block uses the same driver class as the connection block.
					if(this.m_cnnCmdBlk is Sybase.PowerBuilder.Db.Block.SqlBlock)
					{
						this.m_dbCmdBlk = new Sybase.PowerBuilder.Db.Block.SqlBlock(id,this.m_cnnCmdBlk);
					}
					else
					{
						this.m_dbCmdBlk = new Sybase.PowerBuilder.Db.Block.OleDbBlock(id,this.m_cnnCmdBlk);
					}

					// Ids are not checked for repeats, so a repeated id adds a second block, and
					// lookups find the earlier one first.
					this.m_blkList.Add(this.m_dbCmdBlk);
				}
				else
				{
					if(id == 0)
					{
						this.m_dbCmdBlk = this.m_cnnCmdBlk;
					}
					else
					{
						bool b = false;
						// Linear search; the first block with a matching ID becomes current.
						for(int i = 0;i < m_blkList.Count; i++)
						{
							if(((Sybase.PowerBuilder.Db.Data.DbBlock)m_blkList[i]).ID == id)
							{
								this.m_dbCmdBlk = (Sybase.PowerBuilder.Db.Data.DbBlock)m_blkList[i];
								b = true;
								break;
							}
						}
						
						// On a miss the current block stays as it was: a request for id 7 with
						// only ids 3 and 5 listed leaves the previous block selected and returns
						// Failed.
						if(!b)
						{
							this.m_errMsg = "Can't find assigned cursor command block"	;
							this.m_return = DbReturn.Failed;
						}
					}
				}
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
		
			return	this.m_return;	
		}//end GetNeededBlock

		//Set Transaction info
		public DbReturn SetTransaction(int tranId)
		{
			try
			{
				// Success is taken as the call not throwing, since GetMessage is not called here.
				this.m_dbCmdBlk.SetTransaction(tranId);
				this.m_return = DbReturn.Succeeded;
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}

			return	this.m_return;
		}

		/// <summary>
		/// Disconnect  database
		/// </summary>
		/// <remarks>will dispose any data block</remarks>
		public DbReturn Disconnect()
		{
			try
			{
				// Disconnects only the current block. If a cursor block is selected, the
				// connection block is not the one disconnected. The block is then dropped, so
				// that a later Connect connects again.
				this.m_dbCmdBlk.Disconnect();
				this.GetMessage();
				this.m_dbCmdBlk = null;
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return=DbReturn.Failed;
			}

			return	this.m_return;
		}//end Disconnect

		/// <summary>
		/// Removes the first listed block with this id without calling its Disconnect, then selects
		/// the connection block again. Returns Succeeded even when no block matched.
		/// </summary>
		public DbReturn CursorDisconnect(uint id)
		{
			for(int i = 0;i < this.m_blkList.Count; i++)
			{
				if(((Sybase.PowerBuilder.Db.Data.DbBlock)m_blkList[i]).ID == id)
				{
					this.m_blkList.RemoveAt(i);
					break;
				}
			}
			
			//back to operate connectting block
			this.m_dbCmdBlk = this.m_cnnCmdBlk;

			return DbReturn.Succeeded;
		}//end CursorDisconnect

		#endregion

		#region Normal db operation method
		/// <summary>
		/// Get slelect result set datas
		/// </summary>
		/// <param name="dataTypes">Fetch data types collections</param>
		/// <param name="flag">SetFirstResultSet status</param>
		/// <param name="datas">Data, first level index means Field index, second level index means record index</param>
		/// <returns>Fetch Return result</returns>
		/// <remarks>Must invoke Execute or ExecuteProcedure method first</remarks>
		public DbReturn FetchResultSet(int[] dataTypes,RstStatus flag,out object[] datas)
		{
			datas = null;
			
			try
			{
				this.m_dbCmdBlk.FetchResultSet(dataTypes,flag,out datas);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			finally
			{
				// On failure the reader is closed and the data dropped, so the caller never gets a
				// partial result set.
				if(this.m_return == DbReturn.Failed)
				{
					datas = null;
					this.m_dbCmdBlk.CloseReader();
				}
			}
			return this.m_return;
		}//end FetchResultSet

		public DbReturn FetchNextResultSet(out int  iFields, out object[] datas)
		{
			iFields = 0;
			datas = null;
			
			try
			{
				this.m_dbCmdBlk.FetchNextResultSet(out iFields,out datas);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			finally
			{
				// A field count of zero or less means no further result set, so the reader is
				// closed as it is on failure. With iFields of 3, the data is kept and the reader
				// stays open for the next call.
				if(this.m_return == DbReturn.Failed || iFields <= 0)
				{
					iFields = 0;
					datas = null;
					this.m_dbCmdBlk.CloseReader();
				}
			}
			return this.m_return;
		}//end FetchNextResultSet

		/// <summary>
		/// Fetch SP out parameters values array
		/// </summary>
		/// <param name="types">meta datas</param>
		/// <param name="values">datum</param>
		/// <remarks>Must invoke execute/ExecProcedure first</remarks>
		public DbReturn FetchSPParmValue(int[] types,out object[] values)
		{	
			values = null;
			try
			{
				// Unlike the fetch methods, this does not close the reader or clear the values on
				// failure.
				this.m_dbCmdBlk.FetchSPParmValue(types,out values);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}

			return	this.m_return;
		}//end FetchSPParmValue

		public DbReturn GetSchemaData(DbSchema type,object[] restrictions,RstStatus flag,out int iCount,out object[] datas)
		{
			iCount = 0;
			datas = null;
			try
			{
				this.m_dbCmdBlk.GetSchemaData(type,restrictions,flag,out iCount,out datas);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			finally
			{
				// Zero rows yields null data even on success; failure clears the count as well.
				if(iCount == 0)
				{
					datas = null;
				}

				if(this.m_return == DbReturn.Failed)
				{
					iCount = 0;
					datas = null;
				}
			}
			
			return this.m_return;
		}//end GetSchemaData

		/// <summary>
		/// Execute T-SQL
		/// </summary>
		/// <param name="strCommand">T-SQL sentence except Procedure and UDF(use ExecuteProcedure instead)</param>
		/// <param name="type">command type,should unlikely be CommandType.StoredProcedure</param>
		/// <param name="iRst">Wether retrieve SELECT result set</param>
		/// <param name="iNumber">Affected records number</param>
		/// <param name="datas">Result sets values</param>
		public DbReturn Execute(String strCommand,CmdType type,int iRst,out int iNumber,out object[] datas)
		{
			iNumber = 0;
			datas = null;
			
			try
			{
				this.m_dbCmdBlk.Execute(strCommand, type, iRst, out iNumber, out datas);

				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			finally
			{
				// Closes the reader when the call failed or affected no rows, except for NoQuery
				// and Parse commands, whose outputs are returned as the block set them. A query
				// with iNumber 0 returns null data and 0; a NoQuery with iNumber 0 keeps the
				// block's datas.
				if(this.m_return == DbReturn.Failed || iNumber <= 0)
				{
					if(type != CmdType.NoQuery && type != CmdType.Parse)
					{
						iNumber = 0;
						datas = null;
						this.m_dbCmdBlk.CloseReader();
					}
				}
			}
			
			return this.m_return;
		}//end Execute

		public DbReturn ExecuteWithParms(String strCmd,object[] paramsInfo,CmdType type,out int iNumber,out object[] datas)
		{
			iNumber = 0;
			datas = null;

			try
			{
				this.m_dbCmdBlk.ExecuteWithParms(strCmd, paramsInfo, type, out iNumber, out datas);

				this.GetMessage();
				
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			finally
			{
				// Same cleanup as Execute, but only NoQuery is exempt here; a Parse command with
				// no rows also closes the reader.
				if(this.m_return == DbReturn.Failed || iNumber <= 0)
				{
					if(type != CmdType.NoQuery)
					{
						iNumber = 0;
						datas = null;
						this.m_dbCmdBlk.CloseReader();
					}
				}
			}
			return this.m_return;
		}//end ExecuteWithParms

		public DbReturn RpcExecute(String name,object[] paramsInfo,out object[] values,out int iNumber)
		{
			values = null;
			iNumber = 0;

			try
			{
				// No reader cleanup follows, on failure or otherwise.
				this.m_dbCmdBlk.RpcExecute(name, paramsInfo,  out values, out iNumber);

				this.GetMessage();

			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			return this.m_return;
		}//end RpcExecute

		/// <summary>
		/// Execute Procedure
		/// </summary>
		/// <param name="procName">Procedure name,or UDF name</param>
		/// <param name="parameters">Procedure in parameters values collections</param>
		/// <param name="iRst">Whether retrieve result set</param>
		/// <param name="parmInfo">Procedure out parameters informations</param>
		/// <param name="iNumber">Procedure affected records number</param>
		/// <param name="datas">Result set datas</param>
		public DbReturn ExecuteProcedure(String procName,object[] parameters,int iRst,out object[] parmInfo, 
			out int iNumber,out object[] datas)
		{
			datas = null;
			iNumber = 0;
			parmInfo = null;
			
			try
			{
				this.m_dbCmdBlk.ExecuteProcedure(procName, parameters, iRst, out parmInfo, out iNumber, out datas);

				this.GetMessage();

			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			finally
			{
				// Failure or zero affected rows closes the reader and clears the count and data.
				// Output parameter info is cleared only on failure, so a procedure that affects no
				// rows still returns its output parameters.
				if(this.m_return == DbReturn.Failed || iNumber <= 0)
				{
					iNumber = 0;
					datas = null;
					this.m_dbCmdBlk.CloseReader();
					if(this.m_return == DbReturn.Failed)
					{
						parmInfo = null;
					}
				}
			}

			return this.m_return;
		}//end ExecuteProcedure

		public DbReturn DoTransaction(PbTrans oper)
		{
			try
			{
				// Applies the operation to the current block, which is a cursor block if one is
				// selected.
				this.m_dbCmdBlk.DoTransaction(oper);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return= DbReturn.Failed;
			}
			return this.m_return;
		}//end DoTransaction

		public DbReturn GetCaseSensitive(out int iCase)
		{
			// Stays 1 when the block call throws.
			iCase = 1;
			try
			{
				iCase = this.m_dbCmdBlk.GetCaseSensitive();
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return= DbReturn.Failed;
			}
			return this.m_return;
		}//end GetCaseSensitive

		public DbReturn GetDbUserName(out String name)
		{
			name = null;
			try
			{
				name = this.m_dbCmdBlk.GetDbUserName();
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return= DbReturn.Failed;
			}
			return this.m_return;
		}//end GetDbUserName

		public DbReturn GetUniqueKey(String owner,String name,out String keys)
		{
			keys = null;
			try
			{
				keys = this.m_dbCmdBlk.GetUniqueKey(owner,name);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return= DbReturn.Failed;
			}
			return this.m_return;
		}//end GetUniqueKey

		public DbReturn GetObjectText(String syntax,out String text)
		{
			text = null;

			try
			{
				text = this.m_dbCmdBlk.GetObjectText(syntax);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return= DbReturn.Failed;
			}
			return this.m_return;
		}//end GetObjectText

		public DbReturn GetSingleData(String cmd,out object data)
		{
			data = null;

			try
			{
				data = this.m_dbCmdBlk.GetSingleData(cmd);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return= DbReturn.Failed;
			}

			return this.m_return;
		}//end GetSingleData

		public DbReturn GetResultDatas(String syntax,out object[] datas,out int iCount)
		{
			datas = null;
			iCount = 0;

			try
			{
				this.m_dbCmdBlk.GetResultDatas(syntax, out datas,out iCount);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return= DbReturn.Failed;
			}
			finally
			{
				// As in GetSchemaData, zero rows gives null data, and failure clears both outputs.
				if(iCount == 0)
				{
					datas = null;
				}

				if(this.m_return == DbReturn.Failed)
				{
					datas = null;
					iCount = 0;
				}
			}
			return this.m_return;
		}//end GetResultDatas

		public DbReturn ReadBlob(string sCommand,out object blob)
		{
			blob = null;

			try
			{
				this.m_dbCmdBlk.ReadBlob(sCommand, out blob);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}
			finally
			{
				// Clears the blob only on failure; a successful read keeps whatever the block
				// returned.
				if(this.m_return == DbReturn.Failed)
				{
					blob = null;
				}
			}

			return this.m_return;
		}//end ReadBlob

		/// <summary>
		/// Write Blob
		/// </summary>
		/// <param name="sSchema">object schema</param>
		/// <param name="sCommand">dbms command</param>
		/// <param name="blob">blob data</param>
		/// <param name="iAffected">affected rows</param>
		public DbReturn WriteBlob(string sSchema,string sCommand,object blob,out int iAffected)
		{
			iAffected =0;
			try
			{
				this.m_dbCmdBlk.WriteBlob(sSchema,sCommand, blob, out iAffected);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}

			return this.m_return;
		}//end WriteBlob
		
		public DbReturn IsRowsExist(string syntax,out int iCount)
		{
			iCount = 0;

			try
			{
				// The count comes straight from the block; it is 0 when the call throws.
				iCount = this.m_dbCmdBlk.IsRowsExist(syntax);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}

			return this.m_return;
		}//end IsRowsExist

		public DbReturn GetColDefault(string strCmd,out object[] datas)
		{
			datas = null;

			try
			{
				this.m_dbCmdBlk.GetColDefault(strCmd, out datas);
				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}

			return this.m_return;
		}//end GetColDefault

		#endregion Normal db operation/GetSchema method
		
		#region Database Error Message Rtrieve
		/// <summary>
		/// CloseReader
		/// </summary>
		public DbReturn CloseReader()
		{
			try
			{
				// Closes the reader of the current block only, not of every cursor block.
				this.m_dbCmdBlk.CloseReader();

				this.GetMessage();
			}
			catch(Exception ex)
			{
				this.m_errMsg = ex.ToString();
				this.m_return = DbReturn.Failed;
			}

			return this.m_return;
		}//endCloseReader

		/// <summary>
		/// Get error messages
		/// </summary>
		public void GetErrMessage(out int errCode,out String errMsg,out string warningMsg)
		{
			// Reads the stored state without clearing it, so repeated reads give the same values
			// until another call overwrites them.
			errCode = this.m_errCode;
			errMsg = this.m_errMsg;
			warningMsg = this.m_warningMsg;
		}//end GetErrMessage
		#endregion

		#region Inner function
		//Get Error and Warning Message
		private void GetMessage()
		{
            // Reads m_dbCmdBlk, so it must run after the block call and before any switch of the
            // current block.
            m_errCode = m_dbCmdBlk.ErrCode;
            m_errMsg = m_dbCmdBlk.ErrMessage;
            m_warningMsg = m_dbCmdBlk.WarningMessage;
			this.m_return = this.m_dbCmdBlk.ReturnVal;
			return;
		}//end GetMessage
		#endregion
	}//end class DbRoutine

	/// <summary>
	/// Hidden from COM, so only .NET callers can use it.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class Sharing
	{
		public Sharing()
		{			
		}

		#region Sharing mechanism
		/// <summary>
		/// Static, so entries are shared by all instances and threads; all access goes through
		/// safeHash, the synchronized wrapper over the same table.
		/// </summary>
		private static Hashtable		sharingHash = new Hashtable();
		private static Hashtable		safeHash = Hashtable.Synchronized(sharingHash);

		public static int SetSharingObject(object obj)
		{
			// Keyed by the calling thread's id, so a thread can have only one pending object;
			// Hashtable.Add throws ArgumentException if an earlier entry for that thread has not
			// yet been taken.
			int	lKey = AppDomain.GetCurrentThreadId();
			safeHash.Add(lKey, obj);
			return	lKey;
		}
        internal static object GetSharingObject(int key)
		{
			// Takes the object out so that it is handed over only once; an unknown key returns
			// null, because the Hashtable indexer returns null for missing keys. The read and the
			// remove are two separate calls on the table.
			object obj = safeHash[key];
			safeHash.Remove(key);
			return	obj;
		}
		#endregion
	}//end class Sharing
}//end namespace
