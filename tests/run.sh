#!/usr/bin/env bash
# Builds the program, its setup variant, the stand-in packages and the tests on a clean checkout,
# then runs the tests with xunit.runner.console under mono and xvfb-run. Ends with the totals.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
fixtures=$root/out/fixtures
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
# The compiler and MSBuild servers that the builds start do not outlive the run.
trap 'dotnet build-server shutdown >/dev/null 2>&1 || true' EXIT

dotnet build SyviVel.Maintenance.csproj -c Release -v q -nologo

rm -rf "$fixtures"
mkdir -p "$fixtures"
export HOST_DIR=$root/bin/Release/net48
# Every copy of the program, the installed one too, finds the HTTP Server API stand-in as the
# README's start section has it.
export LD_LIBRARY_PATH=$HOST_DIR
stubs/pack.sh syvivel V8 1.0.0.0 8123 "$fixtures/syvivel-v8-1.0.0.0.zip"
stubs/pack.sh syvivel V8 1.0.1.0 8123 "$fixtures/syvivel-v8-1.0.1.0.zip"
stubs/pack.sh syvivel V8 1.0.0.0 8123 "$fixtures/syvivel-v8-wrong-module.zip" 19011701
stubs/pack.sh marketplace V8 1.0.0.0 Acme.Tables "$fixtures/acme-tables-v8.zip" --bundle-api
stubs/pack.sh marketplace V8 2.1.0.0 Acme.Kitchen "$fixtures/acme-kitchen-v8.zip"
stubs/pack.sh marketplace V7 1.0.0.0 Acme.Legacy "$fixtures/acme-legacy-v7.zip"

# The update signing key and its pinned certificate, and the online channel that the setup build
# embeds; the tests serve it from 127.0.0.1:18741.
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 30 -subj "/CN=SyviVel test updates" \
    -keyout "$fixtures/signer-key.pem" -out "$fixtures/signer.pem" 2>/dev/null
openssl x509 -in "$fixtures/signer.pem" -outform der -out "$fixtures/signer.cer"
cat > "$fixtures/channels.json" <<JSON
{"certificate":"$(base64 -w0 "$fixtures/signer.cer")","allowHttp":true,"channels":[{"apiVersion":"V8","manifestUrl":"http://127.0.0.1:18741/v8/manifest.json","pluginCatalogUrl":"http://127.0.0.1:18741/catalog.json"}]}
JSON
dotnet build SyviVel.Maintenance.csproj -c Release -v q -nologo \
    -p:SyviVelPluginPackage="$fixtures/syvivel-v8-1.0.0.0.zip" -p:SyviVelOnlineChannels="$fixtures/channels.json" \
    -p:IntermediateOutputPath=obj/setup/ -p:OutDir="$root/out/setup/"

dotnet build tests/SyviVel.Maintenance.Tests -c Release -v q -nologo

runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)
status=0
xvfb-run -a mono "$runner" tests/SyviVel.Maintenance.Tests/bin/Release/net48/SyviVel.Maintenance.Tests.dll \
    -noappdomain -parallel none -xml out/test-results.xml || status=$?
python3 - out/test-results.xml <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))
PY
exit $status
