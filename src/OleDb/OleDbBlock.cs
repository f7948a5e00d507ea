/*
 * Wraps one OLE DB connection behind the DbBlock operations: connecting to a new or shared
 * connection, running SQL, stored procedures and RPC-style calls, fetching rows as type-converted
 * arrays, reading schema rowsets, reading and writing blobs, and running transactions. Methods
 * share state through fields: m_cnn and m_trans carry every command, m_command and m_reader hold
 * the current statement, m_schemaTable with m_ordinal is either a schema rowset or the current
 * result's column metadata, and m_colLenArray and m_spOutParmIndex carry sizes and output
 * positions between calls. Most entry points clear old errors when mb_return is nonzero, close any
 * open reader before building a new command, and enlist m_trans. OleDbException is caught and
 * recorded by ProcessError instead of being thrown, while plain Exceptions raised here reach the
 * caller. Connect or GetConnect must run first, and each fetch method needs the matching execute
 * or schema call before it.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Runtime.CompilerServices;
using Sybase.PowerBuilder.Db.Data;

namespace Sybase.PowerBuilder.Db.OleDb {
	/// <summary>
	/// Translates between OleDbType codes and PBADOTYPE codes through two parallel tables. It
	/// converts fetched values into the strings, numbers and byte arrays the caller expects,
	/// capping long binary and text at m_iMaxLength.
	/// </summary>
	internal class OleDbBlock : DbBlock {
		
		/// <summary>
		/// Number of slots in the two parallel type tables. InitialTypeMap fills slots 0 to 29, so
		/// this must change together with that method.
		/// </summary>
		private const	int		m_CTypes = 30;
		
		/// <summary>
		/// Set by GetDBMS from the provider name. It selects the user-name query, whether char
		/// types are widened to their N forms for parameters, and the type-code adjustments made
		/// when Dbms.Oracle is detected.
		/// </summary>
		private Dbms	m_dbms;
		
		/// <summary>
		/// True only after GetConnect succeeds with a supported provider; Disconnect then drops the
		/// reference instead of closing a connection it does not own.
		/// </summary>
		private bool	m_bShared;
		
		/// <summary>
		/// Entry i of m_dbTypes pairs with entry i of m_ADOTypes. Both conversion methods find the
		/// index with Array.IndexOf, so the two arrays must stay in the same order.
		/// </summary>
		private OleDbType[]		m_dbTypes;
		private PBADOTYPE[]		m_ADOTypes;		
		/// <summary>
		/// Either a whole schema rowset from GetSchemaData or GetBlobColumnType, or the column
		/// metadata of the current reader. WriteBlob reads type and size from its row 0, so the
		/// table it holds at that moment matters.
		/// </summary>
		private DataTable		m_schemaTable;
		/// <summary>
		/// Row cursor into m_schemaTable used by FetchSchemaResultSet; reset to 0 whenever the
		/// table is replaced.
		/// </summary>
		private int				m_ordinal;
		
		private OleDbConnection		m_cnn;
		private OleDbCommand		m_command;
		/// <summary>
		/// At most one reader is kept open; each method that starts a new command closes this one
		/// first, because the connection is shared by all commands.
		/// </summary>
		private OleDbDataReader		m_reader;
		private OleDbTransaction	m_trans;
		
		//Information passed back from the .NET Data Provider informing you of U/I or data access engine information and warnings.
		private event OleDbInfoMessageEventHandler	m_InfoMessage;
		/// <summary>
		/// Reused buffer: each fetch clears it, fills it with one row, and copies it out with
		/// ToArray.
		/// </summary>
		private ArrayList			m_dataList;
		/// <summary>
		/// Column type codes from the first FetchResultSet call of a result, kept so later calls
		/// may pass null; cleared when the result runs out of rows.
		/// </summary>
		private int[]				m_types;
		/// <summary>
		/// ColumnSize of each result column, in reader ordinal order, filled by GetFieldsLength;
		/// FetchResultSet compares it with m_iMaxLength to decide whether to read binary or text in
		/// chunks.
		/// </summary>
		private object[]			m_colLenArray;
		/// <summary>
		/// Indexes into m_command.Parameters of the return-value and output parameters matched by
		/// ExecuteProcedure, in the order they were matched; FetchSPParmValue walks them in that
		/// order.
		/// </summary>
		private object[]			m_spOutParmIndex;
		/// <summary>
		/// Cap on bytes or characters returned for binary, long text and output parameter sizes;
		/// taken from the connect call when positive, otherwise from mb_CMaxLength.
		/// </summary>
		private	int					m_iMaxLength;
		
		
		/// <summary>
		/// Only the type tables and the row buffer are built here; m_cnn stays null until Connect
		/// or GetConnect assigns it.
		/// </summary>
		public OleDbBlock() {

			InitialTypeMap();
			m_trans = null;
			m_types = null;
			m_colLenArray = null;
			m_spOutParmIndex = null;
			m_bShared = false;
			m_dataList = new ArrayList();
		}
		
		/// <summary>
		/// Provider informational messages become a warning, not a failure. With no error entries,
		/// args.Message replaces the warning text and the code is 1. With entries, each one is
		/// appended and the code ends as the last entry's NativeError; entries with native codes
		/// 100 and 200 leave mb_errCode at 200.
		/// </summary>
		protected void OnInfoMessage(object sender, OleDbInfoMessageEventArgs args) {

			//it will not report DB Error, but commond execution warning
			if (args.Errors.Count == 0) {
				mb_warningMessage =  args.Message;
				mb_errCode = 1;
			} else {
				for (int i=0; i<args.Errors.Count; i++) {
					mb_warningMessage += "Index #" + i + " Message: " + args.Errors[i].Message + " NativeError: " + args.Errors[i].NativeError + " Source: " + args.Errors[i].Source + " SQLState: " + args.Errors[i].SQLState + " ";
					
					mb_errCode = args.Errors[i].NativeError;
				}
			}
			
			mb_return  = DbReturn.Warning;
		}

		/// <summary>
		/// Opens a new connection from cnnStr and reports which Dbms the provider name maps to. An
		/// unmapped provider closes the connection and throws a plain Exception, which the
		/// OleDbException handler does not catch. Provider errors during Open leave dbms as Unknown
		/// and go to ProcessError.
		/// </summary>
		internal override void Connect(string cnnStr, int iMaxLen, out Dbms	dbms) {
		
			bool flag = false;
			
			ClearErrors();
			
			dbms = Dbms.Unknown;
			
			try {
				m_cnn = new OleDbConnection();
				
				// The handler is attached before Open so that messages raised while opening are
				// recorded. It is kept in a field so Disconnect can remove the same delegate.
				m_InfoMessage = new OleDbInfoMessageEventHandler(OnInfoMessage);
				m_cnn.InfoMessage += m_InfoMessage;
				
				m_cnn.ConnectionString = cnnStr;
				
				m_cnn.Open();
				
				// GetDBMS returns true only for the provider names that need SetMerantKey after a
				// successful open.
				flag = GetDBMS();
				dbms = m_dbms;
				
				if (dbms == Dbms.Error) {
					m_cnn.Close();
					
					throw new Exception("pbado doesn't support provider " + m_cnn.Provider);
				}
				
				// A zero or negative iMaxLen falls back to mb_CMaxLength; for example, 0 gives
				// m_iMaxLength equal to mb_CMaxLength.
				if (iMaxLen > 0) {
					m_iMaxLength = iMaxLen;
				} else{
					m_iMaxLength = mb_CMaxLength;
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
			
			//Sybase ASE Dll for xplat sets the error code incorrectly if the connection string isn't well formed.
			//The merant code is a workaround to set the err code correctly if there is bad login info supplied
			if (flag) {
				this.SetMerantKey();
			}
		}
		
		/// <summary>
		/// Attaches to an object registered with Sharing under cnnId instead of opening a
		/// connection. The connection is expected to be open already, since GetDBMS reads its
		/// Provider straight away. When the registered object is a transaction, its connection is
		/// used and m_trans keeps it, so later commands enlist in it.
		/// </summary>
		internal override void GetConnect(int cnnId, int iMaxLen, out Dbms dbms) {
			
			ClearErrors();
			
			dbms = Dbms.Unknown;
			
			try {
				object	obj = Sharing.GetSharingObject(cnnId);
				
				// Anything that is not a connection is cast to OleDbTransaction; an object of
				// another type makes this cast throw InvalidCastException.
				if (obj is IDbConnection) {
					m_cnn = (OleDbConnection) obj;
					m_trans = null;
				} else {
					m_trans = (OleDbTransaction) obj;
					m_cnn = m_trans.Connection;
				}
				
				m_InfoMessage = new OleDbInfoMessageEventHandler(OnInfoMessage);
				m_cnn.InfoMessage += m_InfoMessage;
				
				GetDBMS();
				dbms = m_dbms;
				
				// m_bShared is set only on success, so Disconnect closes the connection when this
				// block did not accept it.
				if (dbms != Dbms.Error) {
					m_bShared = true;
					
					if (iMaxLen > 0) {
						m_iMaxLength = iMaxLen;
					} else{
						m_iMaxLength = mb_CMaxLength;
					}
				} else {
					throw new Exception("pbado doesn't support provider " + m_cnn.Provider);
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}			
		} //GetConnect
		
		/// <summary>
		/// An id of 0, or an id with nothing registered, detaches the block from any transaction. A
		/// registered object that is not a transaction throws a plain Exception and leaves m_trans
		/// unchanged.
		/// </summary>
		internal override void SetTransaction(int tranId) {
			
			try {
				if (tranId == 0) {
					m_trans = null;
				} else {
					object obj = Sharing.GetSharingObject(tranId);
					if (obj == null) {
						m_trans = null;
					} else if (obj is IDbTransaction) {
						m_trans = (OleDbTransaction) obj;
					} else {
						throw new Exception("The object is not a transaction object");
					}
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		}
		
		/// <summary>
		/// Loads a complete schema rowset chosen by mb_schema, which the caller sets before the
		/// call, and returns its row count. Kinds not listed, such as DbSchema.Types, fall through
		/// to Provider_Types. The rows are then read one at a time with FetchSchemaResultSet.
		/// </summary>
		internal override int GetSchemaData(object[] restrictions) {
			
			int returnValue = 0;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			Guid guidSchema;

			if (mb_schema == DbSchema.Tables) {
				guidSchema = OleDbSchemaGuid.Tables;
			} else if (mb_schema == DbSchema.Literal) {
				guidSchema = OleDbSchemaGuid.DbInfoLiterals;
			} else if (mb_schema == DbSchema.Procedures) {
				guidSchema = OleDbSchemaGuid.Procedures;
			} else if (mb_schema == DbSchema.ProcParms) {
				guidSchema = OleDbSchemaGuid.Procedure_Parameters;
			} else if (mb_schema == DbSchema.Columns) {
				guidSchema = OleDbSchemaGuid.Columns;
			} else if (mb_schema == DbSchema.Indexes) {
				guidSchema = OleDbSchemaGuid.Indexes;
			} else if (mb_schema == DbSchema.PrimaryKeys) {
				guidSchema = OleDbSchemaGuid.Primary_Keys;
			} else if (mb_schema == DbSchema.ForeignKeys) {
				guidSchema = OleDbSchemaGuid.Foreign_Keys;
			} else {
				guidSchema = OleDbSchemaGuid.Provider_Types;
			}
			
			// Cleared first so that a failed load leaves no old table for FetchSchemaResultSet to
			// keep reading.
			m_schemaTable = null;

			try {
				// The schema call runs on the same connection, so an open reader is closed first.
				if ( m_reader != null) {
					this.CloseReader();
				}
				
				m_schemaTable = m_cnn.GetOleDbSchemaTable(guidSchema, restrictions);
				m_ordinal = 0;
				
				if (m_schemaTable != null) {
					// The return stays 0 when the provider fails or gives no table, so the caller
					// sees no rows to fetch.
					returnValue = m_schemaTable.Rows.Count;
				} 
			} catch(OleDbException e) {
				this.ProcessError(e);
			}
			return returnValue;
		}

		/// <summary>
		/// Returns the next schema row, with its values adjusted by AdjustSchemaData, and advances
		/// m_ordinal. Past the last row it drops the table and returns null. With 2 rows, three
		/// calls give row 0, row 1 and then null; later calls return null at once.
		/// </summary>
		internal override void FetchSchemaResultSet(out object[] datas) {
			
			datas = null;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			if (m_schemaTable == null) {
				return;
			}

			try {
				if (m_ordinal < m_schemaTable.Rows.Count) {
					DataRow dr = m_schemaTable.Rows[m_ordinal];
					datas = dr.ItemArray;
					AdjustSchemaData(datas);
					m_ordinal++;

				} else {
					m_schemaTable = null;
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		}
		
		/// <summary>
		/// With syntax, runs it as a single-result query and returns its first row; with null
		/// syntax, returns the next row of the reader left open by an earlier call. Values are
		/// returned as the provider gives them, except DBNull for nulls and string values with
		/// trailing spaces removed. When no row is left, the reader is closed, datas stays null and
		/// iCount is 0.
		/// </summary>
		internal override void GetResultDatas(string syntax, out object[] datas, out int iCount) {
			
			datas = null;
			iCount = 0;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			m_dataList.Clear();
			
			// Null syntax with no open reader means there is nothing to continue, so the call
			// returns empty.
			if (( syntax == null) && (m_reader == null)) {
				return;
			}
			
			try {
				if (syntax != null) {
					if ( m_reader != null) {
						this.CloseReader();
					}
					
					m_command = m_cnn.CreateCommand();
					m_command.CommandText = syntax;
					
					if (m_trans != null) {
						m_command.Transaction = m_trans;
					}
					
					m_reader = m_command.ExecuteReader(CommandBehavior.SingleResult);
					
					if (m_reader == null) {
						return;
					}
				}

				if (m_reader.Read()) {
					iCount = m_reader.FieldCount;
					
					for (int i=0; i<iCount; i++) {
						if (m_reader.IsDBNull(i)) {
							m_dataList.Add(System.DBNull.Value);
						} else if (m_reader[i] is string) {
							// String values are trimmed at the end so that padding in fixed-width
							// fields is not returned.
							m_dataList.Add(((string) m_reader[i]).TrimEnd());
						} else {
							m_dataList.Add(m_reader[i]);
						}
					} //end for
					
					datas = m_dataList.ToArray();
				} else {
					m_reader.Close();
					m_reader = null;
				}
					
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //GetResultDatas
		
		/// <summary>
		/// Runs a stored procedure. parameters is a flat list of triples (name, mode, value), where
		/// mode 0 is input, 2 is the return value and any other value is output. The command's
		/// parameter list is derived from the provider, and each triple is matched forward from
		/// just after the previous match, so triples must follow the procedure's declared order.
		/// For return and output parameters, parmInfo gets a pair (type code, size) and
		/// m_spOutParmIndex gets the derived index. The triple for the return value must therefore
		/// come first, before the derived RETURN_VALUE entry is passed.
		/// </summary>
		internal override void ExecuteProcedure(string procName, object[] parameters, out object[] parmInfo, out int fields) {

			int 			index = 0;
			ArrayList		aryList = null;
			ArrayList		aryListParm = null;
			
			fields = 0;
			m_schemaTable = null;
			m_colLenArray = null;
			parmInfo = null;
			OleDbParameter spParm = null;
			object parmVal = null;
			m_spOutParmIndex = null;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					this.CloseReader();
				}

				m_command = m_cnn.CreateCommand();
				m_command.CommandText = procName;
				m_command.CommandType = CommandType.StoredProcedure;
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				if (parameters != null) {
					// Replaces the command's parameter list with the one the provider reports for
					// procName, with names, types, sizes and directions; matching below depends on
					// that list.
					OleDbCommandBuilder.DeriveParameters(m_command);
					
					//There is no parameter in procedure
					if (m_command.Parameters.Count <= 0) {
						throw new Exception("No parameter is found in " + procName);
					}
					
					aryList = new ArrayList();
					aryListParm = new ArrayList();
					
					int	curParmNumber;
					int startParmIndex = 0;
					
					while (index < parameters.Length) {
						int flag = 0;           //flag: if find parameter	0; not find parameter 1; if is return value 2
						
						curParmNumber = index;
						
						//input/output arguments
						string name = Convert.ToString(parameters[index]).ToLower();
						index ++;
						
						// The three reads assume parameters.Length is a multiple of three; a
						// shorter last triple runs past the end of the array and throws
						// IndexOutOfRangeException.
						int motype = Convert.ToInt32(parameters[index]);
						index ++;
						
						object	val = parameters[index];
						index ++;
						
						// Every derived parameter has already been matched, so this triple can
						// match nothing.
						if (startParmIndex >= m_command.Parameters.Count) {
							throw new Exception((string) parameters[curParmNumber] + " is not a parameter for procedure " + procName);
						}
						
						for (int j=startParmIndex; j<m_command.Parameters.Count; j++) {
							spParm = m_command.Parameters[j];
							
							// parmVal starts as the derived OleDbType and is turned into a
							// PBADOTYPE code in place by DbTypeToPBADOType when the parameter is
							// recorded.
							parmVal = spParm.OleDbType;
							
							//Set return value, it may not exist
							if (motype == 2) {
								flag = 2;
								if (spParm.Direction == ParameterDirection.ReturnValue) {
									flag = 0;
									this.DbTypeToPBADOType(ref parmVal);
									aryList.Add(parmVal);
									
									//don't know octetLength
									if (spParm.Size > m_iMaxLength) {
										spParm.Size = m_iMaxLength;
									}
									aryList.Add(spParm.Size);
									
									aryListParm.Add(j);
									
									startParmIndex = j+1;
									break;
								} else {
									continue;
								}
							}

							//Set other arguments
							flag = 1;
							
							string parmName = spParm.ParameterName.ToLower();	
							
							if (parmName == name) {
							
								//Store value in order
								this.SetParmValue(spParm, val, true);
								
								if (motype == 0) {
									spParm.Direction = ParameterDirection.Input;
								} else {
									// A triple asking for output on a parameter the procedure
									// declares input-only is rejected before execution.
									if ( spParm.Direction == ParameterDirection.Input) {
										throw new Exception(spParm.ParameterName + " is declared by PB as OUTPUT but it is not defined as OUTPUT in the procedure.");
									}
									
									this.DbTypeToPBADOType(ref parmVal);
									aryList.Add(parmVal);
									
									//don't know octetLength
									if (spParm.Size > m_iMaxLength) {
										spParm.Size = m_iMaxLength;
									}
									aryList.Add(spParm.Size);
									
									aryListParm.Add(j);
								}

								flag = 0;
								startParmIndex = j+1;
								
								break;
							}
						}
						
						//Check whether PB parameters are processed successfully
						if (flag != 0) {
							if (flag == 2) {
								throw new Exception("Procedure " + procName + " has no Return Value.");
							}
							
							throw new Exception((string) parameters[curParmNumber] + " is not a parameter for procedure " + procName);
						}							
					} //end while
				}


				m_reader = m_command.ExecuteReader();
				
				if (m_reader != null) {

					// Column metadata is captured only when the first result has rows; otherwise
					// fields stays 0 and m_schemaTable stays null.
					if (m_reader.HasRows) {
						m_schemaTable = m_reader.GetSchemaTable();
						if (m_schemaTable != null) {
							mb_schema = DbSchema.ResultSet;
							m_ordinal = 0;
							fields = m_reader.FieldCount;
							
							// When the schema table has more rows than FieldCount, the extra first
							// row is dropped so that schema row i describes reader column i; for
							// example, FieldCount 3 with 4 schema rows drops row 0.
							if ((fields > 0) && (fields < m_schemaTable.Rows.Count)) {
								m_schemaTable.Rows.RemoveAt(0);
							}
							
							GetFieldsLength();
						}
					}
				}
				
				if ((aryList != null) && (aryList.Count > 0)) {
					// parmInfo alternates type code and size for each return or output parameter,
					// in match order; two outputs give four entries.
					parmInfo = aryList.ToArray();
				}
				
				if ((aryListParm != null) && (aryListParm.Count > 0)) {
					m_spOutParmIndex = aryListParm.ToArray();
				}

			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		}//ExecuteProcedure
		
		/// <summary>
		/// Returns the values of the parameters recorded by the last ExecuteProcedure. types[i]
		/// must be the caller's type code for the i-th recorded parameter, in the same order as
		/// parmInfo. A plain Exception is thrown when nothing was recorded.
		/// </summary>
		internal override void FetchSPParmValue(int[] types, out object[] values) {
			
			int	index = 0;
			values = null;
			OleDbParameter tempParam = null;
			
			if ((m_spOutParmIndex == null) || (m_spOutParmIndex.Length == 0)) {
				throw new Exception("Missing output parameters index");
			}
			
			ArrayList 	aryList = new ArrayList();
			
			try {
				for (int i=0; i<m_spOutParmIndex.Length; i++) {
					index = (int) m_spOutParmIndex[i];
					
					tempParam = m_command.Parameters[index];
					
					GetSPOutParmValue((PBADOTYPE)types[i], tempParam.Value, aryList);
				}
				if (aryList.Count > 0) {
					values = aryList.ToArray();
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //FetchSPParmValue

		/// <summary>
		/// Converts a provider value into the form the caller expects for its type code, and
		/// appends it to valueList. Null and DBNull become DBNull. Dates and times become strings,
		/// decimals become invariant strings, BIGINT becomes a string, and binary is cut to
		/// m_iMaxLength. Types without a case become strings through Convert.ToString.
		/// </summary>
		private void GetSPOutParmValue(PBADOTYPE type, object data, ArrayList valueList)		
		{ 
			if (( data == System.DBNull.Value) || ( data == null)) {
				valueList.Add(System.DBNull.Value);
			} else {

				switch (type) {
				case PBADOTYPE.DBDATE:
				case PBADOTYPE.DBTIME:
				case PBADOTYPE.DBTIMESTAMP:
					DateTime dt;
					string dateFormat;
					
					if (type == PBADOTYPE.DBDATE) {
						dateFormat = "yyyy-M-d";
					} else if (type == PBADOTYPE.DBTIME) {
						dateFormat = "H:m:s.ffffff";
					} else {
						dateFormat = "yyyy-M-d H:m:s.ffffff";
					}
					
					// A time-only value is placed on 1900-01-01 so it can be formatted like a
					// date. Days are dropped and precision below milliseconds is lost:
					// 13:05:07.250 as DBTIME gives "13:5:7.250000".
					if (data is TimeSpan) {
						TimeSpan tempTime = (TimeSpan) data;
						dt = new DateTime(1900, 1, 1, tempTime.Hours, tempTime.Minutes, tempTime.Seconds, tempTime.Milliseconds);
					} else {
						dt = Convert.ToDateTime(data);
					}
					
					valueList.Add(dt.ToString(dateFormat));
					break;
					
				case PBADOTYPE.DECIMAL:
					decimal	decimalValue = Convert.ToDecimal(data);
					// Invariant formatting keeps '.' as the separator whatever the culture; 12.50m
					// gives "12.50".
					valueList.Add(decimalValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
					break;
					
				case PBADOTYPE.BIGINT:
					long int64Value = Convert.ToInt64(data);
					valueList.Add(int64Value.ToString());
					break;
					
				case PBADOTYPE.SMALLINT:
				case PBADOTYPE.TINYINT:
					valueList.Add(Convert.ToInt16(data));
					break;
					
				case PBADOTYPE.INT:
					valueList.Add(Convert.ToInt32(data));
					break;
					
				case PBADOTYPE.BOOL:
					valueList.Add(Convert.ToBoolean(data));
					break;
					
				case PBADOTYPE.REAL:
					valueList.Add(Convert.ToSingle(data));
					break;
					
				case PBADOTYPE.DOUBLE:
					valueList.Add(Convert.ToDouble(data));
					break;
					
				case PBADOTYPE.BINARY:
				case PBADOTYPE.LONGVARBINARY:
					byte[] bytesBinary = (byte[]) data;
					
					// A 10-byte value with m_iMaxLength 8 returns only its first 8 bytes.
					if (bytesBinary.Length > m_iMaxLength) {
						byte[] temp = new byte[m_iMaxLength];
						System.Array.Copy(bytesBinary, temp, m_iMaxLength);
						valueList.Add(temp);
					} else {
						valueList.Add(bytesBinary);
					}
					break;
					
				case PBADOTYPE.SQLTIMESTAMP:
					valueList.Add(ConvertBytesToString((byte[]) data));
					break;
					
				default:
					valueList.Add(Convert.ToString(data));
					break;
				} //switch
			}
		} //GetSPOutParmValue
		
		/// <summary>
		/// Binds a caller value to a parameter, converting it to the CLR type the parameter's
		/// OleDbType needs. Numeric, decimal and date values arrive as strings here, so a
		/// non-string value makes those casts throw InvalidCastException. flag true (derived
		/// parameters) sets only the value. flag false (parameters built here) also sets Size or
		/// Scale from the value.
		/// </summary>
		private void SetParmValue(OleDbParameter spParm, object data, bool flag) {
			
			if ( (data == null) || (data == DBNull.Value)) {
				spParm.Value = DBNull.Value;
				// A null bound to a parameter built here gets Size 1, since the size cannot be
				// taken from an empty value.
				if (!flag) {
					spParm.Size = 1;
				}
				return;
			}
			
			switch (spParm.OleDbType) {

			case OleDbType.BigInt: 
			case OleDbType.UnsignedBigInt:
				// Int64.Parse uses the current culture and throws FormatException or
				// OverflowException on bad or out-of-range text.
				spParm.Value = System.Int64.Parse( (string) data );
				break;
				
			case OleDbType.Binary:
			case OleDbType.LongVarBinary:
			case OleDbType.VarBinary:
				// Binary parameters are sent the caller's value. When flag is false, the size is
				// widened to m_iMaxLength so an output value can come back at full length.
				byte[]	bytesValue = (byte[]) data;
				spParm.Value = bytesValue;
				
				if (!flag) {
					spParm.Size = m_iMaxLength;
				}
				break;

			case OleDbType.Currency: 
			case OleDbType.Decimal:
			case OleDbType.Numeric: 
			case OleDbType.VarNumeric: {
				string decimalStr = (string) data;
				decimal	decimalValue = System.Decimal.Parse(decimalStr);
				
				spParm.Value = decimalValue; 
				
				if (flag) {
					break;
				}
				
				// Scale is the count of digits after the '.' in the caller's text: "123.45" has
				// length 6 and '.' at 2, giving Scale 6 - 2 - 1 = 2. Text without '.' leaves Scale
				// unchanged.
				int pos = decimalStr.IndexOf('.');
				
				if (pos != -1) {
					spParm.Scale = (byte) (decimalStr.Length - pos -1);
				}
				
				break;
				}
				
			case OleDbType.Boolean: {
				bool	boolVal;
				
				// Any nonzero number maps to true; the value must convert to Int16, so text such
				// as "true" throws FormatException.
				if (Convert.ToInt16(data) == 0) {
					boolVal = false;
				} else {
					boolVal = true;
				}
				
				spParm.Value = boolVal;
				break;
				}
				
			case OleDbType.Integer:
			case OleDbType.UnsignedInt:
				spParm.Value = Convert.ToInt32(data);
				break;

			case OleDbType.Date:
			case OleDbType.DBDate:
			case OleDbType.DBTimeStamp: {
				string dbFormat;
				
				// DBDate is parsed as date only. For Date and DBTimeStamp with flag true, the
				// format follows the value: exactly six fractional digits selects ffffff and
				// anything else selects fff. With flag false, ffffff is always used. ParseExact
				// needs the digit count to match the format, so a value with three fractional
				// digits parses only under fff.
				if (spParm.OleDbType == OleDbType.DBDate) {
					dbFormat = "yyyy-M-d";
				} else {
					if (flag) {
						int decimals = ((string) data).IndexOf('.');
						if (decimals != -1) {
							decimals = ((string) data).Length - decimals - 1;
						}
						
						if (decimals == 6) {
							dbFormat = "yyyy-M-d H:m:s.ffffff";
						} else {
							dbFormat = "yyyy-M-d H:m:s.fff";
						}
						
					} else {
						dbFormat = "yyyy-M-d H:m:s.ffffff";
					}
				}
				
				DateTime dt = System.DateTime.ParseExact((string) data, dbFormat, System.Globalization.DateTimeFormatInfo.InvariantInfo);
				
				spParm.Value = dt;
				break;
				}

			case OleDbType.DBTime: {
				// TimeSpan.Parse takes text such as "8:03:09" and throws FormatException on text
				// it cannot read.
				TimeSpan dt = TimeSpan.Parse((string) data);
				spParm.Value = dt;
				break;
				}

			case OleDbType.Double:
				spParm.Value = Convert.ToDouble(data);
				break;
				
			case OleDbType.Single:
				spParm.Value = Convert.ToSingle(data);
				break;
				
			case OleDbType.SmallInt:
			case OleDbType.UnsignedSmallInt:
				spParm.Value = Convert.ToInt16(data);
				break;
				
			case OleDbType.UnsignedTinyInt:
			case OleDbType.TinyInt:
				spParm.Value = Convert.ToByte(data);
				break;

			// Types without a case, such as character types, pass the value through unchanged.
			// With flag false, the value must be a string, and Size is its length, raised to 1 for
			// an empty string.
			default:
				spParm.Value = data;
	
				if (!flag) {
					spParm.Size = ((string) data).Length;
					if (spParm.Size == 0) {
						spParm.Size = 1;
					}
				}
				break;
			}
		}

		/// <summary>
		/// Calls a stored procedure without deriving its parameters. paramsInfo holds triples in a
		/// different order from ExecuteProcedure: (mode, type code, value), with mode 2 as the
		/// return value, 1 as input-output and anything else as input. Parameters are created in
		/// triple order and bound by position, so the triples must follow the procedure's own
		/// order. After execution, values of every non-input parameter are returned in parameter
		/// order.
		/// </summary>
		internal override void RpcExecute(string name, object[] paramsInfo, out object[] values) {
			
			values = null;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if (m_reader != null) {
					this.CloseReader();
				}
				
				//Create OleDbCommand object
				m_command = m_cnn.CreateCommand();
				m_command.CommandText = name;
				m_command.CommandType = CommandType.StoredProcedure;
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				string parmName;
				OleDbType parmType;
				OleDbParameter dbParm;
				object val;
				PBADOTYPE MOType;
				int modeVal;
			
				int index = 0;
				
				//constructing and setting parameters
				int curParmNumber = 0;
				while (index < paramsInfo.Length) {
					//input/output arguments
					curParmNumber = index;
					modeVal = Convert.ToInt32(paramsInfo[index]);
					index ++;
					
					MOType = (PBADOTYPE) Convert.ToInt32(paramsInfo[index]);
					index ++;
					
					val = paramsInfo[index];
					index ++;
					
					//Set return value
					if (modeVal == 2) {
						parmName = "RETURN_VALUE";
					} else {
						// The name uses the array offset of the triple, so the triples give
						// Param0, Param3, Param6 and so on.
						parmName = "Param" + curParmNumber;
					}
					
					//Convert char type
					if (m_dbms != Dbms.Asa) {
						if (MOType == PBADOTYPE.CHAR) {
							MOType = PBADOTYPE.NCHAR;
						} else if (MOType == PBADOTYPE.VARCHAR) {
							MOType = PBADOTYPE.NVARCHAR;
						} else if (MOType == PBADOTYPE.LONGVARCHAR) {
							MOType = PBADOTYPE.LONGNVARCHAR;
						}
					}
					
					// Type codes without a table entry are bound as VarChar.
					parmType = PBADOTypeToOleDbType(MOType);
					
					dbParm = m_command.Parameters.Add(parmName, parmType);

					if (modeVal == 2) {
						dbParm.Direction = ParameterDirection.ReturnValue;
					} else if (modeVal == 1) {
						dbParm.Direction = ParameterDirection.InputOutput;
					} else {
						dbParm.Direction = ParameterDirection.Input;
					}
					
					SetParmValue(dbParm, val, false);

				} //end while
					
				// Any rows or result sets the procedure returns are not read; only the parameter
				// values are used.
				m_command.ExecuteNonQuery();
				
				//Fetch InputOutput and ReturnValue type parameter
				ArrayList	aryList = new ArrayList();
				
				for (int j=0; j<m_command.Parameters.Count; j++) {
					dbParm = m_command.Parameters[j];
					
					if (dbParm.Direction != ParameterDirection.Input) {
						// Parameter j was created from triple j, whose type code is at offset
						// j*3+1; for j = 2 that is offset 7. The original code is used, before any
						// widening.
						index = j*3 + 1;
						MOType = (PBADOTYPE) Convert.ToInt32(paramsInfo[index]);						
						GetSPOutParmValue(MOType, dbParm.Value, aryList);
					}
				} //for
				
				if (aryList.Count > 0) {
					values = aryList.ToArray();
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //RpcExecute
		
		/// <summary>
		/// Runs strCommand in the way type asks. NonQuery returns the affected-row count. Single,
		/// Query and SP leave a reader open for FetchResultSet and return the field count. Prepare
		/// opens a schema-only reader to capture column metadata and then closes it. Parse prepares
		/// and cancels the command without running it. Other type values only create the command.
		/// </summary>
		internal override void Execute(string strCommand, CmdType type, out int iNumber) {
			
			iNumber = 0;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			// Old metadata is cleared so a non-query run cannot be fetched against the previous
			// result's columns.
			m_schemaTable = null;
			m_colLenArray = null;
			
			try {
				if (m_reader != null) {
					this.CloseReader();
				}

				m_command = m_cnn.CreateCommand();
				m_command.CommandText = strCommand;
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}

				if (type == CmdType.NonQuery) {
					iNumber = m_command.ExecuteNonQuery();
				} else if (type == CmdType.Single) {
					m_reader = m_command.ExecuteReader(CommandBehavior.SingleResult);
				} else if ((type == CmdType.Query) || (type == CmdType.SP)) {
					m_reader = m_command.ExecuteReader();
				} else if (type == CmdType.Prepare) {
					m_reader = m_command.ExecuteReader(CommandBehavior.SchemaOnly);
				} else if (type == CmdType.Parse) {
					m_command.Prepare();
					m_command.Cancel();
				}
				
				if (m_reader != null) {
					m_schemaTable = m_reader.GetSchemaTable();
					if (m_schemaTable != null) {
						mb_schema = DbSchema.ResultSet;
						m_ordinal = 0;
						iNumber = m_reader.FieldCount;
						
						//sqloledb's FieldCount will count schematable's first row
						if ((iNumber > 0) && (iNumber < m_schemaTable.Rows.Count)) {
							m_schemaTable.Rows.RemoveAt(0);
						}
						
						// Prepare fetches no rows, so column sizes are not collected and
						// m_colLenArray stays null.
						if (type != CmdType.Prepare) {
							GetFieldsLength();
						}
					}
					
					// The schema-only reader has served its purpose once its metadata is copied,
					// so it is closed and forgotten, while m_schemaTable keeps the metadata.
					if (type == CmdType.Prepare) {
						if ( m_reader.IsClosed == false) {
							m_reader.Close();
						}
						
						m_reader = null;
					}
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //Execute
		
		/// <summary>
		/// Returns the next row of the open reader, converting column i according to m_types[i].
		/// types is needed on the first call of each result and may be null afterwards. At the end
		/// of the result, m_types is cleared, and the reader is closed only when iClose is nonzero,
		/// so the caller can move on with FetchNextResultSet.
		/// </summary>
		internal override void FetchResultSet(int[] types, int iClose, out object[] datas) {
			
			datas = null;
			
			if (m_reader == null) {
				return;
			}
			
			if (mb_return != 0) {
				ClearErrors();
			}

			m_dataList.Clear();
			
			if (types != null) {
				m_types = types;
			}
			
			if (m_types == null) {
				return;
			}

			try {
				if ( m_reader.Read()) {
					PBADOTYPE 	type;

					// The loop runs over m_types, not FieldCount, so the types array must not be
					// longer than the result's column list.
					for (int i=0; i<m_types.Length; i++) {
						if (m_reader.IsDBNull(i)) {
							m_dataList.Add(System.DBNull.Value);
						} else {
							type = (PBADOTYPE) m_types[i];
							
							switch (type) {
							case PBADOTYPE.SMALLINT:			
							// Values of both codes fit Int16, which is the integer form used for
							// them here.
							case PBADOTYPE.UNSIGNEDTINYINT:
								m_dataList.Add(Convert.ToInt16( m_reader[i] ) );
								break;

							case PBADOTYPE.INT:
								m_dataList.Add(Convert.ToInt32( m_reader[i] ) );
								break;

							case PBADOTYPE.BOOL:
								m_dataList.Add(Convert.ToBoolean( m_reader[i] ) );
								break;

							case PBADOTYPE.REAL:
								m_dataList.Add(Convert.ToSingle( m_reader[i] ) );
								break;

							case PBADOTYPE.DOUBLE:
								m_dataList.Add(Convert.ToDouble( m_reader[i] ) );
								break;

							case PBADOTYPE.DECIMAL:
							case PBADOTYPE.MONEY:
								decimal	decimalValue = Convert.ToDecimal( m_reader[i] ) ;
								// Decimal and money are returned as invariant strings so no
								// precision is lost; 1234.5600m gives "1234.5600".
								m_dataList.Add(decimalValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
								break;

							case PBADOTYPE.DBDATE:
							case PBADOTYPE.DBTIME:
							case PBADOTYPE.DBTIMESTAMP:
								DateTime dt;
								
								if (m_reader[i] is TimeSpan) {
									TimeSpan	tempTime = (TimeSpan) m_reader[i];
									dt = new DateTime(1900, 1, 1, tempTime.Hours, tempTime.Minutes, tempTime.Seconds, tempTime.Milliseconds);

								} else {
									dt = Convert.ToDateTime( m_reader[i] );
								}
								
								String	formatStr;
								
								if (type == PBADOTYPE.DBDATE) {
									formatStr = "yyyy-M-d";
								} else if (type == PBADOTYPE.DBTIME) {
									formatStr = "H:m:s.ffffff";
								} else {
									formatStr = "yyyy-M-d H:m:s.ffffff";
								}
								
								m_dataList.Add(dt.ToString(formatStr));
								break;
								
							case PBADOTYPE.BIGINT:
								long dbLong = Convert.ToInt64( m_reader[i] ) ;
								m_dataList.Add( dbLong.ToString() );
		 						break;
								
							case PBADOTYPE.BINARY:
							case PBADOTYPE.LONGVARBINARY:
								// The column's schema size decides the path. Above m_iMaxLength,
								// at most m_iMaxLength bytes are read: nothing read gives DBNull
								// and a short read is copied into an exact-size array. With
								// m_iMaxLength 32000 and a 100-byte value, a 100-byte array is
								// returned.
								int byteLen = Convert.ToInt32(m_colLenArray[i]);
								if (byteLen > m_iMaxLength) {
									byte[]	bytesTemp = new byte[m_iMaxLength];
									long	octetBytes;
									
									octetBytes = m_reader.GetBytes(i, 0, bytesTemp, 0, m_iMaxLength);
									
									if (octetBytes<=0) {
										m_dataList.Add(System.DBNull.Value);
									} else if (octetBytes < m_iMaxLength) {
										byte[] b2 = new byte[octetBytes];
										System.Array.Copy(bytesTemp, b2, octetBytes);
										m_dataList.Add(b2);
									} else {
										m_dataList.Add(bytesTemp);
									}
								} else {
									byte[]	bytesVal = (byte[]) m_reader[i];
									m_dataList.Add(bytesVal);
								}
								break;
								
							case PBADOTYPE.SQLTIMESTAMP:
								byte[]	stampBytes = (byte[]) m_reader[i];
								String stringVal = ConvertBytesToString(stampBytes);
								m_dataList.Add(stringVal);
								break;
								
							default:
								// Long text is treated the same way: at most m_iMaxLength
								// characters are read, and only the characters read are kept.
								int strLen = Convert.ToInt32(m_colLenArray[i]);
								if (strLen > m_iMaxLength) {
									char[] cs = new char[m_iMaxLength];
									long charCount = m_reader.GetChars(i, 0, cs, 0, m_iMaxLength);
									m_dataList.Add(new String(cs, 0, (int) charCount));
								} else {
									m_dataList.Add(Convert.ToString( m_reader[i] ));
								}
								break;
							}
						}
					}
					
					datas = m_dataList.ToArray();
				} else {
					// A nonzero iClose ends the reader; a zero iClose keeps it so later result
					// sets can still be reached.
					if (iClose != 0) {
						m_reader.Close();
						m_reader = null;
					}
					m_types = null;
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //FetchResultSet
		
		/// <summary>
		/// Moves the open reader to the 1-based result iResult by calling NextResult iResult - 1
		/// times, then refreshes the metadata for it. For iResult 3, two NextResult calls are made.
		/// If a result is missing, a plain Exception is thrown. iResult of 1 or less stays on the
		/// current result.
		/// </summary>
		internal override void GetAssignedResult(int iResult, out int iFields) {
			
			iFields = 0;
			
			try {
				if (m_reader != null) {
					while (iResult > 1) {
						if (m_reader.NextResult() == true) {
							iResult --;
						} else {
							throw new Exception("The command has not resultset " + iResult);
						}
					}
					
					m_schemaTable = m_reader.GetSchemaTable();
					if (m_schemaTable != null) {
						mb_schema = DbSchema.ResultSet;
						m_ordinal = 0;
						iFields = m_reader.FieldCount;
						
						if ((iFields > 0) && (iFields < m_schemaTable.Rows.Count)) {
							m_schemaTable.Rows.RemoveAt(0);
						}

						GetFieldsLength();
					}
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //GetAssignedResult

		/// <summary>
		/// Moves to the next result set and refreshes its metadata. iFields stays 0 when there is
		/// no reader or no further result, which tells the caller the results are done.
		/// </summary>
		internal override void FetchNextResultSet(out int iFields) {
			
			iFields = 0;
			
			try {
				if ((m_reader != null) && (m_reader.NextResult() == true)) {
					m_schemaTable = m_reader.GetSchemaTable();
					
					if (m_schemaTable != null) {
						mb_schema = DbSchema.ResultSet;
						m_ordinal = 0;
						iFields = m_reader.FieldCount;
						
						if ((iFields > 0) && (iFields < m_schemaTable.Rows.Count)) {
							m_schemaTable.Rows.RemoveAt(0);
						} 
						
						GetFieldsLength ();
					}

				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		}
		/// <summary>
		/// Returns 1 when the query yields at least one row, otherwise 0. It reads no data, then
		/// closes the reader and cancels the command so the rest of the result is not fetched.
		/// </summary>
		internal override int IsRowsExist(string syntax) {
			
			int	returnValue = 0;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					this.CloseReader();
				}

				m_command = m_cnn.CreateCommand();
				m_command.CommandText = syntax;
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				m_reader = m_command.ExecuteReader(CommandBehavior.SingleResult);
				
				if (m_reader != null) {
					if (m_reader.HasRows) {
						returnValue = 1;
					}
					
					if (m_reader.IsClosed == false) {
						m_reader.Close();
					}
					
					m_command.Cancel();
					m_reader = null;
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
			
			return returnValue;
		}

		/// <summary>
		/// Closes any reader and removes the message handler. Only a connection this block opened
		/// is closed; a shared one is just released. m_trans is not touched.
		/// </summary>
		internal override void Disconnect() {
			try {
				this.CloseReader();
				m_cnn.InfoMessage -= m_InfoMessage;
				
				if (m_bShared == false) {
					m_cnn.Close();
				} else {
					m_cnn = null;
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		}

		/// <summary>
		/// Begin stores the new transaction in m_trans so later commands enlist in it. Commit and
		/// Rollback act on m_trans and clear it, and do nothing when no transaction is active.
		/// Beginning again while one is active replaces m_trans with the new one.
		/// </summary>
		internal override void DoTransaction(PbTrans oper) {
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					this.CloseReader();
				}

				switch (oper) {
				case PbTrans.Begin:
					//iso default is readCommitted in database
					if ( mb_isoLevel == IsolationLevel.Unspecified ) {
						m_trans = m_cnn.BeginTransaction();
					} else {
						m_trans = m_cnn.BeginTransaction(mb_isoLevel);
					}
					break;
					
				case PbTrans.Commit:
					if (m_trans != null) {
						m_trans.Commit();
						m_trans = null;
					}
					break;
					
				case PbTrans.Rollback:
					if (m_trans != null) {
						m_trans.Rollback();
						m_trans = null;
					}
					break;
				} //switch
				
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		}
		
		/// <summary>
		/// Returns 1 for case-sensitive and 0 for insensitive, and queries the database only for
		/// Dbms.Asa. The result is 0 only when the returned property text contains "off". No row, a
		/// null value or a provider error leaves the default "on", so the result is 1.
		/// </summary>
		internal override int GetCaseSensitive() {
			String	strCaseSensitive = "on";
			int		iCaseSensitive = 1;

			// If DBMS is not ASA, do nothing.
			if (m_dbms != Dbms.Asa) {
				return iCaseSensitive;
			}
			
			String	strSyntax = "select db_property('casesensitive')";
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if (m_reader != null) {
					this.CloseReader();
				}
				
				m_command = m_cnn.CreateCommand();
				m_command.CommandText = strSyntax;
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				m_reader = m_command.ExecuteReader(CommandBehavior.SingleResult);
				
				if (m_reader.Read()) {
					if (m_reader.IsDBNull(0) == false) {
						strCaseSensitive = Convert.ToString(m_reader[0]);
						strCaseSensitive = strCaseSensitive.ToLower();
					}
				}
				
				if (strCaseSensitive.IndexOf("off") >= 0) {
					iCaseSensitive = 0;
				} else {
					iCaseSensitive = 1;
				}
			} catch (OleDbException e) { 
				this.ProcessError(e);
			} finally {
				if (m_reader != null) {
					this.CloseReader();
				}
			}

			return iCaseSensitive;
		} //GetCaseSensitive
		
		/// <summary>
		/// Returns the current user name with a query chosen for m_dbms. For any other Dbms, null
		/// is returned without a query. The result is the first column of the first row, or null
		/// when there is no row or the value is null.
		/// </summary>
		internal override string GetDbUserName() {
			
			string	sUserName = null;
			string	strSyntax = null ;
			
			if (m_dbms == Dbms.Asa) {
				strSyntax = "select USER";
			} else if (( m_dbms == Dbms.Ase) || (m_dbms == Dbms.MsSql)) {
				strSyntax = "select USER_NAME()";
			} else if (m_dbms == Dbms.Oracle) {
				//user_name = ADODB Connection Property: CurrentSchema => it returns database name instead user
				strSyntax = "select USERNAME from USER_USERS";
			} else if (m_dbms == Dbms.Informix) {
				strSyntax = "select user from informix.systables where tabid = 1";
			} else if (m_dbms == Dbms.Db2) {
				//ADODB Connection property: currentschema => blank
				//ODBC function SQLGetInfo:SQL_USER_NAME => appid
				strSyntax = "select  SCHEMANAME from SYSCAT.SCHEMATA where SCHEMANAME = CURRENT SCHEMA";
			} else {
				return sUserName;
			}
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					this.CloseReader();
				}
				
				m_command = m_cnn.CreateCommand();
				m_command.CommandText = strSyntax;

				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				m_reader = m_command.ExecuteReader(CommandBehavior.SingleResult);
				
				if (m_reader.Read()) {
					if (m_reader.IsDBNull(0) == false) {
						sUserName = Convert.ToString(m_reader[0]);
					}
				}
			} catch(OleDbException e) {
				this.ProcessError(e);
			} finally {
				if ( m_reader != null) {
					this.CloseReader();
				}
			}
			return sUserName;
		}//GetDbUserName()
		
		/// <summary>
		/// Returns the key columns of owner.name as one comma-separated string. The primary-key
		/// rowset is tried first, joining column 3 of each row. If it has no rows, the index rowset
		/// is used. There, column 7 is read as the uniqueness flag, column 16 as the position
		/// within the index and column 17 as the column name. Only the first unique index is kept:
		/// rows x at position 1 and y at position 2, then a new index starting at position 1, give
		/// "x,y". Null is returned when neither rowset yields a column.
		/// </summary>
		internal override string GetUniqueKey(string owner, string name) {
			
			object[]	datas = null;
			int			returnValue = 0;
			string		sKeyColumn = null;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			object[] restrictions ={null, owner, name};
			
			try {
				mb_schema = DbSchema.PrimaryKeys;
				
				returnValue = GetSchemaData(restrictions);
				
				if (returnValue > 0) {
					bool	bFirstColumn = true;
					
					while (true) {
						FetchSchemaResultSet(out datas);
						
						if (datas == null) {
							break;
						}
						
						if (bFirstColumn) {
							sKeyColumn = (string) datas[3];
							bFirstColumn = false;
						} else {
							sKeyColumn = sKeyColumn + "," + (string) datas[3];
						}
					}
				} else {
					// The index rowset takes the table name in slot 4, not slot 2, so a new
					// five-slot array is built.
					restrictions = new object[5];
					restrictions[1] = owner;
					restrictions[4] = name;
					
					mb_schema = DbSchema.Indexes;
					returnValue = GetSchemaData(restrictions);
					
					if (returnValue > 0) {
						bool				firstKey = true;
						bool				bIsUnique = false;
						UInt32				ordinal = 0;
						
						returnValue = 0;
						while (true) {
							FetchSchemaResultSet(out datas);
							
							if (datas == null) {
								break;
							}

							bIsUnique = Convert.ToBoolean(datas[7]);
							
							ordinal = Convert.ToUInt32(datas[16]);
							
							if (bIsUnique != false) {
								if (ordinal == 1 && firstKey != false) {
									firstKey = false;
									sKeyColumn = (string) datas[17];
								} else {
									if (ordinal == 1 && firstKey == false) {
										break;
									}
									sKeyColumn = sKeyColumn + "," + (string) datas[17];
								}
							} else {
								// A non-unique row after the collected columns ends the first
								// unique index, so the search stops there.
								if (firstKey == false) {
									break;
								}
							}
						}
					}
				}
				
				// Clears the rowset so a later FetchSchemaResultSet does not carry on with key
				// rows.
				m_schemaTable = null;
			} catch (OleDbException e) {
				this.ProcessError(e);
			}

			return sKeyColumn;
		}//GetUniqueKey
		
		/// <summary>
		/// Runs syntax and joins the first column of every row into one string, for text that is
		/// stored across several rows. Null values are skipped, and the result is null when no
		/// non-null value comes back.
		/// </summary>
		internal override string GetObjectText(string syntax) {
			
			string	strReturn = null;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					this.CloseReader();
				}
				m_command = m_cnn.CreateCommand();
				m_command.CommandText = syntax;
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				m_reader = m_command.ExecuteReader(CommandBehavior.SingleResult);
				
				while (m_reader.Read()) {
					if (m_reader.IsDBNull(0) == false) {
						strReturn = strReturn + Convert.ToString(m_reader[0]);
					}
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			} finally {
				if (m_reader != null) {
					this.CloseReader();
				}
			}
			
			return strReturn;
		} //GetObjectText
		
		/// <summary>
		/// Reads the first column of the first row of sCommand as text or binary, capped at
		/// m_iMaxLength. When a reader is still open on m_cnn, the read runs on a second connection
		/// opened with the same connection string, so that reader stays usable; that connection
		/// does not use m_trans. The second connection is closed in the finally block.
		/// </summary>
		internal override void ReadBlob(string sCommand, out object blob) {
			
			blob = null;
			
			long byteCount = 0;
			OleDbConnection	tempConnect = null;
			OleDbCommand	tempCommand = null;
			OleDbDataReader	tempReader = null;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					if (m_reader.IsClosed == false) {
						tempConnect = new OleDbConnection(m_cnn.ConnectionString);
						tempConnect.Open();
						tempCommand = new OleDbCommand(sCommand, tempConnect);
					} else {
						tempCommand = new OleDbCommand(sCommand, m_cnn);
						
						if (m_trans != null) {
							tempCommand.Transaction = m_trans;
						}
					}
				} else {
					tempCommand = new OleDbCommand(sCommand, m_cnn);
					
					if (m_trans != null) {
						tempCommand.Transaction = m_trans;
					}
				}
				
				// SequentialAccess lets GetChars or GetBytes read the value in part instead of
				// loading it whole.
				tempReader = tempCommand.ExecuteReader(CommandBehavior.SequentialAccess);
				
				if (tempReader != null && (tempReader.Read())) {
					
					if (tempReader.IsDBNull(0)) {
						blob = System.DBNull.Value;
					} else {
						DataRow	schemaRow;
						DataTable	tempSchemaTable = tempReader.GetSchemaTable();
						
						// With more than one schema row, row 1 is taken, matching the extra first
						// row dropped elsewhere. Column 6 of the chosen row is read as the
						// OleDbType code that decides between the text and binary paths.
						if (tempSchemaTable.Rows.Count == 1) {
							schemaRow = tempSchemaTable.Rows[0];
						} else {
							schemaRow = tempSchemaTable.Rows[1];
						}
						
						OleDbType	oleType = (OleDbType) Convert.ToInt16(schemaRow[6]);
						
						if (!((oleType == OleDbType.Binary) || (oleType == OleDbType.VarBinary) || (oleType == OleDbType.LongVarBinary))) {
							char[]	charTemp = new char[m_iMaxLength];
							byteCount = tempReader.GetChars(0, 0, charTemp, 0, m_iMaxLength);
							
							// A read of zero length gives DBNull. A short read is copied into an
							// exact-size array; reading 10 characters with m_iMaxLength 100 gives
							// a 10-character string.
							if (byteCount > 0) {
								if (byteCount < m_iMaxLength) {
									char[] c2 = new char[byteCount];
									System.Array.Copy(charTemp, c2, byteCount);
									blob = new String(c2);
								} else {
									blob = new String(charTemp);
								}
							} else {
								blob = System.DBNull.Value;
							}
						} else {
							byte[]	bytesTemp = new byte[m_iMaxLength];
							byteCount = tempReader.GetBytes(0, 0, bytesTemp, 0, m_iMaxLength);
							
							if (byteCount > 0) {
								if (byteCount < m_iMaxLength) {
									byte[] b2 = new byte[byteCount];
									System.Array.Copy(bytesTemp, b2, byteCount);
									blob = b2;
								} else { 
									blob = bytesTemp;
								}
							} else {
								blob = System.DBNull.Value;
							}
						}
					}
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			} finally {
				if (tempReader != null) {
					if (tempReader.IsClosed == false) {
						tempReader.Close();
					}
				}
				
				if (tempConnect != null) {
					if (tempConnect.State == ConnectionState.Open) {
						tempConnect.Close();
					}
				}
			} //finally
		} //ReadBlob
		
		/// <summary>
		/// Runs sCommand with the blob bound as its single parameter and returns the affected-row
		/// count. The parameter's type comes from column 11 and its size from column 13 of row 0 of
		/// m_schemaTable. That table must already hold the column rowset for the target column, as
		/// GetBlobColumnType leaves it. A null blob is written as DBNull.
		/// </summary>
		internal override void WriteBlob(string sCommand, object blob, out int iAffected) {
			
			iAffected = 0;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					this.CloseReader();
				}
				
				m_command = new OleDbCommand(sCommand, m_cnn);
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				OleDbType	oleType;
				int			columnSize;
				
				DataRow	spRow = m_schemaTable.Rows[0];
				oleType = (OleDbType) Convert.ToInt16( spRow[11]);
				columnSize = Convert.ToInt32( spRow[13] );
				
				m_command.Parameters.Add("blobCol", oleType);
				
				m_command.Parameters[0].Size = columnSize;
				
				if (blob == null) {
					m_command.Parameters[0].Value = System.DBNull.Value;
				} else {
					m_command.Parameters[0].Value = blob;
				}
				
				iAffected = m_command.ExecuteNonQuery();
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //WriteBlob
		
		/// <summary>
		/// Runs a parameterized command. paramsInfo holds pairs (type code, value). With strCmd, a
		/// new prepared command is built and parameters named Parm0, Parm1 and so on are added in
		/// pair order. With null strCmd, m_command from the previous call is reused, its parameter
		/// j gets the value of pair j, and the type code is skipped. iNumber is the affected-row
		/// count for NonQuery, otherwise the field count of the opened reader.
		/// </summary>
		internal override void ExecuteWithParms(string strCmd, object[] paramsInfo, CmdType type, out int iNumber) {
			
			iNumber = 0;

			if (mb_return != 0) {
				ClearErrors();
			}
			
			try {
				if ( m_reader != null) {
					this.CloseReader();
				}

				if (strCmd != null) {
					m_command = new OleDbCommand(strCmd, m_cnn);
					if (m_trans != null) {
						m_command.Transaction = m_trans;
					}
					m_command.Prepare();
				}

				string		parmName;
				OleDbType	parmType;
				OleDbParameter	dbParm;
				PBADOTYPE	MOType;
				object		val;
				
				int index = 0;
				int j = 0;
				
				while (index < paramsInfo.Length) {
					if (strCmd != null) {
						parmName = "Parm" + j;
						MOType = (PBADOTYPE) Convert.ToInt32( paramsInfo[index++] );
						
						//convert char type
						if (m_dbms != Dbms.Asa) {
							if (MOType == PBADOTYPE.CHAR) {
								MOType = PBADOTYPE.NCHAR;
							} else if (MOType == PBADOTYPE.VARCHAR) {
								MOType = PBADOTYPE.NVARCHAR;
							} else if (MOType == PBADOTYPE.LONGVARCHAR) {
								MOType = PBADOTYPE.LONGNVARCHAR;
							}
						}

						parmType = PBADOTypeToOleDbType(MOType);
						dbParm = m_command.Parameters.Add(parmName, parmType);
					} else {
						// Reusing parameter j requires that the previous command had at least as
						// many parameters as this call has pairs.
						dbParm = m_command.Parameters[j];
						++index;
					}

					val = paramsInfo[index++];
					
					this.SetParmValue(dbParm, val, false);
					
					j++;
				} //while

				if (type == CmdType.NonQuery) {
					iNumber = m_command.ExecuteNonQuery();
				} else {
					m_reader = m_command.ExecuteReader();
				}
	
				if (m_reader != null) {
					m_schemaTable = m_reader.GetSchemaTable();
					
					if (m_schemaTable != null) {
						mb_schema = DbSchema.ResultSet;
						m_ordinal = 0;
						iNumber = m_reader.FieldCount;
						
						if ((iNumber > 0) && (iNumber < m_schemaTable.Rows.Count)) {
							m_schemaTable.Rows.RemoveAt(0);
						}
						
						GetFieldsLength();
					}
				}
			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		}

		/// <summary>
		/// Finds the type of a column from the column rowset. restrictions holds the table's schema
		/// in slot 1, the table in slot 2 and the column in slot 3. No matching row throws a plain
		/// Exception that names the column. The rowset stays in m_schemaTable, which is what
		/// WriteBlob reads next. dbType stays VARBINARY when the provider call fails.
		/// </summary>
		internal override void GetBlobColumnType(object[] restrictions, out PBADOTYPE dbType)
		{
			
			dbType = PBADOTYPE.VARBINARY;
			
			try {
 				m_schemaTable = m_cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, restrictions);
				
				if ((m_schemaTable == null) || (m_schemaTable.Rows == null) ||(m_schemaTable.Rows.Count <= 0)) {
					string tableName;
					if (restrictions[1] != null) {
						tableName = restrictions[1] + "." + restrictions[2]; 
					} else {
						tableName = (string) restrictions[2];			            	
					}
					
					throw new Exception("Don't find column <" + restrictions[3] + "> in table " + tableName);
				}
				
				DataRow	colRow = m_schemaTable.Rows[0];
				
				// Column 11 of the column rowset holds the OleDbType code, converted in place to a
				// PBADOTYPE code.
				object val = colRow[11];
				DbTypeToPBADOType(ref val);
				
				dbType = (PBADOTYPE) val;

			} catch (OleDbException e) {
				this.ProcessError(e);
			}
		} //GetBlobColumnType

		/// <summary>
		/// Reads every row of strCmd and returns all values as strings in one flat array, row by
		/// row. Two rows of two columns give four entries: row 0 column 0, row 0 column 1, row 1
		/// column 0, row 1 column 1. Nulls stay DBNull, and datas is null when no rows come back.
		/// </summary>
		internal override void GetColDefault(string strCmd, out object[] datas) {
			
			datas = null;
			
			int	cols = 0;;
			
			if (mb_return != 0) {
				ClearErrors();
			}
			
			m_dataList.Clear();

			try {
				if ( m_reader != null) {
					this.CloseReader();
				}
				m_command = m_cnn.CreateCommand();
				m_command.CommandText = strCmd;
				
				if (m_trans != null) {
					m_command.Transaction = m_trans;
				}
				
				m_reader = m_command.ExecuteReader(CommandBehavior.SingleResult);
				
				if (m_reader == null) {
					return;
				}
				
				cols = m_reader.FieldCount;
				
				while (m_reader.Read()) {
					for (int i=0; i<cols; i++) {
						if (m_reader.IsDBNull(i) == true) {
							m_dataList.Add(System.DBNull.Value);
						} else {
							m_dataList.Add(Convert.ToString(m_reader[i]));
						}
					}
				}
				
				if (m_dataList.Count > 0) {
					datas = m_dataList.ToArray();
				}
				
			} catch (OleDbException e) {
				this.ProcessError(e);
			} finally {
				if (m_reader != null) {
					this.CloseReader();
				}
			}
		}
		
		/// <summary>
		/// Can be called at any time: a missing or already closed reader is allowed, and m_reader
		/// is always null afterwards.
		/// </summary>
		internal override void CloseReader() {
			
			if (m_reader != null) {
			
				if (m_reader.IsClosed == false) {
					m_reader.Close();
				}
				
				
				m_reader = null;
			}
		}
		
		/// <summary>
		/// Maps the lower-cased provider name to a Dbms with substring tests checked in order, so
		/// the first match wins. The longer names are therefore tested before the shorter ones they
		/// contain. A Jet provider counts as Access only when the data source contains ".mdb". Any
		/// other provider gives Dbms.Error. The return value is true for exactly three of the
		/// branches, which tells Connect to run SetMerantKey.
		/// </summary>
		private bool GetDBMS() {
			
			bool	flag = false;
			string	strProvider = m_cnn.Provider.ToLower();
			
			if( strProvider.IndexOf("sybase.ase") >= 0) {
				m_dbms = Dbms.Ase;
			} else if( strProvider.IndexOf("sybase.oracle") >= 0 ) {
				m_dbms = Dbms.Oracle;
				flag = true;
			} else if( strProvider.IndexOf("sybase.informix") >= 0 ) {
				m_dbms = Dbms.Informix;
				flag = true;
			} else if( strProvider.IndexOf("sybase.sybase") >=0 ) {
				m_dbms = Dbms.Ase;
				flag = true;
			} else if( strProvider.IndexOf("sqloledb") >= 0 ) {
				m_dbms = Dbms.MsSql;
			} else if( strProvider.IndexOf("asaprov") >=0 ) {
				m_dbms = Dbms.Asa;
			} else if( strProvider.IndexOf("oracle") >= 0 ) {
				m_dbms = Dbms.Oracle;
			} else if( strProvider.IndexOf("msdaora") >=0 ) {
				m_dbms = Dbms.Oracle;
			} else if(( strProvider.IndexOf("ifxole") >=0 ) || ( strProvider.IndexOf("informix") >= 0 )) {
				m_dbms = Dbms.Informix;
			} else if( strProvider.IndexOf("jet") >=0 ) {
				string sDataSource = m_cnn.DataSource.ToLower();
				
				if( sDataSource.IndexOf(".mdb") >= 0 ) {
					 m_dbms = Dbms.Access;
				} else {
					m_dbms = Dbms.Error;
				}
			} else {
				m_dbms = Dbms.Error;
			}
			
			return flag;
		} //GetDBMS
		
		//osledb ado types to pb ado types
		private void AdjustSchemaData(object[] datas) {
			
			// Values read as long are narrowed to int, and a value outside the int range throws
			// OverflowException. Which column holds a type code depends on the rowset kind: column
			// 1 for Types, 11 for Columns, 6 for ResultSet and 9 for ProcParms. That column is
			// converted to a PBADOTYPE code; other kinds are left as read.
			for (int i=0; i< datas.Length; i++) {
				if (( datas[i] != null) && (datas[i] is long)) {
					datas[i] = Convert.ToInt32(datas[i]);
				}
			}
			
			if (mb_schema == DbSchema.Types) {
				DbTypeToPBADOType(ref datas[1]);
			} else if (mb_schema == DbSchema.Columns) {
				DbTypeToPBADOType(ref datas[11]);
			} else if (mb_schema == DbSchema.ResultSet) {
				DbTypeToPBADOType(ref datas[6]);
			} else if (mb_schema == DbSchema.ProcParms) {
				DbTypeToPBADOType(ref datas[9]);
			}
		}

		/// <summary>
		/// Fills the two tables pair by pair. Each OleDbType and each PBADOTYPE appears once, so a
		/// lookup gives one answer in either direction. Codes missing from the tables are handled
		/// by the conversion methods' fallbacks.
		/// </summary>
		private void InitialTypeMap() {
			m_dbTypes = new OleDbType[m_CTypes];
			m_ADOTypes = new PBADOTYPE[m_CTypes];
			
			m_dbTypes[0] = OleDbType.BigInt;
			m_ADOTypes[0] = PBADOTYPE.BIGINT;
			m_dbTypes[1] = OleDbType.Binary;
			m_ADOTypes[1] = PBADOTYPE.BINARY;
			m_dbTypes[2] = OleDbType.Boolean;
			m_ADOTypes[2] = PBADOTYPE.BOOL;
			m_dbTypes[3] = OleDbType.Char;     // Char type only
			m_ADOTypes[3] = PBADOTYPE.CHAR;

			m_dbTypes[4] = OleDbType.Currency;
			m_ADOTypes[4] = PBADOTYPE.MONEY;
			m_dbTypes[5] = OleDbType.Date;
			m_ADOTypes[5] = PBADOTYPE.DATE;
			m_dbTypes[6] = OleDbType.DBDate;
			m_ADOTypes[6] = PBADOTYPE.DBDATE;
			m_dbTypes[7] = OleDbType.DBTime;
			m_ADOTypes[7] = PBADOTYPE.DBTIME;
			m_dbTypes[8] = OleDbType.DBTimeStamp;
			m_ADOTypes[8] = PBADOTYPE.DBTIMESTAMP;
			m_dbTypes[9] = OleDbType.WChar;    // WChar type only
			m_ADOTypes[9] = PBADOTYPE.NCHAR;
			m_dbTypes[10] = OleDbType.Decimal;
			m_ADOTypes[10] = PBADOTYPE.DECIMAL;
			m_dbTypes[11] = OleDbType.Double;
			m_ADOTypes[11] = PBADOTYPE.DOUBLE;
			m_dbTypes[12] = OleDbType.Guid;
			m_ADOTypes[12] = PBADOTYPE.GUID;
			m_dbTypes[13] = OleDbType.Integer;
			m_ADOTypes[13] = PBADOTYPE.INT;
			m_dbTypes[14] = OleDbType.LongVarBinary;
			m_ADOTypes[14] = PBADOTYPE.LONGVARBINARY;
			m_dbTypes[15] = OleDbType.LongVarChar;
			m_ADOTypes[15] = PBADOTYPE.LONGVARCHAR;
			m_dbTypes[16] = OleDbType.LongVarWChar;
			m_ADOTypes[16] = PBADOTYPE.LONGNVARCHAR;
			m_dbTypes[17] = OleDbType.Numeric;
			m_ADOTypes[17] = PBADOTYPE.NUMERIC;
			m_dbTypes[18] = OleDbType.Single;
			m_ADOTypes[18] = PBADOTYPE.REAL;
			m_dbTypes[19] = OleDbType.SmallInt;
			m_ADOTypes[19] = PBADOTYPE.SMALLINT;
			m_dbTypes[20] = OleDbType.TinyInt;
			m_ADOTypes[20] = PBADOTYPE.TINYINT;
			m_dbTypes[21] = OleDbType.UnsignedBigInt;
			m_ADOTypes[21] = PBADOTYPE.UNSIGNEDBIGINT;
			m_dbTypes[22] = OleDbType.UnsignedInt;
			m_ADOTypes[22] = PBADOTYPE.UNSIGNEDINT;
			m_dbTypes[23] = OleDbType.UnsignedSmallInt;
			m_ADOTypes[23] = PBADOTYPE.UNSIGNEDSMALLINT;
			m_dbTypes[24] = OleDbType.UnsignedTinyInt;
			m_ADOTypes[24] = PBADOTYPE.UNSIGNEDTINYINT;
			m_dbTypes[25] = OleDbType.VarBinary;
			m_ADOTypes[25] = PBADOTYPE.VARBINARY;
			m_dbTypes[26] = OleDbType.VarChar;
			m_ADOTypes[26] = PBADOTYPE.VARCHAR;
			m_dbTypes[27] = OleDbType.VarNumeric;
			m_ADOTypes[27] = PBADOTYPE.VARNUMERIC;
			m_dbTypes[28] = OleDbType.VarWChar;     // VarWChar type only
			m_ADOTypes[28] = PBADOTYPE.NVARCHAR;
			m_dbTypes[29] = OleDbType.Variant;
			m_ADOTypes[29] = PBADOTYPE.VARIANT;
		} //InitialTypeMap
		
		/// <summary>
		/// Must run after the header-row trim, so that entry i is the ColumnSize of reader column
		/// i.
		/// </summary>
		private void GetFieldsLength() {
			
			ArrayList		lenList = new ArrayList();
			
			foreach (DataRow dr in m_schemaTable.Rows) {
				lenList.Add(dr["ColumnSize"]);
			}
			
			m_colLenArray = lenList.ToArray();
		} //GetFieldsLength
		
		/// <summary>
		/// Replaces data, an OleDbType code of any integer type, with the matching PBADOTYPE code
		/// as an int. A code missing from the table gives INVALID, or DBTIMESTAMP when m_dbms is
		/// Dbms.Oracle.
		/// </summary>
		private void DbTypeToPBADOType(ref object data) {
			
			OleDbType	dbType = (OleDbType) Convert.ToUInt16(data);
			PBADOTYPE	PBADOType;
			
			int index = System.Array.IndexOf(m_dbTypes, dbType);
			
			if (index == -1) {
				PBADOType = PBADOTYPE.INVALID;
				
				//Oracle time column type return system error.
				//Implement as DBTimeTimestamp as a workaround.
				if (m_dbms == Dbms.Oracle) {
	      	        PBADOType = PBADOTYPE.DBTIMESTAMP;
				}
			} else {
				PBADOType = m_ADOTypes[index];
			}
			
			//Oracle numeric type return system error.
			//Implement as numeric as a workaround.
			if ((m_dbms == Dbms.Oracle) && (PBADOType == PBADOTYPE.VARNUMERIC)) {
				PBADOType = PBADOTYPE.NUMERIC;
			}

			data = (int) PBADOType;
		} //DbTypeToPBADOType
		
		/// <summary>
		/// Type codes missing from the table, such as SQLTIMESTAMP, fall back to VarChar.
		/// </summary>
		private OleDbType PBADOTypeToOleDbType(PBADOTYPE type) {
			OleDbType	dbType;
			
			int index = System.Array.IndexOf(m_ADOTypes, type);
			
			if (index == -1) {
				dbType = OleDbType.VarChar;
			} else {
				dbType = m_dbTypes[index];
			}
			
			return dbType;
		}

		/// <summary>
		/// Runs a fixed command text once right after connecting. An OleDbException here is
		/// ignored, so the connect result and error state stay as Connect left them.
		/// </summary>
		private void SetMerantKey() {
			try {
				m_command = m_cnn.CreateCommand();
				m_command.CommandText = "{IVPB,DRIVER_UNLOCK_KEY_PLACEHOLDER}";
				m_command.ExecuteNonQuery();
			} catch (OleDbException e) {
				// do nothing; bad key, but doesn't matter because we aren't using the lib to talk to the backend.
				e.ToString();
			}
		}
		
		//for execution error
		private void ProcessError(OleDbException e) {
			
			// Works like OnInfoMessage but marks the call as failed. With no error entries, the
			// exception's message replaces mb_errMessage and its ErrorCode becomes the code.
			// Otherwise, each entry is appended to the existing text and the code ends as the last
			// entry's NativeError.
			if (e.Errors.Count == 0) {
				mb_errMessage = e.Message;
				mb_errCode = e.ErrorCode;
			} else {
				for (int i=0; i<e.Errors.Count; i++) {
					mb_errMessage +="Index #" + i + " Message: " + e.Errors[i].Message + " NativeError: " + e.Errors[i].NativeError + " Source: " + e.Errors[i].Source + " SQLState: " + e.Errors[i].SQLState + " ";
					
					mb_errCode = e.Errors[i].NativeError;
				}
			}
			
			mb_return = DbReturn.Failed;
		}//ProcessError
		
	} //class
}
