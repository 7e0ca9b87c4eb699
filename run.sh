#!/usr/bin/env bash
# Builds, tests and starts FennoVo on Linux under Mono (README.md).
#   bash run.sh test              installs what is missing, builds, starts Xvfb and the relay stand-in, runs the tests
#   bash run.sh start [ARGUMENTS]  builds and starts the program, on $DISPLAY or on an Xvfb of its own
#   bash run.sh relay [--port N]   starts the relay stand-in (stubs/relay) in the foreground
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
started=()
trap 'for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done' EXIT

install() {
  local need=()
  for package in mono-complete libgdiplus xvfb openbox libx11-dev libxtst-dev gcc xclip; do
    dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
  done
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
  fi
}

display() {
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:${FENNOVO_XVFB:-97}
    Xvfb "$DISPLAY" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & started+=($!)
    sleep 2
    # A window manager, so that windows are activated and take the keyboard as on a desktop.
    openbox >/dev/null 2>&1 & started+=($!)
    sleep 1
  fi
}

relay() {
  local log
  log=$(mktemp)
  dotnet build stubs/relay -nologo -v q
  dotnet stubs/relay/bin/Debug/net10.0/fennovo-relay.dll --port "${FENNOVO_RELAY_PORT:-18443}" >"$log" 2>&1 & started+=($!)
  for _ in $(seq 100); do [ "$(wc -l <"$log")" -ge 2 ] && break; sleep 0.2; done
  export FENNOVO_RELAY_URL FENNOVO_RELAY_FINGERPRINT
  FENNOVO_RELAY_URL=$(sed -n 1p "$log"); FENNOVO_RELAY_FINGERPRINT=$(sed -n 2p "$log")
  [ -n "$FENNOVO_RELAY_FINGERPRINT" ] || { cat "$log"; exit 1; }
  bash stubs/trust-relay.sh
}

case "${1:-}" in
  test)
    install; display; relay
    dotnet test tests/FennoVo.Tests --logger "console;verbosity=normal"
    ;;
  start)
    shift
    install
    dotnet build src/FennoVo.csproj -nologo -v q
    display
    mono src/bin/Debug/net48/FennoVo.exe "$@"
    ;;
  relay)
    shift
    install
    exec dotnet run --project stubs/relay -- "$@"
    ;;
  *) sed -n '2,5p' "$0"; exit 2 ;;
esac
