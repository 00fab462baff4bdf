using System;
using System.IO;
using Npgsql;

/// <summary>
/// Base de datos propia de una prueba: se crea con el esquema y el catálogo de src/bd y se borra al final.
/// PV_CONEXION da la cuenta de PostgreSQL (la que crea ./iniciar.sh bd).
/// </summary>
public class BaseDePrueba : IDisposable
{
	public const string TipoBD = "POSTGRESQL";
	private readonly string sServidor;
	private readonly string sNombre = "pv_prueba_" + Guid.NewGuid().ToString("N");
	public string Conexion { get; }

	public BaseDePrueba() {
		sServidor = Environment.GetEnvironmentVariable("PV_CONEXION")
			?? "Host=127.0.0.1;Port=5432;Username=puntoventa;Password=puntoventa;Database=postgres";
		EjecutaEn(sServidor, "CREATE DATABASE " + sNombre);
		Conexion = new NpgsqlConnectionStringBuilder(sServidor) { Database = sNombre }.ConnectionString;
		string sCarpeta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bd");
		EjecutaEn(Conexion, File.ReadAllText(Path.Combine(sCarpeta, "esquema.sql")) + File.ReadAllText(Path.Combine(sCarpeta, "catalogo.sql")));
	}

	/// <summary>
	/// Ejecuta una sentencia; los valores van como parámetros @p0, @p1...
	/// </summary>
	public void Ejecuta(string sql, params object[] valores) {
		EjecutaEn(Conexion, sql, valores);
	}

	/// <summary>
	/// Primera columna del primer renglón como texto, o null sin renglón
	/// </summary>
	public string Valor(string sql, params object[] valores) {
		using (NpgsqlConnection cn = new NpgsqlConnection(Conexion)) {
			cn.Open();
			return Comando(cn, sql, valores).ExecuteScalar()?.ToString();
		}
	}

	private static void EjecutaEn(string conexion, string sql, params object[] valores) {
		using (NpgsqlConnection cn = new NpgsqlConnection(conexion)) {
			cn.Open();
			Comando(cn, sql, valores).ExecuteNonQuery();
		}
	}

	private static NpgsqlCommand Comando(NpgsqlConnection cn, string sql, object[] valores) {
		NpgsqlCommand cmd = new NpgsqlCommand(sql, cn);
		for (int i = 0; i < valores.Length; i++) {
			cmd.Parameters.AddWithValue("p" + i, valores[i]);
		}
		return cmd;
	}

	public void Dispose() {
		NpgsqlConnection.ClearAllPools();
		EjecutaEn(sServidor, "DROP DATABASE IF EXISTS " + sNombre + " WITH (FORCE)");
	}
}
