#!/usr/bin/env bash
# The test SFTP server: OpenSSH's sshd on 127.0.0.1:2222, user smftp (password smftp),
# chrooted to /srv/smftp, whose folder data/ the user owns. Usage: sftp-server.sh start|stop
set -e
STATE=/tmp/smftp-sshd
if [ "$1" = stop ]; then
  [ -f $STATE/sshd.pid ] && kill "$(cat $STATE/sshd.pid)" && rm -f $STATE/sshd.pid
  exit 0
fi
id smftp >/dev/null 2>&1 || useradd -M -s /bin/sh smftp
echo smftp:smftp | chpasswd
mkdir -p /run/sshd /srv/smftp/data $STATE
chown root:root /srv/smftp && chmod 755 /srv/smftp && chown smftp /srv/smftp/data
[ -f $STATE/key ] || ssh-keygen -q -t ed25519 -N '' -f $STATE/key
cat > $STATE/sshd_config <<CONF
ListenAddress 127.0.0.1
Port 2222
HostKey $STATE/key
PidFile $STATE/sshd.pid
PasswordAuthentication yes
UsePAM no
AllowUsers smftp
ChrootDirectory /srv/smftp
ForceCommand internal-sftp
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -f $STATE/sshd_config
