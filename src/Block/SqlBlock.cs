/*
 * Adapts a SqlClient connection to the DbBlock contract: it opens or adopts a connection, runs
 * stored procedures, RPCs, parameterized commands and blob reads and writes, and turns server
 * messages and SqlExceptions into the block's status fields. Type tables built by InitialTypeMap
 * translate between SqlDbType, PBADOTYPE codes, type names and ODBC type codes, and blocks made by
 * the second constructor share them by reference. A stored procedure call first lists the declared
 * parameters through GetSPParmInfo, binds caller values with SetParmValue, and executes. Output
 * values come back later through FetchSPParmValue, or directly from RpcExecute. SqlExceptions are
 * recorded in mb_errMessage, mb_errCode and mb_return, while other exceptions, including the
 * argument checks here, propagate.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Sybase.PowerBuilder.Db.Data;

namespace Sybase.PowerBuilder.Db.Block
{
	/// <summary>
	/// Holds one SqlClient connection in mb_iCnn, the command and reader fields inherited from
	/// DbBlock, and this block's InfoMessage handler; Connect, GetConnect or the copying
	/// constructor must attach a connection before commands run.
	/// </summary>
	internal class SqlBlock : DbBlock
	{
		 /// <summary>
		 /// Number of core entries at the front of each type table; lookups by SqlDbType, PBADOTYPE
		 /// or ODBC code search only indices 0 to 23, so the trailing alias entries never win those
		 /// searches.
		 /// </summary>
		 const int m_CTypes = 24;
		 /// <summary>
		 /// Total table length: the 24 core entries plus 8 alias entries (sysname, the identity
		 /// variants and numeric) filled at indices 24 to 31.
		 /// </summary>
		 const int m_TypeAll = 32;

		// native database and PB type mapping tables
		private SqlDbType[] m_dbTypes;
		/// <summary>
		/// Type names parallel to m_dbTypes; name searches scan all 32 entries, so aliases such as
		/// "int identity" resolve through this table.
		/// </summary>
		private string[] m_typeName;
		/// <summary>
		/// ODBC codes for the 24 core entries; several codes repeat (3 for decimal, money and
		/// smallmoney), which GetTypeNameFromODBCType resolves by precision. Alias slots keep the
		/// default 0 and lie outside the searched range.
		/// </summary>
		private short[] m_ODBCTypes;

		// for text/image which need to new new connection to read it in ExecuteReader mode.
		private string m_connStr = null;

		// for events
		private event SqlInfoMessageEventHandler m_InfoMessage;

		/// <summary>
		/// Builds fresh type tables; the connection and InfoMessage handler are attached later by
		/// Connect or GetConnect.
		/// </summary>
		public SqlBlock(int iCmdTimeOut) : base(iCmdTimeOut)
		{
			mb_driver = DbDrivers.SqlClient;
			InitialTypeMap();
		}

		/// <summary>
		/// Shares blk's type tables by reference instead of rebuilding them and registers this
		/// block's own InfoMessage handler on the connection the base constructor leaves in
		/// mb_iCnn, so server messages update this block's status as well. Throws when blk is not a
		/// SqlBlock.
		/// </summary>
		public SqlBlock(uint id, DbBlock blk) : base(id, blk )
		{
			SqlBlock sb = blk as SqlBlock;
			if (sb == null)
				throw new Exception("Wrong command block object, expect SqlBlock type");

			m_dbTypes = sb.m_dbTypes;
			m_typeName = sb.m_typeName;
			m_ODBCTypes = sb.m_ODBCTypes;
			m_connStr = sb.m_connStr;
			m_InfoMessage = new SqlInfoMessageEventHandler(OnInfoMessage);
			((SqlConnection)mb_iCnn).InfoMessage += m_InfoMessage;

		}

		#region events handler
		/// <summary>
		/// Records server informational messages as a warning. With no error entries the message
		/// replaces mb_warningMessage and the code is 1; otherwise each entry is appended as "Index
		/// #i Source … Message … Number … State …" and mb_errCode ends as the last entry's number,
		/// so entries numbered 100 then 200 leave 200.
		/// </summary>
		protected void OnInfoMessage(object sender, SqlInfoMessageEventArgs args)
		{
			if (args.Errors.Count == 0)
			{
				mb_warningMessage = args.Message;
				mb_errCode = 1;
			}
			else
			{
				for (int i = 0; i < args.Errors.Count; i++)
				{
					mb_warningMessage += "Index #" + i +
						" Source: " + args.Errors[i].Source +
						" Message: " + args.Errors[i].Message +
						" Number: " + args.Errors[i].Number +
						" State: " + args.Errors[i].State + " ";
					mb_errCode = args.Errors[i].Number;
				}
			}
			mb_return = DbReturn.Warning;
		}
		#endregion

		/// <summary>
		/// The handler is hooked before Open, so messages raised while opening reach it. The DBMS
		/// is reported as MsSql even if opening fails; a SqlException is recorded by ProcessError
		/// and the method returns with mb_iCnn set but not open.
		/// </summary>
		internal override void Connect(string cnnStr, IsoLevel level, out Dbms dbms)
		{
			ClearErrors();
			mb_dbms = Dbms.MsSql;
			dbms = Dbms.MsSql;
			try
			{
				mb_iCnn = new SqlConnection();
				m_InfoMessage = new SqlInfoMessageEventHandler(OnInfoMessage);
				((SqlConnection)mb_iCnn).InfoMessage += m_InfoMessage;
				// Kept with the block; ReadBlob opens a second connection, a clone of this one,
				// only when it is set.
				m_connStr = cnnStr;
				mb_iCnn.ConnectionString = cnnStr;
				mb_iCnn.Open();

				// The isolation level is stored only after Open has succeeded.
				mb_isoLevel =  GetSysIsolation(level);
			}
			catch (SqlException e)
			{
				ProcessError(e);
				return;
			}
		}

		/// <summary>
		/// Adopts an object registered under cnnId. A bare connection clears the block's
		/// transaction; a transaction supplies both itself and its Connection; anything else leaves
		/// mb_iCnn null and throws. mb_bShared marks the connection as borrowed, so Disconnect
		/// drops it without closing it.
		/// </summary>
		internal override void  GetConnect( int cnnId, out Dbms dbms)
		{
			ClearErrors();
			mb_dbms = Dbms.MsSql;
			dbms = Dbms.MsSql;
			object iObj = Sharing.GetSharingObject(cnnId);

			mb_iCnn = iObj as IDbConnection;
			if (mb_iCnn != null)
				mb_iTrans.transaction = null;
			else
			{
				mb_iTrans.transaction = iObj as IDbTransaction;
				if (mb_iTrans.transaction != null)
					mb_iCnn = mb_iTrans.transaction.Connection;
				else
				{
					mb_iCnn = null;
					throw new Exception("Wrong object was sent to pbado.");
				}
			}
			m_InfoMessage = new SqlInfoMessageEventHandler(OnInfoMessage);
			((SqlConnection)mb_iCnn).InfoMessage += m_InfoMessage;

			// Keeping the connection string lets ReadBlob use a cloned connection for adopted
			// connections too.
			m_connStr = mb_iCnn.ConnectionString;
			mb_bShared = true;
		}

		/// <summary>
		/// Builds the rows of a catalog query. ResultSet schemas come from GetSchemaTableData;
		/// other kinds copy a fixed number of leading columns per row (from 4 for Tables to 17 for
		/// Columns, 0 for any other kind), keeping DBNull as DBNull. The do-while handles the
		/// current row before calling Read, so the reader must already sit on the first row.
		/// </summary>
		protected override void FetchSchemaResultSet(IDataReader reader, out object[] datas)
		{
			datas = null;
			int iNum = 0;
			if (mb_schema == DbSchema.ResultSet)
			{
				GetSchemaTableData(out datas);
				return;
			}

			ArrayList dataArray = new ArrayList();
			ArrayList recordSet = new ArrayList();
			IDataRecord idata = reader as IDataRecord;
			if (mb_schema == DbSchema.Tables)
				iNum = 4;
			else if (mb_schema == DbSchema.Columns)
				iNum = 17;
			else if (mb_schema == DbSchema.Procedures)
				iNum =	3;
			else if (mb_schema == DbSchema.ProcParms)
				iNum =	9;
			else if (mb_schema == DbSchema.PrimaryKeys)
				iNum = 6;
			else if (mb_schema == DbSchema.Indexes)
				iNum = 10;
			else if (mb_schema == DbSchema.ForeignKeys)
				iNum = 12;

			do
			{
				for (int i = 0; i < iNum ; i++)
				{
					if (idata.IsDBNull(i))
						dataArray.Add(DBNull.Value);
					else 
						dataArray.Add(idata[i]);
				}
				// For Indexes, slot 4 is overwritten with slot 1 and an extra value is appended:
				// true only when slot 5 is non-null and equals mb_strPKey.
				if(mb_schema == DbSchema.Indexes)
				{
					bool bPkey = false;
					object objPkey = dataArray[5];
					dataArray[4] = (string)dataArray[1];
					if((mb_strPKey != null)&&
						objPkey != null && objPkey != DBNull.Value && 
						mb_strPKey.Equals((string)objPkey))
					{
						bPkey = true;
					}
					dataArray.Add(bPkey);
				}
				else if(mb_schema == DbSchema.Columns)
				{
					// For Columns, a type name in slot 5 absent from m_typeName is replaced by a
					// name derived from the ODBC code in slot 4 and the precision in slot 6, or by
					// "varchar" when slot 4 is null; for example code 3 with precision 10 becomes
					// "smallmoney".
					if( Array.IndexOf(m_typeName,(string)dataArray[5])  == -1)
					{
						if (dataArray[4] != null && dataArray[4] != DBNull.Value )
						{
							uint precision = 0;
							if (dataArray[6] != null && dataArray[6] != DBNull.Value )
								precision = Convert.ToUInt32(dataArray[6]);

							dataArray[5] = GetTypeNameFromODBCType( Convert.ToInt16(dataArray[4]), precision);
						}
						else
							dataArray[5] = "varchar";
					}
				}

				recordSet.Add(dataArray.ToArray());
				dataArray.Clear();
			}while (reader.Read());

			datas = recordSet.ToArray();
			recordSet.Clear();
		}

		/// <summary>
		/// Runs a stored procedure. parameters is a flat list of (name, direction, value) triples;
		/// each is matched by case-insensitive name against the declarations from GetSPParmInfo,
		/// bound, and added to the command in caller order. Each return or output triple adds a
		/// (PBADOTYPE code, size) pair to pInfo, returned as parmInfo so the caller can later pass
		/// the types to FetchSPParmValue.
		/// </summary>
		internal override void ExecuteProcedure(string procName, object[] parameters, int iRst, 
			out object[] parmInfo, out int fields, out object[] datas)
		{
			int i = 0;
			ArrayList pInfo = null;
			fields = 0;
			datas = null;
			mb_schemaTable = null;
			mb_colLenArray = null;

			parmInfo = null;
			SqlParameter paramIn = null;
			ArrayList sqlParms = null;
			object objType = null;

			if (mb_return != DbReturn.Succeeded)
				ClearErrors();
			try
			{
				CreateCommand(procName);
				mb_iCommand.CommandType = CommandType.StoredProcedure;
				if (parameters != null)
				{
					// The ";1" suffix is added only to the name used for the catalog lookup; the
					// command text was already created from the name as given.
					if (procName.IndexOf(';') == -1)
						procName += ";1";
					GetSPParmInfo(procName, out sqlParms);
					if (sqlParms == null)
					{
						throw new System.Exception("No parameter found in procedure " + procName);
					}
					pInfo = new ArrayList();

					int catch_errors = 0;
					int iInParmNum = 0;
					string parmName, pbParmName;
					int iInOut;
					object objData;
					// Each pass consumes one triple, so the length of parameters must be a
					// multiple of three.
					while (i < parameters.Length)
					{
						catch_errors = 0;
						iInParmNum = i;
						parmName = Convert.ToString(parameters[i]).ToLower();
						i ++;
						iInOut = Convert.ToInt32(parameters[i]);
						i ++;
						objData = parameters[i];
						i ++;
						if(sqlParms.Count == 0)
						{
							throw new Exception((string)parameters[iInParmNum] + " is not a parameter of procedure " + procName);
						}
						// Each matched declaration is removed from sqlParms, so a name given twice
						// fails on its second use with "is not a parameter".
						for( int j = 0; j < sqlParms.Count; j ++)
						{
							paramIn = (SqlParameter)sqlParms[j];
							objType = paramIn.SqlDbType;
							// A RETURN triple ignores names: it skips declarations until one with
							// ReturnValue direction and binds that one, leaving catch_errors at 2
							// if none exists.
							if (iInOut == (int)PBVALUE.RETURN)	// if the parameter name is @RETURN_VALUE
							{
								catch_errors = 2;
								if ( paramIn.Direction != ParameterDirection.ReturnValue)
									continue;

								catch_errors = 0;
								DbTypeToPBADOType(ref objType);
								pInfo.Add(objType);
								pInfo.Add(paramIn.Size);

								mb_iCommand.Parameters.Add(paramIn);
								sqlParms.RemoveAt(j);
								break;
							}
							// For named triples the return-value declaration is discarded, and j
							// steps back so the entry shifted into this slot is still examined.
							if (paramIn.Direction == ParameterDirection.ReturnValue)
							{
								sqlParms.RemoveAt(j);
								j --;
							}
							else
							{
								catch_errors = 1;
								pbParmName = paramIn.ParameterName.ToLower();
								// if it is same as requested
								if( pbParmName == parmName)
								{
									SetParmValue(paramIn, objData, true);

									if (iInOut == (int)PBVALUE.INPUT)
									{
										paramIn.Direction = ParameterDirection.Input;
									}
									else 
									{
										// An INPUT request downgrades any declaration to Input,
										// but an OUTPUT request on a declaration that is plain
										// Input is rejected.
										if (paramIn.Direction == ParameterDirection.Input)
											throw new Exception(paramIn.ParameterName + " is declared by PB as OUTPUT " +
												"but it is not defined as OUTPUT in the procedure.");

										DbTypeToPBADOType(ref objType);
										pInfo.Add(objType);
										pInfo.Add(paramIn.Size);
									}
									catch_errors = 0;
									mb_iCommand.Parameters.Add(paramIn);
									sqlParms.RemoveAt(j);
									break;
								}
							}
						}
						// catch_errors is 0 only after a match; 1 means no declaration had the
						// name, 2 means a RETURN triple found no return value.
						if (catch_errors != 0)
						{
							if (catch_errors == 2)
							{
								throw new Exception("Procedure " + procName + " has no Return Value.");
							}

							throw new Exception((string)parameters[iInParmNum] + " is not a parameter of procedure " + procName);
						}

					}
				}
				mb_iReader = mb_iCommand.ExecuteReader();
				// Process result set of procedure
				fields = ProcessReader(true, iRst, out datas);

				if((pInfo != null)&&(pInfo.Count > 0))
				{
					parmInfo = pInfo.ToArray();
				}
			}
			catch(SqlException e)
			{
				ProcessError(e);
			}
		}

		/// <summary>
		/// Collects output and return values after ExecuteProcedure. types holds one PBADOTYPE per
		/// non-Input command parameter in the order they were added, matching the pInfo pairs;
		/// outNo advances only on those, so parameters Input, Output, ReturnValue read types[0] and
		/// types[1]. values stays null when there are none.
		/// </summary>
		internal override void FetchSPParmValue(int[] types, out object[] values)
		{
			int outNo = 0;
			values = null;
			SqlParameter parmVal = null;
			ArrayList parmOut = new ArrayList();
			try
			{
				for (int i = 0; i < mb_iCommand.Parameters.Count; i++)
				{
					parmVal = ((SqlCommand)mb_iCommand).Parameters[i];
					if (parmVal.Direction != ParameterDirection.Input)
					{
						GetSPOutParmValue((PBADOTYPE)types[outNo], parmVal.Value, parmOut);
						outNo ++;
					}
				}
				if (parmOut.Count > 0)
				{
					values = parmOut.ToArray();
				}
			}
			catch(SqlException e)
			{
				ProcessError(e);
			}
		}

		/// <summary>
		/// Executes a procedure with ExecuteNonQuery, matching arguments to declarations by
		/// position rather than name. In each group of paramsInfo the first entry is the direction
		/// and the third the value; the middle entry is read only after execution, as the PBADOTYPE
		/// of an output value. iNumber receives the affected row count.
		/// </summary>
		internal override void RpcExecute(string name, object[] paramsInfo, out object[] values, out int iNumber)
		{
			values = null;
			iNumber = 0;
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();
			try
			{
				CreateCommand(name);
				mb_iCommand.CommandType = CommandType.StoredProcedure;

				ArrayList sqlParms = null;
				SqlParameter paramVal;
				object objVal;
				int inOut;
				PBADOTYPE type;
				ArrayList parmOut;
				int i = 0;
				if (paramsInfo != null)		// it is for RPC with parameters
				{
					int iParmNo = 0;
					if (name.IndexOf(';') == -1)
						name += ";1";
					// get current store procedure parameter information 
					GetSPParmInfo(name, out sqlParms);
					if (sqlParms == null)
					{
						throw new System.Exception("No parameter found in procedure  " + name);
					}
					// Each pass consumes one group of three entries.
					while( i < paramsInfo.Length)
					{
						inOut = Convert.ToInt32(paramsInfo[i]);
						i ++;
						i ++;
						objVal = paramsInfo[i];
						i ++;
						// iParmNo walks the declarations; with a declared return value followed by
						// @a and a single INPUT group, slot 0 is the return value, so it is
						// stepped over and the value binds to @a.
						paramVal = (SqlParameter)sqlParms[iParmNo];
						if (inOut == (int)PBVALUE.RETURN)	// it is for RPC return value
						{
							if( paramVal.Direction != ParameterDirection.ReturnValue)
							{
								throw new Exception("Procedure " + name + " has no Return Value.");
							}
							mb_iCommand.Parameters.Add(paramVal);
							iParmNo ++;
						}
						else
						{	// set the parameter is not Return value
							if (paramVal.Direction == ParameterDirection.ReturnValue)
							{
								iParmNo ++;
								paramVal = (SqlParameter)sqlParms[iParmNo];
							}
							if (inOut == (int)PBVALUE.OUTPUT)
							{
								if ( paramVal.Direction != ParameterDirection.InputOutput  && paramVal.Direction != ParameterDirection.Output )
								{
									throw new Exception("Parameter  " + iParmNo + " is declared by PB RPC as OUTPUT but " + 
										"it is not defined as OUTPUT in the procedure.");
								}
							}
							else
							{
								paramVal.Direction = ParameterDirection.Input;
							}

							SetParmValue(paramVal, objVal, true);

							mb_iCommand.Parameters.Add(paramVal);
							iParmNo ++;
						}
					}
				}
				iNumber =  mb_iCommand.ExecuteNonQuery();
				// get output parameters value
				if (paramsInfo != null)
				{
					parmOut = new ArrayList();
					for (int j = 0; j < mb_iCommand.Parameters.Count; j ++)
					{
						paramVal = ((SqlCommand)mb_iCommand).Parameters[j];
						if (paramVal.Direction != ParameterDirection.Input)
						{
							// Command position j selects group j, and its type entry sits one past
							// the group start j * DbVal.TOTAL.
							i = 1 + j * (int)DbVal.TOTAL;
							type = (PBADOTYPE)Convert.ToInt32(paramsInfo[i]);
							GetSPOutParmValue(type, paramVal.Value, parmOut);
						}
					}
					if (parmOut.Count > 0)
					{
						values = parmOut.ToArray();
					}
				}
			}
			catch(SqlException e)
			{
				ProcessError(e);
			}
		}

		/// <summary>
		/// Converts a caller value to the CLR type the parameter's SqlDbType expects. flag is true
		/// for stored procedure parameters, whose size and scale come from the catalog; when false,
		/// size and scale are derived from the value. Null or DBNull becomes DBNull, with Size 1
		/// when flag is false.
		/// </summary>
		private void SetParmValue(SqlParameter spParm, object data, bool flag)
		{
			if (data == null || data == DBNull.Value)
			{
				spParm.Value = DBNull.Value;
				if (flag == false)
					spParm.Size = 1;
				return;
			}
			switch (spParm.SqlDbType)
			{
				case SqlDbType.DateTime:
				case SqlDbType.SmallDateTime:
					// Date values must arrive as strings and are parsed with the invariant
					// culture.
					spParm.Value = System.DateTime.Parse((string)data, System.Globalization.CultureInfo.InvariantCulture);
					break;
				case SqlDbType.Decimal:
				case SqlDbType.Money:
				case SqlDbType.SmallMoney:
					string itemValue = Convert.ToString(data);
					spParm.Value = Decimal.Parse(itemValue,System.Globalization.CultureInfo.InvariantCulture);

					if (flag == false)
					{
						// Scale counts digits after the point: "123.45" has the point at index 3
						// and length 6, so scale is 6 - 3 - 1 = 2; a value without a point keeps
						// the parameter's existing scale.
						int len = itemValue.IndexOf('.');
						if (len != -1)
							spParm.Scale = (byte)(itemValue.Length - len - 1);
					}
					break;
				case SqlDbType.Bit:
					// Any nonzero number becomes true.
					Int16 iBit = Convert.ToInt16(data);
					spParm.Value = iBit != 0;
					break;
				case SqlDbType.TinyInt:
					spParm.Value = Convert.ToByte(data);
					break;
				case SqlDbType.Binary:
				case SqlDbType.Image:
				case SqlDbType.VarBinary:
					// Binary values must already be byte arrays; when flag is false the size is
					// set to 10240000 bytes.
					spParm.Value = (byte[])data;
					if (flag == false)
						spParm.Size = 10240000;
					break;
				case SqlDbType.Int:
					spParm.Value = Convert.ToInt32(data);
					break;
				case SqlDbType.Float:
					spParm.Value = Convert.ToDouble(data);
					break;
				case SqlDbType.Real:
					spParm.Value = Convert.ToSingle(data);
					break;
				case SqlDbType.SmallInt:
					spParm.Value = Convert.ToInt16(data);
					break;
				default:
					spParm.Value = data;
					if (flag == false)
					{
						// Other types pass through unchanged; with flag false the size is the
						// length of the value's string form, at least 1, so "abc" gives 3 and ""
						// gives 1.
						spParm.Size = Convert.ToString(data).Length;
						if (spParm.Size == 0)
							spParm.Size = 1;
					}
					break;
			}
		}

		/// <summary>
		/// Reads one blob through a sequential-access reader and the ReadBlob(SqlDataReader)
		/// overload. When no reader is open, the command runs on the block's connection inside its
		/// current transaction. The reader and any cloned connection are closed in finally, also on
		/// error.
		/// </summary>
		internal override void ReadBlob (string sCommand, out object blob)
		{
			blob = null;
			SqlConnection iCnn = null;
			SqlCommand iCmd = null;
			SqlDataReader iRdr = null;
			if (mb_return != DbReturn.Succeeded)
				ClearErrors();
			try
			{
				// A SqlConnection cannot run a second command while a reader is open on it, so a
				// separate connection is opened, a clone of this one with its login (the connection
				// string of an open connection lacks the password). That connection is outside any
				// current transaction.
				if (mb_iReader != null && mb_iReader.IsClosed == false && m_connStr != null)
				{
					iCnn = (SqlConnection)((ICloneable)mb_iCnn).Clone();
					iCnn.Open();
					iCmd = new SqlCommand(sCommand,iCnn);
				}
				else
				{
					iCmd = new SqlCommand(sCommand, (SqlConnection)mb_iCnn, (SqlTransaction)mb_iTrans.transaction);
				}

                // SequentialAccess lets column data be streamed instead of buffering the whole
                // row.
                iRdr = iCmd.ExecuteReader(CommandBehavior.SequentialAccess);

				if (iRdr !=null)
					blob = ReadBlob(iRdr);
			}
			catch(SqlException e)
			{
				ProcessError(e);
			}
			finally
			{
				if (iRdr != null && iRdr.IsClosed == false)
					iRdr.Close();

				if (iCnn != null && iCnn.State == ConnectionState.Open)
					iCnn.Close();
			}
			return;
		}

		/// <summary>
		/// Writes one blob value. sSchema runs first through GetBlobColumnType to learn the target
		/// column's SqlDbType (field 14) and length (field 2); sCommand then runs with one
		/// parameter named mb_cParmName of that type and size. iAffected stays 0 on failure.
		/// </summary>
		internal override void WriteBlob (string sSchema, string sCommand, object blob, out int iAffected )
		{
			SqlConnection iCnn = null;
			SqlCommand iCmd=null;
			iAffected = 0;

			if (mb_return != DbReturn.Succeeded)
				ClearErrors();
			try
			{
				// Whenever a reader is open, a cloned connection is used; that connection runs
				// outside the block's transaction.
				if (mb_iReader != null && mb_iReader.IsClosed == false)
				{	// Using new connection if there is another command is using same connection.
					iCnn = (SqlConnection)((ICloneable)mb_iCnn).Clone();
					iCnn.Open();
					iCmd = iCnn.CreateCommand();
				}
				else
				{
					iCmd = ((SqlConnection)mb_iCnn).CreateCommand();
					iCmd.Transaction = (SqlTransaction)mb_iTrans.transaction;
				}
				
				iCmd.CommandText = sSchema;

				DataRow field = GetBlobColumnType(iCmd);
				SqlDbType type = (SqlDbType)Convert.ToInt16(field[14]);
				int len = Convert.ToInt32(field[2]);

				iCmd.CommandText = sCommand;
				iCmd.Parameters.Add(mb_cParmName, type);
				iCmd.Parameters[0].Size = len;

				if (blob == null)
				{
					iCmd.Parameters[0].Value = DBNull.Value;
				}
				else
				{
					// Binary columns take the bytes as they are; any other type gets them decoded
					// as UTF-16 little-endian text, so bytes 0x41 0x00 become "A".
					switch(type)
					{
						case SqlDbType.Binary:	
						case SqlDbType.VarBinary:
						case SqlDbType.Image:
							iCmd.Parameters[0].Value = blob;
							break;
						default:
							iCmd.Parameters[0].Value = System.Text.Encoding.Unicode.GetString((byte[])blob);
							break;
					}
				}
				iAffected = iCmd.ExecuteNonQuery();
			}
			catch(SqlException e)
			{
				ProcessError(e);
				return;  
			}
			finally
			{
				if (iCnn != null && iCnn.State == ConnectionState.Open)
				{
					iCnn.Close();
				}
			}
		}

		/// <summary>
		/// Runs a parameterized command. With strCmd set, a new command is prepared and paramsInfo
		/// is read as (PBADOTYPE, value) pairs, each creating a new parameter. With strCmd null,
		/// the existing command's parameters are reused by position, the type entry is skipped and
		/// only values are rebound, letting the same command run again with new values.
		/// </summary>
		internal override void ExecuteWithParms(string strCmd, object[] paramsInfo, CmdType type, out int iNumber, out object[] datas)
		{
			iNumber = 0;
			datas = null;

			if (mb_return != DbReturn.Succeeded)
				ClearErrors();

			SqlParameter param;
			string paramName; 
			SqlDbType sqlType;
			PBADOTYPE pbType;
			object objVal;

			try
			{
				if(strCmd != null)
				{
					CreateCommand(strCmd);
					mb_iCommand.Prepare();
				}
				int pos = 0, i = 0; 
				// The index of paramsInfo is uncertain for the array contains all of the parameters about every 
				// record in the result set.

				while( i < paramsInfo.Length)
				{
					if(strCmd != null)
					{
						// Names are mb_cParmName followed by the 1-based position, so the third
						// pair becomes mb_cParmName plus "3".
						paramName = mb_cParmName + (pos+1);

						pbType = (PBADOTYPE)Convert.ToInt32(paramsInfo[i]);
						i++;

						// Char types are widened to their Unicode forms, so CHAR binds as NChar,
						// VARCHAR as NVarChar and LONGVARCHAR as NText.
						if (pbType == PBADOTYPE.CHAR)
							pbType = PBADOTYPE.NCHAR;
						else if (pbType == PBADOTYPE.VARCHAR)
							pbType = PBADOTYPE.NVARCHAR;
						else if (pbType == PBADOTYPE.LONGVARCHAR)
							pbType = PBADOTYPE.LONGNVARCHAR;
						 
						sqlType = PBADOTypeToSqlDbType(pbType);
						param = ((SqlCommand)mb_iCommand).Parameters.Add(paramName, sqlType);
					}
					else
					{
						param = ((SqlCommand)mb_iCommand).Parameters[pos];
						i++;
					}

					objVal = paramsInfo[i];
					i ++;
					SetParmValue(param, objVal, false);
					pos ++;
				}

				if (type == CmdType.NoQuery)
					iNumber = mb_iCommand.ExecuteNonQuery();
				else // a query: the rows are read through FetchResultSet
				{
					mb_iReader = mb_iCommand.ExecuteReader();
					iNumber = ProcessReader(true, 1, out datas);
				}


			}
			catch(SqlException e)
			{
				ProcessError(e);
			}
		}

		/// <summary>
		/// Decides from the SqlDbType in field 14 of a schema row: row 0 when the table has one
		/// row, otherwise row 1. Binary, VarBinary and Image count as binary, every other type as
		/// text.
		/// </summary>
		protected override bool IsBlobBinary(DataTable schemaTable)
		{
			bool binary = false;
	
			DataRow field;
			if (schemaTable.Rows.Count == 1)
				field = schemaTable.Rows[0];
			else
				field = schemaTable.Rows[1];
	
			SqlDbType type = (SqlDbType)Convert.ToInt16(field[14]);
			switch(type)
			{
				case SqlDbType.Binary:	
				case SqlDbType.VarBinary:
				case SqlDbType.Image:
					binary = true;
					break;
			}
					
			return binary;
		}

		/// <summary>
		/// Closes the open reader and unhooks the InfoMessage handler before releasing the
		/// connection; a shared connection from GetConnect is only dropped, left open for its
		/// owner.
		/// </summary>
		internal override void Disconnect()
		{
			try
			{
				CloseReader();
				((SqlConnection)mb_iCnn).InfoMessage -= m_InfoMessage;
				if (mb_bShared == false)
					mb_iCnn.Close();
				else
					mb_iCnn = null;
			}
			catch(SqlException e)
			{
				ProcessError(e);
				return;
			}
		}

		
		// map between SqlDbType and PBADOTYPE 
		private void InitialTypeMap()
		{
			// Fills the four parallel tables. Searches return the first match, so
			// SqlDbType.Decimal maps to DECIMAL at index 5 and NVarChar to NVARCHAR at index 12,
			// not to the alias rows further down.
			m_dbTypes = new SqlDbType[m_TypeAll];
			mb_ADOTypes = new PBADOTYPE[m_TypeAll];
			m_typeName = new string[m_TypeAll];
			m_ODBCTypes = new short[m_TypeAll];

			m_dbTypes[0] = SqlDbType.BigInt;
			mb_ADOTypes[0] = PBADOTYPE.BIGINT;						
			m_typeName[0] = "bigint";
			m_ODBCTypes[0] = -5;

			m_dbTypes[1] = SqlDbType.Binary;
			mb_ADOTypes[1] = PBADOTYPE.BINARY;
			m_typeName[1] = "binary";
			m_ODBCTypes[1] = -2;

            m_dbTypes[2] = SqlDbType.Bit;
			mb_ADOTypes[2] = PBADOTYPE.BOOL;
			m_typeName[2] = "bit";
			m_ODBCTypes[2] = -7;

            m_dbTypes[3] = SqlDbType.Char;
			mb_ADOTypes[3] = PBADOTYPE.CHAR;
			m_typeName[3] = "char";
			m_ODBCTypes[3] = 1;

            m_dbTypes[4] = SqlDbType.DateTime;
			mb_ADOTypes[4] = PBADOTYPE.DBTIMESTAMP;
			m_typeName[4] = "datetime";
			m_ODBCTypes[4] = 11;

			m_dbTypes[5] = SqlDbType.Decimal;
			mb_ADOTypes[5] = PBADOTYPE.DECIMAL;
			m_typeName[5] = "decimal";
			m_ODBCTypes[5] = 3;

            m_dbTypes[6] = SqlDbType.Float;
			mb_ADOTypes[6] = PBADOTYPE.DOUBLE;
			m_typeName[6] = "float";
			m_ODBCTypes[6] = 6;

            m_dbTypes[7] = SqlDbType.Image;
			mb_ADOTypes[7] = PBADOTYPE.LONGVARBINARY;
			m_typeName[7] = "image";
			m_ODBCTypes[7] = -4;

            m_dbTypes[8] = SqlDbType.Int;
			mb_ADOTypes[8] = PBADOTYPE.INT;
			m_typeName[8] = "int";
			m_ODBCTypes[8] = 4;

            m_dbTypes[9] = SqlDbType.Money;
			mb_ADOTypes[9] = PBADOTYPE.MONEY;
			m_typeName[9] = "money";
			m_ODBCTypes[9] = 3;

            m_dbTypes[10] = SqlDbType.NChar;
			mb_ADOTypes[10] = PBADOTYPE.NCHAR;
			m_typeName[10] = "nchar";
			m_ODBCTypes[10] = -8;

            m_dbTypes[11] = SqlDbType.NText;
			mb_ADOTypes[11] = PBADOTYPE.LONGNVARCHAR;
			m_typeName[11] = "ntext";
			m_ODBCTypes[11] = -10;

            m_dbTypes[12] = SqlDbType.NVarChar;
			mb_ADOTypes[12] = PBADOTYPE.NVARCHAR;
			m_typeName[12] = "nvarchar";
			m_ODBCTypes[12] = -9;

            m_dbTypes[13] = SqlDbType.Real;
			mb_ADOTypes[13] = PBADOTYPE.REAL;
			m_typeName[13] = "real";
			m_ODBCTypes[13] = 7;

            m_dbTypes[14] = SqlDbType.SmallDateTime;
			mb_ADOTypes[14] = PBADOTYPE.SMALLDATETIME;
			m_typeName[14] = "smalldatetime";
			m_ODBCTypes[14] = 11;

            m_dbTypes[15] = SqlDbType.SmallInt;
			mb_ADOTypes[15] = PBADOTYPE.SMALLINT;
			m_typeName[15] = "smallint";
			m_ODBCTypes[15] = 5;

            m_dbTypes[16] = SqlDbType.SmallMoney;
			mb_ADOTypes[16] = PBADOTYPE.SMALLMONEY;
			m_typeName[16] = "smallmoney";
			m_ODBCTypes[16] = 3;

            m_dbTypes[17] = SqlDbType.Text;
			mb_ADOTypes[17] = PBADOTYPE.LONGVARCHAR;
			m_typeName[17] = "text";
			m_ODBCTypes[17] = -1;

            m_dbTypes[18] = SqlDbType.Timestamp;
			mb_ADOTypes[18] = PBADOTYPE.SQLTIMESTAMP;
			m_typeName[18] = "timestamp";
			m_ODBCTypes[18] = -2;

            m_dbTypes[19] = SqlDbType.TinyInt;
			mb_ADOTypes[19] = PBADOTYPE.UNSIGNEDTINYINT;
			m_typeName[19] = "tinyint";
			m_ODBCTypes[19] = -6;

			m_dbTypes[20] = SqlDbType.UniqueIdentifier;
			mb_ADOTypes[20] = PBADOTYPE.GUID;
			m_typeName[20] = "uniqueidentifier";
			m_ODBCTypes[20] = -11;

            m_dbTypes[21] = SqlDbType.VarBinary;
			mb_ADOTypes[21] = PBADOTYPE.VARBINARY;
			m_typeName[21] = "varbinary";
			m_ODBCTypes[21] = -3;

            m_dbTypes[22] = SqlDbType.VarChar;
			mb_ADOTypes[22] = PBADOTYPE.VARCHAR;
			m_typeName[22] = "varchar";
			m_ODBCTypes[22] = 12;

			m_dbTypes[23] = SqlDbType.Variant;
			mb_ADOTypes[23] = PBADOTYPE.VARIANT;
			m_typeName[23] = "sql_variant";
			m_ODBCTypes[23] = -150;


			// Alias rows are reached only by name lookup, since the type and ODBC searches stop at
			// m_CTypes; their ODBC codes stay 0.
			m_dbTypes[m_CTypes] = SqlDbType.NVarChar;
			mb_ADOTypes[m_CTypes] = PBADOTYPE.SYSNAME;
			m_typeName[m_CTypes] = "sysname";

			m_dbTypes[m_CTypes + 1] = SqlDbType.TinyInt;
			mb_ADOTypes[m_CTypes + 1] = PBADOTYPE.UNSIGNEDTINYINTIDENTITY;
			m_typeName[m_CTypes + 1] = "tinyint identity";

            m_dbTypes[m_CTypes + 2] = SqlDbType.BigInt;
			mb_ADOTypes[m_CTypes + 2] = PBADOTYPE.BIGINTIDENTITY;
			m_typeName[m_CTypes + 2] = "bigint identity";

			m_dbTypes[m_CTypes + 3] = SqlDbType.Decimal;
			mb_ADOTypes[m_CTypes + 3] = PBADOTYPE.NUMERICIDENTITY;
			m_typeName[m_CTypes + 3] = "numeric() identity";

			m_dbTypes[m_CTypes + 4] = SqlDbType.Decimal;
			mb_ADOTypes[m_CTypes + 4] = PBADOTYPE.DECIMALIDENTITY;
			m_typeName[m_CTypes + 4] = "decimal() identity";


			m_dbTypes[m_CTypes + 5] = SqlDbType.Int;
			mb_ADOTypes[m_CTypes + 5] = PBADOTYPE.INTIDENTITY;
			m_typeName[m_CTypes + 5] = "int identity";

			m_dbTypes[m_CTypes + 6] = SqlDbType.SmallInt;
			mb_ADOTypes[m_CTypes + 6] = PBADOTYPE.SMALLINTIDENTITY;
			m_typeName[m_CTypes + 6] = "smallint identity";

			m_dbTypes[m_CTypes + 7] = SqlDbType.Decimal;
			mb_ADOTypes[m_CTypes + 7] = PBADOTYPE.NUMERIC;
			m_typeName[m_CTypes + 7] = "numeric";
		}

		// Change the schema's type, unnecessary schema.
		protected override void AdjustSchemaData(ref object[] datas)
		{
			// For ResultSet schemas, converts the type in slot 14 to a PBADOTYPE and keeps only
			// slots 0-4, 13, 14 and 17. Trace: removing 8 from 5 puts old 13-17 at 5-9; removing 2
			// from 7 drops old 15 and 16; truncating at 8 keeps 0-4, 13, 14, 17. The row needs at
			// least 18 values; other schema kinds are left unchanged.
			ArrayList rs = null;
			if (mb_schema == DbSchema.ResultSet)
			{
				DbTypeToPBADOType(ref datas[14]);
				// Remove unnecessary schema to reduce the cost of transfering between 
				// PowerBuilder and Ado.Net provider
				rs = new ArrayList(datas);
				rs.RemoveRange(5, 8);
				rs.RemoveRange(7, 2);
				rs.RemoveRange(8, rs.Count - 8);
				datas = rs.ToArray();
			}

			if (rs != null) rs.Clear();
		}

		// Change the native type to PB ADO type
		protected override void DbTypeToPBADOType(ref object data)
		{
			// Maps a SqlDbType code to its PBADOTYPE using the first 24 entries, falling back to
			// VARCHAR, and stores the result in data as a boxed int.
			SqlDbType sysType = (SqlDbType)Convert.ToUInt16(data);
			PBADOTYPE iResult;

			int pos = Array.IndexOf(m_dbTypes, sysType, 0, m_CTypes );
			if (pos == -1)
				iResult = PBADOTYPE.VARCHAR;
			else 
				iResult = mb_ADOTypes[pos];

			data = (int)iResult;
		}

		/// <summary>
		/// Reverse mapping over the first 24 entries; DBDATE and DBTIME bind as SmallDateTime, and
		/// codes without a core entry, such as INTIDENTITY, fall back to VarChar.
		/// </summary>
		private SqlDbType PBADOTypeToSqlDbType(PBADOTYPE type)
		{
			if (type == PBADOTYPE.DBDATE ||  type == PBADOTYPE.DBTIME)
				type = PBADOTYPE.SMALLDATETIME;
			SqlDbType result;
			int pos = Array.IndexOf(mb_ADOTypes, type, 0, m_CTypes);
			if (pos == -1)
				result = SqlDbType.VarChar;
			else
				result = m_dbTypes[pos];

			return result;
		}
		/// <summary>
		/// Resolves a catalog type name case-insensitively over all 32 names, so "int identity"
		/// yields Int; unknown names yield VarChar.
		/// </summary>
		private SqlDbType TypeNameToSqlType(string name)
		{
			// Maybe could not be null.
			name = name.ToLower();

			SqlDbType result;
			int pos = Array.IndexOf(m_typeName, name);
			if (pos == -1)
				result = SqlDbType.VarChar;
			else
				result = m_dbTypes[pos];

			return result;
		}

		/// <summary>
		/// Codes shared by several rows are split by precision: 3 gives money at 19, smallmoney at
		/// 10, else decimal; -2 gives timestamp at 8, else binary; 11 gives smalldatetime at 16,
		/// else datetime. Other codes take the first core row with that code, or "varchar".
		/// </summary>
		private string GetTypeNameFromODBCType(Int16 ODBCtype, uint precision)
		{
			string mssqlTypeName;
			if (ODBCtype == 3)
			{
				if(precision == 19)
					mssqlTypeName = "money";
				else if(precision == 10)
					mssqlTypeName = "smallmoney";
				else
					mssqlTypeName = "decimal";
			}
			else if (ODBCtype == -2)
			{
				if(precision == 8)
					mssqlTypeName = "timestamp";
				else
					mssqlTypeName = "binary";
			}
			else if (ODBCtype == 11)
			{
				if(precision == 16)
					mssqlTypeName = "smalldatetime";
				else
					mssqlTypeName = "datetime";
			}
			else
			{
				int pos = Array.IndexOf(m_ODBCTypes, ODBCtype, 0, m_CTypes);
				if (pos == -1)
					mssqlTypeName = "varchar";
				else
					mssqlTypeName = m_typeName[pos];
			}

			return mssqlTypeName;
		}

		/// <summary>
		/// Lists declared parameters through sp_sproc_columns on the block's connection and
		/// transaction. The name may have one to three dot-separated parts, so "dbo.p;1" queries
		/// owner "dbo" and name "p;1", while four or more parts throw. Each row gives a
		/// SqlParameter with name (column 3), direction (4), type from the name in column 6 and
		/// size (7); Decimal also takes precision from 7 and scale from 9. No rows yields null,
		/// which callers turn into an exception.
		/// </summary>
		private void GetSPParmInfo(string name,out ArrayList sqlParms)
		{
			string act;
			act = "execute sp_sproc_columns @procedure_name";
			sqlParms = null;
			string procName;
			string procOwner = null;
			string procQualifier = null;
			string[] segments = name.Split('.');
			if (segments.Length == 1)
			{	
				procName = segments[0];
			}
			else if (segments.Length == 2)
			{
				act += ", @procedure_owner";
				procName = segments[1];
				procOwner = segments[0];
			}
			else if (segments.Length == 3)
			{
				act += ", @procedure_owner, @procedure_qualifier";
				procName = segments[2];
				procOwner = segments[1];
				procQualifier = segments[0];
			}
			else
				throw new Exception("wrong procedure name: " + name);

			SqlDataReader rdr = null;

			
			try
			{
				SqlCommand cmd = new SqlCommand(act,(SqlConnection)mb_iCnn, (SqlTransaction)mb_iTrans.transaction);
				cmd.Parameters.AddWithValue("@procedure_name", procName);
				if (procOwner != null)
					cmd.Parameters.AddWithValue("@procedure_owner", procOwner);
				if (procQualifier != null)
					cmd.Parameters.AddWithValue("@procedure_qualifier", procQualifier);

				rdr = cmd.ExecuteReader();
				if (rdr == null )
					return;
				
				sqlParms = new ArrayList();

				SqlParameter parmInfo;
				int iType;
				while(rdr.Read())
				{
					parmInfo =  new SqlParameter();
					if (rdr.IsDBNull(3) == false)
						parmInfo.ParameterName = Convert.ToString(rdr[3]);

					if (rdr.IsDBNull(4) == false)
					{
						iType = Convert.ToInt32(rdr[4]);
						// Only the INOUT, OUTIN and RETURN codes change the direction; every other
						// code is treated as Input.
						if(iType == (int)SPParmType.INOUT || iType == (int)SPParmType.OUTIN)
							parmInfo.Direction = ParameterDirection.InputOutput;
						else if(iType == (int)SPParmType.RETURN)
							parmInfo.Direction = ParameterDirection.ReturnValue;
						else
							parmInfo.Direction = ParameterDirection.Input;
					}

					if (rdr.IsDBNull(6) == false)
					{
						parmInfo.SqlDbType =  TypeNameToSqlType (Convert.ToString(rdr[6]));
					}

					if (rdr.IsDBNull(7) == false)
						parmInfo.Size = Convert.ToInt32(rdr[7]);

					if (parmInfo.SqlDbType == SqlDbType.Decimal)
					{
						if (rdr.IsDBNull(7) == false)
							parmInfo.Precision =  Convert.ToByte(rdr[7]);
						if (rdr.IsDBNull(9) == false)
							parmInfo.Scale = Convert.ToByte(rdr[9]);
					}

					sqlParms.Add(parmInfo);
				}
				if(sqlParms.Count == 0)
					sqlParms = null;
			}
			catch(SqlException e)
			{
				throw e;
			}
			finally
			{
				// The reader is closed here so the connection is free for the procedure command
				// that follows.
				if (rdr != null)
					rdr.Close();
			}
		}

		/// <summary>
		/// Only SqlExceptions become recorded errors; any other exception is rethrown to the
		/// caller.
		/// </summary>
		protected override void ProcessError(Exception ee)
		{
			SqlException e = ee as SqlException;
			if (e != null)
				ProcessError(e);
			else
				throw ee;
		}

		/// <summary>
		/// Formats entries as OnInfoMessage does, but appends to mb_errMessage so repeated failures
		/// accumulate text; with no entries the message is the exception text and the code 999.
		/// mb_return becomes Failed.
		/// </summary>
		private void ProcessError(SqlException e)
		{
			if (e.Errors.Count == 0)
			{
				mb_errMessage = e.Message;
				mb_errCode = 999;
			}
			else
			{
				for (int i = 0; i < e.Errors.Count; i++)
				{
					mb_errMessage += "Index #" + i +
						" Source: " + e.Errors[i].Source +
						" Message: " + e.Errors[i].Message +
						" Number: " + e.Errors[i].Number +
						" State: " + e.Errors[i].State + " ";
					mb_errCode = e.Errors[i].Number;
				}
			}
			mb_return = DbReturn.Failed;
		}
	}
}
