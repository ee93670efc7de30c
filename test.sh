#!/usr/bin/env bash
# Собирает всё и запускает тесты: окна сообщений — на виртуальном экране Xvfb,
# сервер активации — заглушка из stubs/ на этом компьютере.
set -e
cd "$(dirname "$0")"
dotnet build ArbatBell.slnx
grep -q '^127\.0\.0\.1[[:space:]]\+symelor\.example$' /etc/hosts || echo "127.0.0.1 symelor.example" >> /etc/hosts
mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe &
stub=$!
trap 'kill $stub' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a dotnet test ArbatBell.slnx --no-build
