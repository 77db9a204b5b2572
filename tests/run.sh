#!/usr/bin/env bash
# Builds and runs the tests, with the servers they talk to started first.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test BelveNex.EmailTrigger.slnx
