#!/usr/bin/python3
# Stands in for a tenant's SMTP server (TblTenantEmailAccount's SmtpHost/SmtpPort), which EmailSenderService reaches
# with MailKit: no mail server can be had here. Built on Debian's python3-aiosmtpd. It offers AUTH PLAIN/LOGIN on a
# plain connection (EmailSenderService always authenticates; UseSsl=0 means no STARTTLS), accepts one login, and keeps
# every message it receives as a .eml file (the raw MIME, after an X-StandIn-Rcpt-To header naming the envelope's
# recipients, so Bcc shows too) in a folder.
#
#   /usr/bin/python3 smtp_standin.py [PORT [FOLDER]]
#
# Defaults: port 2525 (SMTP_STANDIN_PORT), folder /tmp/fiscalapp-smtp-standin (SMTP_STANDIN_DIR), login fiscal/fiscal
# (SMTP_STANDIN_USER, SMTP_STANDIN_PASSWORD). Listens on 127.0.0.1 only.
import asyncio
import itertools
import logging
import os
import sys
import time
import warnings

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else int(os.environ.get("SMTP_STANDIN_PORT", "2525"))
FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.environ.get("SMTP_STANDIN_DIR", "/tmp/fiscalapp-smtp-standin")
USER = os.environ.get("SMTP_STANDIN_USER", "fiscal")
PASSWORD = os.environ.get("SMTP_STANDIN_PASSWORD", "fiscal")


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login.decode() == USER and auth_data.password.decode() == PASSWORD
    return AuthResult(success=ok, handled=False)   # not handled: the server answers 535 and keeps the connection


class KeepMessages:
    def __init__(self):
        self.counter = itertools.count(1)

    async def handle_DATA(self, server, session, envelope):
        name = f"{time.time_ns()}-{next(self.counter)}.eml"
        header = ("X-StandIn-Rcpt-To: " + ", ".join(envelope.rcpt_tos) + "\r\n").encode()
        tmp = os.path.join(FOLDER, name + ".part")
        with open(tmp, "wb") as f:
            f.write(header + envelope.original_content)
        os.replace(tmp, os.path.join(FOLDER, name))  # a reader never sees half a message
        return "250 Message accepted for delivery"


def main():
    os.makedirs(FOLDER, exist_ok=True)
    warnings.simplefilter("ignore")                          # AUTH without TLS is what it is here for
    logging.getLogger("mail.log").setLevel(logging.ERROR)
    controller = Controller(KeepMessages(), hostname="127.0.0.1", port=PORT, authenticator=authenticator,
                            auth_required=True, auth_require_tls=False)
    controller.start()
    print(f"SMTP stand-in on 127.0.0.1:{PORT}, keeping messages in {FOLDER}", flush=True)
    try:
        asyncio.new_event_loop().run_forever()
    finally:
        controller.stop()


if __name__ == "__main__":
    main()
