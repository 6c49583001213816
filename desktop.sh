#!/usr/bin/env bash
# Desktop host: stands in for a user's X desktop. Starts Xvfb and xfsettingsd (the clipboard
# manager that keeps a program's clipboard text after it exits), runs the command given to it
# with DISPLAY set, then stops what it started.
set -u
_displayFile=$(mktemp)
Xvfb -displayfd 3 -nolisten tcp 3>"$_displayFile" >/dev/null 2>&1 &
_xvfb=$!
until [ -s "$_displayFile" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$_displayFile")
rm -f "$_displayFile"
eval "$(dbus-launch --sh-syntax)"
xfsettingsd --no-daemon --disable-wm-check >/dev/null 2>&1 &
_xfsettingsd=$!
# Wait until xfsettingsd owns the CLIPBOARD_MANAGER selection.
until python3 -c 'import ctypes
x = ctypes.CDLL( "libX11.so.6" )
x.XOpenDisplay.restype = x.XInternAtom.restype = x.XGetSelectionOwner.restype = ctypes.c_void_p
d = ctypes.c_void_p( x.XOpenDisplay( None ) )
exit( not x.XGetSelectionOwner( d, ctypes.c_void_p( x.XInternAtom( d, b"CLIPBOARD_MANAGER", 0 ) ) ) )'
do sleep 0.2; done
"$@"
_rc=$?
kill $_xfsettingsd $DBUS_SESSION_BUS_PID $_xvfb 2>/dev/null
exit $_rc
