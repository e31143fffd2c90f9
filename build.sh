#!/usr/bin/env bash
# Builds the stand-ins in stubs/, packs the stand-in ArcaneMP client into client.zip, builds the launcher (both targets)
# and runs the tests under Mono, in an X display from xvfb-run where none is set.
set -euo pipefail
cd "$(dirname "$0")"
out=stubs/bin
mkdir -p $out/client
gcc -shared -fPIC -O2 -o $out/libuser32.so stubs/user32/user32.c -lX11
gcc -O2 -o $out/client/MafiaHubUpdater.exe stubs/arcanemp/host.c -lX11
cp $out/client/MafiaHubUpdater.exe $out/client/ArcaneMPClient.dll
cp stubs/arcanemp/session.log $out/client/
mcs -out:$out/client/ArcaneMPLauncher.exe stubs/arcanemp/ArcaneMPLauncher.cs
mcs -r:System.Json -r:System.Core -out:$out/DiscordStub.exe stubs/discord/DiscordStub.cs
rm -f src/client/TalteTia/client.zip
(cd $out/client && zip -q ../../../src/client/TalteTia/client.zip ArcaneMPLauncher.exe ArcaneMPClient.dll MafiaHubUpdater.exe session.log)
dotnet build src/client/TalteTia
dotnet build src/client/TalteTia.Tests
cp $out/libuser32.so src/client/TalteTia/bin/Debug/net48/
cp $out/libuser32.so src/client/TalteTia.Tests/bin/Debug/net48/
if [ -n "${DISPLAY:-}" ]; then dotnet test src/client/TalteTia.Tests --no-build; else xvfb-run -a dotnet test src/client/TalteTia.Tests --no-build; fi
