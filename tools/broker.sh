#!/bin/bash
# Starts Debian's ActiveMQ broker on 127.0.0.1:61616 (OpenWire and STOMP on one port), or stops
# the one this script started: tools/broker.sh [stop]
set -e
state=/tmp/cv-mq-broker
pidfile=$state/broker.pid
if [ "$1" = "stop" ]; then
    if [ -f "$pidfile" ]; then
        kill "$(cat "$pidfile")" 2>/dev/null || true
        rm -f "$pidfile"
    fi
    exit 0
fi
if [ ! -f /usr/share/activemq/bin/activemq.jar ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq activemq
fi
mkdir -p "$state/data"
java -Dactivemq.home=/usr/share/activemq -Dactivemq.base="$state" -Dactivemq.data="$state/data" \
    -jar /usr/share/activemq/bin/activemq.jar start \
    "broker:(auto://127.0.0.1:61616)?persistent=false&useJmx=false" > "$state/broker.log" 2>&1 &
echo $! > "$pidfile"
for i in $(seq 1 60); do
    if (exec 3<>/dev/tcp/127.0.0.1/61616) 2>/dev/null; then
        echo "broker listening on 127.0.0.1:61616 (log: $state/broker.log)"
        exit 0
    fi
    sleep 1
done
echo "broker did not start; see $state/broker.log" >&2
exit 1
