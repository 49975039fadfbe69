#!/usr/bin/env bash
# Installs what is missing (Mono with Windows Forms, Xvfb), builds, starts moto_server and two
# file service stand-ins on loopback, and runs the tests under Xvfb.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v mono > /dev/null || ! command -v xvfb-run > /dev/null || ! command -v curl > /dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mono-complete xvfb xauth curl
fi
bash "$root/stubs/build.sh" tests
run=$(mktemp -d /tmp/ftsuploadagent-tests.XXXXXX)
export MONO_IOMAP=all LD_LIBRARY_PATH=$root/stubs/lib TMPDIR=$run
export XDG_CONFIG_HOME=$run/config XDG_DATA_HOME=$run/data
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:45300 FTS_URL=http://127.0.0.1:45301/ FTS_SHORT_URL=http://127.0.0.1:45302/
moto_server -H 127.0.0.1 -p 45300 > "$run/moto.log" 2>&1 &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT
until curl -s "$AWS_ENDPOINT_URL_S3" > /dev/null; do sleep 0.2; done
python3 "$root/stubs/fts_service.py" 45301 demo:demo demo-bucket US 600 > "$run/fts.log" 2>&1 & pids="$pids $!"
python3 "$root/stubs/fts_service.py" 45302 demo:demo demo-bucket US 60 > "$run/fts-short.log" 2>&1 & pids="$pids $!"
until curl -s "$FTS_URL" > /dev/null && curl -s "$FTS_SHORT_URL" > /dev/null; do sleep 0.2; done
console=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48*/xunit.console.exe | head -n 1)
cd "$root/tests/bin/Release/net48"
status=0
xvfb-run -a mono "$console" FTSUploadAgent.Tests.dll -parallel none -xml "$run/results.xml" "$@" || status=$?
python3 -c 'import sys, xml.etree.ElementTree as T; a = T.parse(sys.argv[1]).getroot().find("assembly")
print("tests: %s passed, %d failed, %s skipped" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors")), a.get("skipped")))' "$run/results.xml"
exit $status
