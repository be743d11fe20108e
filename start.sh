#!/usr/bin/env bash
# Builds StatsGenerator and runs it under mono-service, with the SQL Server stand-in
# (stubs/sqlserver, 127.0.0.1:14330, data in run/StatsGenerator.db) and Debian's aiosmtpd
# (127.0.0.1:2525, mails in run/maildir/new). More .sql files given here load after
# sql/StatsGenerator.sql. Ctrl-C stops all three.
set -e
cd "$(dirname "$0")"
dotnet build src/StatsGenerator.csproj -o run/bin
rm -f run/StatsGenerator.db
mkdir -p run/maildir/cur run/maildir/new run/maildir/tmp
trap 'kill $pids 2>/dev/null' EXIT
trap 'exit 130' INT TERM
/usr/bin/python3 stubs/sqlserver/tds_server.py --port 14330 --db run/StatsGenerator.db sql/StatsGenerator.sql "$@" &
pids=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox run/maildir &
pids="$pids $!"
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
mono-service --no-daemon -d:"$PWD/run/bin" "$PWD/run/bin/StatsGenerator.exe"
