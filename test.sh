#!/bin/bash
# Собирает Brain Shield и тесты, запускает их под Mono и Xvfb с заменителями из stubs/ и печатает «N passed, N failed».
cd "$(dirname "$0")" || exit 1
bash build.sh tests || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
. stubs/env.sh
# свой дом, временная папка, Windows и WMI на время тестов: реестр, данные программы и заменители в репозитории не трогаются
t=$(mktemp -d)
mkdir -p "$t/home" "$t/tmp"
cp -r stubs/windows "$t/windows"; cp -r stubs/wmi "$t/wmi"
export HOME="$t/home" TMPDIR="$t/tmp" windir="$t/windows" WMI_DATA="$t/wmi" STUB_LOG="$t/stubs.log" XDG_DATA_HOME= XDG_CONFIG_HOME=
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" build/tests/BrainShield.Tests.dll -noshadow -parallel none | tee "$t/out.txt"
rc=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$t/out.txt" | tail -1 |
  { read total errors failed skipped; [ -n "$total" ] || { total=0; errors=1; failed=0; skipped=0; }; echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; }
rm -rf "$t"
exit $rc
