#!/bin/sh
# Installed as /Windows/system32/sc.exe, the file Mono starts for the cleaner's
# C:\Windows\system32\sc.exe: a native file that hands on to the managed stand-in beside it,
# which Mono could not open under the cleaner's Windows path.
exec mono "$(dirname "$0")/sc/sc.exe" "$@"
