#!/usr/bin/env bash
# Makes Mono on this machine trust the relay stand-in's certificate (stubs/relay), so that the
# program's normal certificate validation accepts wss://localhost:PORT/relay. Run it once after
# the stand-in has started the first time (it creates the certificate then).
#   bash stubs/trust-relay.sh [PATH/relay.crt]
set -euo pipefail
crt=${1:-${XDG_DATA_HOME:-$HOME/.local/share}/fennovo-relay/relay.crt}
[ -f "$crt" ] || { echo "Certificado não encontrado: $crt (inicie o relay primeiro)" >&2; exit 1; }
# As root, into the machine's store (every user and HOME); otherwise into the user's.
if [ "$(id -u)" = 0 ]; then cert-sync --quiet "$crt"; else cert-sync --quiet --user "$crt"; fi
echo "Mono confia em $crt"
