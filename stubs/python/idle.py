# Stand-in for the editor shipped as editor/2 and editor/3 (idlelib/idle.py): hands on to
# Debian's IDLE (package idle-python3.11) with the same arguments.
import os, sys
os.execv("/usr/bin/idle-python3.11", ["idle"] + sys.argv[1:])
