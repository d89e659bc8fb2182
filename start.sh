#!/usr/bin/env bash
# Starts OrbitWorkbench under Xvfb with its online services answered by the local stand-in
# (stubs/services) on 127.0.0.1: builds both, starts the stand-in, points the program at it with
# ORBITWORKBENCH_SERVICES and ORBITWORKBENCH_DATA_MANIFEST, and stops the stand-in afterwards.
# Arguments go to the program: [observation-file] [--about|--help|--data-folder|--install-data all|choose]
set -euo pipefail
cd "$(dirname "$0")"
dotnet build OrbitWorkbench.csproj -nologo -v q -clp:ErrorsOnly >&2
dotnet build stubs/services/ServiceStandIn.csproj -nologo -v q -clp:ErrorsOnly >&2
# Stand-ins for the Windows programs the window starts: notepad.exe and mspaint.exe by name from
# PATH (stubs/programs).
dotnet build stubs/viewer/Viewer.csproj -nologo -v q -clp:ErrorsOnly >&2
# The original Windows GUI program's stand-in, chosen with "Locate original…" (stubs/original).
dotnet build stubs/original/OriginalStandIn.csproj -nologo -v q -clp:ErrorsOnly >&2
export PATH="$PWD/stubs/programs:$PATH"
data=${ORBITWORKBENCH_STANDIN_DATA:-${XDG_CACHE_HOME:-$HOME/.cache}/orbitworkbench-standin}
log=$(mktemp)
mono stubs/services/bin/Debug/net48/ServiceStandIn.exe 0 "$data" > "$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
until grep -q '^ORBITWORKBENCH_DATA_MANIFEST=' "$log"; do
  kill -0 $server 2>/dev/null || { cat "$log" >&2; exit 1; }
  sleep 0.5
done
export $(grep '^ORBITWORKBENCH_' "$log" | head -2)
export MONO_IOMAP=all no_proxy=127.0.0.1,localhost
unset http_proxy https_proxy HTTP_PROXY HTTPS_PROXY
# A window manager (Debian's openbox) on the same screen gives every window a title bar with its
# close and maximise buttons and closes the active window on Alt+F4; it ends with the program.
# Without it the program starts on the bare screen.
run='exec mono bin/Debug/net48/OrbitWorkbench.exe "$@"'
command -v openbox >/dev/null && run='openbox & wm=$!; mono bin/Debug/net48/OrbitWorkbench.exe "$@"; rc=$?; kill $wm; exit $rc'
xvfb-run -a -s "-screen 0 1920x1080x24" sh -c "$run" sh "$@"
