#!/usr/bin/env bash
# Starts ObleNor with its stand-ins: PostgreSQL and the schema, stubs/ObleNor.Stubs in the
# background, then the host on 127.0.0.1:5080.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/env.sh
bash scripts/db.sh
dotnet build ObleNor.sln -v q -nologo
dotnet run --no-build --project stubs/ObleNor.Stubs -- --urls "$OBLENOR_STUBS_URL" > stubs.log 2>&1 &
trap 'kill $! 2>/dev/null' EXIT
dotnet run --no-build --project src/ObleNor.Host -- --urls http://127.0.0.1:5080
