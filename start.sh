#!/bin/bash
# Starts CyriNex from sample/programs with the sample master ini; extra options (-auto, -superlog)
# go before the ini name. Without a DISPLAY it runs under Xvfb.
set -e
cd "$(dirname "$0")"
bash build.sh >/dev/null
bash scripts/db.sh
cd sample/programs
export MONO_IOMAP=all
run=""
[ -n "$DISPLAY" ] || run="xvfb-run -a"
exec $run mono ../../out/CyriNex.exe -epath=.. -pdir=programs "$@" cyrinex.ini
