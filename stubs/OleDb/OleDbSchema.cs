// Part of the System.Data.OleDb replacement (see OleDbConnection.cs): the OLE DB schema rowsets,
// built from MariaDB's information_schema in OLE DB's restriction and column order. Owners
// (schemas) are MariaDB databases; a missing one means the current database.
using System.Collections.Generic;
using MySqlConnector;

namespace System.Data.OleDb
{
    /// <summary>
    /// Only nine of System.Data.OleDb's OleDbSchemaGuid fields exist here; others such as Catalogs,
    /// Schemata and Views are missing, and Get throws ArgumentException for any Guid outside these
    /// nine.
    /// </summary>
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new("c8b52229-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Columns = new("c8b52214-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Indexes = new("c8b5221e-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Primary_Keys = new("c8b522c5-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Foreign_Keys = new("c8b522c4-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Procedures = new("c8b52224-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Procedure_Parameters = new("c8b522b8-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Provider_Types = new("c8b5222c-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid DbInfoLiterals = new("c8b52232-5cf3-11ce-ade5-00aa0044773d");
    }

    static class OleDbSchema
    {
        /// <summary>MariaDB's type names with their OLE DB type and column size.</summary>
        static readonly (string Name, OleDbType Type, long Size)[] Types =
        {
            ("int", OleDbType.Integer, 10), ("mediumint", OleDbType.Integer, 7), ("bigint", OleDbType.BigInt, 19),
            ("smallint", OleDbType.SmallInt, 5), ("tinyint", OleDbType.TinyInt, 3), ("bit", OleDbType.Boolean, 1),
            ("decimal", OleDbType.Numeric, 65), ("float", OleDbType.Single, 7), ("double", OleDbType.Double, 15),
            ("char", OleDbType.WChar, 255), ("varchar", OleDbType.VarWChar, 65532), ("tinytext", OleDbType.LongVarWChar, 255),
            ("text", OleDbType.LongVarWChar, 65535), ("mediumtext", OleDbType.LongVarWChar, 16777215),
            ("longtext", OleDbType.LongVarWChar, 2147483647), ("binary", OleDbType.Binary, 255),
            ("varbinary", OleDbType.VarBinary, 65532), ("tinyblob", OleDbType.LongVarBinary, 255),
            ("blob", OleDbType.LongVarBinary, 65535), ("mediumblob", OleDbType.LongVarBinary, 16777215),
            ("longblob", OleDbType.LongVarBinary, 2147483647), ("date", OleDbType.DBDate, 10),
            ("time", OleDbType.DBTime, 16), ("datetime", OleDbType.DBTimeStamp, 26), ("timestamp", OleDbType.DBTimeStamp, 26)
        };

        internal static OleDbType TypeOf(string mariaType)
        {
            foreach (var t in Types)
                if (t.Name == mariaType) return t.Type;
            return OleDbType.VarWChar;
        }

        /// <summary>The OLE DB type of a result column from its .NET type and size.</summary>
        internal static OleDbType TypeOf(Type t, int size)
        {
            if (t == typeof(bool)) return OleDbType.Boolean;
            if (t == typeof(sbyte)) return OleDbType.TinyInt;
            if (t == typeof(byte)) return OleDbType.UnsignedTinyInt;
            if (t == typeof(short)) return OleDbType.SmallInt;
            if (t == typeof(ushort)) return OleDbType.UnsignedSmallInt;
            if (t == typeof(int)) return OleDbType.Integer;
            if (t == typeof(uint)) return OleDbType.UnsignedInt;
            if (t == typeof(long)) return OleDbType.BigInt;
            if (t == typeof(ulong)) return OleDbType.UnsignedBigInt;
            if (t == typeof(float)) return OleDbType.Single;
            if (t == typeof(double)) return OleDbType.Double;
            if (t == typeof(decimal)) return OleDbType.Numeric;
            if (t == typeof(DateTime)) return OleDbType.DBTimeStamp;
            if (t == typeof(TimeSpan)) return OleDbType.DBTime;
            if (t == typeof(Guid)) return OleDbType.Guid;
            if (t == typeof(byte[])) return size > 8000 ? OleDbType.LongVarBinary : OleDbType.VarBinary;
            return size > 4000 ? OleDbType.LongVarWChar : OleDbType.VarWChar;
        }

        static string Restriction(object[] r, int i) => r != null && i < r.Length && r[i] != null && r[i] != DBNull.Value ? Convert.ToString(r[i]) : null;

        internal static DataTable Get(OleDbConnection c, Guid schema, object[] r)
        {
            if (schema == OleDbSchemaGuid.Tables)
                return Query(c, "SELECT TABLE_SCHEMA AS TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, " +
                    "IF(TABLE_TYPE LIKE '%VIEW', 'VIEW', 'TABLE') AS TABLE_TYPE, NULL AS TABLE_GUID, TABLE_COMMENT AS DESCRIPTION, " +
                    "NULL AS TABLE_PROPID, CREATE_TIME AS DATE_CREATED, UPDATE_TIME AS DATE_MODIFIED FROM information_schema.TABLES " +
                    "WHERE TABLE_SCHEMA = COALESCE(@p1, DATABASE()) AND TABLE_NAME = COALESCE(@p2, TABLE_NAME) " +
                    "AND IF(TABLE_TYPE LIKE '%VIEW', 'VIEW', 'TABLE') = COALESCE(@p3, IF(TABLE_TYPE LIKE '%VIEW', 'VIEW', 'TABLE')) " +
                    "ORDER BY TABLE_TYPE, TABLE_SCHEMA, TABLE_NAME", null, r);
            if (schema == OleDbSchemaGuid.Columns)
                return Query(c, "SELECT TABLE_SCHEMA AS TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, NULL AS COLUMN_GUID, " +
                    "NULL AS COLUMN_PROPID, CAST(ORDINAL_POSITION AS SIGNED) AS ORDINAL_POSITION, NULLIF(COLUMN_DEFAULT, 'NULL') IS NOT NULL AS COLUMN_HASDEFAULT, " +
                    "NULLIF(COLUMN_DEFAULT, 'NULL') AS COLUMN_DEFAULT, NULL AS COLUMN_FLAGS, IS_NULLABLE = 'YES' AS IS_NULLABLE, DATA_TYPE, NULL AS TYPE_GUID, " +
                    "CAST(LEAST(CHARACTER_MAXIMUM_LENGTH, 2147483647) AS SIGNED) AS CHARACTER_MAXIMUM_LENGTH, " +
                    "CAST(LEAST(CHARACTER_OCTET_LENGTH, 2147483647) AS SIGNED) AS CHARACTER_OCTET_LENGTH, " +
                    "CAST(NUMERIC_PRECISION AS SIGNED) AS NUMERIC_PRECISION, CAST(NUMERIC_SCALE AS SIGNED) AS NUMERIC_SCALE, " +
                    "CAST(DATETIME_PRECISION AS SIGNED) AS DATETIME_PRECISION, NULL AS CHARACTER_SET_CATALOG, NULL AS CHARACTER_SET_SCHEMA, " +
                    "CHARACTER_SET_NAME, NULL AS COLLATION_CATALOG, NULL AS COLLATION_SCHEMA, COLLATION_NAME, NULL AS DOMAIN_CATALOG, " +
                    "NULL AS DOMAIN_SCHEMA, NULL AS DOMAIN_NAME, COLUMN_COMMENT AS DESCRIPTION FROM information_schema.COLUMNS " +
                    "WHERE TABLE_SCHEMA = COALESCE(@p1, DATABASE()) AND TABLE_NAME = COALESCE(@p2, TABLE_NAME) " +
                    "AND COLUMN_NAME = COALESCE(@p3, COLUMN_NAME) ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION",
                    row => { row[7] = Convert.ToBoolean(row[7]); row[10] = Convert.ToBoolean(row[10]); row[11] = (int)TypeOf((string)row[11]); }, r);
            // Restriction 3, the index TYPE, is never bound here: TABLE_NAME comes from @p4 and
            // every row reports TYPE as 1, so a TYPE restriction filters nothing, where an OLE DB
            // provider would apply it.
            if (schema == OleDbSchemaGuid.Indexes)
                return Query(c, "SELECT TABLE_SCHEMA AS TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_SCHEMA AS INDEX_CATALOG, " +
                    "INDEX_SCHEMA, INDEX_NAME, INDEX_NAME = 'PRIMARY' AS PRIMARY_KEY, NON_UNIQUE = 0 AS `UNIQUE`, " +
                    "INDEX_NAME = 'PRIMARY' AS CLUSTERED, 1 AS TYPE, NULL AS FILL_FACTOR, NULL AS INITIAL_SIZE, NULL AS NULLS, " +
                    "NULL AS SORT_BOOKMARKS, NULL AS AUTO_UPDATE, NULL AS NULL_COLLATION, CAST(SEQ_IN_INDEX AS SIGNED) AS ORDINAL_POSITION, " +
                    "COLUMN_NAME, NULL AS COLUMN_GUID, NULL AS COLUMN_PROPID, IF(COLLATION = 'D', 2, 1) AS COLLATION, " +
                    "CAST(CARDINALITY AS SIGNED) AS CARDINALITY, NULL AS PAGES, NULL AS FILTER_CONDITION, NULL AS INTEGRATED " +
                    "FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = COALESCE(@p1, DATABASE()) " +
                    "AND INDEX_NAME = COALESCE(@p2, INDEX_NAME) AND TABLE_NAME = COALESCE(@p4, TABLE_NAME) " +
                    "ORDER BY NON_UNIQUE, INDEX_NAME <> 'PRIMARY', INDEX_NAME, SEQ_IN_INDEX",
                    row => { for (int i = 6; i <= 8; i++) row[i] = Convert.ToBoolean(row[i]); }, r);
            if (schema == OleDbSchemaGuid.Primary_Keys)
                return Query(c, "SELECT TABLE_SCHEMA AS TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, NULL AS COLUMN_GUID, " +
                    "NULL AS COLUMN_PROPID, CAST(ORDINAL_POSITION AS SIGNED) AS ORDINAL, CONSTRAINT_NAME AS PK_NAME " +
                    "FROM information_schema.KEY_COLUMN_USAGE WHERE CONSTRAINT_NAME = 'PRIMARY' " +
                    "AND TABLE_SCHEMA = COALESCE(@p1, DATABASE()) AND TABLE_NAME = COALESCE(@p2, TABLE_NAME) " +
                    "ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION", null, r);
            if (schema == OleDbSchemaGuid.Foreign_Keys)
                return Query(c, "SELECT k.REFERENCED_TABLE_SCHEMA AS PK_TABLE_CATALOG, k.REFERENCED_TABLE_SCHEMA AS PK_TABLE_SCHEMA, " +
                    "k.REFERENCED_TABLE_NAME AS PK_TABLE_NAME, k.REFERENCED_COLUMN_NAME AS PK_COLUMN_NAME, NULL AS PK_COLUMN_GUID, " +
                    "NULL AS PK_COLUMN_PROPID, k.TABLE_SCHEMA AS FK_TABLE_CATALOG, k.TABLE_SCHEMA AS FK_TABLE_SCHEMA, " +
                    "k.TABLE_NAME AS FK_TABLE_NAME, k.COLUMN_NAME AS FK_COLUMN_NAME, NULL AS FK_COLUMN_GUID, NULL AS FK_COLUMN_PROPID, " +
                    "CAST(k.ORDINAL_POSITION AS SIGNED) AS ORDINAL, IF(r.UPDATE_RULE = 'RESTRICT', 'NO ACTION', r.UPDATE_RULE) AS UPDATE_RULE, " +
                    "IF(r.DELETE_RULE = 'RESTRICT', 'NO ACTION', r.DELETE_RULE) AS DELETE_RULE, r.UNIQUE_CONSTRAINT_NAME AS PK_NAME, " +
                    "k.CONSTRAINT_NAME AS FK_NAME, 3 AS DEFERRABILITY FROM information_schema.KEY_COLUMN_USAGE k " +
                    "JOIN information_schema.REFERENTIAL_CONSTRAINTS r ON r.CONSTRAINT_SCHEMA = k.CONSTRAINT_SCHEMA " +
                    "AND r.TABLE_NAME = k.TABLE_NAME AND r.CONSTRAINT_NAME = k.CONSTRAINT_NAME " +
                    "WHERE k.REFERENCED_TABLE_SCHEMA = COALESCE(@p1, IF(@p2 IS NULL, k.REFERENCED_TABLE_SCHEMA, DATABASE())) " +
                    "AND k.REFERENCED_TABLE_NAME = COALESCE(@p2, k.REFERENCED_TABLE_NAME) " +
                    "AND k.TABLE_SCHEMA = COALESCE(@p4, IF(@p5 IS NULL, k.TABLE_SCHEMA, DATABASE())) " +
                    "AND k.TABLE_NAME = COALESCE(@p5, k.TABLE_NAME) ORDER BY FK_TABLE_SCHEMA, FK_TABLE_NAME, ORDINAL", null, r);
            if (schema == OleDbSchemaGuid.Procedures)
                return Query(c, "SELECT ROUTINE_SCHEMA AS PROCEDURE_CATALOG, ROUTINE_SCHEMA AS PROCEDURE_SCHEMA, " +
                    "CONCAT(ROUTINE_NAME, ';1') AS PROCEDURE_NAME, 2 AS PROCEDURE_TYPE, ROUTINE_DEFINITION AS PROCEDURE_DEFINITION, " +
                    "ROUTINE_COMMENT AS DESCRIPTION, CREATED AS DATE_CREATED, LAST_ALTERED AS DATE_MODIFIED FROM information_schema.ROUTINES " +
                    "WHERE ROUTINE_TYPE = 'PROCEDURE' AND ROUTINE_SCHEMA = COALESCE(@p1, DATABASE()) " +
                    "AND ROUTINE_NAME = COALESCE(SUBSTRING_INDEX(@p2, ';', 1), ROUTINE_NAME) ORDER BY ROUTINE_SCHEMA, ROUTINE_NAME", null, r);
            if (schema == OleDbSchemaGuid.Procedure_Parameters)
                return Query(c, "SELECT SPECIFIC_SCHEMA AS PROCEDURE_CATALOG, SPECIFIC_SCHEMA AS PROCEDURE_SCHEMA, " +
                    "CONCAT(SPECIFIC_NAME, ';1') AS PROCEDURE_NAME, CONCAT('@', PARAMETER_NAME) AS PARAMETER_NAME, " +
                    "CAST(ORDINAL_POSITION AS SIGNED) AS ORDINAL_POSITION, " +
                    "CASE PARAMETER_MODE WHEN 'IN' THEN 1 WHEN 'INOUT' THEN 2 ELSE 3 END AS PARAMETER_TYPE, " +
                    "FALSE AS PARAMETER_HASDEFAULT, NULL AS PARAMETER_DEFAULT, TRUE AS IS_NULLABLE, DATA_TYPE, " +
                    "CAST(LEAST(CHARACTER_MAXIMUM_LENGTH, 2147483647) AS SIGNED) AS CHARACTER_MAXIMUM_LENGTH, " +
                    "CAST(LEAST(CHARACTER_OCTET_LENGTH, 2147483647) AS SIGNED) AS CHARACTER_OCTET_LENGTH, " +
                    "CAST(NUMERIC_PRECISION AS SIGNED) AS NUMERIC_PRECISION, CAST(NUMERIC_SCALE AS SIGNED) AS NUMERIC_SCALE, " +
                    "NULL AS DESCRIPTION, DATA_TYPE AS TYPE_NAME, DATA_TYPE AS LOCAL_TYPE_NAME FROM information_schema.PARAMETERS " +
                    "WHERE ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 AND SPECIFIC_SCHEMA = COALESCE(@p1, DATABASE()) " +
                    "AND SPECIFIC_NAME = COALESCE(SUBSTRING_INDEX(@p2, ';', 1), SPECIFIC_NAME) " +
                    "AND PARAMETER_NAME = COALESCE(TRIM(LEADING '@' FROM @p3), PARAMETER_NAME) " +
                    "ORDER BY SPECIFIC_SCHEMA, SPECIFIC_NAME, ORDINAL_POSITION",
                    row => { row[6] = Convert.ToBoolean(row[6]); row[8] = Convert.ToBoolean(row[8]); row[9] = (int)TypeOf((string)row[9]); }, r);
            if (schema == OleDbSchemaGuid.Provider_Types)
            {
                var t = Table("TYPE_NAME", "DATA_TYPE", "COLUMN_SIZE", "LITERAL_PREFIX", "LITERAL_SUFFIX", "CREATE_PARAMS",
                    "IS_NULLABLE", "CASE_SENSITIVE", "SEARCHABLE", "UNSIGNED_ATTRIBUTE", "FIXED_PREC_SCALE", "AUTO_UNIQUE_VALUE",
                    "LOCAL_TYPE_NAME", "MINIMUM_SCALE", "MAXIMUM_SCALE", "GUID", "TYPELIB", "VERSION", "IS_LONG", "BEST_MATCH",
                    "IS_FIXEDLENGTH");
                string wanted = Restriction(r, 0);
                foreach (var (name, type, size) in Types)
                {
                    // Only restriction 0, DATA_TYPE, filters these rows; the BEST_MATCH
                    // restriction of OLE DB's PROVIDER_TYPES rowset is ignored here.
                    if (wanted != null && Convert.ToInt32(wanted) != (int)type) continue;
                    bool text = type is OleDbType.WChar or OleDbType.VarWChar or OleDbType.LongVarWChar;
                    // IS_FIXEDLENGTH is false and BEST_MATCH is true on every row here, even for
                    // char and binary and for several names sharing one DATA_TYPE (int and
                    // mediumint both give Integer), unlike OLE DB's rowset, where fixed-length
                    // types report true and BEST_MATCH marks the best name per type.
                    t.Rows.Add(name, (int)type, size, text ? "'" : null, text ? "'" : null, null, true, false, 3, null, false,
                        false, name, null, null, null, null, null,
                        type is OleDbType.LongVarWChar or OleDbType.LongVarBinary, true, false);
                }
                return t;
            }
            if (schema == OleDbSchemaGuid.DbInfoLiterals)
            {
                var t = Table("LiteralName", "LiteralValue", "InvalidChars", "InvalidStartingChars", "Literal", "Supported", "Maxlen");
                (string, string, int, int)[] literals =
                {
                    ("Catalog_Name", null, 2, 64), ("Catalog_Separator", ".", 3, 1), ("Column_Name", null, 6, 64),
                    ("Escape_Percent_Prefix", "\\", 9, 1), ("Escape_Underscore_Prefix", "\\", 10, 1), ("Index_Name", null, 11, 64),
                    ("Like_Percent", "%", 12, 1), ("Like_Underscore", "_", 13, 1), ("Procedure_Name", null, 14, 64),
                    ("Quote_Prefix", "`", 15, 1), ("Schema_Name", null, 16, 64), ("Table_Name", null, 17, 64),
                    ("Schema_Separator", ".", 27, 1), ("Quote_Suffix", "`", 28, 1)
                };
                foreach (var (name, value, code, max) in literals) t.Rows.Add(name, value, null, null, code, true, max);
                return t;
            }
            throw new ArgumentException("schema rowset not supported by the replacement: " + schema);
        }

        static DataTable Table(params string[] columns)
        {
            var t = new DataTable();
            // Every column has DataType object here, so DataColumn.DataType tells nothing, whereas
            // the tables from System.Data.OleDb's GetOleDbSchemaTable type each column as string,
            // Int32, Boolean, DateTime and so on.
            foreach (string c in columns) t.Columns.Add(c, typeof(object));
            return t;
        }

        /// <summary>Runs a rowset's query with restrictions 1 to 5 as @p1..@p5 (restriction 0, the catalog, is the schema).</summary>
        static DataTable Query(OleDbConnection c, string sql, Action<object[]> fix, object[] r) => OleDbConnection.Translate(() =>
        {
            using var cmd = new MySqlCommand(sql, c.Inner, c.Current?.Inner);
            // Restriction 0 is never bound, so a catalog value given there filters nothing here,
            // while OLE DB providers restrict the rowset to that catalog.
            for (int i = 1; i <= 5; i++) cmd.Parameters.AddWithValue("@p" + i, Restriction(r, i));
            using var rdr = cmd.ExecuteReader();
            var names = new string[rdr.FieldCount];
            for (int i = 0; i < names.Length; i++) names[i] = rdr.GetName(i);
            var t = Table(names);
            var values = new object[names.Length];
            while (rdr.Read())
            {
                rdr.GetValues(values);
                fix?.Invoke(values);
                t.Rows.Add(values);
            }
            return t;
        });
    }
}
