#!/bin/bash
# Starts the stand-in broker (Debian's mosquitto) in the background with a self-signed certificate
# for localhost in stubs/broker/run/localhost.crt. run/trust.crt holds the system's certificates and
# that one: start the service with SSL_CERT_FILE pointing at it so that it trusts the broker.
set -e
cd "$(dirname "$0")"
mkdir -p run
if [ ! -f run/localhost.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout run/localhost.key -out run/localhost.crt 2>/dev/null
    chmod 644 run/localhost.key
fi
cat /etc/ssl/certs/ca-certificates.crt run/localhost.crt > run/trust.crt
pkill -f "mosquitto -c .*stubs/broker/mosquitto.conf" && sleep 1
nohup mosquitto -c "$(pwd)/mosquitto.conf" > run/mosquitto.log 2>&1 &
for i in $(seq 1 50); do
    if mosquitto_sub -h localhost -p 8883 --cafile run/localhost.crt -t probe -E -W 1 2>/dev/null; then
        echo "broker: listening on 8883 (mqtts) and 8884 (wss), certificate $(pwd)/run/localhost.crt"
        exit 0
    fi
    sleep 0.2
done
cat run/mosquitto.log
exit 1
