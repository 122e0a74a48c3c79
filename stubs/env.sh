# Stand-in environment for FenvaVio on Linux, sourced by start.sh and test.sh (not Windows): a
# per-user profile folder that plays the Windows user's profile, the stand-in PC's machine file,
# the Windows tools of stubs/bin on PATH, real PowerShell for powershell.exe, and the vendor-site
# proxy. FENVAVIO_PROFILE chooses the folder (default ./profile); FENVAVIO_PC chooses the machine
# file copied there on first use (stubs/machines/NAME.json, default sample); FENVAVIO_MACHINE
# points at any other machine file instead.
export FENVAVIO_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
FENVAVIO_PROFILE=${FENVAVIO_PROFILE:-$FENVAVIO_ROOT/profile}
if [ ! -x "$FENVAVIO_ROOT/.tools/pwsh" ]; then
  dotnet tool install --tool-path "$FENVAVIO_ROOT/.tools" PowerShell --version 7.6.10 >&2 || return 1
fi
mkdir -p "$FENVAVIO_PROFILE/home" "$FENVAVIO_PROFILE/local/Microsoft/WindowsApps" "$FENVAVIO_PROFILE/WindowsPowerShell/v1.0"
[ -f "$FENVAVIO_PROFILE/machine.json" ] || cp "$FENVAVIO_ROOT/stubs/machines/${FENVAVIO_PC:-sample}.json" "$FENVAVIO_PROFILE/machine.json"
ln -sf "$FENVAVIO_ROOT/stubs/bin/powershell.exe" "$FENVAVIO_PROFILE/WindowsPowerShell/v1.0/powershell.exe"
ln -sf "$FENVAVIO_ROOT/stubs/bin/winget.exe" "$FENVAVIO_PROFILE/local/Microsoft/WindowsApps/winget.exe"
export FENVAVIO_MACHINE=${FENVAVIO_MACHINE:-$FENVAVIO_PROFILE/machine.json} FENVAVIO_PWSH=$FENVAVIO_ROOT/.tools/pwsh
export HOME=$FENVAVIO_PROFILE/home XDG_DATA_HOME=$FENVAVIO_PROFILE/local MONO_IOMAP=all MONO_REGISTRY_PATH=$FENVAVIO_PROFILE/registry
export PATH=$FENVAVIO_ROOT/stubs/bin:$PATH POWERSHELL_TELEMETRY_OPTOUT=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
cert-sync --quiet --user "$FENVAVIO_ROOT/stubs/pki/tls-ca.pem" >/dev/null
rm -f "$FENVAVIO_PROFILE/proxy-port"
python3 "$FENVAVIO_ROOT/stubs/vendor-sites.py" "$FENVAVIO_PROFILE/proxy-port" "$FENVAVIO_PROFILE/certs" &
FENVAVIO_PROXY=$!
trap 'kill $FENVAVIO_PROXY 2>/dev/null' EXIT
for i in $(seq 100); do [ -s "$FENVAVIO_PROFILE/proxy-port" ] && break; sleep 0.1; done
export http_proxy=http://127.0.0.1:$(cat "$FENVAVIO_PROFILE/proxy-port") https_proxy=http://127.0.0.1:$(cat "$FENVAVIO_PROFILE/proxy-port")
cd "$FENVAVIO_PROFILE"
