#!/bin/bash
# The one start command for a sync against the stand-ins. It starts the Calendar API stand-in
# (stubs/CalendarApi) unless one answers at CALENDAR_API_PORT (default 8089), points RMGSync's
# CalendarApiUri setting in RMGSync.exe.config at it, stores the sign-in token that the Google
# library looks for (the stand-in for the user having accepted access once), then runs the reminder
# host stand-in's `sync` with the options given and returns the program's exit code.
#   stubs/sync.sh [--type 0|1|2] [--log 0|1] [--user NAME] [--password P] [--calendar DESC] [--auto]
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${CALENDAR_API_PORT:-8089}
api=http://127.0.0.1:$port/calendar/v3/
user=user@example.com
prev=
for arg in "$@"; do [ "$prev" = --user ] && user=$arg; prev=$arg; done

if ! curl -sf -o /dev/null "${api}users/me/settings/timezone"; then
    nohup dotnet "$here/CalendarApi/bin/Debug/net10.0/CalendarApi.dll" "$port" >"${TMPDIR:-/tmp}/calendar-api-$port.log" 2>&1 &
    for i in $(seq 100); do curl -sf -o /dev/null "${api}users/me/settings/timezone" && break; sleep 0.2; done
fi

exe=$here/../src/bin/Debug/net48/RMGSync.exe
sed -i "s#<value>.*</value>#<value>$api</value>#" "$exe.config"

store=${XDG_DATA_HOME:-$HOME/.local/share}/google-filedatastore/Remind-Me/GSync
mkdir -p "$store"
now=$(date -u +%Y-%m-%dT%H:%M:%SZ)
printf '{"access_token":"stand-in-access","token_type":"Bearer","expires_in":3153600000,"refresh_token":"stand-in-refresh","scope":"https://www.googleapis.com/auth/calendar","Issued":"%s","IssuedUtc":"%s"}' \
    "$now" "$now" >"$store/Google.Apis.Auth.OAuth2.Responses.TokenResponse-$user"

host="$here/ReminderHost/bin/Debug/net10.0/ReminderHost"
if [ -n "$DISPLAY" ]; then
    exec "$host" sync --exe "$exe" "$@"
fi
exec xvfb-run -a "$host" sync --exe "$exe" "$@"
