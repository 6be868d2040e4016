#!/bin/sh
# Stand-in for the project's engine door (not the real one): runs the stand-in engine beside it.
PYTHONIOENCODING=utf-8 exec python3 -u "$(dirname "$0")/system_core/cli.py" "$@"
