#!/bin/bash
# Starts RenveRio Assistenza under Mono with the stand-ins of this folder laid where the program
# looks for them. Usage: bash stubs/start.sh [program arguments]
# Environment: RENVERIO_USER / RENVERIO_PASSWORD / RENVERIO_AI_TOKEN for the server stand-in
# (default tecnico / renverio / token-collaudo); DISPLAY (else Xvfb :99 is started).
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
run="$root/run"
# Under Mono, ProgramFiles and System are "", so AppPath and RunRepairs' PowerShell path are
# relative to the working folder: run/RenveRio/Assistenza/ and run/WindowsPowerShell/v1.0/.
app="$run/RenveRio/Assistenza"
mkdir -p "$app/RustDesk" "$app/RecuperoDati" "$run/WindowsPowerShell/v1.0"
dotnet build "$root/src/RenveRio-Assistenza.csproj" -nologo -v q -o "$app" >/dev/null
cp "$root/stubs/rustdesk.exe" "$app/RustDesk/rustdesk.exe"
cp "$root/stubs/qphotorec_win.exe" "$app/RecuperoDati/qphotorec_win.exe"
ln -sf "$root/stubs/win/powershell.exe" "$run/WindowsPowerShell/v1.0/powershell.exe"
[ -x "$HOME/.renverio-pwsh/pwsh" ] || dotnet tool install --tool-path "$HOME/.renverio-pwsh" PowerShell --version 7.6.10 >/dev/null
export PATH="$root/stubs/win:$PATH"
if ! (exec 3<>/dev/tcp/127.0.0.1/8790) 2>/dev/null; then
  python3 "$root/stubs/server.py" --user "${RENVERIO_USER:-tecnico}" --password "${RENVERIO_PASSWORD:-renverio}" --ai-token "${RENVERIO_AI_TOKEN:-token-collaudo}" >"$run/server.log" 2>&1 &
  sleep 1
fi
if [ -z "$DISPLAY" ]; then
  Xvfb :99 -screen 0 1280x900x24 >/dev/null 2>&1 &
  export DISPLAY=:99; sleep 1
fi
cd "$run"
exec mono "$app/RenveRio-Assistenza.exe" "$@"
