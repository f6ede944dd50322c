#!/usr/bin/env bash
# Runs the updater once against the stand-ins (the update server and the installer, which can't be
# had here): builds both programs, sets HKCU\Software\Blazer "pv" to INSTALLED_VERSION when one is
# given, starts stubs/update_server.py offering OFFERED_VERSION on App.config's port, runs the updater,
# stops the server, then shows what the server got, the updater's log of this run and "pv".
# usage: bash stubs/start.sh OFFERED_VERSION [INSTALLED_VERSION]
set -eu
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q >/dev/null
dotnet build stubs/Installer -c Release -nologo -v q >/dev/null
registry='Microsoft.Win32.Registry.%s(@"HKEY_CURRENT_USER\Software\Blazer", "pv", %s)'
if [ $# -ge 2 ]; then
	csharp -e "$(printf "$registry;" SetValue "\"$2\"")"
fi
server_log=$(mktemp)
python3 -u stubs/update_server.py "$1" >"$server_log" 2>&1 &
server=$!
trap 'kill $server; rm -f "$server_log"' EXIT
until grep -q listening "$server_log"; do
	kill -0 $server 2>/dev/null || { cat "$server_log"; exit 1; }
	sleep 0.2
done
log="${TMPDIR:-/tmp}/BlazerUpdater.log"
seen=$(cat "$log" 2>/dev/null | wc -l)
mono src/bin/Release/net481/BlazerUpdater.exe
echo "--- the stand-in update server got:"
cat "$server_log"
echo "--- $log:"
tail -n +$((seen + 1)) "$log"
echo "--- pv: $(csharp -e "$(printf "print($registry)" GetValue null)")"
