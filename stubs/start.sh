#!/usr/bin/env bash
# Brings up what the tests and the example need, on a fresh machine too: MariaDB (installed from
# Debian's packages when missing, then started), the database `dbo` with a login for the tests and
# the example, the stand-ins' SQL, and the SQL Server stand-in (stubs/SqlServer) in the background.
# Running it again is harmless. Settings (environment, with defaults):
#   DB_PORT=3306  DB_USER=dbtest  DB_PASSWORD=dbtest  SQLSTUB_PORT=14330
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
DB_PORT=${DB_PORT:-3306}
DB_USER=${DB_USER:-dbtest}
DB_PASSWORD=${DB_PASSWORD:-dbtest}
SQLSTUB_PORT=${SQLSTUB_PORT:-14330}
export DB_PORT SQLSTUB_PORT

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin --protocol=tcp -h127.0.0.1 -P"$DB_PORT" -uroot ping >/dev/null 2>&1 &&
   ! mariadb-admin -uroot ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port="$DB_PORT" >/tmp/mariadb.log 2>&1 &
  for _ in $(seq 60); do mariadb-admin -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi

mariadb -uroot <<SQL
CREATE DATABASE IF NOT EXISTS dbo;
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL ON dbo.* TO '$DB_USER'@'localhost';
GRANT ALL ON dbo.* TO '$DB_USER'@'127.0.0.1';
SQL
for f in "$here"/*/*.sql; do mariadb -uroot dbo < "$f"; done

# The SQL Server stand-in: built once, started when nothing listens on its port.
if ! (exec 3<>/dev/tcp/127.0.0.1/"$SQLSTUB_PORT") 2>/dev/null; then
  dotnet build "$here/SqlServer" -c Release -o "$here/SqlServer/bin/out" >/tmp/sqlstub-build.log 2>&1 ||
    { cat /tmp/sqlstub-build.log; exit 1; }
  nohup dotnet "$here/SqlServer/bin/out/SqlServerStub.dll" >/tmp/sqlstub.log 2>&1 &
  for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/"$SQLSTUB_PORT") 2>/dev/null && break; sleep 0.5; done
fi
echo "MariaDB on 127.0.0.1:$DB_PORT, SQL Server stand-in on 127.0.0.1:$SQLSTUB_PORT"
