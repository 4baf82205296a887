#!/usr/bin/env bash
# Comando de teste do README: compila o launcher e roda os testes xunit (net48) no Mono,
# num Xvfb proprio quando nao ha DISPLAY.
set -eu
cd "$(dirname "$0")/.."
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:78
    pgrep -f "Xvfb :78" >/dev/null || { Xvfb :78 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
fi
dotnet test tests/SelnoVan.Testes/SelnoVan.Testes.csproj -c Release
