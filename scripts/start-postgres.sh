#!/usr/bin/env bash
# Starts the machine's PostgreSQL 15 cluster when it is stopped, then creates the roles and the
# database that example/appsettings.json names, when they are missing.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! pg_lsclusters --no-header | grep -q '^15 *main .*online'; then
    pg_ctlcluster 15 main start
fi

if [ "$(id -u)" = 0 ]; then as_postgres=(runuser -u postgres --); else as_postgres=(sudo -u postgres); fi

# One line per user: user name, password, database; the DbCreator user owns the database.
users=$(python3 - <<'PY'
import json, re
settings = json.load(open("example/appsettings.json"))
parameters = settings["Database"]["ConnectionStrings"][0]
database = re.search(r"Database=([^;]+)", parameters["ConnectionString"]).group(1)
users = sorted(parameters["Users"], key=lambda u: u["Type"] != "DbCreator")
for user in {u["UserName"]: u for u in users}.values():
    print(user["UserName"], user["Password"], database)
PY
)

owner=""
while read -r user password database; do
    owner=${owner:-$user}
    "${as_postgres[@]}" psql -q -v ON_ERROR_STOP=1 -v "user=$user" -v "password=$password" -v "database=$database" -v "owner=$owner" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'user', :'password')
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'database', :'owner')
WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = :'database') \gexec
SQL
done <<< "$users"
