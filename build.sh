#!/bin/bash
# Собирает то, чего нет или что устарело: заменители Windows (stubs/) и программу, с тестами при аргументе "tests".
cd "$(dirname "$0")" || exit 1
# нет $1 или что-то из остальных новее него
newer() { [ ! -e "$1" ] || [ -n "$(find "${@:2}" -newer "$1" -type f 2>/dev/null | head -1)" ]; }
# сборка молча; при ошибке — её вывод
build() { local out; out=$(dotnet build "$1" -v q -nologo 2>&1) || { echo "$out" >&2; exit 1; }; }
mkdir -p build/stubs
if newer build/stubs/libwinstub.so stubs/win32; then
  gcc -shared -fPIC -O2 -o build/stubs/libwinstub.so stubs/win32/winstub.c || exit 1
fi
if newer build/stubs/System.Management.dll stubs/System.Management/System.Management.csproj stubs/System.Management/Management.cs; then
  build stubs/System.Management/System.Management.csproj
fi
if [ "$1" = tests ]; then build tests/BrainShield.Tests.csproj
elif newer build/app/BrainShield.exe BrainShield.csproj App.config src; then build BrainShield.csproj
fi
