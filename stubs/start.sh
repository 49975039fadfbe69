#!/usr/bin/env bash
# Starts moto_server (S3) and the file service stand-in on loopback, then the client stand-in
# (stubs/ClientApp) with the built agent; type its commands on standard input.
# Ports: S3_PORT (5000) and FTS_PORT (5001); the file service's account is demo:demo.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN_DIR:-$(mktemp -d /tmp/ftsuploadagent.XXXXXX)}
mkdir -p "$run"
s3_port=${S3_PORT:-5000}
fts_port=${FTS_PORT:-5001}
export XDG_CONFIG_HOME=$run/config XDG_DATA_HOME=$run/data MONO_IOMAP=all
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:$s3_port LD_LIBRARY_PATH=$root/stubs/lib
bash "$root/stubs/build.sh" > "$run/build.log"
mkdir -p "$XDG_CONFIG_HOME" "$XDG_DATA_HOME"
moto_server -H 127.0.0.1 -p "$s3_port" > "$run/moto.log" 2>&1 &
moto=$!
trap 'kill $moto ${fts:-} 2>/dev/null' EXIT
until curl -s "$AWS_ENDPOINT_URL_S3" > /dev/null; do sleep 0.2; done
python3 "$root/stubs/fts_service.py" "$fts_port" demo:demo demo-bucket US "${FTS_LIFETIME:-600}" > "$run/fts.log" 2>&1 &
fts=$!
until curl -s "http://127.0.0.1:$fts_port/" > /dev/null; do sleep 0.2; done
echo "S3: $AWS_ENDPOINT_URL_S3, file service: http://127.0.0.1:$fts_port/, folders and log under $run"
xvfb-run -a mono "$root/stubs/ClientApp/bin/Release/net48/ClientApp.exe" "$root/src/bin/Release/net48/FTSUploadAgent.exe"
