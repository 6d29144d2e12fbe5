#!/bin/bash
# Starts MariaDB on this machine if it is not running, creates the database and user that
# sample/programs/empfiles.ini names, and loads the DLLog schema.
set -e
export PATH="$PATH:/usr/sbin:/sbin"
cd "$(dirname "$0")/.."
setting() { sed -n "s/^$1=//p" sample/programs/empfiles.ini | tr -d '\r'; }
if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null || service mysql start >/dev/null
fi
for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
base=$(setting mdbbase); user=$(setting mdbuser); pass=$(setting mdbpass)
mysql -e "CREATE DATABASE IF NOT EXISTS \`$base\`;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pass';
GRANT ALL ON \`$base\`.* TO '$user'@'localhost';"
mysql "$base" < src/MariaDB/DLLog.sql
