#!/bin/bash
# Starts the SQL Server stand-in in the background on 127.0.0.1, port $1 (1433 by default), with
# the sample database ImpromedDB made afresh from sample/ImpromedDB.sql in stubs/SqlServer/run/.
set -e
cd "$(dirname "$0")"
PORT=${1:-1433}
mkdir -p run
rm -f run/ImpromedDB.db
python3 -c 'import sqlite3, sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())' \
    run/ImpromedDB.db sample/ImpromedDB.sql
dotnet build -v q --nologo > run/build.log || { cat run/build.log; exit 1; }
pkill -f "SqlServer.dll .*stubs/SqlServer/run" && sleep 1
nohup dotnet bin/Debug/net10.0/SqlServer.dll "$(pwd)/run" "$PORT" > run/server.log 2>&1 &
for i in $(seq 1 50); do
    if (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
        echo "sqlserver: listening on 127.0.0.1:$PORT with the database ImpromedDB"
        exit 0
    fi
    sleep 0.2
done
cat run/server.log
exit 1
