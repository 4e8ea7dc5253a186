"""FTP stand-in for the two photo servers the app names (files.example, ftp.fotos.example): a
real FTP server (Debian's python3-pyftpdlib) on this machine, storing into the folder given.

Usage: /usr/bin/python3 stubs/ftp.py FOLDER [PORT]
Câmera logs in anonymously; the incidents' photos log in as usuario/senha into a folder per
incident, made when the first photo arrives."""
import os
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    def ftp_STOR(self, file, mode="w"):
        os.makedirs(os.path.dirname(file), exist_ok=True)
        return super().ftp_STOR(file, mode)


pasta = os.path.abspath(sys.argv[1])
os.makedirs(pasta, exist_ok=True)
autorizador = DummyAuthorizer()
autorizador.add_user("usuario", "senha", pasta, perm="elradfmw")
autorizador.add_anonymous(pasta, perm="elradfmw")
Handler.authorizer = autorizador
FTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 21), Handler).serve_forever()
