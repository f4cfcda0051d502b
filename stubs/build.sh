# Builds the native stand-ins into stubs/bin, where LD_LIBRARY_PATH lets Mono find them.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -o bin/libMagnification.so magnification.c
gcc -shared -fPIC -O2 -o bin/libkernel32.so nvapi.c
# Mono's own configuration sends kernel32.dll to its internal helpers; this copy without that map
# lets MONO_CONFIG send PotatoDriver's kernel32 calls to the stand-in.
sed '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' /etc/mono/config > bin/mono.config
