#!/usr/bin/env bash
# Starts IQS with the Net2 machines stand-in on its serial line.
# Usage: stubs/run.sh PORT VERSION [VERSION ...]   e.g. stubs/run.sh Com2 P1.00 L1.00
# PORT is the ComPort setting; IqsNumberOfMachines in BRIVEREL.exe.config must match the
# number of versions given. IQS_BIN names another build folder.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
bin=${IQS_BIN:-$stubs/../src/BRIVEREL/bin/Debug/net48}
[ -f "$stubs/ptyserial.so" ] || gcc -shared -fPIC -o "$stubs/ptyserial.so" "$stubs/ptyserial.c" -ldl
cd "$bin"
python3 "$stubs/net2machines.py" "$@" &
machines=$!
trap 'kill $machines 2>/dev/null' EXIT
while [ ! -e "$1" ]; do sleep 0.1; done
LD_PRELOAD="$stubs/ptyserial.so" MONO_IOMAP=all mono BRIVEREL.exe
