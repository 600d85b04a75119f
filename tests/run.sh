#!/usr/bin/env bash
# Restores and builds the program, the stand-in and the tests, gets the test data into testdata/
# (reused when present), and runs every test one at a time under Mono on an Xvfb display, with
# HOME at a scratch folder.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/runtimeDownloader.Tests.csproj -c Release
output=tests/bin/Release/net48
mkdir -p testdata
if [ ! -f testdata/bun.exe ]; then
  npm pack @oven/bun-windows-x64@1.4.4 --pack-destination testdata
  tar -xzf testdata/oven-bun-windows-x64-1.4.4.tgz -C testdata --strip-components=2 package/bin/bun.exe
  rm testdata/oven-bun-windows-x64-1.4.4.tgz
fi
if [ ! -f testdata/bun-windows-x64.zip ]; then
  mono $output/downloadHost.exe --archive testdata/bun.exe testdata
fi
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
bash stubs/makeCertificates.sh "$home/certificates" "$home"
HOME=$home LANG=C.UTF-8 RUNTIME_TEST_DATA=$PWD/testdata \
  xvfb-run -a mono "$runner" $output/runtimeDownloader.Tests.dll -parallel none -noappdomain "$@"
