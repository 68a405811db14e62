#!/usr/bin/env bash
# Installs what the project needs from Debian, starts PostgreSQL with a fresh copy of the practice
# databases, and makes the user's fonts folder (which Windows always has).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v pg_ctlcluster >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v gcc >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete postgresql xvfb xauth gcc >/dev/null
fi
pg_ctlcluster 15 main start >/dev/null 2>&1 || true
su postgres -c "psql -q -c 'DROP DATABASE IF EXISTS medionecore' -c 'DROP DATABASE IF EXISTS medioneclinical' -c 'DROP DATABASE IF EXISTS medionecontent' -c 'DROP ROLE IF EXISTS medione'"
su postgres -c "psql -q -v ON_ERROR_STOP=1 -f -" < src/schema.sql
mkdir -p ~/.fonts
