#!/usr/bin/env bash
# Linux 上构建、测试、启动（Mono + Xvfb）。
#   bash run.sh test                       装齐依赖、构建、跑全部测试
#   bash run.sh start [--tray|--selftest]  构建并启动程序（连同账号服务替身）
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PDFBOX_PORT:-18931}
export PDFBOX_API_BASE="http://127.0.0.1:$PORT/lic"

build() {   # 构建时 web/ 还没有 node_modules 就先 npm ci（见 ToolkitApp.csproj）
  dotnet build tests/ToolkitApp.Tests.csproj -nologo -v q
  mkdir -p out && mcs -nologo -out:out/AccountServer.exe stubs/AccountServer.cs
}

server() {   # 账号 / 授权 / 订单服务替身，只听本机；参数是存档文件（启动时给，测试不给）
  mono out/AccountServer.exe "$PORT" "$@" & SERVER=$!
  trap 'kill $SERVER 2>/dev/null || true' EXIT
  for _ in $(seq 50); do
    kill -0 $SERVER 2>/dev/null || break
    (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && return; sleep 0.2
  done
  echo "账号服务替身没有起来" >&2; exit 1
}

case "${1:-}" in
  test)
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth chromium unzip
    build; server
    runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
    HOME=$(mktemp -d) xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono "$runner" tests/bin/Debug/net48/ToolkitApp.Tests.dll -noappdomain
    NODE_PATH=web/node_modules node tests/page.test.js src/obj/Debug/net48/app.zip ;;
  start)
    shift; build; server out/accounts.tsv
    mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run   # Windows 一向有的 HKCU Run 键
    if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/ToolkitApp.exe "$@"
    else xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono src/bin/Debug/net48/ToolkitApp.exe "$@"; fi ;;
  *) echo "用法：bash run.sh test | bash run.sh start [--tray|--selftest]" >&2; exit 2 ;;
esac
