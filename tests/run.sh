#!/usr/bin/env bash
# Builds and runs the tests against a local MariaDB, installing and starting it first when it is
# not running, and giving the tests a user that logs in over TCP on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! mysqladmin ping >/dev/null 2>&1; then
    command -v mariadbd >/dev/null 2>&1 || {
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
    }
    service mariadb start
fi
mysql -e "CREATE USER IF NOT EXISTS 'migrator'@'127.0.0.1' IDENTIFIED BY 'migrator';
          GRANT ALL ON *.* TO 'migrator'@'127.0.0.1';"
export MIGRATOR_TEST_CONN="Server=127.0.0.1;Port=3306;Uid=migrator;Pwd=migrator;SslMode=None"
dotnet test tests/ActionTrackerMigrator.Tests.csproj
