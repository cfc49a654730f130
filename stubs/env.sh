# Окружение для запуска Brain Shield под Mono с заменителями Windows из stubs/: source stubs/env.sh (его берут start.sh и тесты).
_r=$(cd "$(dirname "${BASH_SOURCE:-$0}")/.." && pwd)
export LD_LIBRARY_PATH="$_r/build/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"   # libwinstub.so: user32/kernel32/shell32
export MONO_PATH="$_r/build/stubs${MONO_PATH:+:$MONO_PATH}"                       # System.Management.dll (WMI)
export WMI_DATA="${WMI_DATA:-$_r/stubs/wmi}"
export STUB_LOG="$_r/build/stubs.log"
export windir="$_r/stubs/windows"
export ProgramFiles="$_r/stubs/ProgramFiles"
export PATH="$_r/stubs/bin:$_r/build/stubs/bin:$PATH"
# как русская Windows: Mono берёт культуру (ru-RU, кодовая страница консоли 866) из LANG,
# а кодировку — из LC_*; локали ru_RU в системе может не быть, поэтому LC_* = C.UTF-8
unset LC_ALL
export LANG=ru_RU.UTF-8
for c in CTYPE NUMERIC TIME COLLATE MONETARY MESSAGES PAPER NAME ADDRESS TELEPHONE MEASUREMENT IDENTIFICATION; do export LC_$c=C.UTF-8; done
mkdir -p "$windir/Temp" "$_r/build/stubs/bin"
# «Параметры Windows» (ms-settings:…): Mono ищет адрес как программу в PATH; имя с «:» в Windows не сохранить, поэтому ссылка делается здесь
ln -sfn "$_r/stubs/tool.sh" "$_r/build/stubs/bin/ms-settings:windowsupdate"
unset _r c
