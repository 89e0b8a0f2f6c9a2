#!/usr/bin/env bash
# Runs the build program: ./build.sh <Target> [--configuration Debug|Release]
set -eo pipefail
exec dotnet run --project "$(dirname "$0")/src/_build/_build.csproj" -- "$@"
