#!/usr/bin/env bash
# Builds and runs the tests, with the servers they talk to started first.
set -euo pipefail
cd "$(dirname "$0")/.."
export MAIL_TEST_ROOT=${MAIL_TEST_ROOT:-/tmp/belvenex-mail}
bash tests/servers.sh
dotnet build BelveNex.EmailTrigger.slnx
# Mono keeps the registry under $HOME/.mono, so the tests run in a home of their own.
mkdir -p "$MAIL_TEST_ROOT/home"
HOME="$MAIL_TEST_ROOT/home" DOTNET_CLI_HOME="$HOME" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" \
  dotnet test BelveNex.EmailTrigger.slnx --no-build
