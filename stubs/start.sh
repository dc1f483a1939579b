#!/usr/bin/env bash
# Runs the program here end to end against the stand-ins: the management server with a sample
# reply (stubs/sample/reply.json, or the file given), its DNS echo, unbound-control, ipconfig.exe
# and the uninstaller. The working folder is run/ at the root; its tmp/ holds the service state
# and the resolver summary, so a second start finds the resolver running and nothing changed.
# usage: stubs/start.sh [REPLY_FILE]
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
reply=$(realpath "${1:-$stubs/sample/reply.json}")
work=$root/run
mkdir -p "$work/tmp" "$work/CalriVo Cloud OTG/Unbound"
cp "$stubs/uninstall.exe" "$work/CalriVo Cloud OTG/"
cp "$stubs/unbound-control.exe" "$stubs/sample/service.conf.origin" "$work/CalriVo Cloud OTG/Unbound/"
dotnet build "$root/ConfigurationGrabber" -v q -nologo > /dev/null

coproc server { exec python3 "$stubs/management_server.py" 0 "$reply" "$work"; }
trap 'kill $server_PID $echo_pid 2> /dev/null' EXIT
read -r port <&"${server[0]}"
python3 "$stubs/dns_echo.py" > /dev/null & echo_pid=$!
echo "{\"rpc_url\": \"http://127.0.0.1:$port\", \"device_key\": \"sample-device-key\", \"location_name\": \"roaming\"}" \
    > "$work/master_config.json"

cd "$work"
set +e
PATH=$stubs:$PATH TMPDIR=$work/tmp dotnet "$root/ConfigurationGrabber/bin/Debug/net10.0/ConfigurationGrabber.dll" \
    master_config.json settings.json
echo "exit code: $?"
for file in settings.json "CalriVo Cloud OTG/Unbound/service.conf" "CalriVo Cloud OTG/Unbound/unbound-control.log"; do
    echo "== $file"
    cat "$file"
    echo
done
