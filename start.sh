#!/usr/bin/env bash
# Starts WeatherAlarmApp with its stand-ins (see README.md); any arguments go to the program.
set -e
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build src/WeatherAlarmApp.csproj -nologo -v q > /dev/null

# The weather stand-in, unless one already answers on the port.
port=${WEATHER_STUB_PORT:-8765}
if ! (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; then
  nohup python3 stubs/weather_api.py "$port" > /dev/null 2>&1 &
  for i in $(seq 50); do (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break; sleep 0.1; done
fi
export WEATHERALARMAPP_API="http://127.0.0.1:$port"
export PATH="$root/stubs:$PATH"
exec mono src/bin/Debug/net48/WeatherAlarmApp.exe "$@"
