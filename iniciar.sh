#!/usr/bin/env bash
# Abre o instalador aqui, baixando o substituto do agente de um servidor em 127.0.0.1 (veja o README).
# Os argumentos vao para o instalador (por exemplo /auto).
set -e
cd "$(dirname "$0")"
dotnet build src/Instalador.csproj -nologo -v q
dotnet build stubs/Agente/Agente.csproj -nologo -v q
servidor=$(mktemp -d)
cp stubs/Agente/bin/Debug/net48/Agente.exe "$servidor/meshagents"
truncate -s 600000 "$servidor/meshagents"
python3 -m http.server 8430 --bind 127.0.0.1 --directory "$servidor" >/dev/null 2>&1 &
pid=$!
trap 'kill $pid; rm -rf "$servidor"' EXIT
URL_AGENTE="http://127.0.0.1:8430/meshagents?id=4&meshid=MESH_ID_PLACEHOLDER" mono src/bin/Debug/net48/Instalador.exe "$@"
