#!/usr/bin/env bash
# Собирает всё и запускает тесты.
set -e
cd "$(dirname "$0")"
dotnet build ArbatBell.slnx
dotnet test ArbatBell.slnx --no-build
