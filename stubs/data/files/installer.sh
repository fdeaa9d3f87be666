#!/bin/sh
# Sample installer served by the stand-in update server: installs nothing and succeeds.
echo "[installer] sample update $0: nothing to install"
exit 0
