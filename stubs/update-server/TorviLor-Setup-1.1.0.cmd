@echo off
rem Stand-in for the program installer of version 1.1.0, served by the update-server stand-in.
rem A real installer would replace the installed program and start it again; this one only says so.
echo TorviLor Player 1.1.0 installer stand-in: nothing is installed.
pause
