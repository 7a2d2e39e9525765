#!/usr/bin/env bash
# Starts (start) or stops (stop) the servers that the timers talk to, all on loopback, with their
# state under /tmp/rallarex:
#   SMTP 2525    Debian's python3-aiosmtpd with stubs/smtpd.py, mail into mail/<user>
#   POP3 2110    Debian's dovecot-pop3d over those Maildirs (users aspen, admin, client;
#                password = user name)
#   SFTP 2222    Debian's openssh-server, user rallarex with the key of stubs/app/Key, files in
#                /home/rallarex; its host key is accepted once for PuTTY's psftp
#   HTTP 8731    the WCF file service stand-in (stubs/StubServers), files in files/
#   HTTP 8732    the file uploader stand-in (stubs/StubServers), files in uploads/
# Needs the build (dotnet build) for StubServers.exe. Run as root.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/rallarex

stop() {
  [ -f $run/dovecot.conf ] && dovecot -c $run/dovecot.conf stop 2>/dev/null || true
  for p in sshd smtpd stubservers; do
    [ -f $run/$p.pid ] && kill "$(cat $run/$p.pid)" 2>/dev/null || true
    rm -f $run/$p.pid
  done
  sleep 1
}

start() {
  stop
  mkdir -p $run/mail $run/dovecot $run/files $run/uploads /run/sshd
  chmod 755 $run $run/mail

  /usr/bin/python3 "$here/smtpd.py" $run/mail 2525 >$run/smtpd.log 2>&1 &
  echo $! >$run/smtpd.pid

  printf '%s\n' 'aspen:{PLAIN}aspen' 'admin:{PLAIN}admin' 'client:{PLAIN}client' >$run/dovecot.users
  cat >$run/dovecot.conf <<CONF
base_dir = $run/dovecot/run
state_dir = $run/dovecot/state
log_path = $run/dovecot/dovecot.log
protocols = pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
passdb {
  driver = passwd-file
  args = scheme=PLAIN $run/dovecot.users
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$run/mail/%n
}
mail_location = maildir:$run/mail/%n
pop3_uidl_format = %08Xu%08Xv
service pop3-login {
  inet_listener pop3 {
    port = 2110
  }
}
CONF
  dovecot -c $run/dovecot.conf

  id rallarex >/dev/null 2>&1 || { useradd -m rallarex; usermod -p '*' rallarex; }
  cp "$here/sftp/rallarex.pub" $run/authorized_keys
  [ -f $run/ssh_host_key ] || ssh-keygen -q -t ed25519 -N '' -f $run/ssh_host_key
  cat >$run/sshd_config <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $run/ssh_host_key
PidFile $run/sshd.pid
UsePAM no
StrictModes no
PasswordAuthentication no
AuthorizedKeysFile $run/authorized_keys
AllowUsers rallarex
Subsystem sftp internal-sftp
CONF
  /usr/sbin/sshd -f $run/sshd_config

  stubs="$here/StubServers/bin/Debug/net48/StubServers.exe"
  mono "$stubs" http://localhost:8731/FileService $run/files http://localhost:8732/FileUploader/ $run/uploads "$here/SignKey.public.xml" \
    >$run/stubservers.log 2>&1 &
  echo $! >$run/stubservers.pid

  # psftp runs with -batch, which refuses a host key it hasn't seen: accept this one once.
  for i in $(seq 1 30); do
    if echo y | psftp -P 2222 -i "$here/app/Key/rallarex.ppk" -b /dev/null rallarex@localhost >/dev/null 2>&1; then break; fi
    sleep 1
  done
  for port in 2525 2110 2222 8731 8732; do
    for i in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 1; done
  done
  echo "servers: started (state in $run)"
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
