#!/usr/bin/env bash
# Stand-in for SQL Server LocalDB, which serves the RENNORIX database on Windows only: MariaDB from
# Debian on 127.0.0.1, in sql_mode=MSSQL so that LINQ to SQL's [dbo].[Clients] reads as database dbo,
# table Clients. It recreates database dbo from src/LibraryFSharp/RENNORIX.sql and a user for it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mysqld_safe >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld
  chown mysql:mysql /run/mysqld
  nohup mysqld_safe --user=mysql --sql-mode=MSSQL --bind-address=127.0.0.1 >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mysqladmin ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
mysql -e "DROP DATABASE IF EXISTS dbo; CREATE DATABASE dbo;"
mysql dbo < "$here/../src/LibraryFSharp/RENNORIX.sql"
for host in 127.0.0.1 localhost; do
  mysql -e "CREATE USER IF NOT EXISTS 'rennorix'@'$host' IDENTIFIED BY 'rennorix'; GRANT ALL ON dbo.* TO 'rennorix'@'$host';"
done
