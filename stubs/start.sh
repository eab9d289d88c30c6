#!/usr/bin/env bash
# Starts the cleaner here as an administrator runs it: as root, with the stand-ins of stubs/, from
# the current folder, where its C:\ paths land (see README.md). The SQL Server stand-in listens on
# SQL_PORT (default 14330, the port web.config's connection string names) with its data in
# SQL_DATA (default ./sql) until the cleaner ends. The exit code is the cleaner's.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
port=${SQL_PORT:-14330}

dotnet build "$repo/tests/LanvoTro.Cleaner.Tests" -v q -nologo >&2
mkdir -p /Windows/system32/sc
cp "$repo/stubs/sc/bin/Debug/net48/sc.exe" /Windows/system32/sc/sc.exe
install -m 755 "$repo/stubs/sc/sc.sh" /Windows/system32/sc.exe

mono "$repo/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" "${SQL_DATA:-sql}" "$port" &
sql=$!
trap "kill $sql" EXIT
for _ in $(seq 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.2
done

# Through a pipe, so that this ends once the sc.exe the cleaner starts has finished too.
mono "$repo/src/bin/Debug/net48/LanvoTro.Cleaner.exe" | cat
