#!/bin/sh
# Stand-in for an installed WebView2 Runtime, for the launcher's check: writes the "pv" version
# value that its installer leaves under EdgeUpdate\Clients into Mono's registry for this user.
# Usage: stubs/windows-runtimes/webview2-registry.sh [version]   (remove: --remove)
key="$HOME/.mono/registry/CurrentUser/software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}"
if [ "$1" = "--remove" ]; then
    rm -rf "$key"
    exit 0
fi
mkdir -p "$key"
printf '<values><value name="pv" type="string">%s</value></values>\n' "${1:-131.0.2903.112}" > "$key/values.xml"
