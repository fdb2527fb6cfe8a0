#!/usr/bin/env bash
# Starts what the example host needs and the host itself: prepares PostgreSQL with the sample data
# (stubs/SqlServer/setup-postgres.sh, examples/sample-data.sql), builds, starts the SQL Server
# stand-in on 127.0.0.1:14330 and runs examples/PostProcessHost. Arguments go to the host:
# --once runs one round and stops.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
bash stubs/SqlServer/setup-postgres.sh examples/sample-data.sql
dotnet build PostProcess.slnx -v q -nologo
mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
# each start begins from App.config: under Mono every DBConfiguration save empties the sections it did not change
cp examples/PostProcessHost/App.config examples/PostProcessHost/bin/Debug/net48/PostProcessHost.exe.config
cd examples/PostProcessHost/bin/Debug/net48
mono PostProcessHost.exe "$@"
