# Settings shared by .ci/run and scripts/start.sh; an env var already set wins.
export OBLENOR_POSTGRES="${OBLENOR_POSTGRES:-Host=127.0.0.1;Port=5432;Database=oblenor;Username=oblenor;Password=oblenor}"
export OBLENOR_JWT_KEY="${OBLENOR_JWT_KEY:-oblenor-development-signing-key-0123456789}"
export OBLENOR_STUBS_URL="${OBLENOR_STUBS_URL:-http://127.0.0.1:5081}"
