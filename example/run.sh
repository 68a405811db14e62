#!/usr/bin/env bash
# Sets up the machine, starts the stand-in MediSecure server on 127.0.0.1 and runs the example.
set -euo pipefail
cd "$(dirname "$0")/.."
bash setup.sh
dotnet build example -v q -nologo
dotnet build stubs/MediSecureServer -v q -nologo
export MONO_IOMAP=all
mono stubs/MediSecureServer/bin/Debug/net48/MediSecureServer.exe 4100 &
trap 'kill $!' EXIT
sleep 1
xvfb-run -a mono example/bin/Debug/net48/Example.exe 127.0.0.1 4100 localhost medione medione
