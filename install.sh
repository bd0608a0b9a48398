#!/bin/bash
# Installs what building, testing and running the configurator need on a new Debian machine
# (the .NET SDK is expected on the machine already).
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update -q
apt-get install -y -q mono-complete gtk-sharp2 libgtk2.0-cil-dev xvfb xauth socat python3-pyftpdlib zip gcc
