#!/bin/bash
# Starts PostgreSQL and creates database $1 from schema.sql when it is missing; the role
# notifications (password notifications) owns it.
set -e
name=${1:-notifications}
pg_ctlcluster 15 main start 2>/dev/null || true
psql() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
if [ -z "$(psql "-tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'notifications'\"")" ]; then
  psql "-c \"CREATE ROLE notifications LOGIN PASSWORD 'notifications'\""
fi
if [ -z "$(psql "-tAc \"SELECT 1 FROM pg_database WHERE datname = '$name'\"")" ]; then
  psql "-c \"CREATE DATABASE $name OWNER notifications\""
  PGPASSWORD=notifications command psql -v ON_ERROR_STOP=1 -q -h localhost -U notifications -d "$name" -f "$(dirname "$0")/schema.sql"
fi
