#!/usr/bin/env bash
# Builds and runs the example: ./example.sh KIND URL [FALLBACK-URL...], KIND http, chunked or torrent.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel
fi

dotnet build "$here/example/Example.csproj" -c Release -nologo -v quiet -clp:ErrorsOnly >&2
exec mono "$here/example/bin/Release/net48/Example.exe" "$@"
