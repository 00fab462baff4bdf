#!/bin/bash
# Construye y sirve el servicio de ventas como lo haría IIS: src/ es la carpeta de la aplicación
# (Service.svc, Web.config y bin/), servida por fastcgi-mono-server4 detrás de nginx en 127.0.0.1.
# Antes levanta PostgreSQL y crea la base de la tienda con su esquema y catálogo si no existe.
#   ./iniciar.sh       construye, levanta la base y sirve hasta Ctrl+C (detiene sus propios procesos)
#   ./iniciar.sh bd    solo levanta la base (la usan las pruebas)
# Ajustes: PUERTO (8080), PUERTO_FASTCGI (9000), PV_BD, PV_USUARIO y PV_CLAVE (puntoventa).
set -euo pipefail
cd "$(dirname "$0")"
RAIZ=$(pwd)
PUERTO=${PUERTO:-8080}
PUERTO_FASTCGI=${PUERTO_FASTCGI:-9000}
PV_BD=${PV_BD:-puntoventa}
PV_USUARIO=${PV_USUARIO:-puntoventa}
PV_CLAVE=${PV_CLAVE:-puntoventa}

levantar_bd() {
	pg_ctlcluster 15 main start >/dev/null 2>&1 || true
	until pg_isready -q -h 127.0.0.1; do sleep 1; done
	local sql="runuser -u postgres -- psql -q -v ON_ERROR_STOP=1"
	if [ -z "$($sql -tAc "SELECT 1 FROM pg_roles WHERE rolname='$PV_USUARIO'")" ]; then
		$sql -c "CREATE ROLE $PV_USUARIO LOGIN CREATEDB PASSWORD '$PV_CLAVE'"
	fi
	if [ -z "$($sql -tAc "SELECT 1 FROM pg_database WHERE datname='$PV_BD'")" ]; then
		$sql -c "CREATE DATABASE $PV_BD OWNER $PV_USUARIO"
		PGPASSWORD=$PV_CLAVE psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U "$PV_USUARIO" -d "$PV_BD" \
			-f src/bd/esquema.sql -f src/bd/catalogo.sql
		echo "Base $PV_BD creada con el esquema y el catálogo de ejemplo"
	fi
}

levantar_bd
[ "${1:-}" = "bd" ] && exit 0

dotnet build src/Ventas.csproj -nologo -v q

CORRIDA="$RAIZ/.corrida"
mkdir -p "$CORRIDA"
cat > "$CORRIDA/nginx.conf" <<EOF
worker_processes 1;
daemon off;
pid $CORRIDA/nginx.pid;
error_log $CORRIDA/nginx-error.log;
events {}
http {
	access_log $CORRIDA/nginx-access.log;
	client_body_temp_path $CORRIDA/cuerpo;
	fastcgi_temp_path $CORRIDA/fastcgi;
	proxy_temp_path $CORRIDA/proxy;
	uwsgi_temp_path $CORRIDA/uwsgi;
	scgi_temp_path $CORRIDA/scgi;
	server {
		listen 127.0.0.1:$PUERTO;
		root $RAIZ/src;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:$PUERTO_FASTCGI;
		}
	}
}
EOF

PIDS=()
detener() {
	trap - EXIT INT TERM
	[ ${#PIDS[@]} -gt 0 ] && kill "${PIDS[@]}" 2>/dev/null && wait "${PIDS[@]}" 2>/dev/null
	exit 0
}
trap detener EXIT INT TERM

MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$RAIZ/src" /socket=tcp:127.0.0.1:$PUERTO_FASTCGI \
	/logfile="$CORRIDA/fastcgi.log" &
PIDS+=($!)
nginx -c "$CORRIDA/nginx.conf" -p "$CORRIDA" &
PIDS+=($!)
echo "Servicio en http://127.0.0.1:$PUERTO/Service.svc (Ctrl+C para detener)"
wait -n "${PIDS[@]}"
