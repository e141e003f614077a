#!/bin/bash
# Starts the notification service: creates the database when it is missing, builds, lays out the
# web root in $RUN and serves it with fastcgi-mono-server4 behind nginx on 127.0.0.1:$PORT.
# Stops with Ctrl-C (or SIGTERM).
set -e
cd "$(dirname "$0")"
export RUN=${RUN:-/tmp/notifications} PORT=${PORT:-8080}
export APPSSERVER_SETTINGS=${APPSSERVER_SETTINGS:-$PWD/AppsServer.json} MONO_IOMAP=all

db/create-database.sh notifications
su postgres -c "psql -q -d notifications" <<SQL
INSERT INTO IDS_USER (GUID, USERNAME, FIRSTNAME, LASTNAME) SELECT uuid_to_char(gen_uuid()), 'system', 'System', 'User'
WHERE NOT EXISTS (SELECT 1 FROM IDS_USER WHERE USERNAME = 'system');
SQL
dotnet build Notifications.slnx >/dev/null

mkdir -p $RUN/logs $RUN/eds $RUN/ids $RUN/tasks $RUN/mail
rm -rf $RUN/web && mkdir -p $RUN/web/bin $RUN/web/Plugins
service=003_MelnotroDxpAppServerNotification
cp $service/bin/Debug/*.dll $RUN/web/bin/
cp -r $service/EmailTemplates $service/Global.asax $service/NotificationsService.asmx $service/Web.config $RUN/web/
for plugin in 00[4-7]_*/bin/Debug/Plugins; do
  [ -d "$plugin" ] && cp -r "$plugin"/. $RUN/web/Plugins/
done
sed -e "s#@RUN@#$RUN#g" -e "s#@PORT@#$PORT#g" host/nginx.conf > $RUN/nginx.conf

[ -f $RUN/nginx.pid ] && kill "$(cat $RUN/nginx.pid)" 2>/dev/null || true
nginx -c $RUN/nginx.conf
rm -f $RUN/fastcgi.sock
fastcgi-mono-server4 /applications=/:$RUN/web /socket=unix:$RUN/fastcgi.sock /printlog=True /loglevels=Standard &
# On the way out a change of Web.config ends the application first (Application_End unloads the
# plugins), then the servers stop.
trap 'touch $RUN/web/Web.config; sleep 3; kill $! "$(cat $RUN/nginx.pid)" 2>/dev/null' EXIT
trap exit INT TERM
# The first request starts the application: Application_Start loads the plugins and the mail loop.
until curl -sf -o /dev/null http://localhost:$PORT/NotificationsService.asmx; do sleep 1; done
echo "Serving http://localhost:$PORT/NotificationsService.asmx"
wait
