#!/usr/bin/env bash
# Собирает всё и запускает тесты (окна сообщений — на виртуальном экране Xvfb).
set -e
cd "$(dirname "$0")"
dotnet build ArbatBell.slnx
xvfb-run -a dotnet test ArbatBell.slnx --no-build
