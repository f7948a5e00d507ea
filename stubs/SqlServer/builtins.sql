-- SQL Server built-ins that the library's own SQL calls, written for MariaDB (part of the SQL
-- Server stand-in). Loaded into the database `dbo` by stubs/start.sh.
CREATE OR REPLACE FUNCTION USER_NAME() RETURNS VARCHAR(128)
  RETURN SUBSTRING_INDEX(USER(), '@', 1);
