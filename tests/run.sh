#!/usr/bin/env bash
# Builds and runs the tests, with the servers they talk to started first.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/servers.sh
dotnet test BelveNex.EmailTrigger.slnx
