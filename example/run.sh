#!/usr/bin/env bash
# The start: builds the example and the serial device stand-ins, starts the stand-ins in the
# example's output folder (their pseudo-terminals are linked where MULTIOMICS.CFG's PortName keys
# point, e.g. COM1), runs the example there with MONO_IOMAP=all and the modem-line shim
# libptymodem.so preloaded (Mono's SerialPort cannot open a pseudo-terminal without it), then stops
# the stand-ins.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/example/Example.csproj" -v q -nologo
dotnet build "$root/stubs/Devices/Devices.csproj" -v q -nologo
cd "$root/example/bin/Debug/net48"

mono "$root/stubs/Devices/bin/Debug/net48/SerialDevices.exe" > serial-devices.log &
devices=$!
trap 'kill "$devices" 2>/dev/null; wait "$devices" || true' EXIT
until grep -q '^ready$' serial-devices.log; do
  kill -0 "$devices"
  sleep 0.1
done

MONO_IOMAP=all LD_PRELOAD="$PWD/libptymodem.so" PYTHONNET_PYDLL=libpython3.11.so.1.0 mono Example.exe
