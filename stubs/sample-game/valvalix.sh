#!/bin/sh
# Stand-in for the game Valvalix: the stand-in store publishes this folder and the launcher starts this script.
echo "Valvalix (sample game) started with: $*"
sleep "${VALVALIX_SAMPLE_SECONDS:-5}"
