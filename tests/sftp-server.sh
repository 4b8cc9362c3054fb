#!/bin/bash
# Starts Debian's OpenSSH server as the local SFTP server for tries and tests (run as root):
# user sftpuser (password sftppass) with ~/upload, on 127.0.0.1 ports 2222 and 22.
# Keys: tests/keys/id_plain (unencrypted) and tests/keys/id_pass (passphrase "secret").
# Prints the server's host key fingerprint, for the HostKeyFingerprint setting.
set -e
cd "$(dirname "$0")"
[ -x /usr/sbin/sshd ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server; }
id sftpuser >/dev/null 2>&1 || useradd -m -s /bin/bash sftpuser
echo sftpuser:sftppass | chpasswd
mkdir -p keys /home/sftpuser/upload /home/sftpuser/.ssh /run/sshd
[ -f keys/id_plain ] || ssh-keygen -q -t ed25519 -N '' -f keys/id_plain
[ -f keys/id_pass ] || ssh-keygen -q -t ed25519 -N secret -f keys/id_pass
cat keys/*.pub > /home/sftpuser/.ssh/authorized_keys
chown -R sftpuser: /home/sftpuser/upload /home/sftpuser/.ssh
ssh-keygen -A
cat > /etc/ssh/sftp-test.conf <<CONF
ListenAddress 127.0.0.1:2222
ListenAddress 127.0.0.1:22
HostKey /etc/ssh/ssh_host_ed25519_key
PasswordAuthentication yes
PubkeyAuthentication yes
UsePAM no
Subsystem sftp internal-sftp
PidFile /run/sftp-test-sshd.pid
CONF
# Restarts its own sshd, so that a server left from an earlier run never stands in for it.
pkill -f 'sshd -f /etc/ssh/sftp-test.conf' && sleep 1
/usr/sbin/sshd -f /etc/ssh/sftp-test.conf
# The HostKeyFingerprint setting, also read by the tests.
ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub | cut -d' ' -f2 | cut -d: -f2 | tee keys/host_fingerprint
