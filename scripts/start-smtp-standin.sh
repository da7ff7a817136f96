#!/usr/bin/env bash
# Starts the SMTP stand-in (stubs/SmtpStandIn, Debian's python3-aiosmtpd) in the background on 127.0.0.1:2525, keeping
# each message it receives as a .eml file in /tmp/fiscalapp-smtp-standin (login fiscal/fiscal, AUTH on a plain
# connection). Idempotent: a second call finds the port answering and returns. Log: /tmp/fiscalapp-smtp-standin.log.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${SMTP_STANDIN_PORT:-2525}"
DIR="${SMTP_STANDIN_DIR:-/tmp/fiscalapp-smtp-standin}"
LOG="${SMTP_STANDIN_LOG:-/tmp/fiscalapp-smtp-standin.log}"
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }

answers && exit 0
nohup /usr/bin/python3 stubs/SmtpStandIn/smtp_standin.py "$PORT" "$DIR" >"$LOG" 2>&1 &
for _ in $(seq 1 40); do
    answers && { echo "SMTP stand-in on 127.0.0.1:$PORT, messages in $DIR (log $LOG)"; exit 0; }
    sleep 0.25
done
echo "The SMTP stand-in did not start; see $LOG" >&2
exit 1
