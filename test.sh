#!/usr/bin/env bash
# Builds the library, the BitTorrent stand-in, the example and the tests, then runs the tests
# under Mono; exits non-zero when one fails.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel
fi

dotnet build tests/Melsatia.Update.Tests.csproj -c Release -nologo -v quiet -clp:ErrorsOnly

# The library keeps its caches under ApplicationData, which Mono takes from XDG_CONFIG_HOME.
export XDG_CONFIG_HOME="$(mktemp -d)"
trap 'rm -rf "$XDG_CONFIG_HOME"' EXIT
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Release/net48/Melsatia.Update.Tests.dll -noshadow -xml "$XDG_CONFIG_HOME/results.xml" || status=$?

# The closing line in the plain form: N passed, N failed.
python3 - "$XDG_CONFIG_HOME/results.xml" <<'PY' || status=1
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).find("assembly")
print("tests: %s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))
PY
exit $status
