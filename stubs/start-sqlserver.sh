#!/usr/bin/env bash
# Stand-in for SQL Server: starts MariaDB (installing Debian's mariadb-server when missing) as root
# on 127.0.0.1 with its data in a temporary folder, creates the databases and SQL logins that the
# tests' and the example's settings name, then builds and starts the TDS stand-in
# (stubs/SqlServerStandIn) on 127.0.0.1:1433 in the background and waits until it accepts.
set -e
here=$(cd "$(dirname "$0")" && pwd)

accepts() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 1 120); do accepts "$1" && return 0; sleep 0.5; done; echo "nothing accepts on port $1" >&2; return 1; }

if accepts 1433; then
  echo "the SQL Server stand-in already runs on 127.0.0.1:1433"
  exit 0
fi

if ! [ -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

# MariaDB keeps its socket at a fixed path, so that a later run finds the one an earlier run started.
data=$(mktemp -d /tmp/sqlserver-standin.XXXXXX)
socket=/tmp/sqlserver-standin-mariadb.sock
if ! accepts 3306; then
  mariadb-install-db --user=root --datadir="$data/db" --auth-root-authentication-method=socket >"$data/install.log" 2>&1
  /usr/sbin/mariadbd --no-defaults --user=root --datadir="$data/db" --socket="$socket" \
    --bind-address=127.0.0.1 --port=3306 --skip-name-resolve >"$data/mariadb.log" 2>&1 &
  wait_for 3306
fi

mariadb --socket="$socket" -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS encore_dp;
CREATE DATABASE IF NOT EXISTS encore_warehouse;
CREATE DATABASE IF NOT EXISTS encore_modem;
CREATE DATABASE IF NOT EXISTS encore_ews;
CREATE DATABASE IF NOT EXISTS encore_internal;
CREATE DATABASE IF NOT EXISTS encore_cache;
CREATE USER IF NOT EXISTS 'encore'@'%' IDENTIFIED BY 'EncoreTest1';
CREATE USER IF NOT EXISTS 'encore_ews'@'%' IDENTIFIED BY 'EwsTest1';
GRANT ALL PRIVILEGES ON *.* TO 'encore'@'%';
GRANT ALL PRIVILEGES ON *.* TO 'encore_ews'@'%';
SQL

dotnet build "$here/SqlServerStandIn/SqlServerStandIn.csproj" -c Release -o "$data/standin" -v quiet -nologo >"$data/build.log" 2>&1 \
  || { cat "$data/build.log"; exit 1; }
nohup dotnet "$data/standin/SqlServerStandIn.dll" "Server=127.0.0.1;Port=3306" >"$data/standin.log" 2>&1 &
wait_for 1433
echo "the SQL Server stand-in runs on 127.0.0.1:1433 (logs in $data)"
