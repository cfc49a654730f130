#!/bin/sh
# Заменяет программы Windows, которые запускает Brain Shield (bin/*.exe — ссылки сюда): пишет вызов в $STUB_LOG и завершается как при успехе.
tool=$(basename "$0")
echo "$(date '+%Y-%m-%d %H:%M:%S') $tool $*" >> "${STUB_LOG:-/dev/null}"
case "$tool" in
  ipconfig.exe)
    # как в русской Windows: текст в кодировке консоли (CP866)
    [ "$1" = /flushdns ] && printf '\r\nНастройка протокола IP для Windows\r\n\r\nКэш сопоставителя DNS успешно очищен.\r\n' | iconv -f UTF-8 -t CP866 ;;
esac
exit 0
