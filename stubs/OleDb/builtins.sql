-- The one ASA built-in that the library's OLE DB path calls (GetCaseSensitive asks it
-- when the provider is ASA), written for MariaDB as part of the OLE DB replacement. Loaded into
-- the database `dbo` by stubs/start.sh. 'casesensitive' answers from the database's collation.
CREATE OR REPLACE FUNCTION db_property(p_name VARCHAR(128)) RETURNS VARCHAR(128)
  RETURN IF(LOWER(p_name) = 'casesensitive',
    IF((SELECT DEFAULT_COLLATION_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = DATABASE()) LIKE '%\_ci', 'Off', 'On'),
    NULL);
