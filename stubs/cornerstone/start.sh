#!/bin/bash
# Stand-in for Cornerstone's Pervasive server and its ODBC driver: a PostgreSQL server of its own on
# 127.0.0.1:5432 (no password checks) holding CLIENT and CLIPHONE from sample.sql, and Debian's
# PostgreSQL ODBC driver registered with unixODBC under the driver name
# "Pervasive ODBC Client Interface" and as the DSN "Cornerstone", so that both connection strings
# of the sync reach it. Run as root; "stop" as the first argument stops the server.
set -e
cd "$(dirname "$0")"
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
DATA=/var/tmp/cornerstone-pg
pg() { runuser -u postgres -- "$PGBIN/$@"; }

if [ "$1" = "stop" ]; then
    pg pg_ctl -D "$DATA" -m fast stop
    exit 0
fi
if [ ! -f "$DATA/PG_VERSION" ]; then
    mkdir -p "$DATA" && chown postgres "$DATA"
    pg initdb -D "$DATA" -U cornerstone -A trust > /dev/null
fi
pg pg_ctl -D "$DATA" status > /dev/null 2>&1 ||
    pg pg_ctl -D "$DATA" -w -l "$DATA/server.log" -o "-c listen_addresses=127.0.0.1 -p 5432 -k /tmp" start > /dev/null
psql -h 127.0.0.1 -U cornerstone -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'cornerstone'" | grep -q 1 ||
    psql -h 127.0.0.1 -U cornerstone -d postgres -qc "CREATE DATABASE cornerstone"
psql -h 127.0.0.1 -U cornerstone -d cornerstone -q -v ON_ERROR_STOP=1 -f sample.sql

DRIVER=$(find /usr/lib -name psqlodbcw.so | head -1)
odbcinst -i -d -r > /dev/null <<INI
[Pervasive ODBC Client Interface]
Description=Stand-in: PostgreSQL ODBC driver for the Cornerstone sample database
Driver=$DRIVER
INI
odbcinst -i -s -l -r > /dev/null <<INI
[Cornerstone]
Driver=Pervasive ODBC Client Interface
Servername=localhost
Port=5432
Database=cornerstone
Username=cornerstone
INI
echo "cornerstone: PostgreSQL on 127.0.0.1:5432, driver \"Pervasive ODBC Client Interface\" and DSN \"Cornerstone\""
