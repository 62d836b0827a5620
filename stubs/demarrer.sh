#!/bin/sh
# Commande de démarrage hors de Windows : construit ZenroZo et les remplaçants de stubs/,
# lance Xvfb et openbox (sans affichage), le serveur SelneLia (nc sur 127.0.0.1:25565), le jeu
# (stubs/lunar.c) puis « mono ZenroZo.exe », tous avec HOME dans un dossier de travail
# (ZENROZO_HOME, par défaut /tmp/zenrozo) où le programme trouve le journal de Lunar et
# écrit le sien et ses réglages.
set -e
racine=$(cd "$(dirname "$0")/.." && pwd)
sortie="$racine/src/bin/Release/net48"
maison=${ZENROZO_HOME:-/tmp/zenrozo}
dotnet build "$racine/src" -c Release -v q -nologo
gcc -shared -fPIC -O2 -o "$sortie/libzenrozo_win32.so" "$racine/stubs/win32.c" -lX11 -lXtst -lXfixes
cp "$racine/stubs/ZenroZo.exe.config" "$sortie/"
mkdir -p "$maison/.lunarclient/jre/bin" "$maison/jeu"
gcc -O2 -o "$maison/.lunarclient/jre/bin/javaw.exe" "$racine/stubs/lunar.c" -lX11
# Les touches de la barre du jeu (codes de Minecraft 1.12) : 1 à 9.
for i in 1 2 3 4 5 6 7 8 9; do echo "key_key.hotbar.$i:$((i + 1))"; done > "$maison/jeu/options.txt"

trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
	n=99
	while [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n + 1)); done
	Xvfb ":$n" -screen 0 1920x1080x24 -nolisten tcp >/dev/null 2>&1 &
	export DISPLAY=":$n"
	while [ ! -e "/tmp/.X11-unix/X$n" ]; do sleep 0.1; done
	# Un gestionnaire de fenêtres, pour les barres de titre et leur bouton de fermeture.
	openbox >/dev/null 2>&1 &
fi
export HOME="$maison"
nc -dlk 127.0.0.1 25565 >/dev/null &
sleep 0.3
"$maison/.lunarclient/jre/bin/javaw.exe" play.selnelia.example 25565 "$maison/jeu" > "$maison/jeu.txt" 2>&1 &
sleep 0.5
echo "Affichage $DISPLAY ; fenêtre du jeu $(head -n 1 "$maison/jeu.txt" | cut -d' ' -f2) ; clics reçus par le jeu : $maison/jeu.txt"
cd "$sortie"
mono ZenroZo.exe
