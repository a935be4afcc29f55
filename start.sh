#!/usr/bin/env bash
# Builds and starts the overlay with its stand-ins on $DISPLAY: the trade site on 127.0.0.1 (port
# $TRADE_PORT, 8765 by default), the game window showing the item file given (stubs/Game/item.txt
# by default), then the overlay pointed at that trade site. Exit in the tray menu stops all three.
set -eu
cd "$(dirname "$0")"
for project in src stubs/Game stubs/TradeServer; do dotnet build "$project" -nologo -v q; done
port=${TRADE_PORT:-8765}
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono stubs/TradeServer/bin/Debug/net48/TradeServer.exe "$port" &
mono stubs/Game/bin/Debug/net48/Game.exe "${1:-stubs/Game/item.txt}" &
POE2_TRADE_URL="http://127.0.0.1:$port" mono src/bin/Debug/net48/PoE2BlueprintOverlay.exe
