#!/usr/bin/env bash
# Builds the program, the native-core stand-in, the service stand-in and the tests, then runs the
# tests under Mono and Xvfb, each test class in a process of its own (Windows Forms under Mono keeps
# per-process state that one class's windows can leave behind for the next). Arguments (e.g.
# -method NAME) run one xunit selection instead. The last line is "N passed, N failed, N skipped";
# the exit code is non-zero on a failure.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/services/ServiceStandIn.csproj -nologo -v q -clp:ErrorsOnly
cd tests/bin/Debug/net48
export MONO_IOMAP=all
# A class whose run fails or hangs (libgdiplus can deadlock; windows under Mono are timing
# sensitive) is stopped after about seven minutes at most and run once more. Each run is a process
# group of its own (setsid); what a failed run leaves behind (its service stand-in) ends with that
# group, by its id, so other runs on the machine are not touched.
run() {
  local attempt rc
  for attempt in 1 2; do
    rc=0
    setsid -w sh -c 'echo $$ > run.pgid; exec "$@"' run timeout -k 10 400 xvfb-run -a -s "-screen 0 1280x800x24" mono Tests.exe -noColor "$@" | tee run.log || rc=${PIPESTATUS[0]}
    [ "$rc" -eq 0 ] && return 0
    echo "The test run failed or hung (exit $rc); it runs once more."
    kill -- -"$(cat run.pgid)" 2>/dev/null || true
  done
  return "$rc"
}
if [ $# -gt 0 ]; then run "$@"; exit; fi
passed=0 failed=0 skipped=0 status=0
for class in $(grep -ho 'public class [A-Za-z]*Tests\b' ../../../*.cs | awk '{print $3}' | sort -u); do
  run -class "Tests.$class" || status=1
  read -r p f s < <(tail -n 1 run.log | awk '/ passed, /{print $1, $3, $5}') || true
  passed=$((passed + ${p:-0})) failed=$((failed + ${f:-1})) skipped=$((skipped + ${s:-0}))
done
rm -f run.log run.pgid
echo "$passed passed, $failed failed, $skipped skipped"
exit $status
