#!/usr/bin/env bash
# Prepara lo que el programa necesita en Debian: instala mono-complete y mariadb-server si faltan,
# arranca MariaDB en 127.0.0.1, crea las bases esfa y esfa_pruebas con el usuario esfa y carga el esquema.
#   bash eSFA_FEL.sh pruebas            compila y corre las pruebas
#   bash eSFA_FEL.sh [enviar | errores [archivo] | actualizar archivo]
#                                       compila, arranca el certificador sustituto en 127.0.0.1:8090
#                                       (usuario "usuario", clave "clave") si no corre ya, y ejecuta eSFA_FEL.exe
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

if [ "${1:-}" = pruebas ]; then
    exec dotnet test tests/eSFA_FEL.Tests
fi

dotnet build -v q src/eSFA_FEL.csproj
dotnet build -v q stubs/Certificador
if ! (echo > /dev/tcp/127.0.0.1/8090) 2>/dev/null; then
    (nohup mono stubs/Certificador/bin/Debug/net48/Certificador.exe 8090 usuario clave >certificador.log 2>&1 &)
    sleep 2
fi
exec mono src/bin/Debug/net48/eSFA_FEL.exe "$@"
