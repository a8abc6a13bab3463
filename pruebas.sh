#!/usr/bin/env bash
# Instala lo que falta (mono-complete y mariadb-server de Debian), arranca MariaDB en 127.0.0.1,
# crea las bases esfa y esfa_pruebas con el usuario esfa, carga el esquema, compila y corre las pruebas.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v mysqld_safe >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mariadb-server
fi

if ! mysqladmin ping --silent 2>/dev/null; then
    (mysqld_safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for _ in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi

mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS esfa;
CREATE DATABASE IF NOT EXISTS esfa_pruebas;
CREATE USER IF NOT EXISTS 'esfa'@'127.0.0.1' IDENTIFIED BY 'esfa';
GRANT ALL ON esfa.* TO 'esfa'@'127.0.0.1';
GRANT ALL ON esfa_pruebas.* TO 'esfa'@'127.0.0.1';
SQL
mysql esfa < src/eSFA_FELEntidades/Modelo/eSFA.sql

dotnet test tests/eSFA_FEL.Tests
