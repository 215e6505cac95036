#!/usr/bin/env bash
# Brings up the stand-ins the portal and its tests use on this machine, each only if not already up:
# PostgreSQL 15 (for SQL Server) with database $WSM_DB, moto_server on 127.0.0.1:5000 (served AWS
# SDK clients), an aiosmtpd SMTP sink on 127.0.0.1:2525 writing a maildir to $WSM_MAILDIR, and the
# licence and version server's stand-in stubs/licence-server.py, a proxy on 127.0.0.1:3128 whose
# certificate bundle ${TMPDIR:-/tmp}/wsm-licence/ca-bundle.pem the portal takes as SSL_CERT_FILE.
set -euo pipefail
WSM_DB=${WSM_DB:-wsm}
WSM_MAILDIR=${WSM_MAILDIR:-/tmp/wsm-mail}
logs=${TMPDIR:-/tmp}

if ! pg_lsclusters -h | grep -q online; then
  pg_ctlcluster "$(pg_lsclusters -h | awk 'NR==1{print $1}')" main start
fi
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='$WSM_DB'\"" | grep -q 1 ||
  su postgres -c "createdb $WSM_DB"

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! up 5000; then
  nohup moto_server -H 127.0.0.1 -p 5000 >"$logs/wsm-moto.log" 2>&1 &
fi
if ! up 2525; then
  mkdir -p "$WSM_MAILDIR"/{tmp,new,cur}
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$WSM_MAILDIR" >"$logs/wsm-smtp.log" 2>&1 &
fi
if ! up 3128; then
  nohup /usr/bin/python3 "$(dirname "$0")/stubs/licence-server.py" 127.0.0.1 3128 "$logs/wsm-licence" >"$logs/wsm-licence.log" 2>&1 &
fi
for port in 5000 2525 3128; do
  for _ in $(seq 50); do up $port && break; sleep 0.2; done
  up $port || { echo "stand-in on port $port did not start" >&2; exit 1; }
done
