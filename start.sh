#!/usr/bin/env bash
# Starts the portal on http://127.0.0.1:${WSM_PORT:-5080} with the stand-ins of this machine: PostgreSQL for
# SQL Server, moto_server for the served AWS SDK clients, the in-memory AWS stand-in of stubs/ for the
# unserved ones (sample account stubs/aws-standin.json), an SMTP sink on 127.0.0.1:2525 and the licence
# and version server's stand-in (a proxy on 127.0.0.1:3128, its certificate trusted through SSL_CERT_FILE).
set -euo pipefail
cd "$(dirname "$0")"
./standins.sh
export DatabaseProvider=PostgreSQL
export ConnectionStrings__DefaultConnection="Host=127.0.0.1;Port=5432;Database=${WSM_DB:-wsm};Username=postgres;Password=postgres"
export AWS_ENDPOINT_URL=http://127.0.0.1:5000 AWS_ACCESS_KEY_ID=test AWS_SECRET_ACCESS_KEY=test AWS_REGION=eu-west-1
export WSM_AWS_STANDIN=${WSM_AWS_STANDIN:-$PWD/stubs/aws-standin.json}
export SSL_CERT_FILE=${TMPDIR:-/tmp}/wsm-licence/ca-bundle.pem
cd WSM
exec dotnet run --urls "http://127.0.0.1:${WSM_PORT:-5080}" "$@"
