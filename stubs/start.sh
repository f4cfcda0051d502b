# Starts the program under Xvfb with the stand-ins: builds it and the native stand-ins, seeds the
# MachineGuid that Windows would hold (Mono's registry, from /etc/machine-id) when it is missing,
# starts the stand-in licence server and runs Calvino.exe with the given arguments.
set -e
cd "$(dirname "$0")/.."
dotnet build src/Calvino.csproj
bash stubs/build.sh
registry=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
if [ ! -f "$registry/values.xml" ]; then
    mkdir -p "$registry"
    printf '<values>\n<value name="MachineGuid"\ntype="string">%s</value>\n</values>\n' "$(cat /etc/machine-id)" > "$registry/values.xml"
fi
python3 stubs/license_server.py & server=$!
trap 'kill $server' EXIT
sleep 1
LD_LIBRARY_PATH="$PWD/stubs/bin" MONO_CONFIG="$PWD/stubs/bin/mono.config" xvfb-run -a -s "-screen 0 1280x1024x24" mono src/bin/Debug/net48/Calvino.exe "$@"
