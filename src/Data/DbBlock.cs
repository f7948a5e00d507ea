using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Globalization;

namespace Sybase.PowerBuilder.Db.Data
{
	/// <summary>
	/// DbBlock is the base class for different DBMS.
	/// It mainly do normal datebase operation, but has no relevance to
	/// specific DBMS.
	/// To manipulate different database, you should derive a class from it.
	/// </summary>
	internal abstract class DbBlock
	{
		#region Constant

		/// <summary>
		/// LOB buffer size
		/// </summary>
		protected const int mb_CMaxLength = 1024000; // = 1000K
		
		/// <summary>
		/// It is online result set parameter name. 
		/// </summary>
		protected const string mb_cParmName = "@Parm";
		
		#endregion

		#region Instance variable

		/// <summary>
		/// Database Management System
		/// </summary>
		protected Dbms mb_dbms;
		
		/// <summary>
		/// Database driver
		/// </summary>
		protected DbDrivers mb_driver;
		
		/// <summary>
		/// Whether current connection is shared.
		/// </summary>
		protected bool mb_bShared = false;
		
		/// <summary>
		/// PowerBuilder datatype
		/// </summary>
		protected PBADOTYPE[] mb_ADOTypes;
		
		/// <summary>
		/// The connection interface.
		/// </summary>
		protected IDbConnection mb_iCnn;
		
		/// <summary>
		/// The transaction interface wrapper.
		/// </summary>
		protected TWraper mb_iTrans;
		
		/// <summary>
		/// The transaction isolation level.
		/// </summary>
		protected IsolationLevel mb_isoLevel;
		
		/// <summary>
		/// The command time out.
		/// </summary>
		protected int mb_iCmdTimeOut;
		
		/// <summary>
		/// LOB Max length
		/// </summary>
		protected int mb_iMaxLength;
		
		/// <summary>
		/// It used to convert binary data to hex string
		/// </summary>
		private readonly char[] mb_chHex =  {
												'0', '1', '2', '3', '4', '5', '6', '7',
												'8', '9','A', 'B', 'C','D', 'E', 'F'
											};
		/// <summary>
		/// Current block ID value.
		/// </summary>
		private uint mb_id = 0;
		
		/// <summary>
		/// The command interface.
		/// </summary>
		protected IDbCommand mb_iCommand;
		
		/// <summary>
		/// The data reader interface.
		/// </summary>
		protected IDataReader mb_iReader;
		
		/// <summary>
		/// The data record interface.
		/// </summary>
		protected IDataRecord mb_iRecord;
		
		/// <summary>
		/// The data table interface.
		/// </summary>
		protected DataTable mb_schemaTable;
		
		/// <summary>
		/// The schema type.
		/// </summary>
		protected DbSchema mb_schema;
		
		/// <summary>
		/// The array list for fetch result set.
		/// </summary>
		protected ArrayList mb_dataList;
		
		protected int[] mb_types;
		
		/// <summary>
		/// The array for record column length.
		/// </summary>
		protected object[] mb_colLenArray;
		
		/// <summary>
		/// The index of out parameters for stored procedure.
		/// </summary>
		protected object[] mb_spOutParmIndex;

		/// <summary>
		/// The is the primary key index name.
		/// </summary>
		protected string mb_strPKey;
		
		/// <summary>
		/// The warning message from database.
		/// </summary>
		protected string mb_warningMessage;
		
		/// <summary>
		/// The error message from database.
		/// </summary>
		protected string mb_errMessage;
		
		/// <summary>
		/// The error code from database;
		/// </summary>
		protected int mb_errCode;
		
		/// <summary>
		/// The return value.
		/// </summary>
		protected DbReturn mb_return;
		
		#endregion

		#region Interface function

		internal abstract void GetConnect(int cnnId, out Dbms dbms);
		// Function: Connect
		internal abstract void Connect(string cnnStr, IsoLevel level, out Dbms dbms);
		
		// Function: Disconnect
		internal abstract void Disconnect();
		
		/// <summary>
		/// Fetch the contents of a stored procedure via 
		/// RPC (Remote Procedure Call) and return the results.
		/// </summary>
		/// <param name="name">Name of the stored procedure</param>
		/// <param name="paramsInfo">
		/// array containing information on each parameter used by the stored 
		/// procedure: type, value, length, number of decimals, 
		/// and in/out identificator
		/// </param>
		/// <param name="values">
		/// returns the values of the parameters on exit from 
		/// the stored procedure
		/// </param>
		/// <param name="iNumber">The number of rows affected</param>
		internal abstract void RpcExecute(string name, object[] paramsInfo, out object[] values, out int iNumber);
		internal abstract void ExecuteProcedure(string procName, object[] parameters, int iRst, out object[] parmInfo, out int fields, out object[] datas);
		
		/// <summary>
		/// Process the parameters contents from a stored procedure and return the results.
		/// </summary>
		/// <param name="strCmd">SQL syntax.</param>
		/// <param name="paramsInfo">
		/// Array containing information on each parameter used by the stored 
		/// procedure: type, value, length, number of decimals, and in/out identificator
		/// </param>
		/// <param name="type">The command type.</param>
		/// <param name="iNumber">
		/// Return the number of rows affected by the execute command.
		/// </param>
		/// <param name="datas">The result data on exit from the stored procedure.</param>
		internal abstract void ExecuteWithParms(string strCmd, object[] paramsInfo, CmdType type, out int iNumber, out object[] datas);
		
		/// <summary>
		/// After a SELECT ends due to any one of the following events ocurred, 
		/// we need to get the value of all out parameters in stored procedure.
		///  1. The SELECT statement has returned all the rows.
		///  2. You executed the CLOSE statement to close the statement.
		///  3. You executed another EXECUTE command using the same statement name.
		///  4. You committed or rolled back the transaction.
		/// </summary>
		/// <param name="types">
		/// Array containing the datatypes of each column in the 
		/// result set returned by the next fetch.
		/// </param>
		/// <param name="values">
		/// Returns the values of each column in the result set 
		/// returned by the next fetch.
		/// </param>
		internal abstract void FetchSPParmValue(int[] types, out object[] values);
		internal abstract void ReadBlob(string sCommand, out object blob);
		internal abstract void WriteBlob(string sSchema, string sCommand, object blob, out int iAffected);
		#endregion


		#region Constructor

		public DbBlock(int iCmdTimeOut)
		{
			mb_iCmdTimeOut = iCmdTimeOut;
			// The maximum object length starts at mb_CMaxLength, 1024000.
			mb_iMaxLength = mb_CMaxLength;
			mb_iTrans = new TWraper();
			mb_id = 0;
			mb_types = null;
			mb_spOutParmIndex = null;
			mb_colLenArray = null;
			mb_dataList = new ArrayList();
		}
		
		/// <summary>
		/// The new block shares the transaction wrapper and connection of blk, so a transaction set
		/// through one block applies to both; per-command state starts empty.
		/// </summary>
		public DbBlock(uint id,DbBlock blk)
		{
			mb_iTrans = blk.mb_iTrans;
			mb_isoLevel = blk.mb_isoLevel;
			mb_iCnn = blk.mb_iCnn;
			mb_bShared = blk.mb_bShared;
			mb_dbms = blk.mb_dbms;
			mb_driver = blk.mb_driver;
			mb_ADOTypes = blk.mb_ADOTypes;
			mb_iCmdTimeOut = blk.mb_iCmdTimeOut;
			mb_iMaxLength = blk.mb_iMaxLength;
			mb_chHex = blk.mb_chHex;
			mb_id = id;
			mb_types = null;
			mb_spOutParmIndex = null;
			mb_colLenArray = null;
			mb_dataList = new ArrayList();
		}
		#endregion 

		#region Public Function

		internal virtual void SetTransaction(int tranId)
		{
			// Zero clears the shared transaction so later commands run outside one.
			if (tranId == 0)
				mb_iTrans.transaction = null;
			else
			{
				object o = Sharing.GetSharingObject(tranId);
				// A shared object that is not an IDbTransaction is rejected with an exception.
				mb_iTrans.transaction = o as IDbTransaction;
				if (mb_iTrans.transaction == null)
					throw(new Exception("The object is not a transaction object"));
			}
		}

		internal virtual void CloseReader()
		{
			if (mb_iReader != null)
			{
				// Always check IsClosed at first 
				if(!mb_iReader.IsClosed)
					mb_iReader.Close();
				
				mb_iReader = null;
				mb_iRecord = null;
			}
		}
		
		// To Asa, we always return 1
		internal virtual int GetCaseSensitive() 
		{
			return 1;
		}

		internal virtual void DoTransaction(PbTrans oper)
		{
			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			try
			{
				switch(oper)
				{
					case PbTrans.Begin:
						// Unspecified means the provider's own default isolation is used.
						if (mb_isoLevel == System.Data.IsolationLevel.Unspecified)
							mb_iTrans.transaction = mb_iCnn.BeginTransaction();
						else
							mb_iTrans.transaction = mb_iCnn.BeginTransaction(mb_isoLevel);
						break;
					case PbTrans.Commit:
						// Commit or rollback with no open transaction does nothing.
						if (mb_iTrans.transaction != null)
						{
							mb_iTrans.transaction.Commit();
							mb_iTrans.transaction = null;
						}
						break;
					case PbTrans.Rollback:
						if (mb_iTrans.transaction != null)
						{
							mb_iTrans.transaction.Rollback();
							mb_iTrans.transaction = null;
						}
						break;
					default:
						break;
				}
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
		}

		/// <summary>
		/// Get the result data for a SQL syntax.
		/// </summary>
		/// <param name="syntax">The SQL syntax.</param>
		/// <returns> 
		/// out: datas, Contain all the result data for the SQL syntax.
		/// out: iCount, Return the row of datas.
		/// </returns>
		internal virtual void GetResultDatas(string syntax, out object[] datas, out int iCount)
		{
			datas = null;
			iCount = 0;
			IDbCommand command;
			IDataReader reader = null;
			IDataRecord record = null;

			if (syntax == null)
				return;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();
			
			ArrayList listR;
			ArrayList listD = new ArrayList();
			listR = new ArrayList();

			try 
			{
				command = GetCommand(syntax);

				reader = command.ExecuteReader(CommandBehavior.SingleResult);  
				if (reader == null)
					return;

				record = reader as IDataRecord;
				iCount = record.FieldCount;
				while (reader.Read()) 
				{
					// Every string value is trimmed at the end, so trailing padding from
					// fixed-length columns is removed.
					for (int i=0; i<iCount; i++) 
					{
						if (record.IsDBNull(i))
							listR.Add(System.DBNull.Value);
						else if (record[i] is string) 
							listR.Add(((string)record[i]).TrimEnd());
						else
							listR.Add(record[i]);
                    }
					
					listD.Add(listR.ToArray());
					listR.Clear();
                }
                datas = listD.ToArray();
				// iCount first holds the field count for the loop, then is set to the row count
				// returned to the caller.
				iCount = listD.Count;
				listD.Clear();
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}

		}
		
		/// <summary>
		/// Execute  SQL SELECT, INSERT, UPDATE, and DELETE statements and stored procedures.
		/// </summary>
		/// <param name="strCommand">The SQL syntax.</param>
		/// <param name="type">
		/// CmdType.NoQuery Executes an SQL statement that does not 
		/// return any rows such as an INSERT, UPDATE, or DELETE statement.
		/// CmdType.Query Executes the query, and returns multiple resultsets. 
		/// Get the first resultset.
		/// CmdType.SP Executes a stored procedure that does return resultset(s).
		/// CmdType.Single Executes a SELECT statement that is expected to return 
		/// a single result set.
		/// CmdType.Prepare To use the current getpreparevalue function,pre-fetch data, 
		/// ResultSetMetaData.
		/// CmdType.Parse It only prepares the syntax excute, not actually execute.
		/// </param>
		/// <param name="iRst">The PowerBuilder defined iRST.</param>
		/// <returns>
		/// No-use resultset data
		/// out: iNumber -> Return the affected records.
		/// out: datas -> Return all the data, except the first resultset.
		/// </returns>
		internal virtual void Execute(string strCommand, CmdType type, int iRst, out int iNumber, out object[] datas)
		{
			iNumber = 0;
			datas = null;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();
		
			// Both are reset so a failed execute cannot leave stale schema or lengths from an
			// earlier statement for FetchResultSet to use.
			mb_schemaTable = null;
			mb_colLenArray = null;

			try 
			{
				CreateCommand(strCommand);

				if (type == CmdType.NoQuery) 
				{
					iNumber = mb_iCommand.ExecuteNonQuery();
				} 
				else if (type == CmdType.Single) 
				{
					mb_iReader = mb_iCommand.ExecuteReader(CommandBehavior.SingleResult);  
				} 
				else if (type == CmdType.Query || type == CmdType.SP) 
				{
					mb_iReader = mb_iCommand.ExecuteReader();
				} 
				else if (type == CmdType.Prepare) 
				{
					mb_iReader = mb_iCommand.ExecuteReader(CommandBehavior.SchemaOnly);
				} 
				else if (type == CmdType.Parse) 
				{
					mb_iCommand.Prepare();
					mb_iCommand.Cancel();
				}

				bool bLen;
				// With a schema-only reader there is nothing to read, so column lengths are not
				// collected and mb_colLenArray stays null.
				if (type == CmdType.Prepare) 
				{
					bLen = false;
				} 
				else 
				{
					bLen = true;
				}
				
				if (mb_iReader != null) 
					iNumber = ProcessReader(bLen, iRst, out datas);

				// The reader is checked again because ProcessReader can throw before this point,
				// and only then is the close step skipped.
				if (mb_iReader != null) 
				{
					// The reader stays open for later FetchResultSet calls only when it returned
					// fields and was not a schema-only Prepare; otherwise it is closed here so the
					// connection is free for the next command.
					if (type == CmdType.Prepare || iNumber == 0) 
					{
						// It will bring problem if you don't call close when normal
						// TextSize by default is 2147483647 bytes
						if (!mb_iReader.IsClosed) 
							mb_iReader.Close(); 
						
						mb_iReader = null;
						mb_iRecord = null;
					}
				}
            } 
			catch (Exception ee) 
			{
				ProcessError(ee);
            }
        }
		
		internal virtual void FetchResultSet(int[] types, RstStatus flag, out object[] datas)
		{
			datas = null;
			if (mb_iReader == null)
				return;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			mb_dataList.Clear();

			// Set the specified types to this object.
			if (types != null) 
				mb_types = types;
			
			// With no types from this call or an earlier one there is nothing to map the columns
			// to, so no row is read.
			if (mb_types == null) 
				return;

			try 
			{
				if (mb_iReader.Read()) 
				{
					PBADOTYPE type;
					int i;
					for (i = 0; i < mb_types.Length; i++) 
					{
						if (mb_iRecord.IsDBNull(i)) 
						{
							mb_dataList.Add(System.DBNull.Value);
							continue;
						}

						type = (PBADOTYPE)mb_types[i];
                    
						switch (type) 
						{
							case PBADOTYPE.SMALLINT:
							case PBADOTYPE.UNSIGNEDTINYINT:
								mb_dataList.Add(System.Convert.ToInt16(mb_iRecord[i]));
								continue;
							case PBADOTYPE.INT:
								mb_dataList.Add(System.Convert.ToInt32(mb_iRecord[i]));
								continue;
							case PBADOTYPE.BOOL:
								mb_dataList.Add(System.Convert.ToBoolean(mb_iRecord[i]));
								continue;
							case PBADOTYPE.REAL:
								mb_dataList.Add(System.Convert.ToSingle(mb_iRecord[i]));
								continue;
							case PBADOTYPE.DOUBLE:
								mb_dataList.Add(System.Convert.ToDouble(mb_iRecord[i]));
								continue;
							case PBADOTYPE.DECIMAL:
							case PBADOTYPE.MONEY:
								// Decimal and money go out as invariant-culture text, so the
								// separator is always '.' whatever the thread culture, and no
								// precision is lost to a floating type.
								decimal d = System.Convert.ToDecimal(mb_iRecord[i], System.Globalization.CultureInfo.InvariantCulture);
								mb_dataList.Add(d.ToString(NumberFormatInfo.InvariantInfo));
								continue;
							case PBADOTYPE.DBDATE:
							case PBADOTYPE.DBTIME:
							case PBADOTYPE.DBTIMESTAMP:
								DateTime dt;
								string   f;
								// Some providers return a time column as TimeSpan, so it is put on
								// the fixed date 1900-01-01 before formatting; the days part of
								// the TimeSpan is dropped.
								if(mb_iRecord[i] is TimeSpan)
								{
									TimeSpan ts = (TimeSpan)mb_iRecord[i];
									dt = new DateTime(1900, 1, 1, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
								}
								else 
								{
									dt = System.Convert.ToDateTime(mb_iRecord[i]);
								}
								
								// For example, a date of 2024-03-05 09:07:02.5 gives "2024-3-5" as
								// DBDATE, "9:7:2.500000" as DBTIME and "2024-3-5 9:7:2.500000" as
								// DBTIMESTAMP.
								if (type == PBADOTYPE.DBDATE)
									f = "yyyy-M-d";
								else if (type == PBADOTYPE.DBTIME)
									f = "H:m:s.ffffff";
								else
									f = "yyyy-M-d H:m:s.ffffff";
								mb_dataList.Add(dt.ToString(f));
								continue;
							case PBADOTYPE.BIGINT:
								long num = System.Convert.ToInt64(mb_iRecord[i]);
								mb_dataList.Add(num.ToString());
								continue;
							case PBADOTYPE.BINARY:
							case PBADOTYPE.LONGVARBINARY:
								// A column reported larger than mb_iMaxLength is read in one chunk
								// of at most mb_iMaxLength bytes; longer data is cut off. For
								// example, with 1024000 as the limit and 1500000 stored bytes,
								// only the first 1024000 are returned.
								uint uLen = System.Convert.ToUInt32(mb_colLenArray[i]);
								if (uLen > mb_iMaxLength) 
								{
									byte[] maxBinary = new byte[mb_iMaxLength];
									int iBin = (int)mb_iRecord.GetBytes(i, 0, maxBinary, 0, mb_iMaxLength);
									// A read of zero bytes is returned as DBNull rather than as an
									// empty array.
									if (iBin <= 0) 
									{
										mb_dataList.Add(System.DBNull.Value);
										continue;
									} 
									else if(iBin < mb_iMaxLength) 
									{
										byte[] sub= new byte[iBin];
										Array.Copy(maxBinary, sub, iBin);
										mb_dataList.Add(sub);
										continue;
									}
									else 
									{
										mb_dataList.Add(maxBinary);
										continue;
									}
								} 
								else 
								{
									byte[] bBin = (byte[])mb_iRecord[i];
									mb_dataList.Add(bBin);
									continue;
								}
							case PBADOTYPE.SQLTIMESTAMP:
								byte[] data = (byte[])mb_iRecord[i];
								string str = ConvertBytesToString(data);
								mb_dataList.Add(str);
								continue;
							default:
								break;
						}

						// Check the length, if > mb_iMaxLength, we have to use GetChars method get a segment
						// of data.
						uint uiLen = System.Convert.ToUInt32(mb_colLenArray[i]);
						if (uiLen > mb_iMaxLength) 
						{
							char[] maxString = new char[mb_iMaxLength];
							int iChar = (int)mb_iRecord.GetChars(i, 0, maxString, 0, mb_iMaxLength);
							if (iChar > 0) 
							{
								if( iChar < mb_iMaxLength) 
								{
									mb_dataList.Add(new string(maxString, 0, iChar));
								} 
								else 
								{
									mb_dataList.Add(new string(maxString));
								}
							} 
							else 
							{
								mb_dataList.Add(System.DBNull.Value);
							}
						} 
						else 
						{
							mb_dataList.Add(System.Convert.ToString(mb_iRecord[i]));
						}
					}
					datas = mb_dataList.ToArray();
				} 
				else 
				{
					// At the end of the rows the reader is closed only when the caller asks for
					// Close; with Keep it stays open so FetchNextResultSet can move on, but
					// mb_types is cleared either way.
					if (flag == RstStatus.Close) 
					{
						mb_iReader.Close();
						mb_iReader = null;
						mb_iRecord = null;
					}
					mb_types = null;
				}
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
		}

		internal virtual void FetchNextResultSet(out int iFields, out object[] datas)
		{
			datas = null;
			iFields = 0;

			try 
			{
				if (mb_iReader != null && mb_iReader.NextResult()) 
				{
					iFields = ProcessReader(true, 1, out datas);
				}
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
		}

		internal virtual string GetDbUserName()
		{
			string str = null;
			string syntax =null;
			IDataReader iReader = null;
			
			if (mb_dbms == Dbms.Asa) 
			{
				syntax = "select USER";
			} 
			else if (mb_dbms==Dbms.Ase || mb_dbms==Dbms.MsSql) 
			{
				syntax = "select USER_NAME()";
			} 
			else if (mb_dbms == Dbms.Oracle) 
			{
				syntax = "select USERNAME from USER_USERS";
			} 
            else if (mb_dbms == Dbms.Informix) 
            {
				syntax = "select user from informix.systables where tabid = 1";
            }
			else if(mb_dbms == Dbms.Db2) //DB2
			{
				syntax = "select  SCHEMANAME from SYSCAT.SCHEMATA where SCHEMANAME = CURRENT SCHEMA";
			}
			else 
			{
				return str;
			}

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			try 
			{
				IDbCommand command = GetCommand(syntax);
				iReader = command.ExecuteReader(CommandBehavior.SingleResult);  
				if (iReader.Read()) 
				{
					IDataRecord iRecord = iReader as IDataRecord;
					if (!iRecord.IsDBNull(0))
						str = System.Convert.ToString(iRecord[0]);
                }
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
			finally 
			{
				if (iReader != null)
					iReader.Close();
			}

			return str;
		}

		internal virtual string GetObjectText(string syntax)
		{
			string str = null;
			IDbCommand command;
			IDataReader reader = null;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			try 
			{
				command = GetCommand(syntax);
				reader = command.ExecuteReader(CommandBehavior.SingleResult);  
				IDataRecord iRecord = reader as IDataRecord;
				while (reader.Read()) 
				{
					// Rows are joined with no separator, in the order the server returns them; no
					// rows gives null.
					if (!iRecord.IsDBNull(0))
						str += System.Convert.ToString(iRecord[0]);
				}
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}
			return str;
		}
		
		/// <summary>
		///  Get the value from the first column in the first row 
		/// </summary>
		/// <param name="cmd">The SQL syntax.</param>
		/// <returns>The value.</returns>
		internal virtual object GetSingleData(string cmd)
		{
			object data = null;
			bool bSelect = false;
			IDbCommand command;
			IDataReader reader = null;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			try {
				// Only statements starting with "select" are read; anything else is run as a
				// non-query and returns null.
				string tmp = cmd.Trim().ToLower();
				if (tmp.IndexOf("select") == 0) 
				{
					bSelect = true;
				}
				
				command = GetCommand(cmd);
				
				if (!bSelect) 
				{
					command.ExecuteNonQuery();
				} 
				else 
				{
					reader = command.ExecuteReader(CommandBehavior.SingleResult);  
					if (reader != null && reader.Read()) 
					{
						data = reader.GetValue(0);
						// String, decimal and long values are returned as text trimmed at the end;
						// decimal uses the current culture here.
						if (data is string || data is decimal || data is long) 
						{
							string s = System.Convert.ToString(data);
							if (s != null)
								data = s.TrimEnd();
						}
					}
				}
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}

			return data;
		}
		
		internal virtual int IsRowsExist(string syntax)
		{
			int rows = 0;
			IDbCommand command;
			IDataReader reader = null;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			try 
			{
				command = GetCommand(syntax);
				reader = command.ExecuteReader(CommandBehavior.SingleResult); 
				if (reader != null && reader.Read()) 
				{
					rows = 1;
				}
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}
			return rows;
		}

		internal virtual void GetColDefault(string strCmd, out object[] datas)
		{
			datas = null;
			int iColLen = 0;
			IDbCommand command;
			IDataReader reader = null;
			IDataRecord record;
			ArrayList colDefault = new ArrayList();

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			try 
			{
				command = GetCommand(strCmd);
		
				reader = command.ExecuteReader(CommandBehavior.SingleResult);  
				if (reader == null)
					return;
				
				record = reader as IDataRecord;
				iColLen = record.FieldCount;
				while (reader.Read()) 
				{
					for (int i=0; i<iColLen; i++) 
					{
						if (record.IsDBNull(i)) 
							colDefault.Add(System.DBNull.Value);
						else
							colDefault.Add(System.Convert.ToString(record[i]));
					}
				}
				
				if (colDefault.Count > 0) 
				{
					datas = colDefault.ToArray();
					colDefault.Clear();
				}

			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}
		}

		internal virtual string GetUniqueKey(string owner, string name)
		{
			object[] obj = null;
			object[] row = null;
			string key = null;
			int rows = 0;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			// Get the primary keys.
			object[] restriction = new object[3];
			restriction[1] = owner;
			restriction[2] = name;
			GetSchemaData(DbSchema.PrimaryKeys, restriction, RstStatus.Keep, out rows, out obj);
			if (obj != null && rows > 0)
			{
				bool bFirst = true;
				for (int i=0; i<rows; i++)
				{
					row = (object[])obj[i];
					if (row != null) 
					{
						if (bFirst) 
						{
							// Column 3 of each sp_pkeys row is taken as the key column name; the
							// names are joined with commas in row order.
							key = (string)row[3];
							bFirst = false;
						} 
						else
							key = key + ',' + (string)row[3];
					}
				}
			}
			else
			{
				// No primary keys, get the unique keys from indexes
				restriction = new object[5];
				restriction[1] = owner;
				restriction[4] = name;
				GetSchemaData(DbSchema.Indexes, restriction, RstStatus.Keep, out rows, out obj);
				if (obj != null) 
				{
					bool bFirst = true;
					uint nonUnique = 0;
					uint seqInIndex = 0;
					for (int i=0; i<rows; i++)
					{
						row = (object[])obj[i];
						if (row != null) 
						{
							// Column 3 is the non-unique flag, column 7 the position in the index
							// and column 8 the column name; a position of 1 starts a new index.
							nonUnique = System.Convert.ToUInt32(row[3]);
							seqInIndex = System.Convert.ToUInt32(row[7]);
							if (nonUnique == 0) 
							{
								// Only the first unique index is collected; a second index start
								// or a non-unique row after it ends the loop.
								if (seqInIndex == 1 && bFirst) 
								{
									bFirst = false;
									key = (string)row[8];
								} 
								else 
								{
									// The next unique index starts, keep only the first one.
									if (seqInIndex == 1 && !bFirst)
										break;
									key = key + ',' + (string)row[8];
								}
							} 
							else if (!bFirst)
								break;
						}
					}
				}
			}

			// GetSchemaData can leave schema state behind, so it is cleared before returning.
			mb_schemaTable = null;
			return key;
		}
		
		internal virtual void GetSchemaData(DbSchema type, object[] restrictions, RstStatus flag, out int iCount, out object[] datas)
		{
			datas = null;
			iCount = 0;
			string syntax;
			IDbCommand command;
			IDataReader reader= null;

			// Clear any pass errors
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			syntax = SqlSchemaCmd(type, ref restrictions);
			try 
			{
				// Get the primary key index name
				if (type == DbSchema.Indexes) 
				{
					SqlGetPKeyName(restrictions);
				}
				
				// The AseClient driver also needs the key index name when primary keys are read.
				if (type == DbSchema.PrimaryKeys && mb_driver == DbDrivers.AseClient) 
				{
					SqlGetPKeyName(restrictions);
				}
				
				command = GetCommand(syntax);
				reader = command.ExecuteReader(); 
				if (reader != null && reader.Read()) 
				{
					iCount = 1;
					// Without Keep the call only reports whether any row exists: iCount is 1 and
					// datas stays null.
					if (flag == RstStatus.Keep)
					{
						FetchSchemaResultSet(reader, out datas);
						if (datas != null)
							iCount = datas.Length;
						else
							iCount = 0;
					}
				}
			} 
			catch (Exception ee) 
			{
				ProcessError(ee);
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}
		}

		protected virtual void FetchSchemaResultSet(IDataReader reader, out object[] datas)
		{
			datas = null;
		}

		#endregion

		#region Internal Function

		internal uint ID
		{
			get { return mb_id; }
		}

		internal int ErrCode 
		{    
			get { return	mb_errCode; }
		}

		internal string ErrMessage 
		{    
			get { return  mb_errMessage; }
		}

		internal string WarningMessage 
		{
			get { return  mb_warningMessage; }
		}

		internal DbReturn ReturnVal 
		{
			get { return mb_return; }
		}

		#endregion

		#region Protected Function

		/// <summary>
		/// Converts the binary to a hex string.
		/// </summary>
		/// <param name="bData">The binary data.</param>
		/// <returns>Hexa decimal string.</returns>
		protected string ConvertBytesToString(byte[] bData)
		{
			string sResult = null;

			if (bData == null)
				return sResult;

			// Two hex digits per byte with a "0x" prefix; for example, bytes 0x1A and 0xFF give
			// "0x1AFF".
			char[] chResult = new char[ 2 * bData.Length ];
			int nPos = 0;

			for (int i = 0; i < bData.Length;i++)
			{
				nPos = i * 2;
				chResult[nPos] = mb_chHex[bData[i]  >> 4];
				chResult[nPos+1] = mb_chHex[bData[i]  & 0x0F];
			}

			sResult = "0x" + new string (chResult);

			return sResult;
		}


		/// <summary>
		///  Create a command using the given CommandText,
		///  properties include Tansaction and CommandTimeout
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		protected void CreateCommand(string cmdText)
		{
			// An open reader is closed first, since a connection can usually serve only one open
			// reader at a time.
			if (mb_iReader != null)
				CloseReader();

			// Create Command property
			mb_iCommand = mb_iCnn.CreateCommand();
			if (cmdText != null)
				mb_iCommand.CommandText = cmdText;
		
			if (mb_iTrans.transaction != null)
				mb_iCommand.Transaction = mb_iTrans.transaction;

			// A timeout of zero or less leaves the provider's default timeout in place.
			if (mb_iCmdTimeOut > 0)
				mb_iCommand.CommandTimeout = mb_iCmdTimeOut;
		}

		/// <summary>
		/// Return a command interface that can be used to access data in database,
		/// properties such as transaction and commandtimeout will be initialized if they
		/// are other than default value.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <returns>The specified command interface.</returns>
		protected IDbCommand GetCommand(string cmdText)
		{
			IDbCommand command = mb_iCnn.CreateCommand();
			if (cmdText != null)
				command.CommandText = cmdText;

			if (mb_iTrans.transaction != null)
				command.Transaction = mb_iTrans.transaction;

			if (mb_iCmdTimeOut > 0)
				command.CommandTimeout = mb_iCmdTimeOut;

			return command;
		}

		protected void GetSPOutParmValue(PBADOTYPE type, object data, ArrayList valueList)
		{
			// Both null and DBNull are returned as DBNull.
			if (data == System.DBNull.Value || data == null) 
			{
				valueList.Add(System.DBNull.Value);
				return;
			}

			switch(type) 
			{
				case PBADOTYPE.DBDATE:
				case PBADOTYPE.DBTIME:
				case PBADOTYPE.DBTIMESTAMP:
					string    f;
					if (type == PBADOTYPE.DBDATE)
						f = "yyyy-M-d";
					else if (type == PBADOTYPE.DBTIME)
						f = "H:m:s.ffffff";
					else
						f = "yyyy-M-d H:m:s.ffffff";

					DateTime dt;
					if(data is TimeSpan)
					{
						TimeSpan ts = (TimeSpan)data;
						dt = new DateTime(1900, 1, 1, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
					}
					else
					{
						dt = System.Convert.ToDateTime(data);
					}
					valueList.Add(dt.ToString(f));
					return;
				case PBADOTYPE.DECIMAL:
					decimal d = System.Convert.ToDecimal(data, System.Globalization.CultureInfo.InvariantCulture);
					valueList.Add(d.ToString(NumberFormatInfo.InvariantInfo));
					return;
				case PBADOTYPE.BIGINT:
					long lBig = System.Convert.ToInt64(data);
					valueList.Add(lBig.ToString());
					return;
				case PBADOTYPE.SMALLINT:
				case PBADOTYPE.TINYINT:
					valueList.Add(System.Convert.ToInt16(data));
					return;
				case PBADOTYPE.INT:
					valueList.Add(System.Convert.ToInt32(data));
					return;
				case PBADOTYPE.BOOL:
					valueList.Add(System.Convert.ToBoolean(data));
					return;
				case PBADOTYPE.REAL:
					valueList.Add(System.Convert.ToSingle(data));
					return;
				case PBADOTYPE.DOUBLE:
					valueList.Add(System.Convert.ToDouble(data));
					return;
				case PBADOTYPE.BINARY:
				case PBADOTYPE.LONGVARBINARY:
					valueList.Add((byte[])data);
					return;
				case PBADOTYPE.SQLTIMESTAMP:
					valueList.Add(ConvertBytesToString((byte[])data));
					return;
				default:
					valueList.Add(System.Convert.ToString(data));
					return;
			}
		}

		/// <summary>
		/// Get the schema table for a command which retrieve blob data.
		/// </summary>
		protected DataRow GetBlobColumnType(IDbCommand command)
		{
			IDataReader reader = null;
			DataRow row;
			
			try
			{
				reader = command.ExecuteReader(CommandBehavior.SchemaOnly);  
				DataTable table = reader.GetSchemaTable();
				if (table == null)
				{
					throw new Exception("Can't find the blob column.");
				}
				
				// Only the first schema row is returned, so the blob column must be the first
				// column of the command.
				row = table.Rows[0];
			}
			catch (Exception e)
			{
				throw e;
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}

			return row;
		}

		protected void ClearErrors()
		{
			mb_errMessage = "";
			mb_warningMessage ="";
			mb_errCode = 0;
			mb_return = DbReturn.Succeeded;
		}

		/// <summary>
		/// Convert the PB isolation level to ADO isolation level.
		/// </summary>
		/// <param name="level">PB isolation level.</param>
		/// <returns>ADO isolation level.</returns>
		protected IsolationLevel GetSysIsolation(IsoLevel level)
		{
			IsolationLevel isoLevel;
			if (level == IsoLevel.Chaos)
				isoLevel = System.Data.IsolationLevel.Chaos;
			else if (level == IsoLevel.ReadCommitted)
				isoLevel = System.Data.IsolationLevel.ReadCommitted;
			else if (level == IsoLevel.ReadUncommitted)
				isoLevel = System.Data.IsolationLevel.ReadUncommitted;
			else if (level == IsoLevel.Serializable)
				isoLevel = System.Data.IsolationLevel.Serializable;
			else 
				isoLevel = System.Data.IsolationLevel.Unspecified;

			return isoLevel;
		}
		
		/// <summary>
		/// Read Large Object data until ends.
		/// </summary>
		/// <param name="blobReader">The ADO.NET data reader.</param>
		/// <returns>Return the blob data.</returns>
		protected object ReadBlob(IDataReader blobReader)
		{
			object    obj = null;
			long      dataLen = 0;
			long      bufOffset = 0;
			int       totalLen = 0;
			char[]    charData=null;
			ArrayList ListBuffer=null;
			byte[]    binaryData=null;

			if (blobReader.Read()) 
			{
				#region Read Blob Data

				IDataRecord record = blobReader as IDataRecord;
				if (record.IsDBNull(0))
				{
					obj = System.DBNull.Value;
				}
				else 
				{
					if (IsBlobBinary(blobReader.GetSchemaTable())) 
					{
						binaryData = new byte[mb_CMaxLength];
						dataLen = record.GetBytes(0,bufOffset,binaryData,0, mb_CMaxLength);
						// A read that fills the whole buffer may not be the end, so the loop keeps
						// reading at the next offset until a read returns fewer bytes.
						while(dataLen == mb_CMaxLength)
						{
							if (ListBuffer == null)
								ListBuffer = new ArrayList();
                    
							ListBuffer.Add(binaryData);
							bufOffset += mb_CMaxLength;
							binaryData = new byte[mb_CMaxLength];
							dataLen = record.GetBytes(0,bufOffset,binaryData,0, mb_CMaxLength);
						}
                    
						if (ListBuffer != null) 
						{
							// For example, 2 full chunks of 1024000 bytes and a last read of 500
							// bytes make 2048500 bytes in total.
							totalLen = ListBuffer.Count * mb_CMaxLength + (int)dataLen;
							byte[] resultBuffer = new byte[totalLen];
							for (int i= 0; i< ListBuffer.Count; i++) 
							{
								Array.Copy((byte[])ListBuffer[i], 0, resultBuffer,i*mb_CMaxLength, mb_CMaxLength);
							}
	                    
							if(dataLen > 0)
								Array.Copy(binaryData, 0L, resultBuffer, ListBuffer.Count*mb_CMaxLength, dataLen);
                    
							obj = resultBuffer;
							ListBuffer.Clear();
						}
						else if (dataLen > 0L && dataLen < mb_CMaxLength)
						{
							byte[] result = new byte[dataLen];
							Array.Copy(binaryData,result, dataLen);
							obj = result;
						}
					} 
					else 
					{
						string resultd = null;
						charData = new char[mb_CMaxLength];
						dataLen = blobReader.GetChars(0,bufOffset,charData,0, mb_CMaxLength);
						while (dataLen == mb_CMaxLength) 
						{
							resultd += new string(charData);
							bufOffset += mb_CMaxLength;
							// The buffer is cleared between reads so a short final read cannot
							// leave characters from the previous chunk.
							Array.Clear(charData, 0, mb_CMaxLength);
							dataLen = record.GetChars(0,bufOffset,charData,0, mb_CMaxLength);
						}

						if (dataLen > 0) 
							resultd += new string(charData, 0, (int)dataLen);

						// Text data is returned as UTF-16 bytes, so callers get a byte array for
						// both binary and text objects.
						if (resultd != null)
							obj = System.Text.Encoding.Unicode.GetBytes(resultd);
					}
				}

				#endregion
			}

			return obj;
		}

		/// <summary>
		/// This method would get result information about all returned result sets.
		/// Include column names, column types, and number of affected rows.
		/// </summary>
		/// <param name="bLen">Indicate whether to get column length.</param>
		/// <param name="iRst">The PowerBuilder parameter value.</param>
		/// <param name="datas">Return all the column data.</param>
		/// <returns> Returns the number of coulumms affected. </returns>
		protected int ProcessReader(bool bLen, int iRst, out object[] datas)
		{
			int iFields = 0;
			datas = null;

			if (mb_iReader != null) 
			{
				// iRst is 1-based, so advancing from result set 1 to result set iRst takes iRst-1
				// NextResult calls; a command with fewer result sets throws, and ProcessError in
				// the caller records that.
				while(iRst > 1) 
				{
					if(mb_iReader.NextResult()) 
					{
						iRst --;
					} 
					else
					{
						throw(new Exception("The command has not resultset "+iRst));
					}
				}
				
				// The schema table is cleared again by GetSchemaTableData, so GetFieldsLength must
				// run before it, while the table is still set.
				mb_schemaTable = mb_iReader.GetSchemaTable();
				if (mb_schemaTable != null) 
				{
					mb_schema = DbSchema.ResultSet;
					mb_iRecord = mb_iReader as IDataRecord;
					iFields = mb_iRecord.FieldCount;

					// The schema table can carry one row more than the reader has fields, so the
					// first row is dropped to line schema rows up with field ordinals; the row is
					// removed only when the schema table is longer.
					if(iFields > 0 && iFields < mb_schemaTable.Rows.Count)
						mb_schemaTable.Rows.RemoveAt(0);

					if(bLen)
						GetFieldsLength();

					GetSchemaTableData(out datas);
				}
			}
			
			return iFields;
		}

		/// <summary>
		/// Builds an appropriate SQL string to execute DBMS sp_ stored procedures 
		/// that will return the required DbSchema information to return a DataTable.
		/// This method will build an SQL string for normal tables and stored procedures.
		/// </summary>
		/// <param name="type">Specifies the schema to get.</param>
		/// <param name="restrictions">An array of values that can be restricted for the specified schema.</param>
		/// <returns> The SQL syntax for the schema or null.</returns>
		private string SqlSchemaCmd(DbSchema type, ref object[] restrictions)
		{
			string syntax = null;
			mb_schema = type;
			if (mb_schema == DbSchema.Tables) 
			{
				syntax = "execute sp_tables";
			}
			else if (mb_schema == DbSchema.Columns)  
			{
				syntax = "execute sp_columns";
			} 
			else if (mb_schema == DbSchema.Procedures) 
			{
				syntax = "execute sp_stored_procedures";
			} 
			else if (mb_schema == DbSchema.PrimaryKeys) 
			{
				syntax = "execute sp_pkeys";
			} 
			else if (mb_schema == DbSchema.ProcParms) 
			{
				syntax = "execute sp_sproc_columns";
			}
			else if (mb_schema == DbSchema.Indexes) 
			{
                syntax = "execute sp_statistics";
				// This proc only uses 1st 3 params: {table_name [, table_owner] [, table_qualifier]}
				// remove the 2 not used params - index_name, is_unique
				ArrayList restr = new ArrayList(restrictions);
				restr.RemoveRange(2, 2);                
                restrictions = restr.ToArray();
				restr.Clear();
			}
			else if (mb_schema == DbSchema.ForeignKeys) 
			{
				// This proc use different params order.
				if (restrictions[2] != null) 
				{
					syntax = "execute sp_fkeys '";
					syntax = syntax + QuoteValue(restrictions[2]) + "'";
					if (restrictions[1] != null) 
					{
						syntax = syntax + ", '" + QuoteValue(restrictions[1]) + "'";
					}
				} 
				else if (restrictions[5] != null) 
				{
					syntax = "execute sp_fkeys null, null, null, '";
					syntax = syntax + QuoteValue(restrictions[5]) + "'";
					if (restrictions[4] != null) 
					{
						syntax = syntax + ", '" + QuoteValue(restrictions[4]) + "'";
					}
				}
				
				// sp_fkeys arguments are already in the syntax, so restrictions is nulled to keep
				// the shared code below from appending them again.
				restrictions = null;
			}
			
			// Schema procedures take the object name first and the owner second, which is the
			// reverse of the restriction order.
			if (restrictions != null && restrictions[2] != null) 
			{
				syntax = syntax + " '" + QuoteValue(restrictions[2]) + "'";
				if (restrictions[1] != null) 
				{
					syntax = syntax + ", '" + QuoteValue(restrictions[1]) + "'";
				}
			}
			
			return syntax;
		}

		/// <summary>
		/// Escapes a value for use inside a quoted SQL string literal.
		/// </summary>
		private static string QuoteValue(object value)
		{
			// Doubling single quotes keeps a value inside its quoted literal; a null value gives
			// null, which is appended as empty text.
			string text = System.Convert.ToString(value);
			return text == null ? null : text.Replace("'", "''");
		}

		/// <summary>
		/// Gets the actual primary key index name according to object owner and name
		/// </summary>
		private void SqlGetPKeyName(object[] restrictions)
		{
			IDataReader reader = null;

			mb_strPKey = null;
			if (restrictions == null || restrictions[2] == null) 
				return;
			
			string object_name;
			if (restrictions[1] != null) 
				object_name = restrictions[1] + "." + restrictions[2];
			else
				object_name = (string)restrictions[2];
			
			string syntax = "select name from dbo.sysindexes where id=object_id('"+QuoteValue(object_name);
			// Only indexes with status bit 2048 are taken, and indid > 0 leaves out the table's
			// own row; the first such name found is kept.
			syntax = syntax + "') and indid > 0 and (status & 2048) = 2048";

			try 
			{
				IDbCommand command = GetCommand(syntax);
				reader = command.ExecuteReader();
				if (reader != null) 
				{
					IDataRecord record = reader as IDataRecord;
					if (reader.Read() && !record.IsDBNull(0)) 
					{
						mb_strPKey = record.GetString(0);
					}
				}
			} 
			catch (Exception ee) 
			{
				throw ee;
			}
			finally 
			{
				if (reader != null)
					reader.Close();
			}
		}

		/// <summary>
		/// Acquire the column names, column types and number of affected rows.
		/// </summary>
		/// <returns> out: allDatas -> Return all the column data. </returns>
		protected void GetSchemaTableData(out object[] allDatas)
		{
			object[] aDatas = null;
			allDatas = null;
			if (mb_schemaTable == null)
				return;

			ArrayList listDatas = new ArrayList();
			for (int i=0; i<mb_schemaTable.Rows.Count; i++) 
			{
				DataRow row = mb_schemaTable.Rows[i];
				aDatas = row.ItemArray;
				AdjustSchemaData(ref aDatas);
				listDatas.Add(aDatas);
			}
			
			allDatas = listDatas.ToArray();
			mb_schemaTable = null;
			listDatas.Clear();
		}

		protected abstract void DbTypeToPBADOType(ref object data);
		protected abstract bool IsBlobBinary(DataTable schemaTbl);
		protected abstract void ProcessError(Exception ee);
		protected abstract void AdjustSchemaData(ref object[] datas);

		#endregion

		#region Private Function

		/// <summary>
		/// Get the length per Column in the result set.
		/// </summary>
		private void GetFieldsLength()
		{
			ArrayList colLenList = new ArrayList();
			foreach (DataRow row in mb_schemaTable.Rows) 
			{
				// Column 2 of each schema row is taken as the column size; FetchResultSet indexes
				// mb_colLenArray by field ordinal, which holds only while the schema rows match
				// the fields one to one.
				colLenList.Add(row[2]);
			}
			mb_colLenArray = colLenList.ToArray();
		}
		
		#endregion
		
	}
}
