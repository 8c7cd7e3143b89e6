#!/usr/bin/env bash
# Builds the library and its tests, then runs them under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/DBManager.Tests -v q -nologo
cd tests/DBManager.Tests/bin/Debug/net48
MONO_IOMAP=all xvfb-run -a mono DBManager.Tests.exe "$@"
