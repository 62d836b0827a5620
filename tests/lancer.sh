#!/bin/sh
# Commande des tests : construit ZenroZo, ses tests et le remplaçant de Windows
# (stubs/win32.c, chargé comme pour le programme), puis lance les tests sous Mono avec
# xunit.console, HOME dans un dossier jetable.
set -e
racine=$(cd "$(dirname "$0")/.." && pwd)
sortie="$racine/tests/bin/Release/net48"
dotnet build "$racine/tests" -c Release -v q -nologo
gcc -shared -fPIC -O2 -o "$sortie/libzenrozo_win32.so" "$racine/stubs/win32.c" -lX11 -lXtst -lXfixes
cp "$racine/stubs/ZenroZo.exe.config" "$sortie/"
console="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
HOME=$(mktemp -d) mono "$console" "$sortie/ZenroZo.Tests.dll" -noshadow
