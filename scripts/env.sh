# Settings shared by .ci/run and scripts/start.sh; an env var already set wins.
export OBLENOR_POSTGRES="${OBLENOR_POSTGRES:-Host=127.0.0.1;Port=5432;Database=oblenor;Username=oblenor;Password=oblenor}"
export OBLENOR_JWT_KEY="${OBLENOR_JWT_KEY:-oblenor-development-signing-key-0123456789}"
export OBLENOR_STUBS_URL="${OBLENOR_STUBS_URL:-http://127.0.0.1:5081}"
# Outside market-data services: the stand-ins in stubs/ObleNor.Stubs, with development keys.
export KRX_OPENAPI_URL="${KRX_OPENAPI_URL:-$OBLENOR_STUBS_URL}"
export KRX_OPENAPI="${KRX_OPENAPI:-dev-krx-key}"
export OPENDART_API_URL="${OPENDART_API_URL:-$OBLENOR_STUBS_URL}"
export OPENDART_API="${OPENDART_API:-dev-opendart-key}"
export KIS_API_URL="${KIS_API_URL:-$OBLENOR_STUBS_URL}"
export KIS_API_KEY="${KIS_API_KEY:-dev-kis-key}"
# The remote Security Master: its stand-in.
export SECURITY_MASTER_URL="${SECURITY_MASTER_URL:-$OBLENOR_STUBS_URL}"
