#!/bin/bash
# Собирает недостающее и запускает Brain Shield под Xvfb с заменителями Windows из stubs/: bash start.sh [аргументы программы]
cd "$(dirname "$0")" || exit 1
bash build.sh || exit 1
. stubs/env.sh
xvfb-run -a -s "-screen 0 1600x1000x24" mono build/app/BrainShield.exe "$@"
