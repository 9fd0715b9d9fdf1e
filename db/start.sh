#!/usr/bin/env bash
# Prepares the local MariaDB for the server functions and their tests: installs it when missing,
# starts it when it is not answering, creates the databases erp, till and posware, the user erp
# (password erp) and the tables that are missing. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:/usr/sbin:/sbin"
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
# A server still starting or ending from an earlier run is waited for; it is started when none runs.
log=/var/log/mysql/start.log
for _ in $(seq 180); do
  mariadb-admin ping --silent >/dev/null 2>&1 && break
  if ! pgrep -x mariadbd >/dev/null && ! pgrep -x mysqld_safe >/dev/null; then
    mkdir -p /run/mysqld /var/log/mysql && chown mysql:mysql /run/mysqld /var/log/mysql
    setsid mysqld_safe --skip-syslog --log-error="$log" >/dev/null 2>&1 < /dev/null &
  fi
  sleep 1
done
mariadb-admin ping --silent >/dev/null 2>&1 || { echo "MariaDB did not start:"; tail -n 40 "$log"; exit 1; }
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS erp;
CREATE DATABASE IF NOT EXISTS till;
CREATE DATABASE IF NOT EXISTS posware;
CREATE USER IF NOT EXISTS 'erp'@'localhost' IDENTIFIED BY 'erp';
CREATE USER IF NOT EXISTS 'erp'@'127.0.0.1' IDENTIFIED BY 'erp';
GRANT ALL ON erp.* TO 'erp'@'localhost', 'erp'@'127.0.0.1';
GRANT ALL ON till.* TO 'erp'@'localhost', 'erp'@'127.0.0.1';
GRANT ALL ON posware.* TO 'erp'@'localhost', 'erp'@'127.0.0.1';
SQL
for database in erp till posware; do mariadb "$database" < "$database.sql"; done
echo "MariaDB ready: databases erp, till, posware on 127.0.0.1:3306 (user erp)."
