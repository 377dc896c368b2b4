# Sourced by start.sh and test.sh: builds and starts the service replacement in the background, stops it
# when the calling script ends, and points the browser's moj.gov.pl at it.
dotnet build stubs/HistoriaPojazdu -v q -nologo >/dev/null
dotnet stubs/HistoriaPojazdu/bin/Debug/net10.0/HistoriaPojazdu.dll &
SERVICE=$!
trap 'kill $SERVICE' EXIT
for i in $(seq 100); do
    (echo >/dev/tcp/127.0.0.1/8443) 2>/dev/null && break
    sleep 0.2
done
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS='"--host-resolver-rules=MAP moj.gov.pl 127.0.0.1:8443" --ignore-certificate-errors'
