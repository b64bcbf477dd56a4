#!/bin/sh
# Stand-in for npm.cmd, the Windows launcher of npm: runs npm with the same arguments.
exec npm "$@"
