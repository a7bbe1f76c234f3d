# Sourced by test.sh and start.sh: installs Mono and Xvfb when missing, and builds the kernel32
# stand-in and puts it on LD_LIBRARY_PATH.
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libgdiplus xvfb xauth
fi
gcc -shared -fPIC -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
export LD_LIBRARY_PATH="$PWD/stubs/kernel32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
