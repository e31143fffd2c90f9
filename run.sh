#!/usr/bin/env bash
# Starts the Discord stand-in (it prints what it receives), then the launcher under Mono. Needs an X display:
# where there is no screen, use xvfb-run ./run.sh
cd "$(dirname "$0")"
mono stubs/bin/DiscordStub.exe &
discord=$!
mono src/client/TalteTia/bin/Debug/net48/TalteTia.exe
kill $discord
