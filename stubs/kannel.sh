#!/usr/bin/env bash
# Starts the real gateway that the checks run against: Debian's kannel package, bearerbox and then
# smsbox, with stubs/kannel.conf, on 127.0.0.1 only and in the background. Installs the package
# when it is missing, and returns once sendsms answers on port 13013. Logs go to
# ${TMPDIR:-/tmp}/kannel-bearerbox.log and kannel-smsbox.log; `pkill smsbox; pkill bearerbox`
# stops it.
set -euo pipefail
conf="$(cd "$(dirname "$0")" && pwd)/kannel.conf"
logs="${TMPDIR:-/tmp}"

if [ ! -x /usr/sbin/bearerbox ]; then
  apt-get update
  apt-get install -y kannel
fi

wait_for_port() {
  for _ in $(seq 30); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; then
      return 0
    fi
    sleep 1
  done
  echo "kannel.sh: nothing answers on 127.0.0.1:$1; see $logs/kannel-*.log" >&2
  return 1
}

/usr/sbin/bearerbox "$conf" >"$logs/kannel-bearerbox.log" 2>&1 &
wait_for_port 13001
/usr/sbin/smsbox "$conf" >"$logs/kannel-smsbox.log" 2>&1 &
wait_for_port 13013
