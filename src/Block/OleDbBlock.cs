using System;
using Sybase.PowerBuilder.Db.Data;

namespace Sybase.PowerBuilder.Db.Block {
	/// <summary>
	/// OLE DB implementation of the database block.
	/// </summary>
	internal class OleDbBlock : DbBlock {
		/// <summary>
		/// Both type arrays are parallel and this long; index i of m_dbTypes corresponds to index i
		/// of mb_ADOTypes.
		/// </summary>
		private const int m_CTypes = 30;
		private System.Data.OleDb.OleDbType[] m_dbTypes;
		private event System.Data.OleDb.OleDbInfoMessageEventHandler m_InfoMessage;
		//
		// c'tor for connection block
		//
		public OleDbBlock(int iCmdTimeOut)
			: base(iCmdTimeOut) {
			mb_driver = DbDrivers.OleDb;
			this.InitialTypeMap();
		}
		//
		// c'tor for command block
		//
		public OleDbBlock(uint id, DbBlock blk)
			: base(id, blk) {
			OleDbBlock oleBlock = blk as OleDbBlock;
			if (oleBlock == null) {
				throw new System.Exception("Wrong command block object, expect OleDbBlock type");
			}
			// A command block shares the connection block's type map array and does not build its
			// own.
			m_dbTypes = oleBlock.m_dbTypes;
			m_InfoMessage = new System.Data.OleDb.OleDbInfoMessageEventHandler(OnInfoMessage);
			((System.Data.OleDb.OleDbConnection)mb_iCnn).InfoMessage += m_InfoMessage;
		}
		//
		// InfoMessage Event Handler
		//
		protected void OnInfoMessage(object sender, System.Data.OleDb.OleDbInfoMessageEventArgs args) {
			// A message without error records is stored as a warning with code 1; otherwise every
			// record is appended and the code ends up as the last record's native error.
			if (args.Errors.Count == 0) {
				this.mb_warningMessage = args.Message;
				this.mb_errCode = 1;
			}
			else {
				for (int i = 0; i < args.Errors.Count; i++) {
					this.mb_warningMessage += "Index #" + i +
						" Message: " + args.Errors[i].Message +
						" NativeError: " + args.Errors[i].NativeError +
						" Source: " + args.Errors[i].Source +
						" SQLState: " + args.Errors[i].SQLState +
						" ";
					this.mb_errCode = args.Errors[i].NativeError;
				}
			}
			this.mb_return = DbReturn.Warning;
		}
		//
		// connects to database
		//
		internal override void Connect(System.String cnnStr, IsoLevel level, out Dbms dbms) {
			bool setKey = false;
			// initialize data
			this.ClearErrors();
			dbms = Dbms.Unknown;

			try {
				// instantiate IDbConnection
				this.mb_iCnn = new System.Data.OleDb.OleDbConnection();
				this.m_InfoMessage = new System.Data.OleDb.OleDbInfoMessageEventHandler(OnInfoMessage);
				((System.Data.OleDb.OleDbConnection)mb_iCnn).InfoMessage += m_InfoMessage;
				// open adoCnn with passed in cnnstr
				this.mb_iCnn.ConnectionString = cnnStr;
				this.mb_iCnn.Open();
				setKey = GetDBMS();
				// returns cnn type
				dbms = this.mb_dbms;
				// The connection is closed before the exception, so an unsupported provider does
				// not leave an open connection behind.
				if (dbms == Dbms.Error) {
					this.mb_iCnn.Close();
					throw new System.Exception("pbado doesn't support provider " +
						((System.Data.OleDb.OleDbConnection)mb_iCnn).Provider);
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				this.ProcessError(oleDbException);
			}
            // Runs after the try block even if an OleDbException was recorded, but setKey is only
            // true once GetDBMS has run on an opened connection.
            if (setKey) {
                // This is required by Merant's driver for PowerBuilder.
                SetMerantKey();
            }
            this.mb_isoLevel = GetSysIsolation(level);
		}
		//
		// This is used to get connect from a command block (SetBlob)
		//
		internal override void GetConnect(int cnnId, out Dbms dbms) {
			// initialize date
			this.ClearErrors();
			dbms = Dbms.Unknown;
			// retrieve object from sharing by the sharing key
			System.Object obj = Sharing.GetSharingObject(cnnId);
			// expected IDbConnection or IDbTransaction, attempt
			// to convert the passed in object to IDbConnection
			this.mb_iCnn = obj as System.Data.IDbConnection;
			// The shared object may be either a connection or a transaction; a transaction
			// supplies its own connection.
			if (this.mb_iCnn != null) {
				// if it is IDbConnection
				// no transaction is available
				this.mb_iTrans.transaction = null;
			}
			else {
				// test IDbTransaction
				this.mb_iTrans.transaction = obj as System.Data.IDbTransaction;
				if (this.mb_iTrans.transaction != null) {
					// gets connection from transaction
					this.mb_iCnn = this.mb_iTrans.transaction.Connection;
				}
				else {
					// wrong object, throws not-a-connection exception
					this.mb_iCnn = null;
					throw new System.Exception("Wrong object was sent to pbado.");
				}
			}
			this.m_InfoMessage = new System.Data.OleDb.OleDbInfoMessageEventHandler(OnInfoMessage);
			((System.Data.OleDb.OleDbConnection)mb_iCnn).InfoMessage += m_InfoMessage;
			// get connection type
			GetDBMS();
			// returns connection type
			dbms = this.mb_dbms;
			// check whether this is supported database type
			if (dbms != Dbms.Error) {
				// Marking the block shared stops Disconnect from closing a connection owned by
				// another block.
				this.mb_bShared = true;
			}
			else {
				throw new System.Exception("Pbado doesn't support provider " +
					((System.Data.OleDb.OleDbConnection)mb_iCnn).Provider);
			}
		}
		//
		// retrieves schema table and query result columns
		//
		internal override void GetSchemaData(DbSchema type, System.Object[] restrictions, RstStatus flag, out int iCount, out object[] datas) {
			iCount = 0;
			// initialize data
			datas = null;
			// Errors from an earlier call are cleared only when the last result was not Success.
			if (this.mb_return != DbReturn.Succeeded) {
				this.ClearErrors();
			}
			this.mb_schema = type;
			System.Guid guid;
			if (this.mb_schema == DbSchema.Tables) {
				guid = System.Data.OleDb.OleDbSchemaGuid.Tables;
			}
			else if (this.mb_schema == DbSchema.Literal) {
				guid = System.Data.OleDb.OleDbSchemaGuid.DbInfoLiterals;
			}
			else if (this.mb_schema == DbSchema.Procedures) {
				guid = System.Data.OleDb.OleDbSchemaGuid.Procedures;
			}
			else if (this.mb_schema == DbSchema.ProcParms) {
				guid = System.Data.OleDb.OleDbSchemaGuid.Procedure_Parameters;
			}
			else if (this.mb_schema == DbSchema.Columns) {
				guid = System.Data.OleDb.OleDbSchemaGuid.Columns;
			}
			else if (this.mb_schema == DbSchema.Indexes) {
				guid = System.Data.OleDb.OleDbSchemaGuid.Indexes;
			}
			else if (this.mb_schema == DbSchema.PrimaryKeys) {
				guid = System.Data.OleDb.OleDbSchemaGuid.Primary_Keys;
			}
			else if (this.mb_schema == DbSchema.ForeignKeys) {
				guid = System.Data.OleDb.OleDbSchemaGuid.Foreign_Keys;
			}
			else { // DbSchema.Types
				guid = System.Data.OleDb.OleDbSchemaGuid.Provider_Types;
			}
			this.mb_schemaTable = null;
			try {
                this.mb_schemaTable = ((System.Data.OleDb.OleDbConnection)mb_iCnn).GetOleDbSchemaTable(guid, restrictions);
				if (this.mb_schemaTable != null) {
					// With RstStatus.Close only the row count is returned and no row data is
					// built.
					if (flag == RstStatus.Close) {
						// count is total number of rows
						iCount = this.mb_schemaTable.Rows.Count;
					}
					else {
						// allocate array for datas
						GetSchemaTableData(out datas);
						if (datas != null) {
							// count is current row number in result set; PB now
							// doesn't check this value.
							iCount = datas.Length;
						}
					}
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				this.ProcessError(oleDbException);
			}
		}
		internal override void ExecuteProcedure(System.String procName, System.Object[] parameters, System.Int32 iRst, out System.Object[] parmInfo, out System.Int32 iNumber, out System.Object[] datas) {
			int parmIndex = 0;
			System.Collections.ArrayList outParmInfos = null;
			System.Collections.ArrayList spOutParmIndexArray = null;
			this.mb_schemaTable = null;
			this.mb_colLenArray = null;
			parmInfo = null;
			// initialize data
			System.Data.OleDb.OleDbParameter dbParam = null;
			System.Object dbParamType = null;
			this.mb_spOutParmIndex = null;
			iNumber = 0;
			datas = null;
			// check return value, if necessary clear values
			if (this.mb_return != DbReturn.Succeeded) {
				this.ClearErrors();
			}
			try {
				// create command object and set commandtext
				this.CreateCommand(procName);
				// set commandType
				this.mb_iCommand.CommandType = System.Data.CommandType.StoredProcedure;
				if (parameters != null) {
					System.Data.OleDb.OleDbCommandBuilder.DeriveParameters((System.Data.OleDb.OleDbCommand)mb_iCommand);
					if (mb_iCommand.Parameters.Count <= 0) {
						throw new System.Exception("No parameter is found in " + procName);
					}
					outParmInfos = new System.Collections.ArrayList();
					spOutParmIndexArray = new System.Collections.ArrayList();
					int parmCount = 0, start = 0;
					// parameters is read as consecutive triples of name, direction and value; a
					// length that is not a multiple of three throws IndexOutOfRangeException on
					// the short final triple.
					while (parmIndex < parameters.Length) {
						int notfound = 0;
						start = parmIndex;
						string parmName = System.Convert.ToString(parameters[parmIndex]).ToLower();
						parmIndex++;
						int parmDir = System.Convert.ToInt32(parameters[parmIndex]);
						parmIndex++;
						System.Object dbValue = parameters[parmIndex];
						parmIndex++;

						if (parmCount >= mb_iCommand.Parameters.Count) {
							throw new System.Exception((System.String)parameters[start] + " is not a parameter for procedure " + procName);
						}
						// The search starts after the last matched parameter, so caller triples
						// must follow the procedure's declared parameter order; a name that
						// appears earlier than the previous match is reported as not a parameter.
						for (int i = parmCount; i < mb_iCommand.Parameters.Count; i++) {
							dbParam = (System.Data.OleDb.OleDbParameter)mb_iCommand.Parameters[i];
							dbParamType = dbParam.OleDbType;

							// A RETURN direction asks for the return value and matches on direction
							// only, ignoring the supplied name; INPUT and OUTPUT match on the
							// lower-cased parameter name.
							if (parmDir == (int)PBVALUE.RETURN) {
								notfound = 2;
								if (dbParam.Direction != System.Data.ParameterDirection.ReturnValue) {
									continue;
								}
								else {
									notfound = 0;
									// found return value
									this.DbTypeToPBADOType(ref dbParamType);
									outParmInfos.Add(dbParamType);
									outParmInfos.Add(dbParam.Size);
									spOutParmIndexArray.Add(i);
									// parmCount marks the next derived parameter to search from,
									// so each derived parameter can be matched at most once.
									parmCount = i + 1;
									break;
								}
							}
							else {
								notfound = 1;
								string dbParamName = dbParam.ParameterName.ToLower();
								if (dbParamName == parmName) {
									// found the parameter
									SetParmValue(dbParam, dbValue, true);
									if (parmDir == (int)PBVALUE.INPUT) {
										dbParam.Direction = System.Data.ParameterDirection.Input;
									}
									else {
										// A caller-declared output parameter that the procedure
										// derives as input-only is rejected before execution,
										// instead of returning no value.
										if (dbParam.Direction == System.Data.ParameterDirection.Input) {
											throw new System.Exception(dbParam.ParameterName + " is declared by PB as OUTPUT but it is not defined as OUTPUT in the procedure.");
										}
										this.DbTypeToPBADOType(ref dbParamType);
										outParmInfos.Add(dbParamType);
										outParmInfos.Add(dbParam.Size);
										spOutParmIndexArray.Add(i);
									}
									notfound = 0;
									parmCount = i + 1;
									break;
								}
							}
						}
						if (notfound != 0) {
							if (notfound == 2) {
								throw new System.Exception("Procedure " + procName + " has no Return Value.");
							}
							else {
								throw new System.Exception((System.String)parameters[start] + " is not a parameter for procedure " + procName);
							}
						}
					}
				}
				// command executing
				this.mb_iReader = this.mb_iCommand.ExecuteReader();
				// process reader
				iNumber = this.ProcessReader(true, iRst, out datas);
				// parmInfo holds a type code and a size for each output or return parameter, in
				// the same order as mb_spOutParmIndex, which FetchSPParmValue relies on to pair
				// types[i] with a derived parameter.
				if (outParmInfos != null && outParmInfos.Count > 0) {
					parmInfo = outParmInfos.ToArray();
				}
				if (spOutParmIndexArray != null && spOutParmIndexArray.Count > 0) {
					this.mb_spOutParmIndex = spOutParmIndexArray.ToArray();
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				// handle OLE exceptions
				this.ProcessError(oleDbException);
			}
		}
		//
		// Assemble stored procedure output parameter values
		//
		internal override void FetchSPParmValue(int[] types, out System.Object[] values) {
			int parmIndex = 0;
			values = null;
			System.Data.OleDb.OleDbParameter dbParm = null;
			// FetchSPParmValue is only usable after ExecuteProcedure has recorded at least one
			// output or return parameter.
			if (mb_spOutParmIndex == null || mb_spOutParmIndex.Length == 0) {
				throw new System.Exception("Missing output parameters index");
			}
			System.Collections.ArrayList valuesArray = new System.Collections.ArrayList();

			try {
				for (int i = 0; i < mb_spOutParmIndex.Length; i++) {
                    parmIndex = (int)mb_spOutParmIndex[i];
                    dbParm = (System.Data.OleDb.OleDbParameter)mb_iCommand.Parameters[parmIndex];
					this.GetSPOutParmValue((PBADOTYPE)types[i], dbParm.Value, valuesArray);
				}
				if (valuesArray.Count > 0) {
					values = valuesArray.ToArray();
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				// handle OLE exceptions
				this.ProcessError(oleDbException);
			}
		}
		//
		// Move parameter values to executing command
		//
		private void SetParmValue(System.Data.OleDb.OleDbParameter spParm, System.Object data, bool flag) {
			// flag is true when parameters were derived from the procedure, so their size is kept;
			// otherwise a null value still gets size 1 for the provider.
			if (data == null || data == System.DBNull.Value) {
				spParm.Value = System.DBNull.Value;
				if (!flag) {
					spParm.Size = 1;
				}
			}
			else {
				if (spParm.OleDbType == System.Data.OleDb.OleDbType.Date ||
					spParm.OleDbType == System.Data.OleDb.OleDbType.DBDate ||
					spParm.OleDbType == System.Data.OleDb.OleDbType.DBTimeStamp) {
						// Date values arrive as strings and are parsed with the invariant culture,
						// so they do not depend on the machine's regional settings.
						spParm.Value = System.DateTime.Parse((System.String)data, System.Globalization.CultureInfo.InvariantCulture);
				}
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.DBTime) {
					spParm.Value = System.TimeSpan.Parse((System.String)data);
				}
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.Currency ||
						spParm.OleDbType == System.Data.OleDb.OleDbType.Numeric ||
						spParm.OleDbType == System.Data.OleDb.OleDbType.Decimal ||
						spParm.OleDbType == System.Data.OleDb.OleDbType.VarNumeric) {
					string strValue = (System.String)data;
					spParm.Value = decimal.Parse(strValue, System.Globalization.CultureInfo.InvariantCulture);
					if (!flag) {
						// Scale is the count of characters after the first '.', for example
						// "123.450" gives scale 3; a value with no '.' leaves Scale unchanged.
						int index = strValue.IndexOf('.');
						if (index != -1) {
							spParm.Scale = (byte)(strValue.Length - index - 1);
						}
					}
				}
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.BigInt ||
					spParm.OleDbType == System.Data.OleDb.OleDbType.UnsignedBigInt) {
					spParm.Value = System.Int64.Parse((System.String)data);
				}
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.Boolean) {
					int intData = System.Convert.ToInt16(data);
					bool boolData;
					if (intData == 0) {
						boolData = false;
					}
					else {
						boolData = true;
					}
					spParm.Value = boolData;
				}
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.TinyInt ||
					spParm.OleDbType == System.Data.OleDb.OleDbType.UnsignedTinyInt) {
                    spParm.Value = System.Convert.ToByte(data);
				}
                else if (spParm.OleDbType == System.Data.OleDb.OleDbType.Binary ||
                    spParm.OleDbType == System.Data.OleDb.OleDbType.VarBinary ||
                    spParm.OleDbType == System.Data.OleDb.OleDbType.LongVarBinary) {
                    // Binary values are sent as given, with a large size when the parameter was
                    // built here.
                    spParm.Value = (byte[])data;
                    if (!flag) {
                        spParm.Size = 10240000;
                    }
                }
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.Double) {
					spParm.Value = System.Convert.ToDouble(data);
				}
                else if (spParm.OleDbType == System.Data.OleDb.OleDbType.Single) {
					spParm.Value = System.Convert.ToSingle(data);
				}
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.SmallInt ||
					spParm.OleDbType == System.Data.OleDb.OleDbType.UnsignedSmallInt) {
					spParm.Value = System.Convert.ToInt16(data);
				}
				else if (spParm.OleDbType == System.Data.OleDb.OleDbType.Integer ||
					spParm.OleDbType == System.Data.OleDb.OleDbType.UnsignedInt) {
					spParm.Value = System.Convert.ToInt32(data);
				}
				else {
					spParm.Value = data;
					// Sizes are taken from the string length, and an empty string still gets size
					// 1; non-string data in this branch throws InvalidCastException.
					if (!flag) {
						spParm.Size = ((System.String)data).Length;
						if (spParm.Size == 0) {
							spParm.Size = 1;
						}
					}
				}
			}
		}
		//
		// This DLL is only for PowerBuilder ADO.
		// This is no PB runtime requirements. 
		//
		internal override void RpcExecute(System.String name, System.Object[] paramsInfo, out System.Object[] values, out System.Int32 iNumber) {
			// initialize data
			values = null;
			iNumber = 0;
			// check return value, if necessary clear values
			if (this.mb_return != DbReturn.Succeeded) {
				this.ClearErrors();
			}
			// execute commandtext
			try {
				// create command object and set commandtext
				this.CreateCommand(name);
				// set commandType
                this.mb_iCommand.CommandType = System.Data.CommandType.StoredProcedure;
				// pass parameters
				System.String parmName;
				System.Data.OleDb.OleDbType dbType;
				System.Data.OleDb.OleDbParameter parm;
				System.Object data;
				PBADOTYPE pbType;
				System.Int32 parmDir;
				System.Collections.ArrayList outValues;
				int iNext = 0;
				if (paramsInfo != null) {
					int iParm = 0;
					while (iNext < paramsInfo.Length) {
						parmDir = System.Convert.ToInt32(paramsInfo[iNext]);
						iNext++;
						pbType = (PBADOTYPE)System.Convert.ToInt32(paramsInfo[iNext]);
						iNext++;
						data = paramsInfo[iNext];
						iNext++;

						if (parmDir == (int)PBVALUE.RETURN) {
							// RETURN_VALUE
							parmName = "RETURN_VALUE";
						}
						else {
							parmName = "Param" + iParm;
						}
						iParm++;
						// Because PowerBuilder treats BLOBs as LongVarchars(SQL_LONGVARCHAR),
						// we have to convert PBADO_SQL_TYPE_LONGVARCHAR to PBADO_SQL_TYPE_WLONGVARCHAR
						// for PB.  This isn't necessary for ASA.
						if (this.mb_dbms != Dbms.Asa) {
							if (pbType == PBADOTYPE.CHAR) {
								pbType = PBADOTYPE.NCHAR;
							}
							else if (pbType == PBADOTYPE.VARCHAR) {
								pbType = PBADOTYPE.NVARCHAR;
							}
							else if (pbType == PBADOTYPE.LONGVARCHAR) {
								pbType = PBADOTYPE.LONGNVARCHAR;
							}
						}
						// convert blob type to RDBMS specific 
						dbType = PBADOTypeToOleDbType(pbType);
						parm = ((System.Data.OleDb.OleDbCommand)this.mb_iCommand).Parameters.Add(parmName, dbType);
						//
						// Because the C++ driver set return value size as well, the OleDbCommandBuilder
						// doesn't seem can filter out USE-LESS output parameters, which the drivers have
						// already taken care ouput paarameter. For ASA driver, there are no return value.
						// NOTE. So far, we are fully relying on PB datatypes myself.
						//
						if (parmDir == (int)PBVALUE.RETURN) {
							// use user's preference 
							parm.Direction = System.Data.ParameterDirection.ReturnValue;
						}
						else if (parmDir == (int)PBVALUE.OUTPUT) {
							parm.Direction = System.Data.ParameterDirection.InputOutput;
						}
						else {
							parm.Direction = System.Data.ParameterDirection.Input;
						}
						this.SetParmValue(parm, data, false);
					}
				}
				// execute the sql with no expectations of a result
				iNumber = this.mb_iCommand.ExecuteNonQuery();
				if (paramsInfo != null) {
					outValues = new System.Collections.ArrayList();
					for (int i = 0; i < this.mb_iCommand.Parameters.Count; i++) {
						parm = (System.Data.OleDb.OleDbParameter)this.mb_iCommand.Parameters[i];
						if (parm.Direction != System.Data.ParameterDirection.Input) {
							// Each parameter occupies three slots (direction, type, value) in
							// paramsInfo and parameters were added one per triple, so parameter
							// i's type sits at i*3+1; for i = 2 that is slot 7.
							iNext = i * (int)DbVal.TOTAL + 1;
							pbType = (PBADOTYPE)System.Convert.ToInt32(paramsInfo[iNext]);
							this.GetSPOutParmValue(pbType, parm.Value, outValues);
						}
					}
					if (outValues.Count > 0) {
						values = outValues.ToArray();
					}
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				// handle OLE exceptions
				this.ProcessError(oleDbException);
			}
		}
		//
		// disconnect from datasource
		//
		internal override void Disconnect() {
			try {
				this.CloseReader();
				((System.Data.OleDb.OleDbConnection)mb_iCnn).InfoMessage -= m_InfoMessage;
				if (!this.mb_bShared) {
					// close connection
					this.mb_iCnn.Close();
				}
				else {
					this.mb_iCnn = null;
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				// handle OLE exceptions
				this.ProcessError(oleDbException);
			}
		}
		//
		// read blob value from database;
		//
		internal override void ReadBlob(System.String sCommand, out System.Object blob) {
			blob = null;
			System.Data.OleDb.OleDbConnection cnTemp = null;
			System.Data.OleDb.OleDbCommand cmdTemp = null;
			System.Data.OleDb.OleDbDataReader drTemp = null;

			if (this.mb_return != DbReturn.Succeeded) {
				this.ClearErrors();
			}
			try {
				// check current reader status
				if (this.mb_iReader != null && !this.mb_iReader.IsClosed) {
					// Using datareader and connections. Open new connection, a clone with the login
					// (the connection string of an open connection lacks the password).
					cnTemp = (System.Data.OleDb.OleDbConnection)((System.ICloneable)mb_iCnn).Clone();
					cnTemp.Open();
					cmdTemp = new System.Data.OleDb.OleDbCommand(sCommand, cnTemp);
				}
				else {
					cmdTemp = new System.Data.OleDb.OleDbCommand(sCommand, (System.Data.OleDb.OleDbConnection)mb_iCnn, (System.Data.OleDb.OleDbTransaction)this.mb_iTrans.transaction);
				}
				drTemp = cmdTemp.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
				if (drTemp != null) {
					blob = this.ReadBlob(drTemp);
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				this.ProcessError(oleDbException);
			}
			finally {
				// closes temporary dataReader
				if (drTemp != null && !drTemp.IsClosed) {
					drTemp.Close();
				}
				if (cnTemp != null && cnTemp.State == System.Data.ConnectionState.Open) {
					cnTemp.Close();
				}
			}
		}
		//
		// writes blob value to database;
		//
		internal override void WriteBlob(System.String sSchema, System.String sCommand, System.Object blob, out int iAffected) {
			// initialize
			iAffected = 0;
			System.Data.OleDb.OleDbCommand cmdTemp = null;
			System.Data.OleDb.OleDbConnection cnTemp = null;
			if (this.mb_return != DbReturn.Succeeded) {
				this.ClearErrors();
			}
			try {
				// check current reader status
				if (this.mb_iReader != null && !this.mb_iReader.IsClosed) {
					// Using datareader and connections. Open new connection, a clone with the login
					// (the connection string of an open connection lacks the password).
					cnTemp = (System.Data.OleDb.OleDbConnection)((System.ICloneable)mb_iCnn).Clone();
					cnTemp.Open();
					cmdTemp = cnTemp.CreateCommand();
				}
				else {
					cmdTemp = (System.Data.OleDb.OleDbCommand)mb_iCnn.CreateCommand();
					cmdTemp.Transaction = (System.Data.OleDb.OleDbTransaction)this.mb_iTrans.transaction;
				}
				cmdTemp.CommandText = sSchema;

				System.Data.OleDb.OleDbType dbType;
				int dbSize;

				// The schema command's first column row supplies the OLE DB type (item 6) and size
				// (item 2) used for the blob parameter.
				System.Data.DataRow column = GetBlobColumnType(cmdTemp);
				dbType = (System.Data.OleDb.OleDbType)System.Convert.ToInt16(column[6]);
				dbSize = System.Convert.ToInt32(column[2]);

				cmdTemp.CommandText = sCommand;
				cmdTemp.Parameters.Add("blobCol", dbType);
				cmdTemp.Parameters[0].Size = dbSize;
				// NOTE Assuming blob is in the first parameter
				if (blob == null) {
					cmdTemp.Parameters[0].Value = System.DBNull.Value;
				}
				else {
					// For a column that is not a binary type, the bytes are decoded as UTF-16 text
					// before writing.
					if (dbType != System.Data.OleDb.OleDbType.Binary &&
						dbType != System.Data.OleDb.OleDbType.LongVarBinary &&
						dbType != System.Data.OleDb.OleDbType.VarBinary) {
						cmdTemp.Parameters[0].Value = System.Text.Encoding.Unicode.GetString((System.Byte[])blob);
					}
					else {
						cmdTemp.Parameters[0].Value = blob;
					}
				}
				iAffected = cmdTemp.ExecuteNonQuery();
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				this.ProcessError(oleDbException);
			}
			finally {
				if (cnTemp != null && cnTemp.State == System.Data.ConnectionState.Open) {
					cnTemp.Close();
				}
			}
		}
		//
		// executes SQL with bind variables
		//
		internal override void ExecuteWithParms(System.String strCmd, System.Object[] paramsInfo, CmdType type, out System.Int32 iNumber, out System.Object[] datas) {
			// initialize
			iNumber = 0;
			datas = null;
			if (this.mb_return != DbReturn.Succeeded) {
				this.ClearErrors();
			}
			// execute commandtext
			try {
				if (strCmd != null) {
					// create command object and set commandtext
					this.CreateCommand(strCmd);
				}
				// pass parameters
				System.String parmName;
				System.Int32 index = 0;
				System.Data.OleDb.OleDbType dbType;
				System.Object param;
				System.Data.OleDb.OleDbParameter parm;
				PBADOTYPE pbType;
				int iNext = 0;
				// paramsInfo alternates type and value, so a null paramsInfo throws before any
				// command runs.
				while (iNext < paramsInfo.Length) {
					if (strCmd != null) {
						parmName = "Parm" + index;
						pbType = (PBADOTYPE)System.Convert.ToInt32(paramsInfo[iNext]); // even number index is type
						iNext++;
						if (this.mb_dbms != Dbms.Asa) {
							if (pbType == PBADOTYPE.CHAR) {
								pbType = PBADOTYPE.NCHAR;
							}
							else if (pbType == PBADOTYPE.VARCHAR) {
								pbType = PBADOTYPE.NVARCHAR;
							}
							else if (pbType == PBADOTYPE.LONGVARCHAR) {
								pbType = PBADOTYPE.LONGNVARCHAR;
							}
						}
						dbType = PBADOTypeToOleDbType(pbType);
						parm = ((System.Data.OleDb.OleDbCommand)this.mb_iCommand).Parameters.Add(parmName, dbType);
					}
					else {
						parm = (System.Data.OleDb.OleDbParameter)this.mb_iCommand.Parameters[index];
						iNext++;
					}
					param = paramsInfo[iNext]; // odd number index is value
					iNext++;
					this.SetParmValue(parm, param, false);

					index++;
				}
				// execute the sql
				if (type == CmdType.NoQuery) {
					iNumber = this.mb_iCommand.ExecuteNonQuery();
				}
				else {
					// a query: the rows are read through FetchResultSet
					this.mb_iReader = this.mb_iCommand.ExecuteReader();
					iNumber = this.ProcessReader(true, 1, out datas);
				}
			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				// handle OLE exceptions
				this.ProcessError(oleDbException);
			}
		}
		internal override int GetCaseSensitive() {
			string sense = "on";
			int case_sense = 1;

			if (this.mb_dbms != Dbms.Asa) {
				return case_sense;
			}
			string szSql = "select db_property('casesensitive')";

			if (mb_return != DbReturn.Succeeded) {
				ClearErrors();
			}
			System.Data.OleDb.OleDbCommand cmdDbOption;
			System.Data.OleDb.OleDbDataReader drDbOption = null;
			try {

				cmdDbOption = new System.Data.OleDb.OleDbCommand(szSql, (System.Data.OleDb.OleDbConnection)mb_iCnn, (System.Data.OleDb.OleDbTransaction)this.mb_iTrans.transaction);
				drDbOption = cmdDbOption.ExecuteReader(System.Data.CommandBehavior.SingleResult);
				if (drDbOption.Read()) {
					if (!drDbOption.IsDBNull(0))
						sense = System.Convert.ToString(drDbOption[0]);
					sense = sense.ToLower();
				}


				if (sense.IndexOf("off") >= 0)
					case_sense = 0;
				else
					case_sense = 1;

			}
			catch (System.Data.OleDb.OleDbException oleDbException) {
				ProcessError(oleDbException);
			}
			finally {
				if (drDbOption != null)
					drDbOption.Close();
			}

			return case_sense;
		}

		//
		// Check table if there is any blob column
		//
		protected override bool IsBlobBinary(System.Data.DataTable schemaTable) {
			bool flag = false;

			// skip first column
			System.Data.DataRow column;
			// With more than one column the first column is skipped and the second is tested; with
			// exactly one column that column is tested. An empty table throws.
			if (schemaTable.Rows.Count == 1) {
				column = schemaTable.Rows[0];
			}
			else {
				column = schemaTable.Rows[1];
			}
			System.Data.OleDb.OleDbType colType = (System.Data.OleDb.OleDbType)System.Convert.ToInt16(column[6]);

			if (colType == System.Data.OleDb.OleDbType.Binary ||
				colType == System.Data.OleDb.OleDbType.VarBinary ||
				colType == System.Data.OleDb.OleDbType.LongVarBinary)
				flag = true;

			return flag;
		}
		//
		// Gets target RDBMS
		//
		private bool GetDBMS() {
			bool setKey = false;

			string provider = ((System.Data.OleDb.OleDbConnection)mb_iCnn).Provider.ToLower();
			// Checks run in order and the first match wins, so the specific vendor strings must
			// stay ahead of the generic "oracle" and "informix" tests.
			if (provider.IndexOf("sybase.ase") >= 0) {
				this.mb_dbms = Dbms.Ase;
			}
            else if (provider.IndexOf("sybase.oracle") >= 0)
            {
				this.mb_dbms = Dbms.Oracle;
                setKey = true;
            }
			else if (provider.IndexOf("sybase.informix") >= 0) {
				this.mb_dbms = Dbms.Informix;
				setKey = true;
			}
			else if (provider.IndexOf("sybase.sybase") >= 0) {
				this.mb_dbms = Dbms.Ase;
				setKey = true;
			}
			else if (provider.IndexOf("sqloledb") >= 0) {
				this.mb_dbms = Dbms.MsSql;
			}
			else if (provider.IndexOf("asaprov") >= 0) {
				this.mb_dbms = Dbms.Asa;
			}
			else if (provider.IndexOf("oracle") >= 0) {
				// OLE DB for Oracle Provider.
				this.mb_dbms = Dbms.Oracle;
			}
			else if (provider.IndexOf("msdaora") >= 0) {
				// Microsoft OLE DB for Oracle Provider.
				this.mb_dbms = Dbms.Oracle;
			}
			else if (provider.IndexOf("ifxole") >= 0 || 
					provider.IndexOf("informix") >= 0) {
				// OLE DB for Informix Provider.
				this.mb_dbms = Dbms.Informix;
			}
			else if (provider.IndexOf("jet") >= 0) {
				// Microsoft OLE DB for Jet (MDB) Provider. (Access)
				string filename = ((System.Data.OleDb.OleDbConnection)mb_iCnn).DataSource.ToLower();
				// The Jet provider is accepted only when the data source names an .mdb file;
				// anything else is reported as unsupported.
				if (filename.IndexOf(".mdb") >= 0) {
					this.mb_dbms = Dbms.Access;
				}
				else {
					this.mb_dbms = Dbms.Error;
				}
			}
			else {
				this.mb_dbms = Dbms.Error;
			}
			return setKey;
		}
		private void InitialTypeMap() {
			// set up for MS OLE DB Data Provider Types
			this.m_dbTypes = new System.Data.OleDb.OleDbType[m_CTypes];
			this.mb_ADOTypes = new PBADOTYPE[m_CTypes];

			this.m_dbTypes[0] = System.Data.OleDb.OleDbType.BigInt;
			this.mb_ADOTypes[0] = PBADOTYPE.BIGINT;	//	8 bytes

			this.m_dbTypes[1] = System.Data.OleDb.OleDbType.Binary;
			this.mb_ADOTypes[1] = PBADOTYPE.BINARY;	//	1 byte but size is the number of bytes

			this.m_dbTypes[2] = System.Data.OleDb.OleDbType.Boolean;
			this.mb_ADOTypes[2] = PBADOTYPE.BOOL;

			this.m_dbTypes[3] = System.Data.OleDb.OleDbType.Char;
			this.mb_ADOTypes[3] = PBADOTYPE.CHAR;	//	1 byte

			this.m_dbTypes[4] = System.Data.OleDb.OleDbType.Currency;
			this.mb_ADOTypes[4] = PBADOTYPE.MONEY;	//	8 bytes

			this.m_dbTypes[5] = System.Data.OleDb.OleDbType.Date;
			this.mb_ADOTypes[5] = PBADOTYPE.DATE;	//	8 bytes (date and time)

			this.m_dbTypes[6] = System.Data.OleDb.OleDbType.DBDate;
			this.mb_ADOTypes[6] = PBADOTYPE.DBDATE;	//	6 bytes

			this.m_dbTypes[7] = System.Data.OleDb.OleDbType.DBTime;
			this.mb_ADOTypes[7] = PBADOTYPE.DBTIME;	//	6 bytes

			this.m_dbTypes[8] = System.Data.OleDb.OleDbType.DBTimeStamp;
			this.mb_ADOTypes[8] = PBADOTYPE.DBTIMESTAMP;	//	16 bytes

			this.m_dbTypes[9] = System.Data.OleDb.OleDbType.WChar;
			this.mb_ADOTypes[9] = PBADOTYPE.NCHAR;	//	2 bytes

			this.m_dbTypes[10] = System.Data.OleDb.OleDbType.Decimal;
			this.mb_ADOTypes[10] = PBADOTYPE.DECIMAL;	//	(18,0) 19 bytes long  18 digits total, 0 after the decimal point.

			this.m_dbTypes[11] = System.Data.OleDb.OleDbType.Double;
			this.mb_ADOTypes[11] = PBADOTYPE.DOUBLE;	//	8 bytes

			this.m_dbTypes[12] = System.Data.OleDb.OleDbType.Guid;
			this.mb_ADOTypes[12] = PBADOTYPE.GUID;	//	16 bytes

			this.m_dbTypes[13] = System.Data.OleDb.OleDbType.Integer;
			this.mb_ADOTypes[13] = PBADOTYPE.INT;	//	 4  bytes

			this.m_dbTypes[14] = System.Data.OleDb.OleDbType.LongVarBinary;
			this.mb_ADOTypes[14] = PBADOTYPE.LONGVARBINARY; //	0 bytes

			this.m_dbTypes[15] = System.Data.OleDb.OleDbType.LongVarChar;
			this.mb_ADOTypes[15] = PBADOTYPE.LONGVARCHAR; //	0 bytes

			this.m_dbTypes[16] = System.Data.OleDb.OleDbType.LongVarWChar;
			this.mb_ADOTypes[16] = PBADOTYPE.LONGNVARCHAR;	//	0 bytes

			this.m_dbTypes[17] = System.Data.OleDb.OleDbType.Numeric;
			this.mb_ADOTypes[17] = PBADOTYPE.NUMERIC;	//	(18,0) 19 bytes long

			this.m_dbTypes[18] = System.Data.OleDb.OleDbType.Single;
			this.mb_ADOTypes[18] = PBADOTYPE.REAL;	//	 4 byte

			this.m_dbTypes[19] = System.Data.OleDb.OleDbType.SmallInt;
			this.mb_ADOTypes[19] = PBADOTYPE.SMALLINT;	//	2 bytes

			this.m_dbTypes[20] = System.Data.OleDb.OleDbType.TinyInt;
			this.mb_ADOTypes[20] = PBADOTYPE.TINYINT;	//	 1 byte

			this.m_dbTypes[21] = System.Data.OleDb.OleDbType.UnsignedBigInt;
			this.mb_ADOTypes[21] = PBADOTYPE.UNSIGNEDBIGINT;	//	8 bytes

			this.m_dbTypes[22] = System.Data.OleDb.OleDbType.UnsignedInt;
			this.mb_ADOTypes[22] = PBADOTYPE.UNSIGNEDINT;	//	4 bytes

			this.m_dbTypes[23] = System.Data.OleDb.OleDbType.UnsignedSmallInt;
			this.mb_ADOTypes[23] = PBADOTYPE.UNSIGNEDSMALLINT;	//	2 bytes

			this.m_dbTypes[24] = System.Data.OleDb.OleDbType.UnsignedTinyInt;
			this.mb_ADOTypes[24] = PBADOTYPE.UNSIGNEDTINYINT;	//	1 byte

			this.m_dbTypes[25] = System.Data.OleDb.OleDbType.VarBinary;
			this.mb_ADOTypes[25] = PBADOTYPE.VARBINARY;

			this.m_dbTypes[26] = System.Data.OleDb.OleDbType.VarChar;
			this.mb_ADOTypes[26] = PBADOTYPE.VARCHAR; //	0(for cursor)  3000 (for query spec.)

			this.m_dbTypes[27] = System.Data.OleDb.OleDbType.VarNumeric;
			this.mb_ADOTypes[27] = PBADOTYPE.VARNUMERIC;  //	(18,0) 19 bytes long	18 digits total, 0 after the decimal point.

			this.m_dbTypes[28] = System.Data.OleDb.OleDbType.VarWChar;
			this.mb_ADOTypes[28] = PBADOTYPE.NVARCHAR;	//	0(for cursor) 2* 3000 (if not specified)

			this.m_dbTypes[29] = System.Data.OleDb.OleDbType.Variant;
			this.mb_ADOTypes[29] = PBADOTYPE.VARIANT;	//	16 bytes
		}
		//
		// Adjust data for PB's usage
		//
		protected override void AdjustSchemaData(ref System.Object[] datas) {
			System.Collections.ArrayList dsaArray = null;
			System.Object obj;
			// changes long to int
			for (int i = 0; i < datas.Length; i++) {
				// Int64 catalogue values are narrowed to Int32; a value outside the Int32 range
				// throws OverflowException.
				if (datas[i] != null && datas[i] is System.Int64) {
					datas[i] = System.Convert.ToInt32(datas[i]); // convert long to int
				}
			}
			// special handling
			if (this.mb_schema == DbSchema.Types) {
				// TYPE_NAME ; DATA_TYPE
				DbTypeToPBADOType(ref datas[1]);
			}
			else if (this.mb_schema == DbSchema.Columns) {
				// DATA_TYPE
				DbTypeToPBADOType(ref datas[11]);
			}
			else if (this.mb_schema == DbSchema.ResultSet) {
				// COLUMN_NAME; DATA_TYPE
				DbTypeToPBADOType(ref datas[6]);
			}
			else if (this.mb_schema == DbSchema.ProcParms) {
				// PARM_TYPE ; DATA_TYPE
				DbTypeToPBADOType(ref datas[9]);
				// PARAMETER_NAME ; PARAMETER_TYPE ; TYPE_NAME ; CHARACTER_MAXIMUM_LENGTH ; NUMERIC_PRECISION ; NUMERIC_SCALE
				dsaArray = new System.Collections.ArrayList(datas);
				// PARAMETER_NAME
				dsaArray.RemoveAt(4);
				// Indexes here are positions in the list after the RemoveAt above has shifted
				// everything left by one, so the order of these removals and inserts must be kept.
				dsaArray.RemoveRange(5, 3);
				// PARAMETER_TYPE
				dsaArray.Insert(6, datas[15]);
				// TYPE_NAME
				dsaArray.Insert(7, null);
				// Trims everything past the ninth entry, so the parameter row returned is always
				// nine values long whatever the provider supplied.
				dsaArray.RemoveRange(9, dsaArray.Count - 9);
				datas = dsaArray.ToArray();
			}
			else if (this.mb_schema == DbSchema.PrimaryKeys) {
				// PK_TABLE_NAME
				dsaArray = new System.Collections.ArrayList(datas);
				dsaArray.RemoveRange(4, 2);
				datas = dsaArray.ToArray();
			}
			else if (this.mb_schema == DbSchema.Indexes) {
				dsaArray = new System.Collections.ArrayList(datas);
				// INDEX_NAME ; SORT_BOOKMARK ; AUTO_UPDATE ; DESCENDING
				obj = 1;
				// A true value in item 7 maps to 0 and false or null maps to 1, the reverse of the
				// item 8 mapping below.
				if (datas[7] != null && datas[7] != System.DBNull.Value && System.Convert.ToBoolean(datas[7])) {
					obj = 0;
				}
				dsaArray.RemoveAt(3);
				dsaArray.Insert(3, obj);
				obj = 0;
				if (datas[8] != null && datas[8] != System.DBNull.Value && System.Convert.ToBoolean(datas[8])) {
					obj = 1;
				}
				dsaArray.Insert(6, obj);
				dsaArray.Insert(7, datas[16]);
				dsaArray.Insert(8, datas[17]);
				// ASC_OR_DESC
				obj = null;
				// Sort direction codes 1 and 2 become "A" and "D"; any other value or null gives
				// null.
				if (datas[20] != null && datas[20] != System.DBNull.Value) {
					System.Int16 shValue = System.Convert.ToInt16(datas[20]);
					if (shValue == 1) {
						obj = "A";
					}
					else if (shValue == 2) {
						obj = "D";
					}
				}
				dsaArray.Insert(9, obj);
				dsaArray.Insert(10, datas[6]);
				// rest
				dsaArray.RemoveRange(11, dsaArray.Count - 11);
				datas = dsaArray.ToArray();
			}
			else if (this.mb_schema == DbSchema.ForeignKeys) {
				// FK_NAME
				dsaArray = new System.Collections.ArrayList(datas);
				dsaArray.RemoveRange(4, 2);
				// PK_NAME
				dsaArray.RemoveRange(8, 2);
				// This removal runs after the two RemoveRange calls, so index 11 is counted in the
				// already shortened list, not in the provider's original row.
				dsaArray.RemoveAt(11);
				datas = dsaArray.ToArray();

				// convert string to index
				if (datas[10] != null && datas[10] != System.DBNull.Value) {
					System.String parmValue = (System.String)datas[10];
					if (parmValue.Equals("CASCADE")) {
						obj = 0;
					}
					else if (parmValue.Equals("NO ACTION")) {
						obj = 1;
					}
					else {
						obj = 2;
					}
					datas[10] = obj;
				}
			}
			// Cleanup
			if (dsaArray != null) {
				dsaArray.Clear();
			}
		}
		//
		// Convert ADO data type to Powerbuilder
		//
		protected override void DbTypeToPBADOType(ref System.Object data) {
			// data is enum
			System.Data.OleDb.OleDbType dbType = (System.Data.OleDb.OleDbType)System.Convert.ToUInt16(data);

			PBADOTYPE pbType;
			int index = System.Array.IndexOf(m_dbTypes, dbType);
			// A type missing from the map is INVALID, except on Oracle, where it becomes
			// DBTIMESTAMP.
			if (index == -1) {
				pbType = PBADOTYPE.INVALID;
				// Oracle's DateTime is DBTimeStamp!
				if (this.mb_dbms == Dbms.Oracle) {
					pbType = PBADOTYPE.DBTIMESTAMP;
				}
			}
			else {
				pbType = mb_ADOTypes[index];
			}
			// Oracle's Numeric is always VARNUMERIC! 
			if (this.mb_dbms == Dbms.Oracle && pbType == PBADOTYPE.VARNUMERIC) {
				pbType = PBADOTYPE.NUMERIC;
			}
			// cast back to object
			data = (int)pbType;
		}

		// Convert PB type to DBType
		private System.Data.OleDb.OleDbType PBADOTypeToOleDbType(PBADOTYPE type) {
			// data is enum
			System.Data.OleDb.OleDbType dbType;
			// data is converted to PBADOTypes
			// get index
			int index = System.Array.IndexOf(mb_ADOTypes, type);
			// A PB type with no mapping is sent as VarChar.
			if (index == -1) {
				// Invalid and undefined should be dropped by parameter builder
				dbType = System.Data.OleDb.OleDbType.VarChar;
			}
			else {
				dbType = m_dbTypes[index];
			}
			return dbType;
		}
		//
		// Merant key for PB driver
		// 
		// Merant's PowerBuilder OLE DB driver similarly needs a "key" to be able to differentiate
		// between users of the driver with valid SybOpen license and those using the driver in violation
		// of the license agreement.  The users of the driver can supply the key through the Data Source
		// window, through the connection string using the PowerBuilder Connect() syntax, or via a registry
		// setting.
		//
		private void SetMerantKey() {
			try {
				// This replaces mb_iCommand, so it must run before any command is prepared on this
				// block.
				this.mb_iCommand = mb_iCnn.CreateCommand();
				this.mb_iCommand.CommandText = "{IVPB,DRIVER_LICENSE_KEY}";
				this.mb_iCommand.ExecuteNonQuery();
			}
			catch (System.Data.OleDb.OleDbException e) {
                e.ToString();
			}
		}
		/// <summary>
		/// Non-OLE DB exceptions are rethrown; only OLE DB errors are recorded as a failed return.
		/// </summary>
		protected override void ProcessError(Exception ee) {
			System.Data.OleDb.OleDbException e = ee as System.Data.OleDb.OleDbException;
			if (e != null) {
				ProcessError(e);
			}
			else {
				throw ee;
			}
		}
		//
		// Final error handler to log error messages and throws PBADOException
		//
		private void ProcessError(System.Data.OleDb.OleDbException e) {
			if (e.Errors.Count == 0) {
				this.mb_errMessage = e.Message;
				this.mb_errCode = e.ErrorCode;
			}
			else {
				// Messages are appended with +=, so text from earlier failures accumulates until
				// ClearErrors resets it.
				for (int i = 0; i < e.Errors.Count; i++) {
					this.mb_errMessage += "Index #" + i +
						" Message: " + e.Errors[i].Message +
						" NativeError: " + e.Errors[i].NativeError +
						" Source: " + e.Errors[i].Source +
						" SQLState: " + e.Errors[i].SQLState +
						" ";
					this.mb_errCode = e.Errors[i].NativeError;
				}
			}
			this.mb_return = DbReturn.Failed;
		}
	}
}
