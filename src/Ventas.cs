/*
 * Turns point-of-sale XML into sales notes and their payments. GeneraNotaVenta(xml, …) and
 * GeneraPagoNotaDeVenta read each Articulo element into a positional 34-column string DataTable,
 * fill it from the article, unit and tax catalogs, and compute totals. GeneraNotaVenta(xml, …)
 * then hands the table to the DataTable overload of GeneraNotaVenta. That overload writes the note
 * header and lines, an inventory exit header and its lines, stock decrements and cost-layer
 * consumption; GeneraPagoNotaDeVenta instead writes a cash entry and marks the note paid. Folios
 * come from counters that are read without incrementing, used in an insert, and advanced only
 * after the insert succeeds. All helpers share the bd field and a few other instance fields, so
 * interleaved calls on one instance would mix their values.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QRCoder;

/// <summary>
/// Extension methods for strings; Cleaned is applied to XML attribute values and folios before they
/// are concatenated into SQL text.
/// </summary>
static class clsExtension {

    /// <summary>
    /// Limpiamos el string para evitar comillas no aceptadas en el SQL
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string Cleaned(this string s) {
        // Doubles every single quote so a value placed between quotes in SQL text keeps its
        // apostrophes, e.g. a'b becomes a''b; null comes back as null, which string concatenation
        // then turns into nothing.
        return s == null ? null : s.Replace("\'", "\'\'");
    }
}


/// <summary>
/// Modulo de ventas del punto de venta.
/// 
/// Este módulo es usado por el punto de venta para crear las ventas, así como para 
/// realizar las validaciones necesarias para ello.
/// </summary>
public class Venta : IService
{
	/// <summary>
	/// Replaced at the start of GeneraNotaVenta(xml, …), GeneraPagoNotaDeVenta and FolioReferencia;
	/// every private helper and the DataTable overload of GeneraNotaVenta use whatever instance it
	/// holds, so one of those entry points must have run first on this object.
	/// </summary>
	private clsBaseDatos bd;		// Base de datos seleccionada
	/// <summary>
	/// Both display flags are overwritten by ValidarArticulo on every call that is not the
	/// reserved-article check.
	/// </summary>
	private bool bMostrarMensajes;	// Opción para mostrar o no mensajes del dll
	private bool bMensajeGrande;	// Opción para abrir grande o no la ventana de mensajes

	// Cadena global para guardar el último folio de nota de venta creado: 
	private string sFolioNotaVenta = "";
	private int iCodigoTipoArticulo;
	/// <summary>
	/// Hold the code last passed to ValidarArticulo or SegmentableDelArticulo and the main code it
	/// resolved to through tblCodArticuloExtra; each validation overwrites them.
	/// </summary>
	private string sCodigoArticulo, sCodigoPpalArticulo;

	/// <summary>
	/// Folio de la última nota de venta generada
	/// </summary>
	private string FolioNV = "";

	// Estatus de movimiento de almacen:
	private enum EstatusMovimientoAlmacen {
		/// <summary>
		/// GrabarGeneralAlmacen casts these values to int and writes them as COD_STS of
		/// tblGralAlmacen, so their numbers must stay as they are; the sale path uses APLICADO.
		/// </summary>
		[System.Runtime.Serialization.EnumMember]
		APLICADO = 1,
		[System.Runtime.Serialization.EnumMember]
		NOAPLICADO = 2,
		[System.Runtime.Serialization.EnumMember]
		CANCELADO = 3,
		[System.Runtime.Serialization.EnumMember]
		INV_SINAJUSTES = 4,
		[System.Runtime.Serialization.EnumMember]
		INV_ACUMULADO = 5
		}

    /// <summary>
    /// Selects which check ValidacionDeArticulo runs; every value except Ninguno has a case there,
    /// and Ninguno yields false because no query is built for it.
    /// </summary>
    private enum PSValidacionDeArticulo	{
		[System.Runtime.Serialization.EnumMember]
		Ninguno = 0,

		// Validación de existencia
		[System.Runtime.Serialization.EnumMember]
		Existe = 1,
	
		// Validaciones de tipo de artículo
		[System.Runtime.Serialization.EnumMember]
		EsArticuloReservado = 2,
		[System.Runtime.Serialization.EnumMember]
		EstaCaducidadActiva = 3,
		[System.Runtime.Serialization.EnumMember]
		EsProducto = 4,
		[System.Runtime.Serialization.EnumMember]
		EsServicio = 5,
		[System.Runtime.Serialization.EnumMember]
		EsTiempoAire = 6,
		[System.Runtime.Serialization.EnumMember]
		EsPaquete = 7,
		[System.Runtime.Serialization.EnumMember]
		EstaEnPaquete = 8,
		/// <summary>
		/// Package header with ES_DEPEND = 1 in tblEncPaquetes; bHayRen and the sale writer use it
		/// to move the package's components out of stock.
		/// </summary>
		[System.Runtime.Serialization.EnumMember]
		EsPaqueteDependiente = 9,
		[System.Runtime.Serialization.EnumMember]
		EstaEnPaqueteDependiente = 10,
		[System.Runtime.Serialization.EnumMember]
		EsRecetaBase = 11,
		[System.Runtime.Serialization.EnumMember]
		EsRecetaModificable = 12,
		[System.Runtime.Serialization.EnumMember]
		EsSegmento = 13,
		[System.Runtime.Serialization.EnumMember]
		EsSegmentable = 14,
		[System.Runtime.Serialization.EnumMember]
		VentaSoloUnidadBase = 15,
		[System.Runtime.Serialization.EnumMember]
		VentaPermitida = 16,
		[System.Runtime.Serialization.EnumMember]
		EsMercancia_y_Consignacion = 17,
		[System.Runtime.Serialization.EnumMember]
		EsMercancia = 18,
		[System.Runtime.Serialization.EnumMember]
		EsSoloMercancia = 19,
		[System.Runtime.Serialization.EnumMember]
		EnAgrupaBloqueada = 20,
		[System.Runtime.Serialization.EnumMember]
		EnAgrupaPermCambiaPrecio = 21,
		[System.Runtime.Serialization.EnumMember]
		EnAgrupacionLibre = 22,
		/// <summary>
		/// Package header with ES_DEPEND = 2; such sale rows go through MovPaquetesPromocion
		/// instead of the ordinary stock path.
		/// </summary>
		[System.Runtime.Serialization.EnumMember]
		EsPaquetePromocion = 23,
		[System.Runtime.Serialization.EnumMember]
		EstaEnPaquetePromo = 24
	}


	/// <summary>
	/// Genera la imagen PNG de un código QR con el texto recibido
	/// </summary>
	/// <param name="strQRCodeInfo">Texto que contendrá el código QR</param>
	/// <returns>Bytes de la imagen PNG</returns>
	public byte[] GenerarCodigoQR(string strQRCodeInfo) {
		// Builds the QR matrix with error-correction level Q, which lets the code be read with
		// roughly a quarter of it damaged.
		QRCodeGenerator qrGenerador = new QRCodeGenerator();
		QRCodeData qrDatos = qrGenerador.CreateQrCode(strQRCodeInfo, QRCodeGenerator.ECCLevel.Q);
		// GetGraphic(20) draws each module as 20 by 20 pixels, so the PNG side grows with the
		// amount of text encoded.
		return new PngByteQRCode(qrDatos).GetGraphic(20);
	}

	/// <summary>
	/// Responde 1 para que el punto de venta sepa que el servicio está disponible
	/// </summary>
	public int ValidaConexion() {
		// Always 1 and touches no database, so it shows only that the service answered, not that
		// any connection string works.
		return 1;
	}


	/// <summary>
	/// Metodo que generara la nota de venta - intantánea - de manera automática
	/// </summary>
	/// <param name="xml">cadena en formato xml que contiene la venta completa listada en los artículos</param>
    public string GeneraNotaVenta(string xml, string tipoBD, string conexionBD) {
		// Creamos la conexión:
		bd = new clsBaseDatos(tipoBD, conexionBD);

		// Per-article values are reset for each Articulo element; the cash register number, seller
		// and branch still set when the loop ends come from the last element and feed the note
		// header.
		string sNumeroCaja = "";
		string sCantidadArticulo = "";
		string sCodigoProducto = "";
		string sNombreDelArticulo = "";
		string sPrecioUnitarioArticulo = "";
		string sPrecioDelArticulo = "";
		string sCodigoUnidad = "";
		string sIepsArticulo = "";
		string sCodigoDeVendedor = "";
		string sAlmacenDelArticulo = "";
		string sDescuento = "";
		string sIvaArticulo = "";
		string sImpuestoInterno = "";
		string sGravaImpuesto = "";
		string sCodSucu = "";
		// cTotNve comes from the General element, cSubTotal and cIva are computed in the finally
		// block, and cImpInt sums internal tax times quantity over all articles.
		Decimal cTotNve = 0;
		Decimal cSubTotal = 0;
		Decimal cIva = 0;
		Decimal cImpInt = 0;
		// Rows are filled from object arrays by position, and the DataTable overload of
		// GeneraNotaVenta reads several columns by index, so the order of these Add calls is part
		// of the contract between the two methods.
		DataTable ArrayFlxDisplay = new DataTable();

		// Un arreglo para guardar los renglones que regresa el punto de venta:
		ArrayFlxDisplay.Columns.Add(new DataColumn("CANT", typeof(string)));	// 0 Cantidad Vendida
		ArrayFlxDisplay.Columns.Add(new DataColumn("UNIDAD", typeof(string)));	// 1 Unidad de venta
		ArrayFlxDisplay.Columns.Add(new DataColumn("PCIO_VEN", typeof(string)));	// 2 Precio de venta
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP1_ART", typeof(string)));	// 3 IVA
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP2_ART", typeof(string)));	// 4 IEPS
		ArrayFlxDisplay.Columns.Add(new DataColumn("VENDEDOR", typeof(string)));	// 5 Vendedor
		ArrayFlxDisplay.Columns.Add(new DataColumn("ALMACEN", typeof(string)));	// 6 Codigo del almacen
		ArrayFlxDisplay.Columns.Add(new DataColumn("DESCUENTO", typeof(string)));	// 7 Descuento del cliente
		ArrayFlxDisplay.Columns.Add(new DataColumn("CANCELAR", typeof(string)));	// 8 Se usa en punto de venta
		ArrayFlxDisplay.Columns.Add(new DataColumn("COD_ART", typeof(string)));	// 9 Codigo del articulo
		ArrayFlxDisplay.Columns.Add(new DataColumn("DES_ART", typeof(string))); 	// 10 Nombre del articulo
		ArrayFlxDisplay.Columns.Add(new DataColumn("DESC_ADI", typeof(string)));	// 11 Descuento adicional 
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP_EXENTO", typeof(string)));// 12 
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP_GRAVABLE", typeof(string)));	// 13
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRECIO_IVA", typeof(string)));// 14
		ArrayFlxDisplay.Columns.Add(new DataColumn("RESTRINGE_PUNTO", typeof(string))); //15
		ArrayFlxDisplay.Columns.Add(new DataColumn("ALMACENMAT", typeof(string))); //16
		ArrayFlxDisplay.Columns.Add(new DataColumn("COD_OFERTA", typeof(string))); //17
		ArrayFlxDisplay.Columns.Add(new DataColumn("PROMO1", typeof(string))); //18
		ArrayFlxDisplay.Columns.Add(new DataColumn("PROMO2", typeof(string))); //19
		ArrayFlxDisplay.Columns.Add(new DataColumn("RENG_VALIDO", typeof(string))); //20
		ArrayFlxDisplay.Columns.Add(new DataColumn("COD_EMPRESA", typeof(string))); //21
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRECIO_SIN_ IMP", typeof(string))); //22
		// Columns 23 to 33 carry no index comment: 24 NUM_PEDIMENTO, 25 ADUANA, 26 FECHA, 27 LOTE,
		// 28 CADUCIDAD, 29 PAGO_SIN_IMPUESTO, 30 DESCRIP_MODIFICADA and 31 PEDIMENTO_COSTO are all
		// read by index in the sale writer.
		ArrayFlxDisplay.Columns.Add(new DataColumn("NUM_CEL", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("NUM_PEDIMENTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("ADUANA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("FECHA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("LOTE", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("CADUCIDAD", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PAGO_SIN_IMPUESTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("DESCRIP_MODIFICADA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PEDIMENTO_COSTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRECIO_PUNTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRUEBA_MARBETE", typeof(string)));

		// Leemos ahora el xml del pos:
		XmlDocument xmlDoc = new XmlDocument();
		// With no resolver, external entities and DTD references in the incoming text are not
		// fetched; LoadXml throws on malformed input before the try block, so that exception
		// reaches the caller.
		xmlDoc.XmlResolver = null;
		xmlDoc.LoadXml(xml);
		// The document is serialized again and read forward-only, so elements are handled in
		// document order with their attributes; the reader gets the same null resolver.
		XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(xmlDoc.OuterXml));
		reader.XmlResolver = null;
		DataTable rstUnidadCosPre;
		Decimal cCostoDelArticulo;
		DataTable rstArticulo;
		DataTable rstInventarioNuevo;
		// Only parsing and catalog lookups sit inside the try; the note itself is written after
		// it, so failures while writing propagate to the caller instead of being logged.
		try
			{
			// Both element kinds are tested on every node, so General may come before or after the
			// Articulo elements.
			while (reader.Read())
				{
				//--------------------------------- LECTURA DEL DETALLE DE LA VENTA ---------------------
				// Revisa que se este leyendo un elemento del xml y que sea "Articulo":
				if (reader.Name == "Articulo" && reader.NodeType == XmlNodeType.Element)
					{
					// Valores iniciales:
					sNumeroCaja = "";
					sCantidadArticulo = "";
					sCodigoProducto = "";
					sNombreDelArticulo = "";
					sPrecioUnitarioArticulo = "";
					sPrecioDelArticulo = "";
					sCodigoUnidad = "";
					sIepsArticulo = "";
					sCodigoDeVendedor = "";
					sAlmacenDelArticulo = "";
					// Discount is always 0 on this path; no attribute is read for it.
					sDescuento = "0";
					sIvaArticulo = "";
					sImpuestoInterno = "";
					sGravaImpuesto = "";
					sCodSucu = "";

					// Obtenemos los valores del detalle de la cadena de venta:
					sNumeroCaja = reader.GetAttribute("NUM_CAJ");
					// CAN_ART and PREC_ART stay as text and are converted later; a missing
					// attribute gives null, which Convert.ToDecimal turns into 0.
					sCantidadArticulo = reader.GetAttribute("CAN_ART");
					// Codes that go between quotes in SQL pass through Cleaned; quantities and
					// prices are not touched.
					sCodigoProducto = reader.GetAttribute("COD1_ART").Cleaned();
					sCodigoDeVendedor = reader.GetAttribute("VEN_CAJ").Cleaned();
					sAlmacenDelArticulo = reader.GetAttribute("COD_ALM").Cleaned();
					sPrecioDelArticulo = reader.GetAttribute("PREC_ART");

					// Branch of the article's warehouse; each Articulo overwrites it, so the note
					// is booked to the branch of the last article's warehouse.
					sCodSucu = bd.stringValor("SELECT COD_SUCU FROM tblCatAlmacenes WHERE COD_ALM='" + sAlmacenDelArticulo + "'");

					// All catalog columns for the code, and the unit row whose EQV_UND is 1, the
					// base unit that supplies price, unit code and internal tax.
					rstArticulo = bd.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART ='" + sCodigoProducto + "';");
					rstUnidadCosPre = bd.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART ='" + sCodigoProducto + "' AND EQV_UND=1");

					// Ahora vamos a llenar el arreglo:
					foreach (DataRow rstRenglon in rstArticulo.Rows)
						{
						// With a unique code there is one row; with none, name and tax values stay
						// empty, and an empty IVA or IEPS makes the decimal conversion in the sale
						// writer throw.
						sNombreDelArticulo = rstRenglon["DES1_ART"].ToString();
						// IMP2_ART holds the tax code used as IEPS and COD_IMP the one used as
						// IVA; POR_IMP is a percentage, as the division by 100 in
						// PrecioSinImpuesto shows.
						sIepsArticulo = bd.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + rstRenglon["IMP2_ART"].ToString());
						sIvaArticulo = bd.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + rstRenglon["COD_IMP"].ToString());
						// GRAVA_IMP of the IEPS code becomes column IMP_GRAVABLE, which decides in
						// the sale writer whether IVA is added to the IEPS base.
						sGravaImpuesto = bd.stringValor("SELECT GRAVA_IMP FROM tblImpuestos WHERE COD_IMP =" + rstRenglon["IMP2_ART"].ToString());
						}
					foreach (DataRow rstRenglon in rstUnidadCosPre.Rows)
						{
						// PRE_IVA goes to column PRECIO_IVA, and COD_UND becomes the unit sold, so
						// every line is recorded in the base unit whatever the POS sent.
						sPrecioUnitarioArticulo = rstRenglon["PRE_IVA"].ToString();
						sCodigoUnidad = rstRenglon["COD_UND"].ToString();
						sImpuestoInterno = rstRenglon["IMPTO_IMP"].ToString();
						}

					// If the article has no base-unit row, sImpuestoInterno is still empty and
					// Convert.ToDecimal throws, ending the parse through the catch.
					cImpInt += Convert.ToDecimal(sImpuestoInterno) * Convert.ToDecimal(sCantidadArticulo);
					// Order matches the 34 columns: quantity, unit, price, IVA, IEPS, seller,
					// warehouse, discount, CANCELAR '0' so bHayRen counts the row, code, name,
					// internal tax times quantity, GRAVA_IMP, base price with tax, REST_PTOS, then
					// fixed defaults with '0' in NUM_PEDIMENTO and PAGO_SIN_IMPUESTO.
					object[] item = {
						sCantidadArticulo,
						sCodigoUnidad,
						sPrecioDelArticulo,
						sIvaArticulo,
						sIepsArticulo,
						sCodigoDeVendedor,
						sAlmacenDelArticulo,
						sDescuento,
						"0",
						sCodigoProducto,
						sNombreDelArticulo,
						"0",
						(Convert.ToDecimal(sImpuestoInterno) * Convert.ToDecimal(sCantidadArticulo)).ToString(),
						sGravaImpuesto,
						sPrecioUnitarioArticulo,
						bd.stringValor("SELECT REST_PTOS FROM tblCatArticulos WHERE COD1_ART='" + sCodigoProducto + "'"),
						"",
						"",
						"0",
						"0",
						"0",
						"1",
						sPrecioDelArticulo,
						"",
						"0",
						"",
						"",
						"",
						"",
						"0",
						"",
						"0",
						"",
						""
					};
					// Rows.Add with an object array maps values to columns by position, so a
					// change in length or order of the array misplaces or rejects values.
					ArrayFlxDisplay.Rows.Add(item);
					}

				// --------------------------------- LECTURA DEL GENERAL DE LA VENTA --------------------------
				if (reader.Name == "General" && reader.NodeType == XmlNodeType.Element) {
					// TOTAL is the note total with taxes; if several General elements appear, the
					// last one wins.
					cTotNve = Convert.ToDecimal(reader.GetAttribute("TOTAL"));
				}
				}
		} catch (Exception ex) {
		    // The exception text plus bd.mensaje are saved to a GNT_ file; the finally block still
		    // runs before the empty string is returned.
		    CreaArchivo("GNT", "Error: " + ex.Message + Environment.NewLine + bd.mensaje);
			return "";
        }
        finally
        {
			// Vamos a restar del total lo que resulte de todos los articulos que generan impuestos:
			foreach (DataRow rstRenglon in ArrayFlxDisplay.Rows) {
				// Runs on success and on failure; on failure its totals are discarded because the
				// catch already set the return value. For each row the tax-free unit price from
				// PrecioSinImpuesto times quantity adds to the subtotal.
				cCostoDelArticulo = Convert.ToDecimal(rstRenglon["PCIO_VEN"].ToString());
				cSubTotal += (PrecioSinImpuesto(rstRenglon["COD_ART"].ToString(), ref cCostoDelArticulo) *
					Convert.ToDecimal(rstRenglon["CANT"].ToString()));
			}
			// IVA is whatever the total exceeds the tax-free subtotal by, so it also takes in IEPS
			// and internal tax: a total of 232 for two items of 116 at 16% gives subtotal 200 and
			// cIva 32.
			cIva = cTotNve - cSubTotal;
		}

		// The empty table is the last argument of the call below, which books the note for
		// customer PUBLIC, company 1, today's date, the last article's cash register and seller,
		// no credit, customer discount on and an empty sFolioVR so a new folio is drawn; FolioNV,
		// set by that call to the folio or to empty, is the result.
		rstInventarioNuevo = new DataTable();

		// -------------------------------------- PROCESO DE LA VENTA -----------------------------------------
		GeneraNotaVenta("", 1, 1, false, "PUBLIC", DateTime.Now.ToString("yyyyMMdd"), cTotNve,
			ArrayFlxDisplay, Convert.ToInt32(sNumeroCaja), cSubTotal, cIva,
			cImpInt, sCodigoDeVendedor, "", sCodSucu, 0, 0, true, "", "", rstInventarioNuevo);
		//---------------------------------------------------------------------------------------------------
		return FolioNV;
    }



    /// <summary>
    /// Records the payment of an existing note: reads the same XML layout as GeneraNotaVenta, takes
    /// total, terminal, card reference and payment form from the General element, and calls
    /// GrabarPagoNotaDeVenta for the whole total against sFolioNV.
    /// </summary>
    public String GeneraPagoNotaDeVenta (string xml, string tipoBD, string conexionBD, string sFolioNV){

		string sResultado = "";
		// Replaces the shared bd before anything else, since every helper below reads it.
		bd = new clsBaseDatos(tipoBD, conexionBD);

		string sNumeroCaja = "";
		string sCantidadArticulo = "";
		string sCodigoProducto = "";
		string sNombreDelArticulo = "";
		string sPrecioUnitarioArticulo = "";
		string sPrecioDelArticulo = "";
		string sCodigoUnidad = "";
		string sIepsArticulo = "";
		string sCodigoDeVendedor = "";
		string sAlmacenDelArticulo = "";
		string sDescuento = "";
		string sIvaArticulo = "";
		string sImpuestoInterno = "";
		// Terminal, card reference and payment form come from the General element, but the
		// Articulo branch clears them too.
		string sTerminal = "";
		string sReferenciaTarjeta = "";
		string sFormaDePago = "";
		string sGravaImpuesto = "";
		Decimal cTotNve = 0;
		Decimal cSubTotal = 0;
		// Same positional 34-column layout as in GeneraNotaVenta; here it feeds the subtotal loop
		// in the finally block.
		DataTable ArrayFlxDisplay = new DataTable();

		ArrayFlxDisplay.Columns.Add(new DataColumn("CANT", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("UNIDAD", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PCIO_VEN", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP1_ART", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP2_ART", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("VENDEDOR", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("ALMACEN", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("DESCUENTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("CANCELAR", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("COD_ART", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("DES_ART", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("DESC_ADI", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP_EXENTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("IMP_GRAVABLE", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRECIO_IVA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("RESTRINGE_PUNTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("ALMACENMAT", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("COD_OFERTA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PROMO1", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PROMO2", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("RENG_VALIDO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("COD_EMPRESA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRECIO_SIN_ IMP", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("NUM_CEL", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("NUM_PEDIMENTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("ADUANA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("FECHA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("LOTE", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("CADUCIDAD", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PAGO_SIN_IMPUESTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("DESCRIP_MODIFICADA", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PEDIMENTO_COSTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRECIO_PUNTO", typeof(string)));
		ArrayFlxDisplay.Columns.Add(new DataColumn("PRUEBA_MARBETE", typeof(string)));

		// Leemos ahora el xml del pos:
		XmlDocument xmlDoc = new XmlDocument();
		// As in GeneraNotaVenta, no resolver is used, and malformed XML throws before the try
		// block.
		xmlDoc.XmlResolver = null;
		xmlDoc.LoadXml(xml);
		XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(xmlDoc.OuterXml));
		reader.XmlResolver = null;
		DataTable rstArticulo, rstUnidadCosPre;
		Decimal cCostoDelArticulo;
		DataTable rstFormasPago;
		// Only parsing and lookups sit inside the try; the payment write below is outside it.
		try {
			while (reader.Read()) {
				if (reader.Name == "Articulo" && reader.NodeType == XmlNodeType.Element) {
					// Valores iniciales:
					sNumeroCaja = "";
					sCantidadArticulo = "";
					sCodigoProducto = "";
					sNombreDelArticulo = "";
					sPrecioUnitarioArticulo = "";
					sPrecioDelArticulo = "";
					sCodigoUnidad = "";
					sIepsArticulo = "";
					sCodigoDeVendedor = "";
					sAlmacenDelArticulo = "";
					sDescuento = "0";
					sIvaArticulo = "";
					sImpuestoInterno = "";
					// Because these payment fields are cleared for each Articulo, General has to
					// follow the articles or its values are lost.
					sTerminal = "";
					sReferenciaTarjeta = "";
					sGravaImpuesto = "";
					sFormaDePago = "";

					// Obtenemos los valores del detalle de la cadena de venta:
					sNumeroCaja = reader.GetAttribute("NUM_CAJ");
					sCantidadArticulo = reader.GetAttribute("CAN_ART");
					sCodigoProducto = reader.GetAttribute("COD1_ART").Cleaned();
					sCodigoDeVendedor = reader.GetAttribute("VEN_CAJ").Cleaned();
					sAlmacenDelArticulo = reader.GetAttribute("COD_ALM").Cleaned();
					sPrecioDelArticulo = reader.GetAttribute("PREC_ART");

					bd.stringValor("SELECT COD_SUCU FROM tblCatAlmacenes WHERE COD_ALM='" + sAlmacenDelArticulo + "'");
					rstArticulo = bd.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART ='" + sCodigoProducto + "';");
					rstUnidadCosPre = bd.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART ='" + sCodigoProducto + "' AND EQV_UND=1");

					// Catalog values are filled the same way as in GeneraNotaVenta, so PCIO_VEN,
					// COD_ART and CANT are present for the subtotal loop.
					foreach (DataRow rstRenglon in rstArticulo.Rows) {
						sNombreDelArticulo = rstRenglon["DES1_ART"].ToString();
						sIepsArticulo = bd.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + rstRenglon["IMP2_ART"].ToString());
						sIvaArticulo = bd.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + rstRenglon["COD_IMP"].ToString());
						sGravaImpuesto = bd.stringValor("SELECT GRAVA_IMP FROM tblImpuestos WHERE COD_IMP =" + rstRenglon["IMP2_ART"].ToString());
					}
					foreach (DataRow rstRenglon in rstUnidadCosPre.Rows) {
						sPrecioUnitarioArticulo = rstRenglon["PRE_IVA"].ToString();
						sCodigoUnidad = rstRenglon["COD_UND"].ToString();
						sImpuestoInterno = rstRenglon["IMPTO_IMP"].ToString();
					}

					// Same column order as in GeneraNotaVenta; internal tax is not added to a
					// running total on this path.
					object[] item = {
						sCantidadArticulo,
						sCodigoUnidad,
						sPrecioDelArticulo,
						sIvaArticulo,
						sIepsArticulo,
						sCodigoDeVendedor,
						sAlmacenDelArticulo,
						sDescuento,
						"0",
						sCodigoProducto,
						sNombreDelArticulo,
						"0",
						(Convert.ToDecimal(sImpuestoInterno) * Convert.ToDecimal(sCantidadArticulo)).ToString(),
						sGravaImpuesto,
						sPrecioUnitarioArticulo,
						bd.stringValor("SELECT REST_PTOS FROM tblCatArticulos WHERE COD1_ART='" + sCodigoProducto + "'"),
						"",
						"",
						"0",
						"0",
						"0",
						"1",
						sPrecioDelArticulo,
						"",
						"0",
						"",
						"",
						"",
						"",
						"0",
						"",
						"0",
						"",
						""
					};
					ArrayFlxDisplay.Rows.Add(item);
				}

				// --------------------------------- LECTURA DEL GENERAL DE LA VENTA --------------------------
				if (reader.Name == "General" && reader.NodeType == XmlNodeType.Element) {
					// TOTAL becomes the base-currency amount of the payment.
					cTotNve = Convert.ToDecimal(reader.GetAttribute("TOTAL"));
					// NUM_TERMINAL and MPS_TC go into the cash entry and the card reference row;
					// FolioNV takes the folio passed in.
					sTerminal = reader.GetAttribute("NUM_TERMINAL").Cleaned();
					sReferenciaTarjeta = reader.GetAttribute("MPS_TC").Cleaned();
					FolioNV = sFolioNV;
					// COD_FRP is kept as text; code 2 is replaced below by a card payment form,
					// and a missing attribute later converts to 0.
					sFormaDePago = reader.GetAttribute("COD_FRP");
				}
			}
		} catch (Exception ex) {
			// Errors go to a PNT_ file and no payment is written; the finally block still runs
			// first.
			CreaArchivo("PNT", "Error: " + ex.Message + Environment.NewLine + bd.mensaje);
			return sResultado;
		} finally {
			// Subtotal is computed as in GeneraNotaVenta, from PrecioSinImpuesto times quantity
			// per row.
			foreach (DataRow rstRenglon in ArrayFlxDisplay.Rows) {
				cCostoDelArticulo = Convert.ToDecimal(rstRenglon["PCIO_VEN"].ToString());
				cSubTotal += PrecioSinImpuesto(rstRenglon["COD_ART"].ToString(), ref cCostoDelArticulo) *
					Convert.ToDecimal(rstRenglon["CANT"].ToString());
			}
		}

		// Forma de pago con tarjeta bancaria:
		if (sFormaDePago == "2") {
			// Picks the first payment form, by COD_PAG, whose payment type has TARJ_BAN = 1; with
			// no such form Rows[0] throws and the exception leaves this method.
			rstFormasPago = bd.datatableBD("SELECT COD_FRP, DES_FRP, b.COD_PAG FROM tblTiposPago as a INNER JOIN tblFormaspago as b ON a.COD_PAG = b.COD_PAG WHERE a.TARJ_BAN = 1 order by a.COD_PAG;");
			sFormaDePago = rstFormasPago.Rows[0]["COD_FRP"].ToString();
		}

		// Pays the whole total in currency 1 at rate 1 for customer PUBLIC with concepts IVEN and
		// NVEN, the cash register of the last Articulo and the current time on a 12-hour clock;
		// sNumeroCaja must parse as an integer, so at least one Articulo with NUM_CAJ is required.
		GrabarPagoNotaDeVenta(sReferenciaTarjeta, sTerminal, sFolioNV.Cleaned(), "PUBLIC", sFolioNV.Cleaned(), "", sReferenciaTarjeta,
			Convert.ToInt32(sFormaDePago), 1, 1m, 0m, 0m, cTotNve, "IVEN", "NVEN", Convert.ToInt32(sNumeroCaja),
			sCodigoDeVendedor, "", DateTime.Now.ToString("hh:mm:ss"), "OCAJ", "", 0m, 0m, 1m, 1, 0m, 1, "", "",
			false, false, 0, 0, "", "", "", "", "", "", "", "", "");

		return sResultado;
	}


    /// <summary>
    /// Realiza el pago para la nota de venta
    /// </summary>
    /// <param name="MPS_TC">Referencia del movimiento de la tarjeta</param>
    /// <param name="MovTerminal">Número de terminal</param>
    /// <param name="sFolioNotaDeVenta">Folio de nota de venta</param>
    /// <param name="sCliente">Código del cliente</param>
    /// <param name="sReferenciaGeneral"></param>
    /// <param name="sReferenciaPago"></param>
    /// <param name="sReferenciaAdicional"></param>
    /// <param name="iCodigoFormaDePago">Codigo de la forma de pago</param>
    /// <param name="iCodigoMoneda"> código de la moneda</param>
    /// <param name="cTipoDeCambio">Tipo de cambio</param>
    /// <param name="cSaldoIngresoRetiro">importe_efectivo</param>
    /// <param name="cImporteMonedaExtranjera">MP - importe de la moneda extranjera</param>
    /// <param name="cImporteMonedaBase"></param>
    /// <param name="sCodigoConcepto"></param>
    /// <param name="sConcepto"></param>
    /// <param name="iCodCajaIngresoRetiro"></param>
    /// <param name="sUsuarioIngresoRetiro"></param>
    /// <param name="sUsuarioAutorizaIngRet"></param>
    /// <param name="dHoraIngresoRetiro"></param>
    /// <param name="sConceptoGeneral"></param>
    /// <param name="sFolioGeneral"></param>
    /// <param name="cImporteCargo"></param>
    /// <param name="cPorcentajeCargo"></param>
    /// <param name="cTCCambio"></param>
    /// <param name="iMonedaCambio"></param>
    /// <param name="cImporteMonedaExtranjeraCambio"></param>
    /// <param name="iTurnoCaja"></param>
    /// <param name="sNotaFormaDePago"></param>
    /// <param name="sReferenciaPagoFE"></param>
    /// <param name="bValidarExisteFolio"></param>
    /// <param name="bEsCorte"></param>
    /// <param name="iCodTerminalBanco"></param>
    /// <param name="iPromocion"></param>
    private void GrabarPagoNotaDeVenta(string MPS_TC, string MovTerminal, string sFolioNotaDeVenta, string sCliente, string sReferenciaGeneral, string sReferenciaPago, string sReferenciaAdicional, int iCodigoFormaDePago, int iCodigoMoneda, decimal cTipoDeCambio, decimal cSaldoIngresoRetiro, decimal cImporteMonedaExtranjera, decimal cImporteMonedaBase, string sCodigoConcepto, string sConcepto, int iCodCajaIngresoRetiro, string sUsuarioIngresoRetiro, string sUsuarioAutorizaIngRet, string dHoraIngresoRetiro, string sConceptoGeneral, string sFolioGeneral, decimal cImporteCargo, decimal cPorcentajeCargo, decimal cTCCambio, int iMonedaCambio, decimal cImporteMonedaExtranjeraCambio, int iTurnoCaja, string sNotaFormaDePago, string sReferenciaPagoFE, bool bValidarExisteFolio = false, bool bEsCorte = false, int iCodTerminalBanco = 0, int iPromocion = 0, string sRfcOrden = "", string sCuentaOrden = "", string sRfcBenef = "", string sCuentaBenef = "", string sTipCadPago = "", string sCertPago = "", string sCadPago = "", string sSelloPago = "", string sBancoOrden = "") {
		// Turn and branch stay 0 and empty when their lookups return no rows.
		int iTurnoDeLaCaja = 0;
		string sSucursal = "";

		String sFolVentaParaCorte = "";
		// FOL_VIR, FOL_PAR, FOL_FIN and FOL_COR get the note folio only when the entry is part of
		// a cut; otherwise all four are empty.
		if (bEsCorte) {
			sFolVentaParaCorte = sFolioNotaDeVenta;
			} else {
			sFolVentaParaCorte = "";
			}

		// The cash register's current turn is stored on the entry.
		DataTable rstAuxiliarTmp = bd.datatableBD("SELECT TUR_CAJ FROM tblCajas WHERE COD_CAJ=" + iCodCajaIngresoRetiro + ";");


		if (rstAuxiliarTmp.Rows.Count > 0) {
			iTurnoDeLaCaja = Convert.ToInt32(rstAuxiliarTmp.Rows[0]["TUR_CAJ"].ToString());
			}
		// The branch comes from the general parameters, not from the note.
		rstAuxiliarTmp = bd.datatableBD("SELECT COD_SUCU FROM tblParametrosGenerales;");

		if (rstAuxiliarTmp.Rows.Count > 0) {
			sSucursal = rstAuxiliarTmp.Rows[0]["COD_SUCU"].ToString();
		}

        // Actualizamos la tabla de referencias:

        GrabarReferenciasFoliosTC(iCodCajaIngresoRetiro, MPS_TC, sFolioNotaDeVenta, 1, cImporteMonedaBase, 0);
		// The card reference row is written first through GrabarReferenciasFoliosTC with row
		// number 1 and the base amount; then the cash entry, with REF_DOC and REF_GRL both set to
		// the note folio and FEC_DOC to today as yyyyMMdd.
		string sSQL;
		sSQL = "INSERT INTO tblAuxCaja (REF_DOC,FEC_DOC,COD_CLI,REF_GRL,REF_PAG,REF_ADI,COD_FRP,COD_MON,TIP_CAM,SAL_DOC," +
			"IMP_EXT,IMP_MBA,COD_CON,CON_CEP,COD_CAJ,COD_USU,USU_AUT,HORA_DOC,CON_GRL,FOL_GRL," +
			"IMP_CAR,POR_CAR,FOL_VIR,FOL_PAR,FOL_FIN,FOL_COR,CONTAB,TC_CAMBIO,MON_CAMBIO,IMPE_CAMBIO,TUR_CAJ,NOTAS,ENVIADO,COD_SUCU,CTA_PAGO,COD_TERMINAL,COD_TCPROMO,RFC_ORDEN,CUENTA_ORDEN,RFC_BENEF,CUENTA_BENEF,TIPCAD_PAGO,CERT_PAGO,CAD_PAGO,SELLO_PAGO,BANCO_ORDEN) VALUES ('"
			+ sFolioNotaDeVenta + "','" + DateTime.Now.ToString("yyyyMMdd") + "','" + sCliente + "','" + sFolioNotaDeVenta +
			"','" + sReferenciaPago + "','" + sReferenciaAdicional + "'," + iCodigoFormaDePago + "," + iCodigoMoneda
			+ "," + cTipoDeCambio + "," + cSaldoIngresoRetiro + "," + cImporteMonedaExtranjera + "," + cImporteMonedaBase
			+ ",'" + sCodigoConcepto + "','" + sConcepto + "'," + iCodCajaIngresoRetiro + ",'" + sUsuarioIngresoRetiro +
			"','" + sUsuarioAutorizaIngRet + "','" + dHoraIngresoRetiro + "','" + sConceptoGeneral + "','" + sFolioGeneral
			+ "'," + cImporteCargo + "," + cPorcentajeCargo + ",'" + sFolVentaParaCorte + "','" + sFolVentaParaCorte + "','" +
			sFolVentaParaCorte + "','" + sFolVentaParaCorte + "'" + ",0,"
			+ cTCCambio + "," + iMonedaCambio + "," + cImporteMonedaExtranjeraCambio + "," + iTurnoDeLaCaja +
			",'" + sNotaFormaDePago + "'" + ",0,'" + sSucursal + "','" + sReferenciaPagoFE + "'," + iCodTerminalBanco + "," +
			iPromocion + ",'" + sRfcOrden + "','" + sCuentaOrden + "','" + sRfcBenef + "','" + sCuentaBenef + "','" +
			sTipCadPago + "','" + sCertPago + "','" + sCadPago + "','" + sSelloPago + "','" + sBancoOrden + "');";
		// After the cash entry the note's STS_DOC changes from 7, the value set when the note was
		// created, to 2.
		bd.ejecuta(sSQL);

		//MODIFICO LA TABLA DE NOTAS DE VENTA PARA SABER QUE YA SE PAGO LA NOTA CON EL FOLIO QUE VIENE EN sFolioNotaDeVenta 
		bd.ejecuta("UPDATE tblGralVentas SET STS_DOC=2 WHERE REF_DOC='" + sFolioNotaDeVenta + "';");

	}

	/// <summary>
	/// Método que graba las referencias para el REFFER de pago: REFER_MOVTC y FOLIO_PS
	/// </summary>
	/// <param name="iCodigoDeCaja">Código de la caja que usó el vendedor</param>
	/// <param name="sReferenciaMovTC">Referencia del movimiento de la tarjeta</param>
	/// <param name="sFolioDocumentoPS">Folio de documento del pos| REFER_MOVTC en el pos</param>
	/// <param name="iNumeroRenglon">Número de renglon de la operación</param>
	/// <param name="cImportePagadoTC">Importe pagado de forma parcial por parte del cliente</param>
	/// <param name="cImporteCargoTC">Importe del cargo</param>
	private void GrabarReferenciasFoliosTC(int iCodigoDeCaja, string sReferenciaMovTC, string sFolioDocumentoPS, int iNumeroRenglon, decimal cImportePagadoTC, decimal cImporteCargoTC) {
			decimal cSaldoParcialAFavor = 0;

			// Links the card movement reference to the POS document; the stored amount is the paid
			// amount plus cSaldoParcialAFavor, which is 0 here.
			bd.ejecuta("INSERT INTO tblFolioReferenciaTC (REFER_MOVTC,FOLIO_PS,IMPORTE_MOVTC,CARGO_MOVTC,NUMERO_RENGLON) VALUES ('"
				+ sReferenciaMovTC + "','" + sFolioDocumentoPS + "'," + (cImportePagadoTC + cSaldoParcialAFavor) + "," +
				cImporteCargoTC + "," + iNumeroRenglon + ")");
	}

	/// <summary>
	/// Método para obtener el precio sin los impuestos
	/// </summary>
	/// <param name="CodigoDelArticulo">Código del articulo</param>
	/// <param name="PrecioNuevoConImpuesto">Precio del articulo</param>
	/// <returns>Precio sin impuesto</returns>
	private decimal PrecioSinImpuesto(string CodigoDelArticulo, ref decimal PrecioNuevoConImpuesto) {
			// Regresa el precio del artículo ingresado, pero descontando los impuestos

			bool GravaImpuesto = false;
			// With no catalog row the rates stay 0 and GravaImpuesto false, so only the internal
			// tax is taken off the price.
			decimal IVA = 0;
			decimal IEPS = 0;
			decimal CodigoMoneda = 1;
			decimal PrecioNeto;
			decimal CostoImpuesto;

            DataTable rstArticulo = bd.datatableBD("SELECT COD1_ART,DES1_ART,DES2_ART,COD_IMP,IMP2_ART,COD_MON,FEC_UCO,FEC_UCP,FEC_ING,PTO_MAR,REST_PTOS,ART_CAD FROM tblCatArticulos WHERE COD1_ART='" + CodigoDelArticulo + "';");
			// Reads the article's tax settings: GRAVA_IMP and rate of the IVA code and the rate of
			// the IEPS code; any GRAVA_IMP other than '0' counts as taxable.
			foreach (DataRow rst in rstArticulo.Rows) {
				DataTable rstImpuestos = bd.datatableBD("SELECT GRAVA_IMP, POR_IMP FROM tblImpuestos WHERE COD_IMP=" + rst["COD_IMP"].ToString() + ";");

				if (rstImpuestos.Rows.Count > 0) {
				    GravaImpuesto = rstImpuestos.Rows[0]["GRAVA_IMP"].ToString() != "0";
					IVA = Convert.ToDecimal(rstImpuestos.Rows[0]["POR_IMP"].ToString());
				} else {
					GravaImpuesto = false;
					IVA = 0;
				}

				rstImpuestos = bd.datatableBD("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP=" + rst["IMP2_ART"].ToString() + ";");

                IEPS = rstImpuestos.Rows.Count > 0 ? Convert.ToDecimal(rstImpuestos.Rows[0]["POR_IMP"].ToString()) :  0;

                // An empty COD_MON means currency 1.
                CodigoMoneda = rst["COD_MON"].ToString().Length > 0 ? Convert.ToInt32(rst["COD_MON"].ToString()) : 1;
               
                rstImpuestos = bd.datatableBD("SELECT TIP_CAM FROM tblMonedas WHERE COD_MON=" + CodigoMoneda + ";");
			}

            // Internal tax of the base unit is taken off before the percentages; an empty result
            // makes Convert.ToDecimal throw.
            CostoImpuesto = Convert.ToDecimal(bd.stringValor("SELECT IMPTO_IMP FROM tblUndCosPreArt WHERE COD1_ART='" + CodigoDelArticulo + "' AND EQV_UND=1"));

            PrecioNeto = PrecioNuevoConImpuesto - CostoImpuesto;

			// One division by the summed rates: 116 with IVA 16 and IEPS 0 gives 116 / 1.16 = 100.
			if (!GravaImpuesto || IEPS == 0) {
			    PrecioNeto /= 1m + (IVA + IEPS) / 100;
			} else {
				// The two factors are removed one after the other: 125.28 with IEPS 8 and IVA 16
				// gives 125.28 / 1.08 = 116, then 116 / 1.16 = 100.
				PrecioNeto /= 1m + IEPS / 100;
				PrecioNeto /= 1m + IVA / 100;
			}

			return PrecioNeto;
		}

	/// <summary>
	/// Método para guardar en disco datos que vienen en forma de objetos tales como el caso de excepcion
	/// </summary>
	/// <param name="nombre"></param>
	/// <param name="mensaje"></param>
	private void CreaArchivo(string nombre, string mensaje) {
			// Files go to a Temp folder under the web application's physical root, created on
			// first use.
			string rutatxt = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath.ToString() + "Temp\\";
		if (!System.IO.Directory.Exists(rutatxt)) {
			System.IO.Directory.CreateDirectory(rutatxt);
			}
		// Name is prefix_ddMMyyyy_hhmmss.txt on a 12-hour clock; WriteAllText replaces an existing
		// file of the same name.
		System.IO.File.WriteAllText(rutatxt + nombre + "_" + DateTime.Now.ToString("ddMMyyyy") + "_" +
			DateTime.Now.ToString("hhmmss") + ".txt", mensaje);
		}

	/// <summary>
	/// Método para generar la fecha con comillas para la cadena sql
	/// </summary>
	/// <param name="fecha"></param>
	/// <returns></returns>
	private string GenerarFecha(string fecha) {
			// Callers pass yyyyMMdd dates or hh:mm:ss times; the quotes are part of the returned
			// value, so the INSERT statements concatenate it without adding their own.
			return "'" + fecha + "'";
		}

	/// <summary>
	/// Revisa si algún renglón de la venta necesita afectar el almacén
	/// </summary>
	private bool bHayRen(DataTable ArrayFlxDisplay) {
		bool bAfectaAlmacen;
		string sCodigo;
		bool bHayRenglones = false;
		// A row counts when its CANCELAR column is '0' and the article either has ES_SERVICIO '0'
		// or is a dependent package; the first such row ends the scan.
		foreach (DataRow rstRenglon in ArrayFlxDisplay.Rows) {
			if (rstRenglon[8].ToString() == "0") {
				sCodigo = rstRenglon[9].ToString();
				// Any ES_SERVICIO value other than '0' means no stock effect unless the package
				// check below says otherwise.
				if (bd.stringValor("SELECT ES_SERVICIO FROM tblCatArticulos WHERE COD1_ART='" + sCodigo + "';") == "0") {
					bAfectaAlmacen = true;
				} else {
					bAfectaAlmacen = false;
				}
				// Dependent packages count even when flagged as services, because their components
				// are moved out of stock.
				if (ValidarArticulo(sCodigo, PSValidacionDeArticulo.EsPaqueteDependiente, false, false)) {
					bAfectaAlmacen = true;
				}
				if (bAfectaAlmacen) {
					bHayRenglones = true;
					break;
				}
			}
		}
		return bHayRenglones;
	}

	/// <summary>
	/// Stores the display flags and code in fields, then delegates to ValidacionDeArticulo; for
	/// EsArticuloReservado it returns false without any lookup.
	/// </summary>
	private bool ValidarArticulo(string CodigoDeArticulo, PSValidacionDeArticulo OpcionDeValidacion, bool MostrarMensajes = false, bool VentanaGrande = false) {
		bool bValido = false;
		if (OpcionDeValidacion != PSValidacionDeArticulo.EsArticuloReservado) {
			bMostrarMensajes = MostrarMensajes;
			bMensajeGrande = VentanaGrande;
			sCodigoArticulo = CodigoDeArticulo;
			bValido = ValidacionDeArticulo(sCodigoArticulo, OpcionDeValidacion);
		}
		return bValido;
	}

	/// <summary>
	/// Builds a COUNT query for the chosen option and treats any result other than '0' as true;
	/// options that need two queries run them inline and clear sConsulta so the generic step at the
	/// end skips them.
	/// </summary>
	private bool ValidacionDeArticulo(string CodigoDeArticulo, PSValidacionDeArticulo OpcionDeValidacion) {
		string sConsulta = "";
		bool bValido = false;
		// Checks use the main code, so alternate codes from tblCodArticuloExtra validate like the
		// article they point to; the reserved-code case compares the code as given.
		sCodigoPpalArticulo = CodigoPrincipalArticulo(CodigoDeArticulo);
		switch (OpcionDeValidacion) {
			case PSValidacionDeArticulo.Existe:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE COD1_ART='" + sCodigoPpalArticulo + "';";
				break;
			case PSValidacionDeArticulo.EsArticuloReservado:
				if (CodigoDeArticulo == "VTADIA" || CodigoDeArticulo == "DEPURADO" || CodigoDeArticulo == "PSECOMISION" || CodigoDeArticulo == "PS_CFDI33_GLOBAL_SAT") {
					bValido = true;
				}
				break;
			case PSValidacionDeArticulo.EstaCaducidadActiva:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (ART_CAD<>0);";
				break;
			case PSValidacionDeArticulo.EsProducto:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (COD_TIPO=1);";
				break;
			case PSValidacionDeArticulo.EsServicio:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (ES_SERVICIO<>0);";
				break;
			case PSValidacionDeArticulo.EsTiempoAire:
				// This case looks in tblMontosTA by CLAVE_TA instead of the article catalog.
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblMontosTA WHERE CLAVE_TA='" + sCodigoPpalArticulo + "';";
				break;
			case PSValidacionDeArticulo.EsPaquete:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (ART_PAQ<>0);";
				break;
			case PSValidacionDeArticulo.EstaEnPaquete:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblRenPaquetes WHERE COD1_ART='" + sCodigoPpalArticulo + "';";
				break;
			case PSValidacionDeArticulo.EsPaqueteDependiente:
				// ES_DEPEND 1 marks a dependent package and 2 a promotion package, as the next
				// case shows.
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" + sCodigoPpalArticulo + "') AND (ES_DEPEND=1);";
				break;
			case PSValidacionDeArticulo.EsPaquetePromocion:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" + sCodigoPpalArticulo + "') AND (ES_DEPEND=2);";
				break;
			case PSValidacionDeArticulo.EstaEnPaqueteDependiente:
				// The join finds dependent packages that list the article as a component.
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes INNER JOIN tblRenPaquetes ON tblEncPaquetes.COD1_PAQ=tblRenPaquetes.COD1_PAQ WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (ES_DEPEND=1);";
				break;
			case PSValidacionDeArticulo.EstaEnPaquetePromo:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes INNER JOIN tblRenPaquetes ON tblEncPaquetes.COD1_PAQ=tblRenPaquetes.COD1_PAQ WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (ES_DEPEND=2);";
				break;
			case PSValidacionDeArticulo.EsRecetaBase:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" + sCodigoPpalArticulo + "') AND (REC_BASE<>0);";
				break;
			case PSValidacionDeArticulo.EsRecetaModificable:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" + sCodigoPpalArticulo + "') AND (REC_MODIF<>0);";
				break;
			case PSValidacionDeArticulo.EsSegmentable:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (COD_TIPO=2);";
				break;
			case PSValidacionDeArticulo.EsSegmento:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (COD_TIPO=3);";
				break;
			case PSValidacionDeArticulo.VentaSoloUnidadBase:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (VTA_SOLOBASE=1);";
				break;
			case PSValidacionDeArticulo.VentaPermitida:
				// VTA_SOLOBASE 1 is tested by the previous case; here any value other than 2
				// passes, and an article missing from the catalog gives a count of 0 and so false.
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (VTA_SOLOBASE<>2);";
				break;
			case PSValidacionDeArticulo.EsMercancia:
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (COD_TIP = 1);";
				break;
			case PSValidacionDeArticulo.EsMercancia_y_Consignacion:
				// COD_TIP values 1, 4, 5 and 6 all qualify.
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (COD_TIP IN(1,4,5,6));";
				break;
			case PSValidacionDeArticulo.EsSoloMercancia:
				// True only with at least one COD_TIP 1 row and none above 1: rows of types 1 and
				// 4 give counts 1 and 1, so the result is false.
				sConsulta = bd.stringValor("SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (COD_TIP = 1);");
				if (sConsulta != "0") {
					bValido = true;
				}
				if (bValido) {
					sConsulta = bd.stringValor("SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (COD_TIP>1);");
				}
				if (sConsulta != "0") {
					bValido = false;
				}
				sConsulta = "";
				break;
			// Starts true and turns false when any grouping of the article blocks changes or
			// price, so an article in no grouping counts as free.
			case PSValidacionDeArticulo.EnAgrupacionLibre:
				bValido = true;
				sConsulta = bd.stringValor("SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND ((BLOQ_CAMBIO<>0) OR (BLOQ_PCIO<>0));");
				if (sConsulta != "0") {
					bValido = false;
				}
				sConsulta = "";
				break;
			case PSValidacionDeArticulo.EnAgrupaBloqueada:
				// Both block flags must be set on a grouping for the article to count as blocked.
				sConsulta = "SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND ((BLOQ_CAMBIO<>0) AND (BLOQ_PCIO<>0));";
				break;
			case PSValidacionDeArticulo.EnAgrupaPermCambiaPrecio:
				// True only when the article is in some grouping with BLOQ_PCIO = 0 and in none
				// with BLOQ_PCIO set.
				sConsulta = bd.stringValor("SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (BLOQ_PCIO=0);");
				if (sConsulta != "0") {
					bValido = true;
				}
				if (bValido) {
					sConsulta = bd.stringValor("SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR WHERE (COD1_ART='" + sCodigoPpalArticulo + "') AND (BLOQ_PCIO<>0);");
				}
				if (sConsulta != "0") {
					bValido = false;
				}
				sConsulta = "";
				break;
		}
		// Generic step: runs the built query and turns any text other than '0' into true.
		if (sConsulta.Length > 0) {
			sConsulta = bd.stringValor(sConsulta);
			if (sConsulta != "0") {
				bValido = true;
			}
		}
		return bValido;
	}

	/// <summary>
	/// Graba el encabezado del movimiento de almacén buscando folios libres
	/// </summary>
	private bool GrabarGeneralAlmacen(bool bSegundaVuelta, string sReferenciaMov, string dFechaMov, string dHoraMov, string sCodAlmMov, string sCodAlmRef, string sCodConceptoMov, string sConceptoGralMov, int iCodMonedaMov, decimal cTipCambioMov, long iNumRenMov, decimal cCantidadTotal, decimal cCostoTotal, EstatusMovimientoAlmacen EstatusMovAlm, string sFolioGeneralMov, string sConceptoMov, string dFechaRegistro, string sReferenciaAdicional, string sFolioTransferencia, string sCodigoUsuario, string sSucursalReferencia, ref string sFolTraspaso, ref string sFolioPrincipal, ref string mensajeRegreso) {
		// Loops until a header insert happens: folios are read without incrementing, and after 50
		// attempts the counters are forced forward; once more than 30 such rounds pass it returns
		// false with a message.
		string mensaje = "";
		bool bCreado = false;
		int iIntentos = 0;
		int iVueltas = 0;
		DataTable rstAlmacen;
		do {
			// For NVEN movements the reference is the caller's note folio and only the general
			// folio changes, so a reference already in tblGralAlmacen collides on every attempt
			// until the round limit.
			if (sConceptoMov != "NVEN") {
				sReferenciaMov = GeneraFolio(iIntentos > 50, sCodConceptoMov, ref mensaje, 1, false);
			}
			sFolioGeneralMov = RegresaFolioGrl(iIntentos > 50, sConceptoGralMov, ref mensaje);
			if (iIntentos > 50) {
				iIntentos = 0;
				iVueltas++;
			}
			if (iVueltas > 30) {
				mensajeRegreso = "Revisa consecutivo de folios";
				return false;
			}
			// A clash on either the reference or the general folio counts as taken.
			rstAlmacen = bd.datatableBD("SELECT * FROM tblGralAlmacen WHERE REF_MOV='" + sReferenciaMov + "' OR FOL_GRL='" + sFolioGeneralMov + "';");
			if (rstAlmacen.Rows.Count == 0) {
				bCreado = true;
				// Dates and amounts are concatenated raw, so dFechaMov, dHoraMov and
				// dFechaRegistro must already be quoted SQL literals such as GenerarFecha returns.
				bd.datatableBD("INSERT INTO tblGralAlmacen (REF_MOV,FEC_MOV,COD_ALM,ALM_REF,COD_CON,HORA_MOV,COD_MON,TIP_CAM,NUM_REN,SUM_CAN,COS_TOT,COD_STS,CON_GRL,FOL_GRL,CON_CEP,FEC_REG,REF_ADI,REF_TRA,COD_USU,SUC_REF,CONTAB,ENVIADO,USU_AUT) VALUES ('"
					+ sReferenciaMov + "'," + dFechaMov + ",'" + sCodAlmMov + "','" + sCodAlmRef + "','" + sCodConceptoMov + "',"
					+ dHoraMov + "," + iCodMonedaMov + "," + cTipCambioMov + "," + iNumRenMov + "," + cCantidadTotal + ","
					+ cCostoTotal + "," + (int)EstatusMovAlm + ",'" + sConceptoGralMov + "','" + sFolioGeneralMov + "','"
					+ sConceptoMov + "'," + dFechaRegistro + ",'" + sReferenciaAdicional + "','" + sFolioTransferencia + "','"
					+ sCodigoUsuario + "','" + sSucursalReferencia + "',0,0,'');");
			}
			iIntentos++;
			if (bCreado) {
				// TALM hands its reference back through sFolTraspaso; a second-pass RMER writes
				// its own reference into REF_TRA of that earlier TALM header, linking the pair.
				if (sCodConceptoMov == "TALM") {
					sFolTraspaso = sReferenciaMov;
				} else if (sCodConceptoMov == "RMER") {
					if (bSegundaVuelta) {
						bd.ejecuta("UPDATE tblGralAlmacen SET REF_TRA='" + sReferenciaMov + "' WHERE REF_MOV='" + sFolTraspaso + "' AND COD_CON='TALM';");
					}
				}
				// The first pass reports its reference as sFolioPrincipal.
				if (!bSegundaVuelta) {
					sFolioPrincipal = sReferenciaMov;
				}
			}
		} while (!bCreado);
		// After success the counters advance so the next movement starts past the folios just
		// used; for NVEN only the general counter moves here, the note counter being advanced by
		// the note writer.
		if (sConceptoMov != "NVEN") {
			GeneraFolio(true, sCodConceptoMov, ref mensajeRegreso, 1, false);
		}
		RegresaFolioGrl(true, sConceptoGralMov, ref mensajeRegreso);
		return bCreado;
	}

	/// <summary>
	/// Método real para la generación de la venta.
	/// Tomamos los renglones de la venta y comenzamos a
	/// agregarlos a nuestra base de datos.
	/// </summary>
	/// <param name="sCadenaDeConexionPS"></param>
	/// <param name="iCodEmpresa"></param>
	/// <param name="iTotalEmpresas"></param>
	/// <param name="bFactPorEmp"></param>
	/// <param name="sCodigoDelCliente"></param>
	/// <param name="dFecha"></param>
	/// <param name="cTotNve"></param>
	/// <param name="ArrayFlxDisplay"></param>
	/// <param name="iCodCaja"></param>
	/// <param name="cSubTotal"></param>
	/// <param name="cIva"></param>
	/// <param name="cImpInt"></param>
	/// <param name="sUsuReg"></param>
	/// <param name="sNota"></param>
	/// <param name="sCodSucu"></param>
	/// <param name="cCarVen"></param>
	/// <param name="cTotCre"></param>
	/// <param name="bDesCli"></param>
	/// <param name="sFolioVR"></param>
	/// <param name="sFolioLiquida"></param>
	/// <param name="ArrayCapasCaducidad"></param>
	public void GeneraNotaVenta(string sCadenaDeConexionPS, int iCodEmpresa, int iTotalEmpresas, bool bFactPorEmp, string sCodigoDelCliente, string dFecha, Decimal cTotNve, DataTable ArrayFlxDisplay, int iCodCaja, Decimal cSubTotal, Decimal cIva, Decimal cImpInt, string sUsuReg, string sNota, string sCodSucu, decimal cCarVen, decimal cTotCre, bool bDesCli, string sFolioVR, string sFolioLiquida, DataTable ArrayCapasCaducidad) {

			string sFolioReferenciaMov = "";
			string sFolioPrincipal = "";
			string mensaje = "";
			string mensajeAlmacen = "";
			bool bPagoSinImpuesto, bHayAlmacenesP, bUsaCostoRep, bEsPaquetePromocion, bDescripcionModificada, bPedimentoCosto;
			byte iManejaBD = 3;
			byte iCredito = 0;
			byte iGravaImpuesto;
			long i64NumeroMovimiento = 0;
			int iCodMonedaArt = 0;
			int iTurnoCaja;
			decimal cCantidadDeVenta, cPrecioUnitarioArticulo, cPrecioDelArticulo;
			decimal cIvaArticuloRenglon = 0;
			decimal cIepsArticuloRenglon = 0;
			decimal cIvaArticulo, cIepsArticulo, cDescuentoAdicional, cImpuestoInterno, cImporteSinDescuento, cDescuentoGeneral, cEquivalenciaDelArticulo;
			decimal cTotalImpuestoInterno = 0;
			decimal cTipoDeCambio = 0;
			decimal cFactorComision = 0;
			// cCostoTotalMov and cCantidadTotalMov accumulate over every row and are written to
			// the inventory header once all rows are processed.
			decimal cCostoTotalMov = 0;
			decimal cCantidadTotalMov = 0;
			decimal cCostoDelArticulo = 0;
			decimal cCosVenPaquete = 0;
			decimal cCostoUnidadBase = 0;
			decimal cCosPEPS = 0;
			decimal cCantidadLotes = 0;
			bool bEsProducto = true;
			int iCodImpuesto1 = 0;
			int iCodImpuesto2 = 0;
			int iNumeroRenglon = 0;
			int iIntentos;
			int iPlazoCredito = 0;
			decimal cDescuentoCliente;
			string sFolioOriginalNV = "";
			string sFolioGeneral;
			string sFolioGeneralSALM = "";
			string sCodigoProducto, sCodigoOferta, sCodigoDeUnidad;
			string sCodigoUnidadBase = "";
			string sCodigoDeVendedor, sAlmacenDelArticulo, sFechaVenta, sFechaDelSistema, sHoraDelSistema, sNombreDelArticulo;
			// New notes start with STS_DOC 7; GrabarPagoNotaDeVenta later sets 2.
			int iEstatusVenta = 7;
			DataTable rstArticulo = new DataTable();
			DataTable rstTemporal = new DataTable();
			DataTable rstCapasDeCostos = new DataTable();

			// Dates and time are quoted here so they can be concatenated directly; the time uses a
			// 12-hour clock.
			sFechaVenta = GenerarFecha(dFecha);
			sFechaDelSistema = GenerarFecha(DateTime.Now.ToString("yyyyMMdd"));
			sHoraDelSistema = GenerarFecha(DateTime.Now.ToString("hh:mm:ss"));

			// A non-empty sFolioVR is used as the note folio as is, and the note counter is then
			// neither read nor advanced.
			if (sFolioVR.Length > 0) {
				sFolioOriginalNV = sFolioVR;
			}

			rstTemporal = bd.datatableBD("SELECT PLA_CRE FROM tblCatClientes WHERE COD_CLI='" + sCodigoDelCliente + "';");
			if (rstTemporal.Rows.Count > 0) {
				iPlazoCredito = Convert.ToInt32(rstTemporal.Rows[0]["PLA_CRE"].ToString());
			}
			// The customer's PLA_CRE term in days applies only when cTotCre is not 0; the CREDITO
			// flag follows the same test.
			if (cTotCre == 0) {
				iPlazoCredito = 0;
			} else {
				iCredito = 1;
			}

			if (sFolioVR.Length == 0) {
				sFolioOriginalNV = GeneraFolio(false, "NVEN", ref mensaje, iCodEmpresa, bFactPorEmp);
			}
			// The general folio is drawn on every call, even with a supplied sFolioVR.
			sFolioGeneral = RegresaFolioGrl(false, "NVEN", ref mensaje);

			// TUR_CAJ must exist and parse; an unknown cash register makes Convert.ToInt32 throw
			// before anything is written.
			iTurnoCaja = Convert.ToInt32(bd.stringValor("SELECT TUR_CAJ FROM tblCajas WHERE COD_CAJ=" + iCodCaja + ";"));

			// PV_COSTOREP '1' switches the cost reads below from COS_PRO to COS_REP.
			if (bd.stringValor("SELECT PV_COSTOREP FROM tblParametrosGenerales;") == "1") {
				bUsaCostoRep = true;
			} else {
				bUsaCostoRep = false;
			}

			// Due date is today plus the credit term, so today when there is no credit.
			DateTime dFechaVencimiento = DateTime.Now.AddDays(iPlazoCredito);
			string sDependenciaCliente = DependenciaCliente(sCodigoDelCliente);

			// Registra la nota de venta, buscando un folio libre si el folio ya existe
			bool bVentaCreada = false;
			iIntentos = 0;
			// An unused folio is inserted at once; a taken one is read again, which changes only
			// if the counter moved meanwhile, and from the 40th attempt on the counters are forced
			// forward and the attempt count restarts.
			do {
				if (bd.stringValor("SELECT REF_DOC FROM tblGralVentas WHERE REF_DOC='" + sFolioOriginalNV + "';") == "") {
					// SUB_DOC is the subtotal minus internal tax, TOT_PAG the total minus credit
					// and SAL_DOC the credit: total 232 with credit 100 stores 132 paid and 100
					// pending.
					if (bd.ejecuta("INSERT INTO tblGralVentas (REF_DOC,FEC_DOC,CAJA_DOC,CAJA_TUR,COD_CLI,FEC_REG,HORA_REG,SUB_DOC,IVA_DOC,TOT_DOC,TOT_PAG,SAL_DOC,PLA_PAG,STS_DOC,FOL_GRL,COD_USU,NOTA,DES_CLI,CAR1_VEN,FEC_VENC,COD_SUCU,CONTAB,CREDITO,IMPTO_IMPTOT,IMPTO_INT,COD_MESA,IMPORTE_CRED,COD_EMPRESA,FOL_LIQ,TOTAL_TIP,ENVIADO,DP_DESTINO,DP_ENTREGA, FACTWEB_STS, FACTWEB_CVE, CLIENTE_MOS) VALUES ('"
						+ sFolioOriginalNV + "'," + sFechaVenta
						+ "," + iCodCaja + "," + iTurnoCaja + ",'" + sCodigoDelCliente + "'," + sFechaDelSistema + ","
						+ sHoraDelSistema
						+ "," + (cSubTotal - cImpInt) + "," + cIva + "," + cTotNve + "," + (cTotNve - cTotCre) + "," + cTotCre +
						"," + iPlazoCredito + "," + iEstatusVenta + ",'" + sFolioGeneral + "'"
						+ ",'" + sUsuReg + "','" + sNota + "',0," + cCarVen + "," + GenerarFecha(dFechaVencimiento.ToString("yyyyMMdd"))
						+ ",'" + sCodSucu + "',0," + iCredito + ",0," + cImpInt + ",''," + cTotCre + "," + iCodEmpresa + ",'"
						+ sFolioLiquida + "',0,0,'" + sDependenciaCliente + "',0,0,'','');")) {
						bVentaCreada = true;
					} else {
						// La base rechazó la nota: con los mismos datos la rechazaría siempre
						FolioNV = "";
						return;
					}
					// FolioNV is what GeneraNotaVenta(xml, …) returns to the POS.
					FolioNV = sFolioOriginalNV;
				} else if (iIntentos >= 40 && !bVentaCreada) {
					if (sFolioVR.Length == 0) {
						sFolioOriginalNV = GeneraFolio(true, "NVEN", ref mensaje, iCodEmpresa, bFactPorEmp);
					}
					sFolioGeneral = RegresaFolioGrl(true, "NVEN", ref mensaje);
					iIntentos = 0;
				} else {
					if (sFolioVR.Length == 0) {
						sFolioOriginalNV = GeneraFolio(false, "NVEN", ref mensaje, iCodEmpresa, bFactPorEmp);
					}
					sFolioGeneral = RegresaFolioGrl(false, "NVEN", ref mensaje);
				}
				iIntentos++;
			} while (!bVentaCreada);

			sFolioNotaVenta = sFolioOriginalNV;

			// Counters advance only after the header exists, so a rejected insert does not use up
			// a folio.
			if (sFolioVR.Length == 0) {
				GeneraFolio(true, "NVEN", ref mensaje, iCodEmpresa, bFactPorEmp);
			}
			RegresaFolioGrl(true, "NVEN", ref mensaje);

			// Revisa que alguno articulo necesite afectar el almacén
			bHayAlmacenesP = bHayRen(ArrayFlxDisplay);

			// The inventory exit header is created only when some row moves stock; it reuses the
			// note folio as reference and starts with rows + 1 as row count and zero totals, all
			// corrected after the row loop.
			if (bHayAlmacenesP) {
				sFolioGeneralSALM = RegresaFolioGrl(false, "SALM", ref mensaje);

				bool bTodoCreado = GrabarGeneralAlmacen(false, sFolioOriginalNV, sFechaVenta, sHoraDelSistema, "", "",
					"SALM", "SALM", 1, 1m, ArrayFlxDisplay.Rows.Count + 1, 0m, 0m,
					EstatusMovimientoAlmacen.APLICADO, sFolioGeneralSALM, "NVEN", sFechaDelSistema, "", "", sUsuReg, "",
					ref sFolioReferenciaMov, ref sFolioPrincipal, ref mensajeAlmacen);
				if (!bTodoCreado) {
					// Quitamos la venta creada si no inserta el Movimiento de Almacén
					bd.ejecuta("DELETE FROM tblGralVentas WHERE REF_DOC='" + sFolioOriginalNV + "';");
					FolioNV = "";
					return;
				}

				// NUM_MOV of the header, found through the general SALM folio, is stamped on every
				// tblRenAlmacen row; without a header it stays 0.
				string sNumeroMovimiento = bd.stringValor("SELECT NUM_MOV FROM tblGralAlmacen WHERE FOL_GRL='" + sFolioGeneralSALM + "';");
				if (sNumeroMovimiento.Length > 0) {
					i64NumeroMovimiento = Convert.ToInt32(sNumeroMovimiento);
				}
			}

			// Set for each row to the code, unit and quantities actually taken out of stock, which
			// differ from the sold ones for packages and segments.
			string sCodigoDesglose = "";
			string sUnidadDesglose = "";
			decimal cCantidadDesglose = 0;
			decimal cCantidadUnitariaDesglose = 0;
			// Placeholder; SalidaPromedioLote replaces it with one slot per available lot layer.
			string[,] sArregloCapas = new string[1, 1];
			bool bControlaLotes = false;
			long iTotalCapasLote = 0;
			decimal cCantidadCapa = 0;
			DataTable rstPaquete;

			// Rows are processed in table order, and iNumeroRenglon counts them from 0.
			foreach (DataRow rstRenglon in ArrayFlxDisplay.Rows) {
				string sPedimento = "";
				string sAduana = "";
				string sFechaPedimento = "";
				string sNumeroDeLote = "";
				// Default expiry for rows without lot data.
				string dFechaCaducidad = "18000101";

				// A NUM_PEDIMENTO value above 0 brings ADUANA, FECHA, LOTE and CADUCIDAD into
				// play; both XML entry points set '0', so their rows skip this.
				if (Convert.ToInt32(rstRenglon[24].ToString()) > 0) {
					sPedimento = rstRenglon[24].ToString();
					sAduana = rstRenglon[25].ToString();
					sFechaPedimento = rstRenglon[26].ToString();
				}
				if (Convert.ToInt32(rstRenglon[24].ToString()) > 0) {
					sNumeroDeLote = rstRenglon[27].ToString();
					dFechaCaducidad = rstRenglon[28].ToString();
				}

				// PAGO_SIN_IMPUESTO '1' stores tax codes 0 on the line; PEDIMENTO_COSTO '1' sends
				// a product without lot control through AplicarSalidasLotesDevueltos instead of
				// the average-cost exit.
				bPagoSinImpuesto = false;
				if (rstRenglon[29].ToString().Length > 0 && rstRenglon[29].ToString() == "1") {
					bPagoSinImpuesto = true;
				}
				bPedimentoCosto = false;
				if (rstRenglon[31].ToString().Length > 0 && rstRenglon[31].ToString() == "1") {
					bPedimentoCosto = true;
				}

				cCantidadDeVenta = Convert.ToDecimal(rstRenglon[0].ToString());
				sCodigoProducto = rstRenglon[9].ToString();
				if (rstRenglon[30].ToString() == "1") {
					bDescripcionModificada = true;
				} else {
					bDescripcionModificada = false;
				}
				sNombreDelArticulo = rstRenglon[10].ToString();
				cPrecioDelArticulo = Convert.ToDecimal(rstRenglon[2].ToString());
				sCodigoDeUnidad = rstRenglon[1].ToString();
				cIvaArticulo = Convert.ToDecimal(rstRenglon[3].ToString());
				cIepsArticulo = Convert.ToDecimal(rstRenglon[4].ToString());
				sCodigoDeVendedor = rstRenglon[5].ToString();
				sAlmacenDelArticulo = rstRenglon[6].ToString();
				// The customer discount column is ignored unless bDesCli is true.
				if (bDesCli) {
					cDescuentoCliente = Convert.ToDecimal(rstRenglon[7].ToString());
				} else {
					cDescuentoCliente = 0;
				}
				cDescuentoAdicional = Convert.ToDecimal(rstRenglon[11].ToString());
				cImpuestoInterno = Convert.ToDecimal(rstRenglon[12].ToString());
				sCodigoOferta = rstRenglon[17].ToString();
				// IMP_GRAVABLE must be a number from 0 to 255; an empty value makes Convert.ToByte
				// throw.
				iGravaImpuesto = Convert.ToByte(rstRenglon[13].ToString());
				cTotalImpuestoInterno += cCantidadDeVenta * cImpuestoInterno;

				// Values reset here start clean for each row; tax codes, currency, exchange rate
				// and lot flag are not reset and change only when the catalog join below finds a
				// row.
				cCostoDelArticulo = 0;
				cCosPEPS = 0;
				cEquivalenciaDelArticulo = 1;
				cPrecioUnitarioArticulo = 0;
				cCostoUnidadBase = 0;
				bEsProducto = true;
				bEsPaquetePromocion = false;

				// A promotion package keeps its own code as the exit code; its components are
				// expanded later by MovPaquetesPromocion.
				if (ValidarArticulo(sCodigoProducto, PSValidacionDeArticulo.EsPaquetePromocion, false, false)) {
					sCodigoDesglose = sCodigoProducto;
					cCantidadUnitariaDesglose = 1;
					cCantidadDesglose = cCantidadDeVenta;
					sUnidadDesglose = sCodigoDeUnidad;
					bEsPaquetePromocion = true;
				}

				// Dependent packages take exit code and unit from tblRenPaquetes and scale CAN_ART
				// by the quantity sold: 3 per package and 2 sold give 6.
				if (ValidarArticulo(sCodigoProducto, PSValidacionDeArticulo.EsPaqueteDependiente, false, false)) {
					rstPaquete = bd.datatableBD("SELECT COD1_ART,CAN_ART,COD_UND FROM tblRenPaquetes WHERE COD1_PAQ='" + sCodigoProducto + "';");
					foreach (DataRow rstComponente in rstPaquete.Rows) {
						sCodigoDesglose = rstComponente["COD1_ART"].ToString();
						cCantidadUnitariaDesglose = Convert.ToDecimal(rstComponente["CAN_ART"].ToString());
						cCantidadDesglose = Convert.ToDecimal(rstComponente["CAN_ART"].ToString()) * cCantidadDeVenta;
						sUnidadDesglose = rstComponente["COD_UND"].ToString();
					}
				} else if (ValidarArticulo(sCodigoProducto, PSValidacionDeArticulo.EsSegmento, false, false)) {
					// A segment moves stock of the segmentable article it belongs to, one for one.
					sCodigoDesglose = SegmentableDelArticulo(sCodigoProducto, false);
					cCantidadUnitariaDesglose = 1;
					cCantidadDesglose = cCantidadDeVenta;
					sUnidadDesglose = sCodigoDeUnidad;
				} else {
					sCodigoDesglose = sCodigoProducto;
					cCantidadUnitariaDesglose = 1;
					cCantidadDesglose = cCantidadDeVenta;
					sUnidadDesglose = sCodigoDeUnidad;
				}

				// Taxes, costs, equivalence, exchange rate, service and lot flags come from the
				// exit code in the exit unit; the join needs matching currency and unit rows,
				// otherwise none of these are refreshed.
				rstArticulo = bd.datatableBD("SELECT COD_IMP,IMP2_ART,COS_PRO,COS_REP,EQV_UND,PRE_UND,TIP_CAM,ES_SERVICIO,tblMonedas.COD_MON,ART_CAD FROM (tblCatArticulos INNER JOIN tblMonedas ON tblCatArticulos.COD_MON=tblMonedas.COD_MON) INNER JOIN tblUndCosPreArt ON tblCatArticulos.COD1_ART=tblUndCosPreArt.COD1_ART WHERE (tblCatArticulos.COD1_ART='"
					+ sCodigoDesglose + "' AND tblUndCosPreArt.COD_UND='" + sUnidadDesglose + "');");
				if (rstArticulo.Rows.Count > 0) {
					if (!bPagoSinImpuesto) {
						iCodImpuesto1 = Convert.ToInt32(rstArticulo.Rows[0]["COD_IMP"].ToString());
						iCodImpuesto2 = Convert.ToInt32(rstArticulo.Rows[0]["IMP2_ART"].ToString());
					} else {
						iCodImpuesto1 = 0;
						iCodImpuesto2 = 0;
					}
					iCodMonedaArt = Convert.ToInt32(rstArticulo.Rows[0]["COD_MON"].ToString());
					cTipoDeCambio = Convert.ToDecimal(rstArticulo.Rows[0]["TIP_CAM"].ToString());
					bEsProducto = rstArticulo.Rows[0]["ES_SERVICIO"].ToString() == "0";
					bControlaLotes = rstArticulo.Rows[0]["ART_CAD"].ToString() == "1";
					// Cost per exit unit; the switch to COS_REP follows the general parameter read
					// above.
					cCostoDelArticulo = Convert.ToDecimal(rstArticulo.Rows[0]["COS_PRO"].ToString());
					if (bUsaCostoRep) {
						cCostoDelArticulo = Convert.ToDecimal(rstArticulo.Rows[0]["COS_REP"].ToString());
					}
					cEquivalenciaDelArticulo = Convert.ToDecimal(rstArticulo.Rows[0]["EQV_UND"].ToString());
				}

				// Lot articles are costed per base unit, read from the EQV_UND 1 row of the sold
				// code.
				if (bControlaLotes) {
					rstArticulo = bd.datatableBD("SELECT COD_UND,COS_PRO,COS_REP FROM tblUndCosPreArt WHERE COD1_ART='" + sCodigoProducto + "' AND EQV_UND=1;");
					if (rstArticulo.Rows.Count > 0) {
						sCodigoUnidadBase = rstArticulo.Rows[0]["COD_UND"].ToString();
						cCostoUnidadBase = Convert.ToDecimal(rstArticulo.Rows[0]["COS_PRO"].ToString());
						if (bUsaCostoRep) {
							cCostoUnidadBase = Convert.ToDecimal(rstArticulo.Rows[0]["COS_REP"].ToString());
						}
					}
				}

				// PRE_UND of the sold unit is the list price stored as PCIO_UNI and used for the
				// discount percentages.
				rstArticulo = bd.datatableBD("SELECT PRE_UND FROM tblUndCosPreArt WHERE COD1_ART='" + sCodigoProducto + "' AND COD_UND='" + sCodigoDeUnidad + "';");
				if (rstArticulo.Rows.Count > 0) {
					cPrecioUnitarioArticulo = Convert.ToDecimal(rstArticulo.Rows[0]["PRE_UND"].ToString());
				}

				// A missing or zero rate counts as 1 so costs are not zeroed.
				if (cTipoDeCambio == 0) {
					cTipoDeCambio = 1;
				}

				// Totals for the inventory header: 2 boxes of 12 at base cost 5 add 24 units and
				// 120 for a lot article, while an article without lots adds 2 units and twice the
				// box cost.
				if (bControlaLotes) {
					cCantidadTotalMov += cCantidadDesglose * cEquivalenciaDelArticulo;
					cCostoTotalMov += cCostoUnidadBase * cTipoDeCambio * (cCantidadDesglose * cEquivalenciaDelArticulo);
				} else {
					cCantidadTotalMov += cCantidadDesglose;
					cCostoTotalMov += cCostoDelArticulo * cTipoDeCambio * cCantidadDesglose;
				}

				// Last sale date is set on the sold code and, when different, on the exit code.
				ActualizarFechaDeUltimaVenta(sCodigoProducto, sFechaVenta);
				if (sCodigoDesglose != sCodigoProducto) {
					ActualizarFechaDeUltimaVenta(sCodigoDesglose, sFechaVenta);
				}

				// Promotion packages skip the direct stock path and the tax and commission steps;
				// cCostoDelArticulo comes back as the summed cost of the components that moved
				// stock.
				if (bEsPaquetePromocion) {
					MovPaquetesPromocion(sFolioOriginalNV, sFolioGeneralSALM, sUsuReg, sAlmacenDelArticulo, iManejaBD,
						sCodigoDesglose, cCantidadDesglose, ref cCostoDelArticulo, ref cCosVenPaquete, ref sFechaVenta);
				} else {
					if (bEsProducto) {
						// Stock falls in base units: exit quantity times equivalence.
						ActualizarExistencia(-(cCantidadDesglose * cEquivalenciaDelArticulo), sCodigoDesglose, sAlmacenDelArticulo);
						if (!bControlaLotes) {
							// Customs-cost rows record base quantity and base cost under the row's
							// lot, then match returned-lot layers through
							// AplicarSalidasLotesDevueltos with today as yyyyMMdd.
							if (bPedimentoCosto) {
								GrabarRenglonAlmacen(i64NumeroMovimiento, sFolioOriginalNV, sAlmacenDelArticulo, "",
									sCodigoDesglose, cCantidadDesglose * cEquivalenciaDelArticulo, sCodigoUnidadBase,
									cCostoUnidadBase * cTipoDeCambio, sUsuReg, sFolioGeneralSALM, 1m, "",
									cTipoDeCambio, sNumeroDeLote, GenerarFecha(dFechaCaducidad));
								AplicarSalidasLotesDevueltos(rstCapasDeCostos, sFolioOriginalNV, DateTime.Now.ToString("yyyyMMdd"),
									sAlmacenDelArticulo, sCodigoDesglose, sNumeroDeLote, sCadenaDeConexionPS,
									cCantidadDesglose * cEquivalenciaDelArticulo, sPedimento);
							} else {
								// Average-cost path: the movement row is written in the exit unit,
								// then a SALM cost layer whose pending quantity is the base
								// quantity, and SalidaPromedioNET pairs that layer with entry
								// layers and adds their cost into cCosPEPS; the layer must exist
								// first because SalidaPromedioNET finds it by the note folio.
								GrabarRenglonAlmacen(i64NumeroMovimiento, sFolioOriginalNV, sAlmacenDelArticulo, "",
									sCodigoDesglose, cCantidadDesglose, sUnidadDesglose, cCostoDelArticulo * cTipoDeCambio,
									sUsuReg, sFolioGeneralSALM, cEquivalenciaDelArticulo, "", cTipoDeCambio, "",
									GenerarFecha("18000101"));
								GrabarCapaDeCostos(sFolioOriginalNV, sFechaVenta, "SALM", sCodigoDesglose,
									cCantidadDesglose * cEquivalenciaDelArticulo, sUnidadDesglose, cEquivalenciaDelArticulo,
									cCostoDelArticulo, iCodMonedaArt, cTipoDeCambio, sAlmacenDelArticulo, 0m,
									cCantidadDesglose * cEquivalenciaDelArticulo, "", GenerarFecha("1800/01/01"), "", "");
								SalidaPromedioNET(sAlmacenDelArticulo, sFolioOriginalNV, ref cCosPEPS, sCodigoDesglose);
							}
						} else {
							// Lot path: SalidaPromedioLote consumes entry layers by earliest
							// expiry and returns the pieces, tagged with this row's index, in
							// sArregloCapas.
							iTotalCapasLote = 0;
							SalidaPromedioLote(sAlmacenDelArticulo, sFolioOriginalNV, sCodigoDesglose,
								cCantidadDesglose * cEquivalenciaDelArticulo, ref cCosPEPS, ref sArregloCapas, ref iTotalCapasLote,
								iNumeroRenglon);
							cCantidadLotes = 0;
							if (iTotalCapasLote > 0) {
								for (int iCapa = 0; iCapa < sArregloCapas.GetLength(0); iCapa++) {
									// Only slots tagged with the current row are used; unfilled
									// slots hold null and never match.
									if (sArregloCapas[iCapa, 3] == iNumeroRenglon.ToString()) {
										cCantidadCapa = Convert.ToDecimal(sArregloCapas[iCapa, 0]);
										cCantidadLotes += cCantidadCapa;
										sNumeroDeLote = sArregloCapas[iCapa, 1];
										dFechaCaducidad = sArregloCapas[iCapa, 2];
										GrabarRenglonAlmacen(i64NumeroMovimiento, sFolioOriginalNV, sAlmacenDelArticulo, "",
											sCodigoDesglose, cCantidadCapa, sCodigoUnidadBase, cCostoUnidadBase * cTipoDeCambio,
											sUsuReg, sFolioGeneralSALM, 1m, "", cTipoDeCambio, sNumeroDeLote,
											GenerarFecha(dFechaCaducidad));
									}
								}
							}
							// Shortfall example: 10 base units needed and 7 found in lots leaves
							// 3, recorded with lot 'S/L' and today's date in both tables.
							if (cCantidadLotes < cCantidadDesglose * cEquivalenciaDelArticulo) {
								// Lo que no alcanzó a surtirse de los lotes sale sin lote
								GrabarCapaDeCostos(sFolioOriginalNV, sFechaVenta, "SALM", sCodigoDesglose,
									cCantidadDesglose * cEquivalenciaDelArticulo - cCantidadLotes, sCodigoUnidadBase,
									1m, cCostoUnidadBase, iCodMonedaArt, cTipoDeCambio, sAlmacenDelArticulo,
									0m, cCantidadDesglose * cEquivalenciaDelArticulo - cCantidadLotes, "S/L",
									GenerarFecha(DateTime.Now.ToString("yyyyMMdd")), "", "");
								GrabarRenglonAlmacen(i64NumeroMovimiento, sFolioOriginalNV, sAlmacenDelArticulo, "",
									sCodigoDesglose, cCantidadDesglose * cEquivalenciaDelArticulo - cCantidadLotes,
									sCodigoUnidadBase, cCostoUnidadBase * cTipoDeCambio, sUsuReg, sFolioGeneralSALM,
									1m, "", cTipoDeCambio, "S/L", GenerarFecha(DateTime.Now.ToString("yyyyMMdd")));
							}
							// Cleared so the sales line below stores no lot for lot articles and
							// the next row starts clean.
							sNumeroDeLote = "";
							dFechaCaducidad = "18000101";
						}
					}

					// IVA on the line excludes internal tax: 2 units at 100 with 16% give 32,
					// rounded to 4 decimals.
					cIvaArticuloRenglon = Math.Round(cCantidadDeVenta * (cPrecioDelArticulo - cImpuestoInterno) * (cIvaArticulo / 100), 4);
					// Without IMP_GRAVABLE, or with no IEPS, IEPS uses the same base; otherwise
					// IVA joins its base: 2 at 100 with 16% and 8% give (200 + 32) × 0.08 = 18.56.
					if (iGravaImpuesto == 0 || cIepsArticulo == 0) {
						cIepsArticuloRenglon = Math.Round(cCantidadDeVenta * (cPrecioDelArticulo - cImpuestoInterno) * (cIepsArticulo / 100), 4);
					} else {
						cIepsArticuloRenglon = Math.Round((cCantidadDeVenta * (cPrecioDelArticulo - cImpuestoInterno) + cIvaArticuloRenglon) * (cIepsArticulo / 100), 4);
					}

					// A seller missing from tblVendedores gets commission 0.
					rstTemporal = bd.datatableBD("SELECT COM_VEN FROM tblVendedores WHERE COD_VEN='" + sCodigoDeVendedor + "'");
					if (rstTemporal.Rows.Count > 0) {
						cFactorComision = Convert.ToDecimal(rstTemporal.Rows[0]["COM_VEN"].ToString());
					} else {
						cFactorComision = 0;
					}
				}

				// When both discounts are set, the combined percentage is derived from list price
				// and selling price: list 100, 2 units sold at 90 give 100 − 180 × 100 / 200 = 10;
				// when only one is set, that value is used directly. The undiscounted amount is
				// list price times quantity.
				if (cDescuentoCliente > 0 || cDescuentoAdicional > 0) {
					cImporteSinDescuento = cPrecioUnitarioArticulo * cCantidadDeVenta;
					cDescuentoGeneral = cPrecioUnitarioArticulo * cCantidadDeVenta;
					if (cDescuentoGeneral != 0) {
						cDescuentoGeneral = 100 - cPrecioDelArticulo * cCantidadDeVenta * 100 / cDescuentoGeneral;
					} else {
						cDescuentoGeneral = 0;
					}
					if (cDescuentoCliente == 0 || cDescuentoAdicional == 0) {
						cDescuentoGeneral = cDescuentoCliente + cDescuentoAdicional;
					}
				} else {
					// Without discounts the undiscounted amount is the selling price times
					// quantity.
					cImporteSinDescuento = cPrecioDelArticulo * cCantidadDeVenta;
					cDescuentoGeneral = 0;
				}

				// NUM_REN is 1-based; COS_VEN is the unit cost times the component quantity per
				// unit sold, and FEC_CAD gets the quoted expiry.
				bd.ejecuta("INSERT INTO tblRenVentas (REF_DOC,FOL_GRL,COD1_ART,COD_VEN,CAN_ART,COD_UND,CAN_DEV,PCIO_UNI,IMP1_ART,IMP2_ART,PCIO_VEN,COD_ALM,COS_VEN,POR_DES,DECTO_ADI,EQV_UND,COD_MON,IMP1_REG,IMP2_REG,TIP_CAM,COD1_IMP,COD2_IMP,COS_PEPS,IMPTO_IMP,POR_COM,IMP_SINDESC,DCTO_GRAL,NUM_LOT,FEC_CAD,CLAVE_OFR,NUM_REN) VALUES ('"
					+ sFolioOriginalNV + "','" + sFolioGeneral + "','" + sCodigoProducto + "','" + sCodigoDeVendedor +
					"'," + cCantidadDeVenta + ",'" + sCodigoDeUnidad + "',0," + cPrecioUnitarioArticulo + "," +
					cIvaArticulo + "," + cIepsArticulo + "," + cPrecioDelArticulo + ",'" + sAlmacenDelArticulo + "'," +
					(cCostoDelArticulo * cCantidadUnitariaDesglose) + "," + cDescuentoCliente + "," + cDescuentoAdicional + "," +
					cEquivalenciaDelArticulo + "," + iCodMonedaArt + "," + Math.Round(cIvaArticuloRenglon, 4) + "," +
					Math.Round(cIepsArticuloRenglon, 4) + "," + cTipoDeCambio + "," + iCodImpuesto1 + "," + iCodImpuesto2 + "," +
					cCosPEPS + "," + cImpuestoInterno + "," + cFactorComision + "," + cImporteSinDescuento + "," +
					cDescuentoGeneral + ",'" + sNumeroDeLote + "'," + GenerarFecha(dFechaCaducidad) + ",'" + sCodigoOferta +
					"'," + (iNumeroRenglon + 1) + ");");

				// Only rows flagged DESCRIP_MODIFICADA store their name, keyed by the same 1-based
				// row number.
				if (bDescripcionModificada) {
					bd.ejecuta("INSERT INTO tblNVDescripciones (FOLIO_NV,COD_ART,NUM_MOV,DESC_ART,FOL_DEV,NUMMOV_DEV) VALUES ('"
						+ sFolioOriginalNV + "','" + sCodigoProducto + "'," + (iNumeroRenglon + 1) + ",'" + sNombreDelArticulo + "','',0);");
				}

				// Customs data is stored only when a NUM_PEDIMENTO was read for the row.
				if (sPedimento.Length > 0) {
					bd.ejecuta("INSERT INTO tblPedimentosVtas (FOLIO, TIPO, FECHA, ADUANA, COD1_ART, CANT, PEDIMENTO, NUM_MOV) VALUES ('"
						+ sFolioOriginalNV + "','NVEN'," + sFechaPedimento + ",'" + sAduana + "','" + sCodigoProducto + "',"
						+ cCantidadDeVenta + ",'" + sPedimento + "'," + (iNumeroRenglon + 1) + ");");
				}

				iNumeroRenglon++;
			}

			// Replaces the provisional row count with the number of tblRenAlmacen rows written
			// under the note folio, which can exceed the sales rows when lots split a line.
			if (bHayAlmacenesP) {
				rstTemporal = bd.datatableBD("SELECT COUNT(REF_MOV) AS NUM_REN FROM tblRenAlmacen WHERE REF_MOV = '" + sFolioOriginalNV + "';");
				if (rstTemporal.Rows.Count > 0) {
					bd.ejecuta("UPDATE tblGralAlmacen SET NUM_REN=" + rstTemporal.Rows[0]["NUM_REN"].ToString() + " WHERE REF_MOV='" + sFolioOriginalNV + "';");
				}
			}

			// Totalizamos los descuentos de la venta
			decimal cDescuentoUnitario, cDescuentoRenglon, cDescuentoAdicionalUnitario, cDescuentoAdicionalRenglon;
			decimal cDescuentoTotal = 0;
			// Discount total is rebuilt from the stored lines: PCIO_UNI 100, rate 1, POR_DES 10,
			// DECTO_ADI 5 and 2 units give 20 plus 2 × 90 × 5% = 9, so 29; the additional discount
			// applies to the price already reduced by the first.
			rstTemporal = bd.datatableBD("SELECT CAN_ART,PCIO_UNI,TIP_CAM,POR_DES,DECTO_ADI FROM tblRenVentas WHERE tblRenVentas.REF_DOC='" + sFolioOriginalNV + "';");
			foreach (DataRow rstVenta in rstTemporal.Rows) {
				cDescuentoUnitario = Convert.ToDecimal(rstVenta["PCIO_UNI"].ToString()) * Convert.ToDecimal(rstVenta["TIP_CAM"].ToString()) * (Convert.ToDecimal(rstVenta["POR_DES"].ToString()) / 100);
				cDescuentoRenglon = Convert.ToDecimal(rstVenta["CAN_ART"].ToString()) * cDescuentoUnitario;
				cDescuentoAdicionalUnitario = (Convert.ToDecimal(rstVenta["PCIO_UNI"].ToString()) * Convert.ToDecimal(rstVenta["TIP_CAM"].ToString()) - cDescuentoUnitario) * (Convert.ToDecimal(rstVenta["DECTO_ADI"].ToString()) / 100);
				cDescuentoAdicionalRenglon = Convert.ToDecimal(rstVenta["CAN_ART"].ToString()) * cDescuentoAdicionalUnitario;
				cDescuentoTotal += cDescuentoRenglon + cDescuentoAdicionalRenglon;
			}
			// Header totals are patched once all lines exist.
			bd.ejecuta("UPDATE tblGralVentas SET DES_CLI=" + cDescuentoTotal + ",IMPTO_IMPTOT=" + cTotalImpuestoInterno + " WHERE REF_DOC='" + sFolioOriginalNV + "';");
			// Inventory header totals are located by the general SALM folio read before the header
			// was written.
			bd.ejecuta("UPDATE tblGralAlmacen SET SUM_CAN=" + cCantidadTotalMov + ",COS_TOT=" + cCostoTotalMov + " WHERE FOL_GRL='" + sFolioGeneralSALM + "';");
		}

	/// <summary>
	/// Regresa el folio general actual de las notas de venta
	/// </summary>
	public string FolioReferencia(string tipoBD, string conexionBD) {
		// Only reads; the NVEN counter is not advanced, so repeated calls return the same value
		// until a note is created.
		bd = new clsBaseDatos(tipoBD, conexionBD);
		string mensaje = "";
		return RegresaFolioGrl(false, "NVEN", ref mensaje);
	}

	/// <summary>
	/// Takes cCantidadSalida base units from EALM layers of the article in the warehouse that still
	/// have stock, earliest expiry first, then oldest movement; each piece is logged in
	/// tblAdicionalCapas, added to cCosPEPS and returned in sArregloCapas as quantity, lot, expiry
	/// and row index.
	/// </summary>
	private void SalidaPromedioLote(string CodigoAlmacen, string FolioDeSalida, string sCod1Art, decimal cCantidadSalida, ref decimal cCosPEPS, ref string[,] sArregloCapas, ref long iTotalCapasLote, int iNumeroDePartida) {
		long lNumMovimiento = 0;
		int iCapas = 0;
		decimal cExistencia = 0;
		string sReferenciaEntrada = "";
		string sNumeroLote = "";
		string sFechaCaducidad = "";
		decimal cEquivalencia = 0;
		decimal cCantidadPendiente = 0;
		decimal cCantidadCapa = 0;
		decimal cCostoUnitario = 0;
		decimal cCostoReferencia = 0;
		string sFechaSalida = "";
		DataTable rstCapas = new DataTable();
		DataTable rstTemporal = new DataTable();
		DataTable rstCapasAgotadas = new DataTable();
		rstCapasAgotadas.Columns.Add("NUM_ES", typeof(long));

		rstCapas = bd.datatableBD("SELECT NUM_MOV,EXI_ART,COS_UNI,REF_MOV,EQV_UND,NUM_LOT,FEC_CAD FROM tblCostos WHERE (COD1_ART='" + sCod1Art + "' AND TIP_MOV='EALM' AND COD_ALM='" + CodigoAlmacen + "' AND EXI_ART>0) ORDER BY FEC_CAD,FEC_MOV,NUM_MOV;");
		// One slot per available layer; only the first iCapas slots get filled.
		sArregloCapas = new string[rstCapas.Rows.Count, 4];
		foreach (DataRow rstCapa in rstCapas.Rows) {
			lNumMovimiento = Convert.ToInt64(rstCapa["NUM_MOV"].ToString());
			cExistencia = Convert.ToDecimal(rstCapa["EXI_ART"].ToString());
			sReferenciaEntrada = rstCapa["REF_MOV"].ToString();
			cEquivalencia = Convert.ToDecimal(rstCapa["EQV_UND"].ToString());
			cCostoUnitario = Convert.ToDecimal(rstCapa["COS_UNI"].ToString());
			cCostoReferencia = Convert.ToDecimal(rstCapa["COS_UNI"].ToString());
			sNumeroLote = rstCapa["NUM_LOT"].ToString();
			// A layer with no expiry reports today.
			sFechaCaducidad = rstCapa["FEC_CAD"] == DBNull.Value ? DateTime.Now.ToString("yyyyMMdd") : rstCapa["FEC_CAD"].ToString();
			if (cCantidadSalida > 0) {
				iCapas++;
				cCantidadPendiente = cCantidadSalida;
				// With 5 needed from layers of 3 and 4, the first gives 3 leaving 2, the second
				// gives 2, and later layers take nothing.
				if (cCantidadPendiente >= cExistencia) {
					cCantidadCapa = cExistencia;
					cCantidadSalida -= cExistencia;
				} else {
					cCantidadCapa = cCantidadPendiente;
					cCantidadSalida = 0;
				}
				// Cost per base unit is the layer cost divided by its equivalence.
				cCosPEPS += cCantidadCapa * (cCostoUnitario / cEquivalencia);
				sArregloCapas[iCapas - 1, 0] = cCantidadCapa.ToString();
				sArregloCapas[iCapas - 1, 1] = sNumeroLote;
				sArregloCapas[iCapas - 1, 2] = sFechaCaducidad;
				sArregloCapas[iCapas - 1, 3] = iNumeroDePartida.ToString();
				iTotalCapasLote = iCapas;

				sFechaSalida = DateTime.Now.ToString("yyyyMMdd");
				// Exit date is the inventory header's date when one exists, else today.
				rstTemporal = bd.datatableBD("SELECT FEC_MOV FROM tblGralAlmacen WHERE(REF_MOV = '" + FolioDeSalida + "');");
				if (rstTemporal.Rows.Count > 0) {
					sFechaSalida = rstTemporal.Rows[0]["FEC_MOV"].ToString();
				}
				bd.ejecuta("UPDATE tblCostos SET SAL_ART=SAL_ART + " + cCantidadCapa + ",EXI_ART=EXI_ART - " + cCantidadCapa + " WHERE NUM_MOV=" + lNumMovimiento + ";");
				bd.ejecuta("INSERT INTO tblAdicionalCapas (NUM_ENT,REF_ENT,CAN_SAL,REF_SAL,COD1_ART,FEC_SAL,COS_REF) VALUES (" + lNumMovimiento + ",'" + sReferenciaEntrada + "'," + cCantidadCapa + ",'" + FolioDeSalida + "','" + sCod1Art + "'," + GenerarFecha(sFechaSalida) + "," + cCostoReferencia + ");");
				rstTemporal = bd.datatableBD("SELECT EXI_ART FROM tblCostos WHERE (NUM_MOV=" + lNumMovimiento + ");");
				// Exhausted layers are only collected here and deleted after the loop, once all
				// updates are done.
				if (rstTemporal.Rows.Count > 0 && Convert.ToDecimal(rstTemporal.Rows[0]["EXI_ART"].ToString()) <= 0) {
					rstCapasAgotadas.Rows.Add(new object[] { lNumMovimiento });
				}
			}
		}
		foreach (DataRow rstAgotada in rstCapasAgotadas.Rows) {
			bd.ejecuta("DELETE FROM tblCostos WHERE (NUM_MOV=" + rstAgotada["NUM_ES"].ToString() + ");");
		}
	}

	/// <summary>
	/// Walks rstCapasDeCostos, matching rows of the article by lot or else by customs number, and
	/// logs exits until cCantidadSalida is covered; the layer that overshoots gives only the
	/// missing part and is inserted again in tblCostos with EXI_ART set to the overshoot and
	/// SAL_ART to CAN_ART minus it.
	/// </summary>
	private void AplicarSalidasLotesDevueltos(DataTable rstCapasDeCostos, string sReferenciaSalida, string dFechaDeSalida, string CodigoAlmacen, string sCod1Art, string sNumeroDeLote, string sCadenaDeConexionPS, decimal cCantidadSalida, string sPedimentoCapa = "") {
		string sReferenciaEntrada = "";
		decimal cCantidadCapa = 0;
		decimal cCostoUnitario = 0;
		decimal cCantidadAcumulada = 0;
		DataTable rstCosto = new DataTable();
		rstCapasDeCostos.DefaultView.Sort = "COD1_ART, NUM_MOV";
		foreach (DataRow rstCapa in rstCapasDeCostos.Rows) {
			// Stops as soon as the accumulated quantity reaches the target.
			if (!(cCantidadAcumulada < cCantidadSalida)) {
				break;
			}
			if (rstCapa["COD1_ART"].ToString() == sCod1Art && rstCapa["NUM_LOT"].ToString() == sNumeroDeLote && sNumeroDeLote.Length > 0) {
				sReferenciaEntrada = rstCapa["REF_MOV"].ToString();
				cCantidadAcumulada += Convert.ToDecimal(rstCapa["EXI_ART"].ToString());
				cCostoUnitario = Convert.ToDecimal(rstCapa["COS_UNI"].ToString());
				// Target 5 with matching layers of 3 and 4: the first is taken whole; the second
				// raises the total to 7, so only 5 − (7 − 4) = 2 is logged and the copy keeps 2
				// pending.
				if (cCantidadAcumulada > cCantidadSalida) {
					cCantidadCapa = cCantidadSalida - (cCantidadAcumulada - Convert.ToDecimal(rstCapa["EXI_ART"].ToString()));
					bd.ejecuta("INSERT INTO tblAdicionalCapas (NUM_ENT,REF_ENT,CAN_SAL,REF_SAL,COD1_ART,FEC_SAL,COS_REF) VALUES (" + rstCapa["NUM_MOV"].ToString() + ",'" + sReferenciaEntrada + "'," + cCantidadCapa + ",'" + sReferenciaSalida + "','" + sCod1Art + "'," + GenerarFecha(dFechaDeSalida) + "," + cCostoUnitario + ");");
					rstCosto = bd.datatableBD("SELECT * FROM tblCostos WHERE NUM_MOV=" + rstCapa["NUM_MOV"].ToString() + " AND REF_MOV='" + rstCapa["REF_MOV"].ToString() + "' AND COD1_ART='" + rstCapa["COD1_ART"].ToString() + "'");
					if (rstCosto.Rows.Count > 0) {
						bd.ejecuta("INSERT INTO tblCostos (REF_MOV,FEC_MOV,COD1_ART,CAN_ART,COS_UNI,SAL_ART,EXI_ART,COD_MON,TIP_CAM,TIP_MOV,COD_ALM,COD_UND,EQV_UND,NUM_LOT,FEC_CAD,NUM_MOV,NUM_PEDIM, FEC_PEDIM) VALUES ('"
							+ rstCosto.Rows[0]["REF_MOV"].ToString() + "'," + GenerarFecha(rstCosto.Rows[0]["FEC_MOV"].ToString()) + ",'"
							+ rstCosto.Rows[0]["COD1_ART"].ToString() + "'," + rstCosto.Rows[0]["CAN_ART"].ToString() + "," + cCostoUnitario + ","
							+ (Convert.ToDecimal(rstCosto.Rows[0]["CAN_ART"].ToString()) - (cCantidadAcumulada - cCantidadSalida)) + ","
							+ (cCantidadAcumulada - cCantidadSalida) + "," + rstCosto.Rows[0]["COD_MON"].ToString() + ","
							+ rstCosto.Rows[0]["TIP_CAM"].ToString() + ",'" + rstCosto.Rows[0]["TIP_MOV"].ToString() + "','"
							+ rstCosto.Rows[0]["COD_ALM"].ToString() + "','" + rstCosto.Rows[0]["COD_UND"].ToString() + "',"
							+ rstCosto.Rows[0]["EQV_UND"].ToString() + ",'" + rstCosto.Rows[0]["NUM_LOT"].ToString() + "',"
							+ GenerarFecha(rstCosto.Rows[0]["FEC_CAD"].ToString()) + "," + rstCosto.Rows[0]["NUM_MOV"].ToString() + ",'"
							+ rstCosto.Rows[0]["NUM_PEDIM"].ToString() + "'," + GenerarFecha(rstCosto.Rows[0]["FEC_PEDIM"].ToString()) + ");");
					}
				} else {
					// A layer that fits inside the target is logged with its whole EXI_ART.
					cCantidadCapa = Convert.ToDecimal(rstCapa["EXI_ART"].ToString());
					bd.ejecuta("INSERT INTO tblAdicionalCapas (NUM_ENT,REF_ENT,CAN_SAL,REF_SAL,COD1_ART,FEC_SAL,COS_REF) VALUES (" + rstCapa["NUM_MOV"].ToString() + ",'" + sReferenciaEntrada + "'," + cCantidadCapa + ",'" + sReferenciaSalida + "','" + sCod1Art + "'," + GenerarFecha(dFechaDeSalida) + "," + cCostoUnitario + ");");
				}
			} else if (rstCapa["COD1_ART"].ToString() == sCod1Art && rstCapa["NUM_PEDIM"].ToString() == sPedimentoCapa && sPedimentoCapa.Length > 0) {
				sReferenciaEntrada = rstCapa["REF_MOV"].ToString();
				cCantidadAcumulada += Convert.ToDecimal(rstCapa["EXI_ART"].ToString());
				cCostoUnitario = Convert.ToDecimal(rstCapa["COS_UNI"].ToString());
				if (cCantidadAcumulada > cCantidadSalida) {
					cCantidadCapa = cCantidadSalida - (cCantidadAcumulada - Convert.ToDecimal(rstCapa["EXI_ART"].ToString()));
					bd.ejecuta("INSERT INTO tblAdicionalCapas (NUM_ENT,REF_ENT,CAN_SAL,REF_SAL,COD1_ART,FEC_SAL,COS_REF) VALUES (" + rstCapa["NUM_MOV"].ToString() + ",'" + sReferenciaEntrada + "'," + cCantidadCapa + ",'" + sReferenciaSalida + "','" + sCod1Art + "'," + GenerarFecha(dFechaDeSalida) + "," + cCostoUnitario + ");");
					rstCosto = bd.datatableBD("SELECT * FROM tblCostos WHERE NUM_MOV=" + rstCapa["NUM_MOV"].ToString() + " AND REF_MOV='" + rstCapa["REF_MOV"].ToString() + "' AND COD1_ART='" + rstCapa["COD1_ART"].ToString() + "'");
					if (rstCosto.Rows.Count > 0) {
						bd.ejecuta("INSERT INTO tblCostos (REF_MOV,FEC_MOV,COD1_ART,CAN_ART,COS_UNI,SAL_ART,EXI_ART,COD_MON,TIP_CAM,TIP_MOV,COD_ALM,COD_UND,EQV_UND,NUM_LOT,FEC_CAD,NUM_MOV,NUM_PEDIM,FEC_PEDIM) VALUES ('"
							+ rstCosto.Rows[0]["REF_MOV"].ToString() + "'," + GenerarFecha(rstCosto.Rows[0]["FEC_MOV"].ToString()) + ",'"
							+ rstCosto.Rows[0]["COD1_ART"].ToString() + "'," + rstCosto.Rows[0]["CAN_ART"].ToString() + "," + cCostoUnitario + ","
							+ (Convert.ToDecimal(rstCosto.Rows[0]["CAN_ART"].ToString()) - (cCantidadAcumulada - cCantidadSalida)) + ","
							+ (cCantidadAcumulada - cCantidadSalida) + "," + rstCosto.Rows[0]["COD_MON"].ToString() + ","
							+ rstCosto.Rows[0]["TIP_CAM"].ToString() + ",'" + rstCosto.Rows[0]["TIP_MOV"].ToString() + "','"
							+ rstCosto.Rows[0]["COD_ALM"].ToString() + "','" + rstCosto.Rows[0]["COD_UND"].ToString() + "',"
							+ rstCosto.Rows[0]["EQV_UND"].ToString() + ",'" + rstCosto.Rows[0]["NUM_LOT"].ToString() + "',"
							+ GenerarFecha(rstCosto.Rows[0]["FEC_CAD"].ToString()) + "," + rstCosto.Rows[0]["NUM_MOV"].ToString() + ",'"
							+ rstCosto.Rows[0]["NUM_PEDIM"].ToString() + "'," + GenerarFecha(rstCosto.Rows[0]["FEC_PEDIM"].ToString()) + ");");
					}
				} else {
					cCantidadCapa = Convert.ToDecimal(rstCapa["EXI_ART"].ToString());
					bd.ejecuta("INSERT INTO tblAdicionalCapas (NUM_ENT,REF_ENT,CAN_SAL,REF_SAL,COD1_ART,FEC_SAL,COS_REF) VALUES (" + rstCapa["NUM_MOV"].ToString() + ",'" + sReferenciaEntrada + "'," + cCantidadCapa + ",'" + sReferenciaSalida + "','" + sCod1Art + "'," + GenerarFecha(dFechaDeSalida) + "," + cCostoUnitario + ");");
				}
			}
		}
	}

	/// <summary>
	/// Adds the signed base quantity to the article total and to its warehouse row; exits pass a
	/// negative value. An UPDATE does not create a missing warehouse row.
	/// </summary>
	private void ActualizarExistencia(decimal cCantidadAgregadaEnUnidadBase, string sCod1Art, string sCodAlmPrincipal) {
		bd.ejecuta("UPDATE tblCatArticulos SET EXI_ACT=EXI_ACT + " + cCantidadAgregadaEnUnidadBase + " WHERE COD1_ART='" + sCod1Art + "';");
		bd.ejecuta("UPDATE tblExiPorAlmacen SET EXI_ALM=EXI_ALM + " + cCantidadAgregadaEnUnidadBase + " WHERE COD1_ART='" + sCod1Art + "' AND COD_ALM='" + sCodAlmPrincipal + "';");
	}

	/// <summary>
	/// Expands a promotion package and moves each component out: stock, movement row, SALM cost
	/// layer and pairing through SalidaPromedioNET. cCosPro sums cost only for components with a
	/// warehouse, cCosVen for all of them.
	/// </summary>
	private void MovPaquetesPromocion(string sFolConVta, string sGrlAlmVta, string sUsuReg, string sAlmacen, byte ManejaBD, string sCodigoPaq, decimal cCantidadPaq, ref decimal cCosPro, ref decimal cCosVen, ref string sFecHoy) {
		int iCodMoneda = 0;
		long lNumMovimiento = 0;
		string sCodAlm = "";
		string sFolio = "";
		decimal cCantidad = 0;
		decimal cCostoPromedio = 0;
		decimal cCosPEPS = 0;
		decimal cEquivalencia = 0;
		string sFechaHoy = "";
		string sCodUnidad = "";
		string sFolioGeneral = "";
		decimal cTipoDeCambio = 0;
		DataTable rstRenglones = new DataTable();
		DataTable rstTemporal = new DataTable();
		string sCodArticulo = "";

		sFechaHoy = DateTime.Now.ToString("yyyyMMdd");
		sFolio = sFolConVta;
		sFolioGeneral = sGrlAlmVta;
		// Movement rows carry NUM_MOV of the header found by the general SALM folio, or 0.
		rstTemporal = bd.datatableBD("SELECT NUM_MOV FROM tblGralAlmacen WHERE FOL_GRL='" + sFolioGeneral + "';");
		if (rstTemporal.Rows.Count > 0) {
			lNumMovimiento = Convert.ToInt64(rstTemporal.Rows[0]["NUM_MOV"].ToString());
		}
		cCosPro = 0;
		cCosVen = 0;
		DesglosarPaquetePromo(sCodigoPaq, cCantidadPaq, ref rstRenglones, sAlmacen);
		foreach (DataRow rstRenglon in rstRenglones.Rows) {
			sCodArticulo = rstRenglon["COD1_ART"].ToString();
			cCantidad = Convert.ToDecimal(rstRenglon["CAN_ART"].ToString());
			sCodUnidad = rstRenglon["COD_UND"].ToString();
			cCostoPromedio = Convert.ToDecimal(rstRenglon["COS_PRO"].ToString());
			sCodAlm = rstRenglon["COD_ALM"].ToString();
			iCodMoneda = Convert.ToInt32(rstRenglon["MON_ART"].ToString());
			// Rate stays 1 unless the component's currency is not 1 and tblMonedas has a row for
			// it.
			cTipoDeCambio = 1;
			// sFecHoy is the caller's quoted sale date; the local sFechaHoy is unquoted and
			// wrapped for the cost layer.
			ActualizarFechaDeUltimaVenta(sCodArticulo, sFecHoy);
			// A missing unit row gives equivalence 1.
			rstTemporal = bd.datatableBD("SELECT EQV_UND,COS_PRO FROM tblUndCosPreArt WHERE (COD1_ART='" + sCodArticulo + "' AND COD_UND='" + sCodUnidad + "');");
			if (rstTemporal.Rows.Count > 0) {
				cEquivalencia = Convert.ToDecimal(rstTemporal.Rows[0]["EQV_UND"].ToString());
			} else {
				cEquivalencia = 1;
			}
			if (iCodMoneda != 1) {
				rstTemporal = bd.datatableBD("SELECT TIP_CAM FROM tblMonedas WHERE COD_MON=" + iCodMoneda + ";");
				if (rstTemporal.Rows.Count > 0) {
					cTipoDeCambio = Convert.ToDecimal(rstTemporal.Rows[0]["TIP_CAM"].ToString());
				}
			}
			// Components with no tblExiPorAlmacen row for the base warehouse come with an empty
			// warehouse and move no stock.
			if (sCodAlm.Length > 0) {
				bd.ejecuta("UPDATE tblCatArticulos SET EXI_ACT=EXI_ACT-" + (cCantidad * cEquivalencia) + " WHERE COD1_ART='" + sCodArticulo + "';");
				bd.ejecuta("UPDATE tblExiPorAlmacen SET EXI_ALM=EXI_ALM-" + (cCantidad * cEquivalencia) + " WHERE COD1_ART='" + sCodArticulo + "' AND COD_ALM='" + sCodAlm + "';");
				GrabarRenglonAlmacen(lNumMovimiento, sFolio, sCodAlm, "", sCodArticulo, cCantidad, sCodUnidad, cCostoPromedio * cTipoDeCambio, sUsuReg, sFolioGeneral, cEquivalencia, "", cTipoDeCambio, "", GenerarFecha("18000101"));
				GrabarCapaDeCostos(sFolio, GenerarFecha(sFechaHoy), "SALM", sCodArticulo, cCantidad * cEquivalencia, sCodUnidad, cEquivalencia, cCostoPromedio, iCodMoneda, cTipoDeCambio, sCodAlm, 0, cCantidad * cEquivalencia, "", GenerarFecha("18000101"), "", "");
				// Component cost is its COS_PRO times its quantity.
				cCosPro = cCosPro + Convert.ToDecimal(rstRenglon["COS_PRO"].ToString()) * cCantidad;
				SalidaPromedioNET(rstRenglon["COD_ALM"].ToString(), sFolio, ref cCosPEPS, sCodArticulo);
			}
			cCosVen = cCosVen + Convert.ToDecimal(rstRenglon["COS_PRO"].ToString()) * cCantidad;
		}
	}

	/// <summary>
	/// Pairs the SALM layers written for this folio and article with EALM entry layers of the
	/// warehouse, oldest first, reducing both by the matched quantity and logging each match in
	/// tblAdicionalCapas; cCosPEPS gains quantity times entry cost per base unit, and layers that
	/// reach zero are deleted at the end.
	/// </summary>
	private void SalidaPromedioNET(string CodigoAlmacen, string FolioDeSalida, ref decimal cCosPEPS, string sCod1Art) {
		long lNumMovimiento = 0;
		decimal cExistencia = 0;
		string sReferenciaEntrada = "";
		decimal cEquivalencia = 0;
		decimal cExistenciaSalida = 0;
		decimal cCantidadCapa = 0;
		decimal cCostoUnitario = 0;
		decimal cCostoReferencia = 0;
		string sFechaSalida = "";
		DataTable rstCapas = new DataTable();
		DataTable rstSalidas = new DataTable();
		DataTable rstTemporal = new DataTable();
		DataTable rstCapasAgotadas = new DataTable();
		rstCapasAgotadas.Columns.Add("NUM_ES", typeof(long));

		rstCapas = bd.datatableBD("SELECT NUM_MOV,EXI_ART,COS_UNI,REF_MOV,EQV_UND FROM tblCostos WHERE (COD1_ART='" + sCod1Art + "' AND TIP_MOV='EALM' AND COD_ALM='" + CodigoAlmacen + "' AND EXI_ART>0) ORDER BY FEC_MOV,NUM_MOV;");
		foreach (DataRow rstCapa in rstCapas.Rows) {
			lNumMovimiento = Convert.ToInt64(rstCapa["NUM_MOV"].ToString());
			cExistencia = Convert.ToDecimal(rstCapa["EXI_ART"].ToString());
			sReferenciaEntrada = rstCapa["REF_MOV"].ToString();
			cEquivalencia = Convert.ToDecimal(rstCapa["EQV_UND"].ToString());
			cCostoUnitario = Convert.ToDecimal(rstCapa["COS_UNI"].ToString());
			cCostoReferencia = Convert.ToDecimal(rstCapa["COS_UNI"].ToString());

			// Exit layers are read again for every entry layer, so quantities changed by the
			// previous match are seen.
			rstSalidas = bd.datatableBD("SELECT NUM_MOV,EXI_ART,COS_UNI,EQV_UND FROM tblCostos WHERE (REF_MOV='" + FolioDeSalida + "' AND COD1_ART='" + sCod1Art + "');");
			foreach (DataRow rstSalida in rstSalidas.Rows) {
				if (Convert.ToDecimal(rstSalida["EXI_ART"].ToString()) > 0) {
					cExistenciaSalida = Convert.ToDecimal(rstSalida["EXI_ART"].ToString());
					// Exit layer 5, entry layers 3 and 4: the first entry gives 3, leaving exit 2
					// and entry 0; the second gives 2, leaving entry 2 and exit 0, and both empty
					// layers are deleted.
					if (cExistenciaSalida >= cExistencia) {
						cCantidadCapa = cExistencia;
						cExistencia = 0;
					} else {
						cCantidadCapa = cExistenciaSalida;
						cExistencia = 0;
					}
					cCosPEPS = cCosPEPS + cCantidadCapa * (cCostoUnitario / cEquivalencia);

					sFechaSalida = DateTime.Now.ToString("yyyyMMdd");
					rstTemporal = bd.datatableBD("SELECT FEC_MOV FROM tblGralAlmacen WHERE(REF_MOV = '" + FolioDeSalida + "');");
					if (rstTemporal.Rows.Count > 0) {
						sFechaSalida = rstTemporal.Rows[0]["FEC_MOV"].ToString();
					}
					bd.ejecuta("UPDATE tblCostos SET SAL_ART=SAL_ART + " + cCantidadCapa + ",EXI_ART=EXI_ART - " + cCantidadCapa + " WHERE NUM_MOV=" + lNumMovimiento + ";");
					bd.ejecuta("INSERT INTO tblAdicionalCapas (NUM_ENT,REF_ENT,CAN_SAL,REF_SAL,COD1_ART,FEC_SAL,COS_REF) VALUES (" + lNumMovimiento + ",'" + sReferenciaEntrada + "'," + cCantidadCapa + ",'" + FolioDeSalida + "','" + sCod1Art + "'," + GenerarFecha(sFechaSalida) + "," + cCostoReferencia + ");");
					rstTemporal = bd.datatableBD("SELECT EXI_ART FROM tblCostos WHERE (NUM_MOV=" + lNumMovimiento + ");");
					if (rstTemporal.Rows.Count > 0 && Convert.ToDecimal(rstTemporal.Rows[0]["EXI_ART"].ToString()) <= 0) {
						rstCapasAgotadas.Rows.Add(new object[] { lNumMovimiento });
					}

					// Ahora se descuenta de la capa de salida
					lNumMovimiento = Convert.ToInt64(rstSalida["NUM_MOV"].ToString());
					bd.ejecuta("UPDATE tblCostos SET SAL_ART=SAL_ART + " + cCantidadCapa + ",EXI_ART=EXI_ART - " + cCantidadCapa + " WHERE NUM_MOV=" + lNumMovimiento + ";");
					rstTemporal = bd.datatableBD("SELECT EXI_ART FROM tblCostos WHERE (NUM_MOV=" + lNumMovimiento + ");");
					if (rstTemporal.Rows.Count > 0 && Convert.ToDecimal(rstTemporal.Rows[0]["EXI_ART"].ToString()) <= 0) {
						rstCapasAgotadas.Rows.Add(new object[] { lNumMovimiento });
					}
				}
			}
		}
		foreach (DataRow rstAgotada in rstCapasAgotadas.Rows) {
			bd.ejecuta("DELETE FROM tblCostos WHERE (NUM_MOV=" + rstAgotada["NUM_ES"].ToString() + ");");
		}
	}

	/// <summary>
	/// Inserts one tblCostos layer; dates must be quoted SQL literals and FEC_PEDIM falls back to
	/// the movement date. SAL_ART and EXI_ART come from the caller: a sale exit passes 0 and the
	/// full base quantity so SalidaPromedioNET can pair it.
	/// </summary>
	private void GrabarCapaDeCostos(string sReferenciaMov, string sFechaMov, string sTipoDeMovimiento, string sCod1Articulo, decimal cCantidadArt, string sCodigoUnidad, decimal cEquivalenciaArt, decimal cCostoUnitario, int iCodMonedaMov, decimal cTipoDeCambioArticulo, string sCodAlmPrincipal, decimal cSalidaArticulo, decimal cExistenciaCapa, string sNumeroDeLote = "", string dFechaCaducidad = "18000101", string sNumeroDePedimento = "", string FechaPedim = "") {
		string sFechaPedimento = "";
		if (FechaPedim.Length == 0) {
			sFechaPedimento = sFechaMov;
		} else {
			sFechaPedimento = FechaPedim;
		}
		if (sNumeroDeLote.Length > 0) {
			bd.ejecuta("INSERT INTO tblCostos (REF_MOV,FEC_MOV,COD1_ART,CAN_ART,COD_UND,EQV_UND,COS_UNI,COD_MON,TIP_CAM,COD_ALM,SAL_ART,EXI_ART,TIP_MOV,NUM_LOT,FEC_CAD,NUM_PEDIM, FEC_PEDIM) VALUES ('"
				+ sReferenciaMov + "'," + sFechaMov + ",'" + sCod1Articulo + "'," + cCantidadArt + ",'" + sCodigoUnidad + "',"
				+ cEquivalenciaArt + "," + cCostoUnitario + "," + iCodMonedaMov + "," + cTipoDeCambioArticulo + ",'"
				+ sCodAlmPrincipal + "'," + cSalidaArticulo + "," + cExistenciaCapa + ",'" + sTipoDeMovimiento + "','"
				+ sNumeroDeLote + "'," + dFechaCaducidad + ",'" + sNumeroDePedimento + "'," + sFechaPedimento + ");");
			return;
		}
		bd.ejecuta("INSERT INTO tblCostos (REF_MOV,FEC_MOV,COD1_ART,CAN_ART,COD_UND,EQV_UND,COS_UNI,COD_MON,TIP_CAM,COD_ALM,SAL_ART,EXI_ART,TIP_MOV,NUM_LOT,FEC_CAD,NUM_PEDIM, FEC_PEDIM) VALUES ('"
			+ sReferenciaMov + "'," + sFechaMov + ",'" + sCod1Articulo + "'," + cCantidadArt + ",'" + sCodigoUnidad + "',"
			+ cEquivalenciaArt + "," + cCostoUnitario + "," + iCodMonedaMov + "," + cTipoDeCambioArticulo + ",'"
			+ sCodAlmPrincipal + "'," + cSalidaArticulo + "," + cExistenciaCapa + ",'" + sTipoDeMovimiento + "','',"
			+ dFechaCaducidad + ",'" + sNumeroDePedimento + "'," + sFechaPedimento + ");");
	}

	/// <summary>
	/// Inserts one tblRenAlmacen row; dFechaCaducidad is concatenated raw, so callers pass a
	/// GenerarFecha result, and NUM_LOT gets the lot only when one is given.
	/// </summary>
	private void GrabarRenglonAlmacen(long lNumMovimientoAlm, string sReferenciaMov, string sCodAlmPrincipal, string sCodAlmReferencia, string sCod1Articulo, decimal cCantidadArt, string sCodigoUnidad, decimal cCostoUnitario, string sCodigoUsuario, string sFolioGeneralMov, decimal cEquivalenciaArt, string sSucursalReferencia, decimal cTipoDeCambioArticulo, string sNumeroDeLote = "", string dFechaCaducidad = "") {
		if (sNumeroDeLote.Length > 0) {
			bd.ejecuta("INSERT INTO tblRenAlmacen (NUM_MOV,REF_MOV,COD_ALM,ALM_REF,COD1_ART,CAN_REN,COD_UND,COS_UNI,COD_USU,FOL_GRL,EQV_UND,SUC_REF,TC_ART,NUM_LOT,FEC_CAD) VALUES ("
				+ lNumMovimientoAlm + ",'" + sReferenciaMov + "','" + sCodAlmPrincipal + "','" + sCodAlmReferencia + "','"
				+ sCod1Articulo + "'," + cCantidadArt + ",'" + sCodigoUnidad + "'," + cCostoUnitario + ",'" + sCodigoUsuario
				+ "','" + sFolioGeneralMov + "'," + cEquivalenciaArt + ",'" + sSucursalReferencia + "'," + cTipoDeCambioArticulo
				+ ",'" + sNumeroDeLote + "'," + dFechaCaducidad + ");");
			return;
		}
		bd.ejecuta("INSERT INTO tblRenAlmacen (NUM_MOV,REF_MOV,COD_ALM,ALM_REF,COD1_ART,CAN_REN,COD_UND,COS_UNI,COD_USU,FOL_GRL,EQV_UND,SUC_REF,TC_ART,NUM_LOT,FEC_CAD) VALUES ("
			+ lNumMovimientoAlm + ",'" + sReferenciaMov + "','" + sCodAlmPrincipal + "','" + sCodAlmReferencia + "','"
			+ sCod1Articulo + "'," + cCantidadArt + ",'" + sCodigoUnidad + "'," + cCostoUnitario + ",'" + sCodigoUsuario
			+ "','" + sFolioGeneralMov + "'," + cEquivalenciaArt + ",'" + sSucursalReferencia + "'," + cTipoDeCambioArticulo
			+ ",''," + dFechaCaducidad + ");");
	}

	/// <summary>
	/// rstRenPaquetes accumulates leaf components in base units, merged by code; rstApuntador lists
	/// subpackages with their parent PRI_PAQ, the parent multiplier CAN_PRI, their code SUB_PAQ and
	/// total quantity CAN_SUB.
	/// </summary>
	private void DesglosarPaquetePromo(string codPaq, decimal canPaq, ref DataTable rstNuevosRenglones, string sCodAlmBase) {
		DataTable rstApuntador = new DataTable();
		DataTable rstRenPaquetes = new DataTable();
		rstRenPaquetes.Columns.Add("COD1_PAQ", typeof(string));
		rstRenPaquetes.Columns.Add("COD1_ART", typeof(string));
		rstRenPaquetes.Columns.Add("CAN_ART", typeof(decimal));
		rstRenPaquetes.Columns.Add("COD_UND", typeof(string));
		rstRenPaquetes.Columns.Add("EQV_UND", typeof(decimal));
		rstRenPaquetes.Columns.Add("COD_ALM", typeof(string));
		rstRenPaquetes.Columns.Add("COS_PRO", typeof(decimal));
		rstRenPaquetes.Columns.Add("MON_ART", typeof(int));
		rstApuntador.Columns.Add("PRI_PAQ", typeof(string));
		rstApuntador.Columns.Add("CAN_PRI", typeof(decimal));
		rstApuntador.Columns.Add("SUB_PAQ", typeof(string));
		rstApuntador.Columns.Add("CAN_SUB", typeof(decimal));
		if (DesglosePromocion(codPaq, canPaq, codPaq, ref rstApuntador, ref rstRenPaquetes, sCodAlmBase)) {
			// Los subpaquetes que se encuentren se agregan al apuntador y se desglosan en esta misma vuelta
			for (int iApunta = 0; iApunta < rstApuntador.Rows.Count; iApunta++) {
				// The for loop reads Rows.Count again on each pass, so subpackages added while
				// expanding are expanded too, each with its CAN_SUB as multiplier and PRI_PAQ as
				// the package label.
				DataRow rstApunta = rstApuntador.Rows[iApunta];
				codPaq = rstApunta["PRI_PAQ"].ToString();
				DesglosePromocion(codPaq, Convert.ToDecimal(rstApunta["CAN_SUB"].ToString()), rstApunta["SUB_PAQ"].ToString(), ref rstApuntador, ref rstRenPaquetes, sCodAlmBase);
			}
		}
		// The caller receives a copy of the merged table.
		rstNuevosRenglones = rstRenPaquetes.Copy();
	}

	/// <summary>
	/// Expands one level of package Codigo with multiplier CantPri, labeling new rows with codPaq;
	/// returns whether any component is itself a package.
	/// </summary>
	private bool DesglosePromocion(string codPaq, decimal CantPri, string Codigo, ref DataTable rstApuntador, ref DataTable rstRenPaquetes, string sCodAlmBase) {
		DataTable rstUnidad = new DataTable();
		DataTable rstComponentes = new DataTable();
		bool bHaySubpaquetes = false;
		bool bUsaCostoRep = false;
		string sCodigoUnidadBase = "";
		decimal cCostoUnitario = 0;
		decimal cCantidad = 0;
		int iRenglonApuntador, iRenglonPaquete, iCodMoneda;
		string sCodMoneda, sCodAlm;

		rstComponentes = bd.datatableBD("SELECT PV_COSTOREP FROM tblParametrosGenerales;");
		if (rstComponentes.Rows.Count > 0) {
			// Here any PV_COSTOREP other than '0' selects COS_REP.
			bUsaCostoRep = rstComponentes.Rows[0]["PV_COSTOREP"].ToString() != "0";
		}
		// Each component is joined with its catalog row, for ART_PAQ, and with the unit row of the
		// unit it is listed in.
		rstComponentes = bd.datatableBD("SELECT COD1_PAQ,tblRenPaquetes.COD1_ART,CAN_ART,tblRenPaquetes.COD_UND,ART_PAQ,EQV_UND,COS_PRO,COS_REP FROM (tblRenPaquetes INNER JOIN tblCatArticulos ON tblRenPaquetes.COD1_ART = tblCatArticulos.COD1_ART) INNER JOIN tblUndCosPreArt ON (tblRenPaquetes.COD_UND= tblUndCosPreArt.COD_UND AND tblRenPaquetes.COD1_ART=tblUndCosPreArt.COD1_ART) WHERE tblRenPaquetes.COD1_PAQ='" + Codigo + "';");
		bHaySubpaquetes = false;
		foreach (DataRow rstComponente in rstComponentes.Rows) {
			if (rstComponente["ART_PAQ"].ToString() != "0") {
				// Subpackage quantity is CAN_ART × CantPri: 2 inner packages inside 3 outer ones
				// give 6.
				rstApuntador.Rows.Add(new object[] {
					rstComponente["COD1_PAQ"].ToString(),
					CantPri,
					rstComponente["COD1_ART"].ToString(),
					Convert.ToDecimal(rstComponente["CAN_ART"].ToString()) * CantPri
				});
				bHaySubpaquetes = true;
			} else {
				// Leaf quantity is CAN_ART times the CAN_SUB of the rstApuntador row whose SUB_PAQ
				// is the package being expanded, or times CantPri when there is none.
				cCantidad = Convert.ToDecimal(rstComponente["CAN_ART"].ToString());
				if (rstApuntador.Rows.Count > 0) {
					iRenglonApuntador = dtBuscaIdRenglon(rstApuntador, "SUB_PAQ", rstComponente["COD1_PAQ"].ToString());
					if (iRenglonApuntador >= 0) {
						cCantidad *= Convert.ToDecimal(rstApuntador.Rows[iRenglonApuntador]["CAN_SUB"].ToString());
					} else {
						cCantidad *= CantPri;
					}
				} else {
					cCantidad *= CantPri;
				}
			}

			cCostoUnitario = 0;
			// Cost per base unit comes from the EQV_UND 1 row if any, else the listed unit's cost
			// divided by its equivalence, or undivided when that equivalence is 0.
			rstUnidad = bd.datatableBD("SELECT COD_UND,COS_PRO,COS_REP FROM tblUndCosPreArt WHERE EQV_UND=1 AND COD1_ART='" + rstComponente["COD1_ART"].ToString() + "';");
			if (rstUnidad.Rows.Count > 0) {
				sCodigoUnidadBase = rstUnidad.Rows[0]["COD_UND"].ToString();
				cCostoUnitario = Convert.ToDecimal(rstUnidad.Rows[0]["COS_PRO"].ToString());
				if (bUsaCostoRep) {
					cCostoUnitario = Convert.ToDecimal(rstUnidad.Rows[0]["COS_REP"].ToString());
				}
			} else {
				sCodigoUnidadBase = rstComponente["COD_UND"].ToString();
				if (rstComponente["EQV_UND"].ToString() != "0") {
					cCostoUnitario = Convert.ToDecimal(rstComponente["COS_PRO"].ToString()) / Convert.ToDecimal(rstComponente["EQV_UND"].ToString());
					if (bUsaCostoRep) {
						cCostoUnitario = Convert.ToDecimal(rstComponente["COS_REP"].ToString()) / Convert.ToDecimal(rstComponente["EQV_UND"].ToString());
					}
				} else {
					cCostoUnitario = Convert.ToDecimal(rstComponente["COS_PRO"].ToString());
					if (bUsaCostoRep) {
						cCostoUnitario = Convert.ToDecimal(rstComponente["COS_REP"].ToString());
					}
				}
			}

			// Quantities in a non-base unit become base units: 6 boxes of 12 become 72.
			if (rstComponente["COD_UND"].ToString() != sCodigoUnidadBase) {
				rstUnidad = bd.datatableBD("SELECT EQV_UND FROM tblUndCosPreArt WHERE COD_UND='" + rstComponente["COD_UND"].ToString() + "' AND COD1_ART='" + rstComponente["COD1_ART"].ToString() + "';");
				if (rstUnidad.Rows.Count > 0) {
					cCantidad *= Convert.ToDecimal(rstUnidad.Rows[0]["EQV_UND"].ToString());
				}
			}

			// A component already present gets its quantity added, so an article reached through
			// several subpackages appears once.
			iRenglonPaquete = dtBuscaIdRenglon(rstRenPaquetes, "COD1_ART", rstComponente["COD1_ART"].ToString());
			if (iRenglonPaquete >= 0) {
				rstRenPaquetes.Rows[iRenglonPaquete]["CAN_ART"] = Convert.ToDecimal(rstRenPaquetes.Rows[iRenglonPaquete]["CAN_ART"].ToString()) + cCantidad;
			} else {
				iCodMoneda = 1;
				sCodMoneda = bd.stringValor("SELECT COD_MON FROM tblCatArticulos WHERE COD1_ART='" + rstComponente["COD1_ART"].ToString() + "';");
				if (sCodMoneda.Length > 0) {
					iCodMoneda = Convert.ToInt32(sCodMoneda);
				}
				sCodAlm = "";
				rstUnidad = bd.datatableBD("SELECT COD_ALM FROM tblExiPorAlmacen WHERE COD1_ART='" + rstComponente["COD1_ART"].ToString() + "' AND (COD_ALM= '" + sCodAlmBase + "');");
				if (rstUnidad.Rows.Count > 0) {
					sCodAlm = rstUnidad.Rows[0]["COD_ALM"].ToString();
				}
				// New rows store the base unit with EQV_UND 1, the warehouse only when the article
				// has a row for sCodAlmBase, and currency 1 when COD_MON is empty.
				rstRenPaquetes.Rows.Add(new object[] {
					codPaq,
					rstComponente["COD1_ART"].ToString(),
					cCantidad,
					sCodigoUnidadBase,
					1,
					sCodAlm,
					cCostoUnitario,
					iCodMoneda
				});
			}
		}
		return bHaySubpaquetes;
	}

	/// <summary>
	/// Linear search comparing the ToString of the column; returns the first matching index or -1.
	/// </summary>
	private int dtBuscaIdRenglon(DataTable tabla, string columna, string registro) {
		int iRenglon = -1;
		for (int iIndice = 0; iIndice < tabla.Rows.Count; iIndice++) {
			if (tabla.Rows[iIndice][columna].ToString() == registro) {
				iRenglon = iIndice;
				break;
			}
		}
		return iRenglon;
	}

	/// <summary>
	/// sFecha is concatenated raw, so it must already be a quoted literal.
	/// </summary>
	private void ActualizarFechaDeUltimaVenta(string sCod1Art, string sFecha) {
		bd.ejecuta("UPDATE tblCatArticulos SET FEC_VEN=" + sFecha + "  WHERE COD1_ART='" + sCod1Art + "';");
	}

	/// <summary>
	/// Alternate codes resolve to their main code; a code with no entry comes back unchanged.
	/// </summary>
	private string CodigoPrincipalArticulo(string sCodigoDelArticulo) {
		string sCodigo = bd.stringValor("SELECT COD_ART FROM tblCodArticuloExtra WHERE CODART_EXTRA='" + sCodigoDelArticulo + "';");
		if (sCodigo.Length == 0) {
			sCodigo = sCodigoDelArticulo;
		}
		return sCodigo;
	}

	/// <summary>
	/// Returns COD_ART of the first tblSegmentables row whose COD_SEG is the main code, or empty;
	/// it also overwrites sCodigoArticulo.
	/// </summary>
	private string SegmentableDelArticulo(string CodigoDelArticulo, bool MostrarMensajes = false) {
		string sSegmentable = "";
		sCodigoArticulo = CodigoPrincipalArticulo(CodigoDelArticulo);
		DataTable rstSegmentables = bd.datatableBD("SELECT COD_ART,COD_SEG FROM tblSegmentables WHERE COD_SEG='" + sCodigoArticulo + "';");
		if (rstSegmentables.Rows.Count > 0) {
			sSegmentable = rstSegmentables.Rows[0]["COD_ART"].ToString();
		}
		return sSegmentable;
	}

	/// <summary>
	/// Increments the trailing digits keeping prefix and width: 'A00099' gives numeric part
	/// '00099', 100099 + 1 = 100100, dropping the leading 1 gives '00100', so the result is
	/// 'A00100'.
	/// </summary>
	private string SumaFolio(string Folio, int AddValue) {
		int iPosicion = 0;
		string sParteNumerica;
		string sFolioNuevo = "";
		sParteNumerica = ParteNumericaDelFolio(Folio, ref iPosicion);
		if (sParteNumerica.Length == 0) {
			iPosicion = 1;
		}
		// The leading 1 keeps zeros through the long conversion; when all digits are 9 the sum
		// starts with 2 and '999' becomes '1000', one digit wider.
		long lConsecutivo = Convert.ToInt64("1" + sParteNumerica) + 1;
		if (lConsecutivo.ToString().Substring(0, 1) == "2") {
			sFolioNuevo = "1" + lConsecutivo.ToString().Substring(1);
		} else {
			sFolioNuevo = lConsecutivo.ToString().Substring(1);
		}
		sFolioNuevo = Folio.Substring(0, iPosicion) + sFolioNuevo;
		return sFolioNuevo;
	}

	/// <summary>
	/// Scans suffixes from the right until one no longer parses as long; PosicionNumeros is the
	/// length of the prefix: 'NV00123' gives 2 and '00123', and an all-digit folio gives 0 and the
	/// whole folio.
	/// </summary>
	private string ParteNumericaDelFolio(string Folio, ref int PosicionNumeros) {
		string sParteNumerica = "";
		string sSufijo = "";
		long lValor;
		PosicionNumeros = 0;
		for (int iPosicion = Folio.Length; iPosicion > 0; iPosicion--) {
			sSufijo = Folio.Substring(iPosicion - 1);
			if (!long.TryParse(sSufijo, out lValor)) {
				PosicionNumeros = iPosicion;
				break;
			}
		}
		if (PosicionNumeros == 0) {
			sParteNumerica = Folio;
		} else {
			sParteNumerica = Folio.Substring(PosicionNumeros);
		}
		return sParteNumerica;
	}

	/// <summary>
	/// Tells whether the stored folio can be incremented without gaining a digit: '998' passes,
	/// '999' returns false, and a missing row also gives false. Column and table names are placed
	/// into the query text.
	/// </summary>
	private bool RevisaFolioyConcepto(string CodConcepto, string sCampo1, string sCampo2, string sTabla) {
		string sFolio = "";
		bool bValido = false;
		int iPosicion;
		string sParteNumerica;
		long lConsecutivo;
		DataTable rstFolio = bd.datatableBD("SELECT (" + sCampo1 + ") AS COD_FOL,(" + sCampo2 + ") AS FOL_FOL FROM " + sTabla + " WHERE " + sCampo1 + "='" + CodConcepto + "';");
		if (rstFolio.Rows.Count > 0) {
			sFolio = rstFolio.Rows[0]["FOL_FOL"].ToString();
			iPosicion = 0;
			sParteNumerica = ParteNumericaDelFolio(sFolio, ref iPosicion);
			lConsecutivo = Convert.ToInt64("1" + sParteNumerica) + 1;
			if (lConsecutivo.ToString().Substring(0, 1) == "2") {
				bValido = false;
			} else {
				bValido = true;
			}
		}
		return bValido;
	}

	/// <summary>
	/// Returns branch code + concept code + folio. NVEN, and FACT when invoicing per company, read
	/// the company's FOLIO_NV or FOLIO_FACT; other concepts read FOL_CON. With bIncrementa the next
	/// folio is stored and returned, otherwise the stored one is returned unchanged.
	/// </summary>
	private string GeneraFolio(bool bIncrementa, string CodConcepto, ref string mensaje, int iCodigoEmpresa = 1, bool bFacturaPorEmpresa = false) {
		string sTipoMovimiento = "";
		string sFolio = "";
		string sSucursal = "";
		string sFolioRegreso = "";
		sSucursal = bd.stringValor("SELECT COD_SUCU FROM tblParametrosGenerales;");
		// Company 0 is treated as 1.
		if (iCodigoEmpresa == 0) {
			iCodigoEmpresa = 1;
		}
		string sCampoFolio;
		DataTable rstEmpresa, rstConcepto;
		if (CodConcepto == "NVEN" || (CodConcepto == "FACT" && bFacturaPorEmpresa)) {
			if (CodConcepto == "NVEN") {
				sCampoFolio = "FOLIO_NV";
			} else {
				sCampoFolio = "FOLIO_FACT";
			}
			rstEmpresa = bd.datatableBD("SELECT FOLIO_NV,FOLIO_FACT FROM tblEmpresa WHERE COD_EMPRESA=" + iCodigoEmpresa + ";");
			if (rstEmpresa.Rows.Count > 0) {
				sFolio = rstEmpresa.Rows[0][sCampoFolio].ToString();
				if (bIncrementa) {
					sFolio = SumaFolio(sFolio, 1);
					// For company 1 the new value is copied to the concept row and to company 0 as
					// well.
					if (iCodigoEmpresa == 1) {
						bd.ejecuta("UPDATE tblConceptos SET FOL_CON='" + sFolio + "' WHERE COD_CON='" + CodConcepto + "';");
						bd.ejecuta("UPDATE tblEmpresa SET " + sCampoFolio + "='" + sFolio + "' WHERE COD_EMPRESA=0;");
					}
					bd.ejecuta("UPDATE tblEmpresa SET " + sCampoFolio + "='" + sFolio + "' WHERE COD_EMPRESA=" + iCodigoEmpresa + ";");
				}
				sFolioRegreso = sFolio;
			} else {
				// An unknown company falls back to company 1's counter and, when incrementing,
				// writes the new value to every company with code up to 1.
				rstEmpresa = bd.datatableBD("SELECT FOLIO_NV,FOLIO_FACT FROM tblEmpresa WHERE COD_EMPRESA=1;");
				if (rstEmpresa.Rows.Count > 0) {
					sFolio = rstEmpresa.Rows[0][sCampoFolio].ToString();
					if (bIncrementa) {
						sFolio = SumaFolio(sFolio, 1);
						if (iCodigoEmpresa == 1) {
							bd.ejecuta("UPDATE tblConceptos SET FOL_CON='" + sFolio + "' WHERE COD_CON='" + CodConcepto + "';");
							bd.ejecuta("UPDATE tblEmpresa SET " + sCampoFolio + "='" + sFolio + "' WHERE COD_EMPRESA=0;");
						}
						bd.ejecuta("UPDATE tblEmpresa SET " + sCampoFolio + "='" + sFolio + "' WHERE COD_EMPRESA <=1;");
					}
					sFolioRegreso = sFolio;
				}
			}
		} else {
			rstConcepto = bd.datatableBD("SELECT * FROM tblConceptos WHERE COD_CON='" + CodConcepto + "';");
			if (rstConcepto.Rows.Count > 0 && rstConcepto.Rows[0]["FOL_CON"].ToString().Length > 0) {
				sFolio = rstConcepto.Rows[0]["FOL_CON"].ToString();
				if (bIncrementa) {
					// When incrementing would add a digit, FOL_EXTRA becomes the next folio;
					// without it the concept is marked AGOTADO = 1 and only branch and concept are
					// returned.
					if (RevisaFolioyConcepto(CodConcepto, "COD_CON", "FOL_CON", "tblConceptos")) {
						sFolio = SumaFolio(sFolio, 1);
					} else if (rstConcepto.Rows[0]["FOL_EXTRA"].ToString().Length > 0) {
						sFolio = rstConcepto.Rows[0]["FOL_EXTRA"].ToString();
					} else {
						sFolio = "";
					}
					if (sFolio.Length > 0) {
						sFolioRegreso = sFolio;
						bd.ejecuta("UPDATE tblConceptos SET FOL_CON='" + sFolio + "' WHERE COD_CON='" + CodConcepto + "';");
						if (CodConcepto == "FACT" && iCodigoEmpresa == 1) {
							bd.ejecuta("UPDATE tblEmpresa SET FOLIO_FACT='" + sFolio + "' WHERE COD_EMPRESA=0;");
							bd.ejecuta("UPDATE tblEmpresa SET FOLIO_FACT='" + sFolio + "' WHERE COD_EMPRESA=" + iCodigoEmpresa + ";");
						}
					} else {
						bd.ejecuta("UPDATE tblConceptos SET AGOTADO=1 WHERE COD_CON='" + CodConcepto + "';");
					}
				} else {
					sFolioRegreso = sFolio;
				}
				// From here sFolio holds the concept description, used in the messages below.
				sFolio = rstConcepto.Rows[0]["DES_CON"].ToString();
				sTipoMovimiento = rstConcepto.Rows[0]["TIP_MOV"].ToString();
			}
		}
		sFolioRegreso = sSucursal + CodConcepto + sFolioRegreso;
		// The composed value is empty only when branch, concept and folio are all empty; then
		// AGOTADO is reset and mensaje names the series or concept.
		if (sFolioRegreso.Length == 0) {
			bd.ejecuta("UPDATE tblConceptos SET AGOTADO=0 WHERE COD_CON='" + CodConcepto + "';");
			if (sTipoMovimiento == "FACT") {
				mensaje = "La serie de facturas " + sFolio + Environment.NewLine + "se ha agotado. Favor de avisar al supervisor";
			} else {
				mensaje = "El folio para el concepto " + sFolio + Environment.NewLine + "no es válido. Favor de avisar al supervisor";
			}
		}
		return sFolioRegreso;
	}

	/// <summary>
	/// Same scheme as GeneraFolio for the general counter FOL_TIP of tblTipoConcepto keyed by
	/// COD_TIP; returns branch + concept + folio.
	/// </summary>
	private string RegresaFolioGrl(bool bIncrementa, string CodConcepto, ref string mensaje) {
		string sFolio = "";
		string sSucursal = "";
		string sFolioRegreso = "";
		DataTable rstTipoConcepto = new DataTable();
		sSucursal = bd.stringValor("SELECT COD_SUCU FROM tblParametrosGenerales;");
		rstTipoConcepto = bd.datatableBD("SELECT * FROM tblTipoConcepto WHERE COD_TIP='" + CodConcepto + "';");
		if (rstTipoConcepto.Rows.Count > 0) {
			if (rstTipoConcepto.Rows[0]["FOL_TIP"].ToString().Length > 0) {
				sFolio = rstTipoConcepto.Rows[0]["FOL_TIP"].ToString();
				if (bIncrementa) {
					// A folio that would gain a digit is replaced by FOL_EXTRA, or the type is
					// marked AGOTADO = 1 when there is none.
					if (RevisaFolioyConcepto(CodConcepto, "COD_TIP", "FOL_TIP", "tblTipoConcepto")) {
						sFolio = SumaFolio(sFolio, 1);
					} else if (rstTipoConcepto.Rows[0]["FOL_EXTRA"].ToString().Length > 0) {
						sFolio = rstTipoConcepto.Rows[0]["FOL_EXTRA"].ToString();
					} else {
						sFolio = "";
					}
					if (sFolio.Length > 0) {
						bd.ejecuta("UPDATE tblTipoConcepto SET FOL_TIP='" + sFolio + "' WHERE COD_TIP='" + CodConcepto + "';");
					} else {
						bd.ejecuta("UPDATE tblTipoConcepto SET AGOTADO=1 WHERE COD_TIP='" + CodConcepto + "';");
					}
				}
				sFolioRegreso = sFolio;
			}
			// sFolio now holds the type description for the message.
			sFolio = rstTipoConcepto.Rows[0]["DES_TIP"].ToString();
		}
		sFolioRegreso = sSucursal + CodConcepto + sFolioRegreso;
		if (sFolioRegreso.Length == 0) {
			bd.ejecuta("UPDATE tblTipoConcepto SET AGOTADO=0 WHERE COD_TIP='" + CodConcepto + "';");
			mensaje = "El folio para el concepto " + sFolio + Environment.NewLine + "no es válido. Favor de avisar al supervisor";
		}
		return sFolioRegreso;
	}

	/// <summary>
	/// DP_CLI of the customer, stored as DP_DESTINO on the note.
	/// </summary>
	private string DependenciaCliente(string CodigoDeCliente) {
		string sDependencia = "";
		sDependencia = bd.stringValor("SELECT DP_CLI FROM tblCatClientes WHERE COD_CLI='" + CodigoDeCliente + "';");
		return sDependencia;
	}
}
