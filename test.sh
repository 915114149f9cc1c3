#!/usr/bin/env bash
# Starts the site (./start.sh), then runs the HTTP tests against it.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
"$ROOT/start.sh"
dotnet test "$ROOT/tests/CydeDex.WebAPI.Tests" -nologo "$@"
