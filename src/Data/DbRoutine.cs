/*
 * Wraps one database command block behind a COM-visible class whose methods return a DbReturn
 * status instead of throwing. Connect or GetConnect creates the block, which is an OleDb block and
 * is made only for the ADODotNet driver. The block is kept until Disconnect or a failed connect
 * drops it, and the other methods forward to it. After each forwarded call, GetMessage copies the
 * block's error code, messages and return value into fields; a caught exception instead sets
 * Failed and stores its text. GetErrMessage hands the stored values to the caller, and several
 * fetch and execute methods close the block's reader on failure, some also on a count of zero or
 * less.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
namespace Sybase.PowerBuilder.Db.Data
{
    /// <summary>
    /// With ClassInterfaceType.None, COM generates no class interface, so COM callers reach the
    /// object only through the interfaces it implements; the fixed Guid keeps its class identifier
    /// the same for every build.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("13B236BD-1AA9-4ea2-8ADB-0A12510C8CBE")]
    public class DbRoutine : IDbCommand
    {
        #region Field
        /// <summary>
        /// Holds the open connection, and null means not connected. Connect and GetConnect create
        /// it only while it is null, Disconnect or a failed connect set it back to null, and every
        /// other method uses it as it stands.
        /// </summary>
        private DbBlock m_dbCmdBlk = null;
        /// <summary>
        /// Together with m_errCode and m_warningMsg, GetMessage fills this from the block after
        /// each forwarded call, a caught exception overwrites it, and GetErrMessage reads it back.
        /// </summary>
        private string m_errMsg;
        private string m_warningMsg;
        private int m_errCode;
        /// <summary>
        /// Status of the latest call. Each public method returns it, and the finally blocks read it
        /// to decide whether to discard outputs and close the reader.
        /// </summary>
        private DbReturn m_return;
        #endregion
        #region Method
        public DbReturn Connect(String cnnStr,DbDrivers type,IsoLevel level,int iBlobLen,out Dbms dbms)
        {
            dbms = Dbms.Unknown;
            try
            {
                // An existing block is kept as it is: a second Connect returns Succeeded without
                // connecting again, and dbms stays Unknown.
                if( m_dbCmdBlk == null )
                {
                    // Only ADODotNet creates a block. For any other driver m_dbCmdBlk stays null,
                    // the isolation assignment below throws, and the catch returns Failed.
                    if( type == DbDrivers.ADODotNet )
                    {
                        m_dbCmdBlk =
                         new OleDb.OleDbBlock();
                    }
                    if( m_dbCmdBlk != null )
                    {
                        m_dbCmdBlk.Connect(cnnStr,iBlobLen,out dbms);
                    }
                    // The isolation level is applied after the connect and only in this method;
                    // GetConnect does not set it.
                    m_dbCmdBlk.DbIsoLevel = GetSysIsolation(level);
                    // m_return takes the block's own ReturnVal here, so a connect that the block
                    // reports as failed without throwing also drops the block below.
                    GetMessage();
                }
                else
                {
                    m_return = DbReturn.Succeeded;
                }
            }
            catch( Exception  e )
            {
                // e.ToString() holds the exception type, message and stack trace, so this text is
                // longer than the message alone; the other catch blocks store it the same way.
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            // A block whose connect failed is dropped, so that a retry connects.
            if( m_return == DbReturn.Failed )
                m_dbCmdBlk = null;

            return m_return;
        }
//----------------------------------------------------------------
        public DbReturn GetConnect(DbDrivers type,int cnnId,int iBlobLen,out Dbms dbms)
        {
            dbms = Dbms.Unknown;
            try
            {
                // Works like Connect, but the block attaches by connection id rather than by
                // connection string, and the existing-block and drop-on-failure rules are the
                // same.
                if( m_dbCmdBlk == null )
                {
                    // For any other driver the block stays null, GetMessage below throws, and the
                    // call returns Failed.
                    if( type == DbDrivers.ADODotNet )
                    {
                        m_dbCmdBlk =
                        new OleDb.OleDbBlock();
                    }
                    if( m_dbCmdBlk != null )
                    {
                         m_dbCmdBlk.GetConnect(cnnId,iBlobLen,out dbms);
                    }
                    GetMessage();
                }
                else
                {
                    m_return = DbReturn.Succeeded;
                }
            }
            catch( Exception  e )
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            if( m_return == DbReturn.Failed )
                m_dbCmdBlk = null;

            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn SetTransaction(int tranId)
        {
            try
            {
                // The status is set directly rather than through GetMessage, so the error code and
                // messages keep the values from the previous call.
                m_dbCmdBlk.SetTransaction(tranId);     
                m_return = DbReturn.Succeeded;
            }
            catch(Exception e)
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn Disconnect()
        {
            try
            {
                // If no block exists, this throws and Failed is returned. If the block's own
                // Disconnect throws, the line that clears the block is skipped and the block is
                // kept.
                m_dbCmdBlk.Disconnect();
                GetMessage();
                // The block is dropped, so that a later Connect connects again.
                m_dbCmdBlk = null;
            }
            catch( Exception  e )
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }

//--------------------------------------------------------------
        public DbReturn FetchResultSet(int[] dataTypes,int iClose,out  object[] datas)
        {
            datas = null;
            try
            {
                m_dbCmdBlk.FetchResultSet(dataTypes,iClose,out datas);			
                GetMessage();
            }
            catch( Exception  e ) 
            {   
                    m_errMsg = e.ToString(); 
                    m_return = DbReturn.Failed;
            }
            finally
            {
                // The finally block runs after the catch, so m_return here reflects either the
                // block's ReturnVal or the caught exception. In either failure case the rows are
                // discarded and the reader is closed.
                if( m_return == DbReturn.Failed )
                {
                    datas = null;
                    m_dbCmdBlk.CloseReader();
                }				
            }			
            return m_return;		
        }
//--------------------------------------------------------------
        public DbReturn GetAssignedResult(int iResult,out int iFields)
        {   
            iFields = 0;
            // A result number below 2 returns Succeeded at once without touching the block or
            // m_return. For example, iResult 1 gives Succeeded with iFields 0, and GetErrMessage
            // still reports the previous call.
            if ( iResult < 2 )  return DbReturn.Succeeded;
            try
            {
                m_dbCmdBlk.GetAssignedResult(iResult,out iFields);
                GetMessage();
            }
            catch(Exception e)
            {
				    m_errMsg = e.ToString();
				    m_return = DbReturn.Failed;
            }

            finally
            {
                // A result with no fields leaves nothing to read, so the reader is closed on zero
                // fields as well as on failure.
                if ( m_return == DbReturn.Failed || iFields <= 0 )
					{
                    iFields = 0;  
                    m_dbCmdBlk.CloseReader();
					}
            }
            return m_return; 
        }
//--------------------------------------------------------------
		public DbReturn FetchNextResultSet(out int iFields)
		{   
			iFields = 0;
			try
			{
				// Follows the same closing rule as GetAssignedResult but without its lower bound:
				// the reader closes when the call fails or the block reports zero fields.
				m_dbCmdBlk.FetchNextResultSet(out iFields);
				GetMessage();
			}
            catch(Exception e)
            {
					m_errMsg = e.ToString();
					m_return = DbReturn.Failed;
            }

			finally
			{
				if ( m_return == DbReturn.Failed || iFields <= 0 )
				{
					iFields = 0;  
					m_dbCmdBlk.CloseReader();
				}
			}
			return m_return; 
		}
//--------------------------------------------------------------
        public DbReturn FetchSPParmValue(int[] types,out  object[] values)
        {
            // No reader cleanup here; values stays null when the block throws.
            values = null;

            try
            {
                m_dbCmdBlk.FetchSPParmValue(types,out values);
                GetMessage();			
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn GetSchemaData(DbSchema type,object[] restrictions,out int count)
        {
            count = 0;
            try
            {
                // The schema kind is stored on the block before the call, so GetSchemaData works
                // on the kind chosen here; count is the number the block returns.
                m_dbCmdBlk.Schema = type;
                count = m_dbCmdBlk.GetSchemaData(restrictions);
                GetMessage();			
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }		
            return m_return;		
        }
//---------------------------------------------------------
        public DbReturn FetchSchemaResultSet(out object[] datas)
        {
            datas = null;
            try
            {
                m_dbCmdBlk.FetchSchemaResultSet(out datas);
                GetMessage();
            }
            catch( Exception  e ) 
            {   
                    m_errMsg = e.ToString(); 
                    m_return = DbReturn.Failed;
            }
            finally
            {
                // A failed schema fetch only drops datas; unlike FetchResultSet, this method
                // leaves the reader open.
                if( m_return == DbReturn.Failed )
                {
                    datas = null;                    
                }				
            }			
            return m_return;		
        }
//---------------------------------------------------------
        public DbReturn Execute(string strCommand, CmdType type,
            out int iNumber)
        {
            iNumber = 0;
            try
            {
                m_dbCmdBlk.Execute(strCommand,type,out iNumber);
                GetMessage();			
            }
            catch( Exception  e ) 
            {
                    m_errMsg = e.ToString(); 
                    m_return = DbReturn.Failed;
            }
            finally
            {
                // A failure or a count of zero or less closes the reader except for NoQuery and
                // Parse. For example, a Parse call returning 0 leaves the reader alone, while any
                // other type returning 0 closes it.
                if( m_return == DbReturn.Failed || iNumber <= 0 )
                { 
                    switch( type )
                    {
                        case CmdType.NoQuery:
                        case CmdType.Parse:
                        break;
                    default:
                        m_dbCmdBlk.CloseReader();
                        break;
                    }
                   
                }						
            }
            return m_return;
        }
//----------------------------------------------------------------
        public DbReturn ExecuteWithParms(string strCmd,object[] paramsInfo,
            CmdType type, out int iNumber)
        {
            iNumber = 0;
            try
            {
                m_dbCmdBlk.ExecuteWithParms(strCmd,paramsInfo,type,out iNumber);
                GetMessage();			
            }
            catch( Exception  e ) 
            {
                    m_errMsg = e.ToString(); 
                    m_return = DbReturn.Failed;
            }
            finally
            {
                // Only NoQuery is exempt here, so unlike Execute, a Parse command with a zero
                // count does close the reader.
                if( m_return == DbReturn.Failed || iNumber <= 0 )
                { 
                    if( type != CmdType.NoQuery )
                        m_dbCmdBlk.CloseReader();
                }						
            }

            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn RpcExecute(String name,object[] paramsInfo,out object[] values)
        {
           values = null;
           try
            {
                // Output values come straight from the block, and no reader cleanup follows a
                // failure.
                m_dbCmdBlk.RpcExecute(name,paramsInfo,out values);
                GetMessage();			
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }        
//--------------------------------------------------------------
        public DbReturn ExecuteProcedure(string procName,
            object[] parameters,out object[] parmInfo,
            out int fields)
        {
            fields = 0;
            parmInfo = null;
            try
            {
                m_dbCmdBlk.ExecuteProcedure(procName,parameters,
                    out parmInfo,out fields);
                GetMessage();
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            finally
            {
                // On failure the parameter info is dropped. On success with no result fields it is
                // kept, fields becomes 0 and the reader is closed; for example, success with
                // fields 0 returns parmInfo intact.
                if( m_return == DbReturn.Failed || fields <= 0 )
                { 
                    if( m_return == DbReturn.Failed )
                        parmInfo = null;
                    fields = 0;
                    m_dbCmdBlk.CloseReader();
                }						
            }			
            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn DoTransaction(PbTrans oper)
        {
            try
            {
                // The transaction operation is forwarded unchanged, and the status comes from the
                // block.
                m_dbCmdBlk.DoTransaction(oper);
                GetMessage();
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;		
        }
//--------------------------------------------------------------
        public DbReturn GetCaseSensitive(out int iCase)
        {
            // The caller receives 1 when the block throws before returning a value.
            iCase = 1;
            try
            {
                iCase = m_dbCmdBlk.GetCaseSensitive();
                GetMessage();
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn GetDbUserName(out string name)
        {
            name = null;
            try
            {
                // name stays null when the block throws.
                name = m_dbCmdBlk.GetDbUserName();
                GetMessage();
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn GetUniqueKey(string owner,string name,out string keys)
        {
            keys = null;
            try
            {    
                // keys stays null when the block throws.
                keys =  m_dbCmdBlk.GetUniqueKey(owner,name);
                GetMessage();
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn GetObjectText(string syntax,out string text)
        {
            text = null;
            try
            {
                text = m_dbCmdBlk.GetObjectText(syntax);
                GetMessage();
            }
            catch( Exception  e ) 
            {
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }
//--------------------------------------------------------------
        public DbReturn GetResultDatas(string syntax,out object[] datas,
            out int iCount)
        {
            datas = null;
            iCount = 0;
            try
            {
                m_dbCmdBlk.GetResultDatas(syntax,out datas,out iCount);
                GetMessage();
            }
            catch( Exception  e ) 
            {   
                    m_errMsg = e.ToString(); 
                    m_return = DbReturn.Failed;
            }
            finally
            {
                // A failure resets both outputs and closes the reader. A successful call with a
                // zero count leaves the reader as the block left it.
                if( m_return == DbReturn.Failed )
                {
                    datas = null;
                    iCount = 0;
                    m_dbCmdBlk.CloseReader();
                }				
            }			
            return m_return;		
        }
//--------------------------------------------------------------
        public DbReturn ReadBlob(string sCommand,out object blob)
        {
            blob = null;
            try
            {
                m_dbCmdBlk.ReadBlob(sCommand,out blob);
                GetMessage();
            }
            catch( Exception  e ) 
            {   
                    m_errMsg = e.ToString(); 
                    m_return = DbReturn.Failed;
            }
            finally
            {
                // Only the output is cleared on failure; this method does not close the reader.
                if( m_return == DbReturn.Failed )
                {
                    blob = null;
                }				
            }			
            return m_return;		
        }
//--------------------------------------------------------------
        public DbReturn WriteBlob(string sCommand,object blob,out int iAffected)
        {
            iAffected =  0;
            try
            {
                // iAffected keeps 0 unless the block assigns it, and there is no reader cleanup.
                m_dbCmdBlk.WriteBlob(sCommand,blob,out iAffected);
                GetMessage();
            }
            catch( Exception  e ) 
            {   
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }       
            return m_return;		
        }
//--------------------------------------------------------------
        public DbReturn GetBlobColumnType(object[] restrictions,out PBADOTYPE dbType)
        {
            // VARBINARY is what the caller receives when the block throws before assigning dbType.
            dbType =  PBADOTYPE.VARBINARY;
            try
            {
                m_dbCmdBlk.GetBlobColumnType(restrictions,out dbType);
                GetMessage();
            }
            catch( Exception  e ) 
            {   
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }       
            return m_return;		
        }
//--------------------------------------------------------------
		public DbReturn IsRowsExist(string syntax,out int iCount)
		{
            iCount = 0;
            try
            {
                // The count is the block's return value, so it is 0 when the call throws.
                iCount = m_dbCmdBlk.IsRowsExist(syntax);
                GetMessage();
            }
            catch( Exception  e ) 
            {   
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }     
            return m_return; 
		}
//--------------------------------------------------------------
		public DbReturn GetColDefault(string strCmd,out object[] datas)
		{
			datas = null;
			try
			{
				// datas stays null when the block throws, and there is no reader cleanup.
				m_dbCmdBlk.GetColDefault(strCmd,out datas);
				GetMessage();
			}
			catch( Exception  e ) 
			{
				m_errMsg = e.ToString(); 
				m_return = DbReturn.Failed;
			}
			return m_return;
		}
//--------------------------------------------------------------
        public DbReturn CloseReader()
        {
            try
            {
                // Lets callers close the reader themselves; the status and messages come from the
                // block as with any other call.
                m_dbCmdBlk.CloseReader();
                GetMessage(); 
            }
            catch( Exception  e ) 
            {   
                m_errMsg = e.ToString(); 
                m_return = DbReturn.Failed;
            }
            return m_return;
        }
//--------------------------------------------------------------
        public void GetErrMessage(out int errCode,out string errMsg,
            out string warningMsg)
        {
            // Reports the values stored by the latest call. An exception replaces only the message
            // and the status, so errCode and warningMsg still hold what the last call through
            // GetMessage set.
            errCode = m_errCode;
            errMsg = m_errMsg;
            warningMsg = m_warningMsg;
        }
//--------------------------------------------------------------
        private System.Data.IsolationLevel GetSysIsolation(IsoLevel level)
        {
           // ReadUnknown maps to Chaos, the three named levels map to their namesakes, and any
           // other IsoLevel value becomes Unspecified.
           switch( level )
           {
            case IsoLevel.ReadUnknown:
                return IsolationLevel.Chaos;
            case IsoLevel.ReadCommitted:
                return IsolationLevel.ReadCommitted;
            case IsoLevel.ReadUncommitted :
                return IsolationLevel.ReadUncommitted;
            case IsoLevel.Serializable :
                return IsolationLevel.Serializable;
            default:
                return IsolationLevel.Unspecified;
            }
        }
//--------------------------------------------------------------
        private void GetMessage()
        {
            // Must follow each block call because it reads the block's state from that call. It
            // dereferences m_dbCmdBlk, so with no block it throws, and the caller's catch turns
            // that into Failed.
            m_errCode = m_dbCmdBlk.ErrCode;
            m_errMsg = m_dbCmdBlk.ErrMessage;
            m_warningMsg = m_dbCmdBlk.WarningMessage;
            m_return = m_dbCmdBlk.ReturnVal;
        }
        #endregion
    }
}
