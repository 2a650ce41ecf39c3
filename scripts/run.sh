#!/usr/bin/env bash
# bash scripts/run.sh test  -> Pakete, MariaDB mit Schema, Build, alle Tests
# bash scripts/run.sh start -> dasselbe ohne Tests, dann die App unter http://127.0.0.1:8080/
set -euo pipefail
cd "$(dirname "$0")/.."
WEB=$PWD/src/WebApiLORVEVIK
which mono fastcgi-mono-server4 nginx mariadbd >/dev/null || { apt-get update -q &&
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete mono-fastcgi-server4 nginx mariadb-server; }
service mariadb start
mariadb -uroot -e "CREATE DATABASE IF NOT EXISTS lorvevik;
  CREATE USER IF NOT EXISTS 'lorvevik'@'127.0.0.1' IDENTIFIED BY 'lorvevik';
  CREATE USER IF NOT EXISTS 'lorvevik'@'localhost' IDENTIFIED BY 'lorvevik';
  GRANT ALL ON lorvevik.* TO 'lorvevik'@'127.0.0.1', 'lorvevik'@'localhost';"
mariadb -uroot lorvevik < "$WEB/schema.sql"
dotnet build "$WEB"
case "${1:-}" in
  test) dotnet test tests/WebApiLORVEVIK.Tests --logger "console;verbosity=normal" ;;
  start)
    tmp=$(mktemp -d)
    TMPDIR=$tmp fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:9000 &
    trap "kill $!" EXIT
    nginx -c "$PWD/scripts/nginx.conf" -p "$tmp/" ;;
  *) echo "usage: bash scripts/run.sh test|start"; exit 2 ;;
esac
