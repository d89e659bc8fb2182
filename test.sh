#!/usr/bin/env bash
# Builds the program, the native-core stand-in, the service stand-in and the tests, then runs the
# tests under Mono and Xvfb. The last line is "N passed, N failed, N skipped"; the exit code is
# non-zero on a failure.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/services/ServiceStandIn.csproj -nologo -v q -clp:ErrorsOnly
cd tests/bin/Debug/net48
export MONO_IOMAP=all
# libgdiplus can deadlock when several threads measure text at once; a run that hangs is ended
# after about seven minutes and run again, up to three times.
for attempt in 1 2 3; do
  rc=0
  timeout -k 10 400 xvfb-run -a -s "-screen 0 1280x800x24" mono Tests.exe -noColor "$@" || rc=$?
  [ $rc -eq 124 ] || [ $rc -eq 137 ] || exit $rc
  echo "The test run hung and was stopped (attempt $attempt)."
  pkill -f "owb-standin-" || true
done
exit 1
