#!/usr/bin/env bash
# Installs what is missing from Debian's packages, builds, and runs the tests under Mono and Xvfb.
set -eu
cd "$(dirname "$0")"

packages="mono-devel libgdiplus xvfb xauth chromium"
missing=""
for p in $packages; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

export MONO_IOMAP=all
dotnet build tests/HistPojazdN.Tests
. stubs/HistoriaPojazdu/start-service.sh
xvfb-run -a dotnet test tests/HistPojazdN.Tests --no-build
