#!/usr/bin/env bash
# Builds SelriRex and the stand-ins in stubs/, prepares this machine as the program expects a
# Windows station to be, and starts the program under Mono. Where there is no display:
#   xvfb-run -a bash stubs/start.sh
# BACKOFFICE_PORT (default 8765) sets the back office stand-in's port on 127.0.0.1.
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
porta=${BACKOFFICE_PORT:-8765}
saida="$raiz/src/bin/Debug/net48"

dotnet build "$raiz/src/SelriRex.csproj" -nologo -v q
for lib in mfe BemaSAT64 winspool.Drv; do
  [ "$saida/lib$lib.so" -nt "$raiz/stubs/native/dispositivo.c" ] ||
  gcc -O2 -Wall -Wno-format-truncation -shared -fPIC -o "$saida/lib$lib.so" "$raiz/stubs/native/dispositivo.c"
done
mkdir -p "$saida/Integrador"
[ "$saida/Integrador/Integrador" -nt "$raiz/stubs/native/integrador.c" ] ||
gcc -O2 -Wall -Wno-format-truncation -o "$saida/Integrador/Integrador" "$raiz/stubs/native/integrador.c"
mkdir -p "$saida/Integrador/Input" "$saida/Integrador/Output"

# The printer list comes from CUPS under Mono; one queue makes the printer combos offer a printer.
if ! lpstat -r 2>/dev/null | grep -q '^scheduler is running'; then
  cupsd
  for _ in $(seq 20); do lpstat -r 2>/dev/null | grep -q '^scheduler is running' && break; sleep 0.5; done
fi
lpadmin -p SelriRex-Termica -E -v file:///dev/null

# Windows has HKCU\...\CurrentVersion\Run; Mono's registry has it once the folder exists.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"

python3 "$raiz/stubs/backoffice.py" --port "$porta" --dir "$saida/backoffice" &
backoffice=$!
trap 'kill $backoffice 2>/dev/null || true; pkill -x Integrador 2>/dev/null || true' EXIT

echo "Back office: http://127.0.0.1:$porta (MFE > Dados do contribuinte > URL)"
echo "Integrador: $saida/Integrador/Integrador, pastas Input e Output ao lado"
cd "$saida"
export SELRIREX_DISPOSITIVO="$saida/dispositivo" SELRIREX_SPOOL="$saida/spool"
MONO_IOMAP=all mono SelriRex.exe
