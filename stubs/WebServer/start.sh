#!/bin/sh
# Stand-in for the remote web servers the program names: builds and starts the stand-in web
# server, an HTTP proxy on 127.0.0.1 (default port 8118) answering from catalog/<host>/<path>.
# Usage: stubs/WebServer/start.sh [port] [catalog folder]
set -e
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/WebServer.csproj" -nologo -v q >&2
exec mono "$here/bin/Debug/net48/WebServer.exe" "$@"
