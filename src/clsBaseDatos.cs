using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Transactions;
using Npgsql;

/// <summary>
/// Acceso a la base de datos de la tienda.
/// 
/// tipoBD elige el proveedor de ADO.NET: "SQL" para SQL Server, "ACCESS" para OleDb y
/// "POSTGRESQL" para Npgsql. Las sentencias se envían tal como llegan.
/// </summary>
public class clsBaseDatos
{
	private string sTipoBD;
	private string sConexionBD;

	/// <summary>
	/// Texto del último error de la base de datos
	/// </summary>
	public string mensaje = "";

	public clsBaseDatos(string tipoBD, string conexionBD) {
		sTipoBD = tipoBD;
		sConexionBD = conexionBD;
	}

	/// <summary>
	/// Abre una conexión nueva del proveedor que pide tipoBD
	/// </summary>
	private DbConnection AbrirConexion() {
		DbConnection cnConexion;
		switch (sTipoBD) {
			case "SQL":
				cnConexion = new SqlConnection(sConexionBD);
				break;
			case "ACCESS":
				cnConexion = new OleDbConnection(sConexionBD);
				break;
			case "POSTGRESQL":
				cnConexion = new NpgsqlConnection(sConexionBD);
				break;
			default:
				throw new ArgumentException("Tipo de base de datos no soportado: " + sTipoBD);
		}
		// Cada sentencia se confirma sola: la conexión no entra en la transacción que deje abierta el anfitrión
		using (new TransactionScope(TransactionScopeOption.Suppress)) {
			cnConexion.Open();
		}
		return cnConexion;
	}

	/// <summary>
	/// Ejecuta la consulta y regresa sus renglones; una tabla vacía si falla
	/// </summary>
	public DataTable datatableBD(string sql) {
		DataTable rstResultado = new DataTable();
		try {
			using (DbConnection cnConexion = AbrirConexion())
			using (DbCommand cmdConsulta = cnConexion.CreateCommand()) {
				cmdConsulta.CommandText = sql;
				using (DbDataReader drLector = cmdConsulta.ExecuteReader()) {
					rstResultado.Load(drLector);
				}
			}
		} catch (Exception ex) {
			mensaje = ex.Message;
			rstResultado = new DataTable();
		}
		return rstResultado;
	}

	/// <summary>
	/// Regresa la primera columna del primer renglón como texto; "" si no hay renglón
	/// </summary>
	public string stringValor(string sql) {
		DataTable rstResultado = datatableBD(sql);
		if (rstResultado.Rows.Count == 0) {
			return "";
		}
		return rstResultado.Rows[0][0].ToString();
	}

	/// <summary>
	/// Ejecuta la sentencia; regresa true cuando se ejecutó
	/// </summary>
	public bool ejecuta(string sql) {
		try {
			using (DbConnection cnConexion = AbrirConexion())
			using (DbCommand cmdSentencia = cnConexion.CreateCommand()) {
				cmdSentencia.CommandText = sql;
				cmdSentencia.ExecuteNonQuery();
			}
			return true;
		} catch (Exception ex) {
			mensaje = ex.Message;
			return false;
		}
	}
}
