#!/usr/bin/env bash
# Starts the launcher against the stand-ins (run as root, on a display or with none: then under
# xvfb-run). It readies the machine (preparar.sh), makes a sample game folder outside the source
# tree, starts the stand-in servers and the Discord stand-in in the background, builds the
# launcher and opens it on that folder.
#   JUEGO  the sample game folder   (default /tmp/dratevio-juego)
#   DATOS  the stand-ins' data folder (default /tmp/dratevio-datos)
set -e
AQUI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RAIZ="$(dirname "$AQUI")"
JUEGO="${JUEGO:-/tmp/dratevio-juego}"
DATOS="${DATOS:-/tmp/dratevio-datos}"

bash "$AQUI/preparar.sh"

# Una carpeta de juego de muestra: unos archivos en system/, el cliente de mentira y la
# textura que Presencia.Carga.Rotar espera, de su tamano exacto.
mkdir -p "$JUEGO/system" "$JUEGO/SysTextures" "$DATOS"
cp "$AQUI/bin/L2.exe" "$JUEGO/system/L2.exe"
chmod +x "$JUEGO/system/L2.exe"
[ -f "$JUEGO/system/l2.ini" ] || printf '[Engine]\nGameEngine=Engine.GameEngine\n' > "$JUEGO/system/l2.ini"
[ -f "$JUEGO/system/core.u" ] || head -c 200000 /dev/urandom > "$JUEGO/system/core.u"
[ -f "$JUEGO/system/engine.u" ] || seq 1 40000 > "$JUEGO/system/engine.u"
utx="$JUEGO/SysTextures/DrateVioL.utx"
[ "$(stat -c %s "$utx" 2>/dev/null)" = 39782786 ] || head -c 39782786 /dev/urandom > "$utx"

pkill -f "$AQUI/servidor.py" 2>/dev/null || true
pkill -f "$AQUI/discord.py" 2>/dev/null || true
sleep 0.5
python3 -u "$AQUI/servidor.py" --datos "$DATOS" --juego "$JUEGO" --metodos google,facebook,discord \
    > "$DATOS/servidor.out" 2>&1 &
python3 -u "$AQUI/discord.py" > "$DATOS/discord.out" 2>&1 &
for i in $(seq 1 60); do grep -q listo "$DATOS/servidor.out" 2>/dev/null && break; sleep 0.5; done
grep -q listo "$DATOS/servidor.out" || { cat "$DATOS/servidor.out"; exit 1; }
echo "Stand-ins running: data in $DATOS (servidor.log, discord.out); game folder $JUEGO"

dotnet build "$RAIZ/src" -v q -nologo
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
    mono "$RAIZ/src/bin/Debug/net48/DrateVio.exe" --carpeta "$JUEGO"
else
    xvfb-run -a mono "$RAIZ/src/bin/Debug/net48/DrateVio.exe" --carpeta "$JUEGO"
fi
