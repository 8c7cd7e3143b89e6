#!/usr/bin/env bash
# Builds and starts the example host: bash start.sh [SQLite|Access|SQLServer] [setting file] [new]
set -euo pipefail
cd "$(dirname "$0")"
dotnet build example -v q -nologo
type=${1:-SQLite}
setting=$(realpath -m "${2:-example/DBSetting.xml}")
cd example/bin/Debug/net48
MONO_IOMAP=all mono Example.exe "$type" "$setting" "${@:3}"
