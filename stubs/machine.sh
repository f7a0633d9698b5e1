#!/usr/bin/env bash
# Stand-in for the machine that the installer runs on: lays out under DIR the two outside programs
# (both the stand-in stubs/StandIn.cs), the .sys file, a temp folder and Mono's registry with what
# an installed machine holds, then prints the exports that point the program at it.
# Usage: eval "$(bash stubs/machine.sh DIR)"
set -eu
mkdir -p "$1/framework/v1.1.4322" "$1/iolibs/Bin" "$1/tmp" "$1/eventlog/Application"
dir=$(cd "$1" && pwd)
mcs -out:"$dir/iolibs/Bin/iprocsvr.exe" "$(dirname "$0")/StandIn.cs" >&2
cp "$dir/iolibs/Bin/iprocsvr.exe" "$dir/framework/v1.1.4322/installutil.exe"
: > "$dir/iolibs/AgGpib32Svc.sys"
key() { mkdir -p "$dir/registry/LocalMachine/$1"; echo "<values>$2</values>" > "$dir/registry/LocalMachine/$1/values.xml"; }
key "software/agilent/io libraries/currentversion" \
  "<value name=\"BaseDir\" type=\"string\">$dir/iolibs</value><value name=\"IOLibrariesVisaPresent\" type=\"int\">1</value>"
key "software/microsoft/.netframework" "<value name=\"InstallRoot\" type=\"string\">$dir/framework</value>"
echo "export MONO_REGISTRY_PATH='$dir/registry'"
echo "export MONO_EVENTLOG_TYPE='local:$dir/eventlog'"
echo "export TMPDIR='$dir/tmp'"
