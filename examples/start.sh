#!/usr/bin/env bash
# Starts what the example host needs and the host itself: prepares PostgreSQL with the sample data
# (stubs/SqlServer/setup-postgres.sh, examples/sample-data.sql), builds, starts the SQL Server
# stand-in on 127.0.0.1:14330, the search server stand-in on 127.0.0.1:14331 (index in
# examples/search-index.xml), the archive web service stand-in on 127.0.0.1:14380 (metadata in
# examples/filestore, mailboxes in examples/exchangestore) and a mail server on 127.0.0.1:2525 (Debian's python3-aiosmtpd, each
# mail into the Maildir examples/mail) and runs examples/PostProcessHost. Arguments go to the host:
# --once runs one round and stops.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
if ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y python3-aiosmtpd
fi
bash stubs/SqlServer/setup-postgres.sh examples/sample-data.sql
dotnet build PostProcess.slnx -v q -nologo
mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe &
server=$!
mono stubs/SearchServer/bin/Debug/net48/SearchServerStandIn.exe 14331 examples/search-index.xml &
search=$!
mono stubs/ArchiveWeb/bin/Debug/net48/ArchiveWebStandIn.exe 14380 examples/filestore examples/exchangestore &
web=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox examples/mail &
mail=$!
trap 'kill $server $search $web $mail' EXIT
for port in 14330 14331 14380 2525; do
  for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
# each start begins from App.config: under Mono every DBConfiguration save empties the sections it did not change
cp examples/PostProcessHost/App.config examples/PostProcessHost/bin/Debug/net48/PostProcessHost.exe.config
cd examples/PostProcessHost/bin/Debug/net48
mono PostProcessHost.exe "$@"
