#!/usr/bin/python3
# Stands in for the game client sro_client.exe (a copy named TorleTia.exe stands in for the helper
# program the same way). It takes its file name without ".exe" as process name, so that
# Process.GetProcessesByName finds it, writes its pid and arguments to "<name>.started.json" beside
# itself, and then runs until it is ended.
# The system interpreter starts in well under the launcher's 900 ms wait for the helper (a version
# manager's shim can take most of it).
import json, os, signal, sys

me = os.path.abspath(sys.argv[0])
name = os.path.splitext(os.path.basename(me))[0]
with open("/proc/self/cmdline", "rb") as f:
    argv0 = f.read().split(b"\0")[0].decode()
if argv0 != name:
    # Start again under argv[0] = name; the pid stays the same.
    os.execv(sys.executable, [name, me] + sys.argv[1:])
with open("/proc/self/comm", "w") as f:
    f.write(name)
record = os.path.join(os.path.dirname(me), name + ".started.json")
with open(record + ".tmp", "w") as f:
    json.dump({"pid": os.getpid(), "args": sys.argv[1:], "cwd": os.getcwd()}, f)
os.replace(record + ".tmp", record)
while True:
    signal.pause()
