#!/usr/bin/env bash
# Builds the program, the native-core stand-in and the tests, then runs the tests under Mono and
# Xvfb. The last line is "N passed, N failed, N skipped"; the exit code is non-zero on a failure.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/services/ServiceStandIn.csproj -nologo -v q -clp:ErrorsOnly
dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
cd tests/bin/Debug/net48
export MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1280x800x24" mono Tests.exe -noColor "$@"
