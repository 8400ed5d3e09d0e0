#!/bin/bash
# Starts fenrelix.exe against stand-ins for the hosts it talks to, set up as a Windows host has them:
# - the SELDAREX web server: Python's http.server on 127.0.0.1:$PORT (8080 unless set), serving
#   stubs/www, laid out as the server (the caller .xap files there are placeholders);
# - Silverlight's sllauncher.exe in <ProgramFiles>/Microsoft Silverlight/ and its installer, served
#   as seldarex/silverlight/Silverlight.exe: built here from stubs/sllauncher.cs and stubs/Silverlight.cs;
# - the registry: HKLM in MONO_REGISTRY_PATH (stubs/.state/registry unless set), HKCU in
#   ~/.mono/registry, with the Run key that Windows always has.
# Usage: [PORT=8080] stubs/start.sh 127.0.0.1:8080 [options]
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
exe=$here/../src/bin/Debug/net48/fenrelix.exe
programfiles=$here/.state/ProgramFiles
sllauncher="$programfiles/Microsoft Silverlight/sllauncher.exe"
installer=$here/www/seldarex/silverlight/Silverlight.exe

[ -f "$exe" ] || dotnet build "$here/../src" -nologo -v q >&2
mkdir -p "$(dirname "$sllauncher")" "$(dirname "$installer")" "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
[ -f "$sllauncher" ] || mcs -nologo -out:"$sllauncher" "$here/sllauncher.cs"
[ -f "$installer" ] || mcs -nologo -out:"$installer" "$here/Silverlight.cs"

python3 -m http.server "$port" --bind 127.0.0.1 --directory "$here/www" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done

env "ProgramFiles(x86)=$programfiles" "ProgramFiles=$programfiles" \
    MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$here/.state/registry}" MONO_IOMAP=all \
    mono "$exe" "$@"
