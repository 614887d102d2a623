#!/usr/bin/env bash
# Builds the library and runs every test. Installs and starts the servers the tests use:
# MariaDB and RabbitMQ from Debian's packages, both on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")"

export JALVADOR_DB_HOST="${JALVADOR_DB_HOST:-127.0.0.1}"
export JALVADOR_DB_PORT="${JALVADOR_DB_PORT:-3306}"
export JALVADOR_DB_USER="${JALVADOR_DB_USER:-jalvador}"
export JALVADOR_DB_PWD="${JALVADOR_DB_PWD:-jalvador}"
export JALVADOR_DB_NAME="${JALVADOR_DB_NAME:-jalvador_test}"

sudo=""
[ "$(id -u)" = 0 ] || sudo="sudo"

missing=""
for pkg in mariadb-server rabbitmq-server; do
  dpkg -s "$pkg" 2>/dev/null | grep -q '^Status: install ok installed' || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y $missing
fi

# MariaDB, bound to loopback.
if ! $sudo mariadb-admin ping >/dev/null 2>&1; then
  $sudo mkdir -p /run/mysqld
  $sudo chown mysql:mysql /run/mysqld
  $sudo sh -c 'nohup mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &'
  for _ in $(seq 1 60); do $sudo mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
$sudo mariadb <<SQL
CREATE DATABASE IF NOT EXISTS \`$JALVADOR_DB_NAME\`;
CREATE USER IF NOT EXISTS '$JALVADOR_DB_USER'@'127.0.0.1' IDENTIFIED BY '$JALVADOR_DB_PWD';
CREATE USER IF NOT EXISTS '$JALVADOR_DB_USER'@'localhost' IDENTIFIED BY '$JALVADOR_DB_PWD';
GRANT ALL ON \`$JALVADOR_DB_NAME\`.* TO '$JALVADOR_DB_USER'@'127.0.0.1';
GRANT ALL ON \`$JALVADOR_DB_NAME\`.* TO '$JALVADOR_DB_USER'@'localhost';
FLUSH PRIVILEGES;
SQL

# RabbitMQ, detached; the guest user works from loopback.
if ! $sudo rabbitmqctl -q status >/dev/null 2>&1; then
  $sudo sh -c 'RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 rabbitmq-server -detached'
fi
# await_startup fails until the node has registered, so it is retried.
for _ in $(seq 1 60); do $sudo rabbitmqctl await_startup --timeout 120 >/dev/null 2>&1 && break; sleep 2; done
$sudo rabbitmqctl await_startup --timeout 10 >/dev/null

dotnet test tests/JalvaDor.Tests
