#!/usr/bin/env bash
# README's test command: installs what is missing (as root, with apt-get), builds the program, the
# phone stand-in and the tests, runs the tests under Xvfb, then the Find Phone on Wi-Fi test inside
# the network namespaces of stubs/phone-net. Ends with the line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
missing=()
for package in mono-devel libgdiplus xvfb xauth iproute2; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

dotnet build tests -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
runner=("mono" "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/SkinClubGWFinder.Tests.dll -parallel none)
export MONO_IOMAP=all
log=$(mktemp)
status=0
xvfb-run -a -s "-screen 0 1400x900x24" "${runner[@]}" -notrait Net=PhoneNamespace 2>&1 | tee "$log" || status=1

# The scan probes every address of its /24: it runs only in the pc namespace, beside the phone.
phone_dir=$(mktemp -d)
export SCGW_PHONE_DATA=$phone_dir/phone.json SCGW_PHONE_USER=SCU-PHONE01 SCGW_PHONE_TOKEN=TKPHONETEST01
stubs/phone-net "$SCGW_PHONE_DATA" "$SCGW_PHONE_USER" "$SCGW_PHONE_TOKEN" \
  xvfb-run -a -s "-screen 0 1400x900x24" "${runner[@]}" -trait Net=PhoneNamespace 2>&1 | tee -a "$log" || status=1

sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  awk '{ total += $1; failed += $2 + $3; skipped += $4 } END { print total - failed - skipped " passed, " failed " failed" }'
exit $status
