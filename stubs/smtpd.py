# SMTP server for this machine's runs and tests: Debian's python3-aiosmtpd on loopback, with a
# handler that delivers each recipient's mail into the Maildir of the recipient's local part
# under MAILROOT, where dovecot serves it over POP3.
#   /usr/bin/python3 smtpd.py MAILROOT PORT
import os
import pwd
import sys
import time
import uuid

from aiosmtpd.controller import Controller


class MaildirHandler:
    def __init__(self, root):
        self.root = root
        self.nobody = pwd.getpwnam("nobody")

    async def handle_DATA(self, server, session, envelope):
        for recipient in envelope.rcpt_tos:
            box = os.path.join(self.root, recipient.split("@")[0].lower())
            for sub in ("", "tmp", "new", "cur"):
                os.makedirs(os.path.join(box, sub), exist_ok=True)
                os.chown(os.path.join(box, sub), self.nobody.pw_uid, self.nobody.pw_gid)
            name = "%d.%s.rallarex" % (time.time(), uuid.uuid4().hex)
            with open(os.path.join(box, "tmp", name), "wb") as f:
                f.write(envelope.original_content)
            os.chown(os.path.join(box, "tmp", name), self.nobody.pw_uid, self.nobody.pw_gid)
            os.rename(os.path.join(box, "tmp", name), os.path.join(box, "new", name))
        return "250 OK"


if __name__ == "__main__":
    controller = Controller(MaildirHandler(sys.argv[1]), hostname="127.0.0.1", port=int(sys.argv[2]))
    controller.start()
    try:
        while True:
            time.sleep(3600)
    finally:
        controller.stop()
