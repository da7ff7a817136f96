#!/usr/bin/env bash
# Starts a private MariaDB (Debian's mariadb-server) on 127.0.0.1 for FiscalApp's tests, tool and example.
# lower_case_table_names=1 (the code names one table in several casings); TLS on with a self-signed
# certificate, because DbConnectionSecurity raises every library connection to SslMode=Required.
# Idempotent: a second call finds the server answering and returns.
set -euo pipefail
DIR="${FISCALAPP_DB_DIR:-/tmp/fiscalapp-mariadb}"
PORT="${FISCALAPP_DB_PORT:-3306}"
USER_NAME="${FISCALAPP_DB_USER:-fiscal}"
USER_PASS="${FISCALAPP_DB_PASSWORD:-fiscal}"
SOCK="$DIR/mysqld.sock"

if mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1; then
    exit 0
fi

mkdir -p "$DIR/ssl"
if [ ! -f "$DIR/ssl/server-cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -keyout "$DIR/ssl/server-key.pem" -out "$DIR/ssl/server-cert.pem" >/dev/null 2>&1
fi
cat > "$DIR/my.cnf" <<CNF
[mariadbd]
datadir=$DIR/data
socket=$SOCK
pid-file=$DIR/mysqld.pid
bind-address=127.0.0.1
port=$PORT
lower_case_table_names=1
character-set-server=utf8mb4
collation-server=utf8mb4_unicode_ci
ssl-cert=$DIR/ssl/server-cert.pem
ssl-key=$DIR/ssl/server-key.pem
max_connections=500
log-error=$DIR/error.log
CNF
chown -R mysql:mysql "$DIR" 2>/dev/null || true
if [ ! -d "$DIR/data/mysql" ]; then
    mariadb-install-db --defaults-file="$DIR/my.cnf" --user=mysql --auth-root-authentication-method=socket >/dev/null
fi
mariadbd --defaults-file="$DIR/my.cnf" --user=mysql >/dev/null 2>&1 &
for _ in $(seq 1 60); do
    mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb --socket="$SOCK" -uroot <<SQL
CREATE USER IF NOT EXISTS '$USER_NAME'@'localhost' IDENTIFIED BY '$USER_PASS';
CREATE USER IF NOT EXISTS '$USER_NAME'@'127.0.0.1' IDENTIFIED BY '$USER_PASS';
GRANT ALL PRIVILEGES ON *.* TO '$USER_NAME'@'localhost' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO '$USER_NAME'@'127.0.0.1' WITH GRANT OPTION;
FLUSH PRIVILEGES;
SQL
echo "MariaDB on 127.0.0.1:$PORT (user $USER_NAME), data in $DIR"
