#!/usr/bin/env bash
# Builds and starts the program under Mono with the payload given: ./start.sh PAYLOAD
# It needs a display; on a headless machine: xvfb-run -a ./start.sh PAYLOAD
set -eu
cd "$(dirname "$0")"
dotnet build src -v q -nologo >/dev/null
. stubs/HistoriaPojazdu/start-service.sh
MONO_IOMAP=all mono src/bin/Debug/net48/HistPojazdN.exe "$@"
