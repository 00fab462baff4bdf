/*
 * Tests each database task of Venta against a fresh PostgreSQL database built by BaseDePrueba.
 * Every test builds sale or payment XML with XmlVenta or XmlPago, runs it through Venta, and then
 * reads the tables back. Existence checks rely on the seeded catalog: P001 starts at 50, P002 at
 * 40, Q001 at 10, and entry layer 01EALM000001 of P001 at 30. Those starting values can be read
 * back from the asserts below.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Transactions;
using Xunit;

/// <summary>
/// Los trabajos de base de datos de Venta, cada prueba con su propia base (esquema y catálogo de src/bd)
/// </summary>
public class VentasTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own database, named with a
	/// new Guid. No state passes between tests.
	/// </summary>
	private readonly BaseDePrueba bd = new BaseDePrueba();

	/// <summary>
	/// Drops the database that the field initializer created, once the test has run.
	/// </summary>
	public void Dispose() {
		bd.Dispose();
	}

	/// <summary>
	/// XML del punto de venta: un renglón por artículo (código, cantidad, precio con impuestos)
	/// </summary>
	private static string XmlVenta(decimal cTotal, params object[] renglones) {
		string sXml = "<Venta>";
		// renglones is read in triples of code, quantity and price with taxes. A length that is
		// not a multiple of 3 throws on the index. For example, ("P001", 2, 17.40m) gives
		// CAN_ART="2" and PREC_ART="17.40".
		for (int i = 0; i < renglones.Length; i += 3) {
			sXml += string.Format(CultureInfo.InvariantCulture,
				"<Articulo NUM_CAJ=\"1\" CAN_ART=\"{1}\" COD1_ART=\"{0}\" VEN_CAJ=\"V01\" COD_ALM=\"01\" PREC_ART=\"{2}\"/>",
				renglones[i], renglones[i + 1], renglones[i + 2]);
		}
		// InvariantCulture keeps the decimal point in TOTAL and PREC_ART whatever the machine
		// culture is.
		return sXml + string.Format(CultureInfo.InvariantCulture, "<General TOTAL=\"{0}\"/></Venta>", cTotal);
	}

	private static string XmlPago(decimal cTotal, string sFormaDePago, string sReferenciaTarjeta) {
		// Every payment carries the same single P001 row. Note the placeholder order: {1} is the
		// form of payment in COD_FRP, and {2} is the card reference in MPS_TC.
		return string.Format(CultureInfo.InvariantCulture,
			"<Pago><Articulo NUM_CAJ=\"1\" CAN_ART=\"1\" COD1_ART=\"P001\" VEN_CAJ=\"V01\" COD_ALM=\"01\" PREC_ART=\"17.40\"/>" +
			"<General TOTAL=\"{0}\" NUM_TERMINAL=\"T1\" MPS_TC=\"{2}\" COD_FRP=\"{1}\"/></Pago>", cTotal, sFormaDePago, sReferenciaTarjeta);
	}

	private string Vende(string sXml) {
		return new Venta().GeneraNotaVenta(sXml, BaseDePrueba.TipoBD, bd.Conexion);
	}

	private decimal Numero(string sql, params object[] valores) {
		// When Valor finds no row it returns null, and decimal.Parse then throws, so a missing row
		// fails the test instead of reading as zero.
		return decimal.Parse(bd.Valor(sql, valores), CultureInfo.InvariantCulture);
	}

	private decimal Existencia(string sArticulo) {
		decimal cExistencia = Numero("SELECT EXI_ACT FROM tblCatArticulos WHERE COD1_ART=@p0", sArticulo);
		// The catalog total and the stock of warehouse 01 must move together. Any sale that
		// changes one without the other fails here.
		Assert.Equal(cExistencia, Numero("SELECT EXI_ALM FROM tblExiPorAlmacen WHERE COD1_ART=@p0 AND COD_ALM='01'", sArticulo));
		return cExistencia;
	}

	private string SalidasDeAlmacen(string sFolio) {
		// Builds one line of code+lot=quantity@expiry entries with a fixed sort order, so results
		// compare as strings. trim_scale turns 2.000 into 2. The result is null when no rows
		// exist.
		return bd.Valor("SELECT string_agg(COD1_ART || NUM_LOT || '=' || trim_scale(CAN_REN) || '@' || FEC_CAD, ' ' ORDER BY COD1_ART, NUM_LOT, CAN_REN) " +
			"FROM tblRenAlmacen WHERE REF_MOV=@p0", sFolio);
	}

	[Fact]
	public void GeneraNotaVenta_RegistraNotaRenglonesYSalidaDeAlmacen() {
		// Prices include tax: 2 × 17.40 + 23.20 + 58 = 116. With IVA at 16% this splits into a
		// subtotal of 100 and IVA of 16, as asserted below.
		string sFolio = Vende(XmlVenta(116m, "P001", 2, 17.40m, "P002", 1, 23.20m, "S001", 1, 58m));

		Assert.Equal("01NVEN000001", sFolio);
		Assert.Equal(100m, Numero("SELECT SUB_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
		Assert.Equal(16m, Numero("SELECT IVA_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
		Assert.Equal(116m, Numero("SELECT TOT_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
		Assert.Equal("P001 P002 S001", bd.Valor("SELECT string_agg(COD1_ART, ' ' ORDER BY NUM_REN) FROM tblRenVentas WHERE REF_DOC=@p0", sFolio));
		// El servicio no sale del almacén
		Assert.Equal("01SALM000001", bd.Valor("SELECT FOL_GRL FROM tblGralAlmacen WHERE REF_MOV=@p0", sFolio));
		Assert.Equal("P001=2@18000101 P002=1@18000101", SalidasDeAlmacen(sFolio));
		// P001 goes from 50 to 48 and P002 from 40 to 39. The service S001 has no row in the
		// warehouse.
		Assert.Equal(48m, Existencia("P001"));
		Assert.Equal(39m, Existencia("P002"));
		// La salida consume la capa de entrada más antigua
		Assert.Equal(28m, Numero("SELECT EXI_ART FROM tblCostos WHERE COD1_ART='P001' AND REF_MOV='01EALM000001'"));
		Assert.Equal(2m, Numero("SELECT CAN_SAL FROM tblAdicionalCapas WHERE REF_SAL=@p0 AND COD1_ART='P001' AND REF_ENT='01EALM000001'", sFolio));
		// Costo PEPS de cada renglón, sin el de los renglones anteriores
		Assert.Equal("19 12 0", bd.Valor("SELECT string_agg(trim_scale(COS_PEPS)::text, ' ' ORDER BY NUM_REN) FROM tblRenVentas WHERE REF_DOC=@p0", sFolio));
	}

	[Fact]
	public void GeneraNotaVenta_QuedaGrabadaAunqueElAnfitrionNoCompleteSuTransaccion() {
		string sFolio;
		// Como el anfitrión: una transacción ambiental que nadie completa
		using (new TransactionScope()) {
			sFolio = Vende(XmlVenta(17.40m, "P001", 1, 17.40m));
		}

		Assert.Equal(17.40m, Numero("SELECT TOT_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
		Assert.Equal(49m, Existencia("P001"));
	}

	[Fact]
	public void GeneraPagoNotaDeVenta_EnEfectivoPagaLaNota() {
		string sFolio = Vende(XmlVenta(34.80m, "P001", 2, 17.40m));
		// A new note has status "7". The payment below must change it to "2".
		Assert.Equal("7", bd.Valor("SELECT STS_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));

		// Form "1" with an empty card reference. The tblFolioReferenciaTC row is still written
		// with the full amount.
		new Venta().GeneraPagoNotaDeVenta(XmlPago(34.80m, "1", ""), BaseDePrueba.TipoBD, bd.Conexion, sFolio);

		Assert.Equal("2", bd.Valor("SELECT STS_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
		Assert.Equal("1", bd.Valor("SELECT COD_FRP FROM tblAuxCaja WHERE REF_DOC=@p0", sFolio));
		Assert.Equal(34.80m, Numero("SELECT IMP_MBA FROM tblAuxCaja WHERE REF_DOC=@p0", sFolio));
		Assert.Equal(34.80m, Numero("SELECT IMPORTE_MOVTC FROM tblFolioReferenciaTC WHERE FOLIO_PS=@p0", sFolio));
	}

	[Fact]
	public void GeneraPagoNotaDeVenta_ConTarjetaTomaLaFormaDePagoDeTarjetaBancaria() {
		string sFolio = Vende(XmlVenta(17.40m, "P001", 1, 17.40m));

		new Venta().GeneraPagoNotaDeVenta(XmlPago(17.40m, "2", "REF123"), BaseDePrueba.TipoBD, bd.Conexion, sFolio);

		// The caller sends form "2" for a card, but tblAuxCaja stores "4".
		Assert.Equal("4", bd.Valor("SELECT COD_FRP FROM tblAuxCaja WHERE REF_DOC=@p0", sFolio));
		Assert.Equal("REF123", bd.Valor("SELECT REFER_MOVTC FROM tblFolioReferenciaTC WHERE FOLIO_PS=@p0", sFolio));
		Assert.Equal("2", bd.Valor("SELECT STS_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
	}

	[Fact]
	public void FolioReferencia_EsElFolioGeneralActualYAvanzaConCadaVenta() {
		Venta vVenta = new Venta();
		// FolioReferencia only reads the next folio and does not use it up. The sale then takes
		// 000001, and the next call reports 000002.
		Assert.Equal("01NVEN000001", vVenta.FolioReferencia(BaseDePrueba.TipoBD, bd.Conexion));
		string sFolio = Vende(XmlVenta(17.40m, "P001", 1, 17.40m));
		Assert.Equal("01NVEN000001", bd.Valor("SELECT FOL_GRL FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
		Assert.Equal("01NVEN000002", vVenta.FolioReferencia(BaseDePrueba.TipoBD, bd.Conexion));
	}

	[Fact]
	public void SegundaVenta_TomaLosFoliosSiguientesYSuPropioMovimientoDeAlmacen() {
		string sPrimera = Vende(XmlVenta(17.40m, "P001", 1, 17.40m));
		string sSegunda = Vende(XmlVenta(46.40m, "P002", 2, 23.20m));

		Assert.Equal("01NVEN000002", sSegunda);
		Assert.Equal("01SALM000001", bd.Valor("SELECT FOL_GRL FROM tblGralAlmacen WHERE REF_MOV=@p0", sPrimera));
		Assert.Equal("01SALM000002", bd.Valor("SELECT FOL_GRL FROM tblGralAlmacen WHERE REF_MOV=@p0", sSegunda));
		Assert.Equal(2m, Numero("SELECT SUM_CAN FROM tblGralAlmacen WHERE REF_MOV=@p0", sSegunda));
		Assert.Equal(1m, Numero("SELECT SUM_CAN FROM tblGralAlmacen WHERE REF_MOV=@p0", sPrimera));
		Assert.Equal("P002=2@18000101", SalidasDeAlmacen(sSegunda));
		Assert.Equal(bd.Valor("SELECT NUM_MOV FROM tblGralAlmacen WHERE REF_MOV=@p0", sSegunda),
			bd.Valor("SELECT DISTINCT NUM_MOV FROM tblRenAlmacen WHERE REF_MOV=@p0", sSegunda));
	}

	[Fact]
	public void Folios_CrecenConSuPrefijoYElGeneralAgotadoPasaAlFolioExtra() {
		bd.Ejecuta("UPDATE tblEmpresa SET FOLIO_NV=@p0", "A999");
		// Setup: the company counter is "A999", and the general counter for NVEN is at "999" with
		// a spare FOL_EXTRA of "X001".
		bd.Ejecuta("UPDATE tblTipoConcepto SET FOL_TIP=@p0, FOL_EXTRA=@p1 WHERE COD_TIP='NVEN'", "999", "X001");

		string sFolio = Vende(XmlVenta(17.40m, "P001", 1, 17.40m));

		// The note takes the company counter after the prefix, while FOL_GRL takes the general
		// one. The company counter then becomes A1000: it keeps its letter and grows one digit.
		// The reference after that comes from FOL_EXTRA.
		Assert.Equal("01NVENA999", sFolio);
		Assert.Equal("01NVEN999", bd.Valor("SELECT FOL_GRL FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
		Assert.Equal("A1000", bd.Valor("SELECT FOLIO_NV FROM tblEmpresa WHERE COD_EMPRESA=1"));
		Assert.Equal("01NVENX001", new Venta().FolioReferencia(BaseDePrueba.TipoBD, bd.Conexion));
	}

	[Fact]
	public void PaquetesYSegmento_SacanDelAlmacenSusComponentes() {
		// 2 × 87 + 34.80 + 0.5 × 150 = 174 + 34.80 + 75 = 283.80.
		string sFolio = Vende(XmlVenta(283.80m, "PQD01", 2, 87m, "PQP01", 1, 34.80m, "Q001-KG", 0.5m, 150m));

		Assert.Equal("PQD01 PQP01 Q001-KG", bd.Valor("SELECT string_agg(COD1_ART, ' ' ORDER BY NUM_REN) FROM tblRenVentas WHERE REF_DOC=@p0", sFolio));
		// Dependiente: 6 refrescos por paquete; promoción: un refresco y unas galletas; segmento: el queso en bloque
		Assert.Equal("P001=1@18000101 P001=12@18000101 P002=1@18000101 Q001=0.5@18000101", SalidasDeAlmacen(sFolio));
		Assert.Equal(37m, Existencia("P001"));
		Assert.Equal(39m, Existencia("P002"));
		Assert.Equal(9.5m, Existencia("Q001"));
		Assert.Equal(17m, Numero("SELECT EXI_ART FROM tblCostos WHERE COD1_ART='P001' AND REF_MOV='01EALM000001'"));
	}

	[Fact]
	public void PaquetePromocion_DesglosaSubpaquetesAnidadosYComponentesSinUnidadBase() {
		// PQP02 trae PQP03, que trae dos PQP01 (refresco y galletas) y una caja de 12 dulces sin unidad base
		bd.Ejecuta("INSERT INTO tblCatArticulos (COD1_ART, COD_IMP, IMP2_ART, COD_MON, REST_PTOS, ART_CAD, ES_SERVICIO, EXI_ACT, ART_PAQ, COD_TIPO) " +
			"VALUES ('P003', 1, 0, 1, 0, 0, 0, 24, 0, 1), ('PQP02', 1, 0, 1, 0, 0, 0, 0, 1, 1), ('PQP03', 1, 0, 1, 0, 0, 0, 0, 1, 1)");
		bd.Ejecuta("INSERT INTO tblUndCosPreArt (COD1_ART, COD_UND, EQV_UND, PRE_UND, PRE_IVA, IMPTO_IMP, COS_PRO, COS_REP) " +
			"VALUES ('P003', 'CAJA', 12, 60, 69.60, 0, 36, 36), ('PQP02', 'PAQ', 1, 100, 116, 0, 0, 0), ('PQP03', 'PAQ', 1, 100, 116, 0, 0, 0)");
		bd.Ejecuta("INSERT INTO tblEncPaquetes (COD1_PAQ, ES_DEPEND, REC_BASE, REC_MODIF) VALUES ('PQP02', 2, 0, 0), ('PQP03', 2, 0, 0)");
		bd.Ejecuta("INSERT INTO tblRenPaquetes (COD1_PAQ, COD1_ART, CAN_ART, COD_UND) " +
			"VALUES ('PQP02', 'PQP03', 1, 'PAQ'), ('PQP03', 'PQP01', 2, 'PAQ'), ('PQP03', 'P003', 1, 'CAJA')");
		bd.Ejecuta("INSERT INTO tblExiPorAlmacen (COD1_ART, COD_ALM, EXI_ALM) VALUES ('P003', '01', 24)");

		// PQP02 → PQP03 → 2 × PQP01 takes 2 P001 and 2 P002. Its CAJA row takes 12 P003, so P003
		// goes from 24 to 12.
		Vende(XmlVenta(116m, "PQP02", 1, 116m));

		Assert.Equal(48m, Existencia("P001"));
		Assert.Equal(38m, Existencia("P002"));
		Assert.Equal(12m, Existencia("P003"));
	}

	[Fact]
	public async Task NotaQueLaBaseNoGuarda_NoDaFolioNiMueveElAlmacen() {
		// La base rechaza el encabezado de la nota: se responde sin folio (ni el de la venta anterior), sin reintentar sin fin
		Venta vVenta = new Venta();
		Assert.Equal("01NVEN000001", vVenta.GeneraNotaVenta(XmlVenta(17.40m, "P001", 1, 17.40m), BaseDePrueba.TipoBD, bd.Conexion));
		// From here the insert of the note header fails in the database. The second sale is run on
		// a task so that a loop that never ends cannot block the test.
		bd.Ejecuta("REVOKE INSERT ON tblGralVentas FROM CURRENT_USER");
		Task<string> tVenta = Task.Run(() => vVenta.GeneraNotaVenta(XmlVenta(17.40m, "P001", 1, 17.40m), BaseDePrueba.TipoBD, bd.Conexion));
		// Assert.Same passes only if the sale task finished before the 60-second delay. It fails
		// if the delay won.
		Assert.Same(tVenta, await Task.WhenAny(tVenta, Task.Delay(TimeSpan.FromSeconds(60))));
		Assert.Equal("", await tVenta);
		Assert.Equal(49m, Existencia("P001"));
		// Restores the insert right, so the second half starts from a working database with one
		// note.
		bd.Ejecuta("GRANT INSERT ON tblGralVentas TO CURRENT_USER");

		// Un movimiento de almacén que ya lleva la referencia de la nota: la nota se quita y nada más se graba
		bd.Ejecuta("INSERT INTO tblGralAlmacen (REF_MOV, FOL_GRL) VALUES ('01NVEN000002', '01SALM000099')");
		Assert.Equal("", Vende(XmlVenta(17.40m, "P001", 1, 17.40m)));
		// The counts stay at one from the first sale. The note of the failed sale was removed and
		// none of its rows remain.
		Assert.Equal("1", bd.Valor("SELECT COUNT(*) FROM tblGralVentas"));
		Assert.Equal("1", bd.Valor("SELECT COUNT(*) FROM tblRenVentas"));
		Assert.Equal(49m, Existencia("P001"));
	}

	[Fact]
	public void XmlQueNoSeLee_NoGrabaNotaNiPago() {
		// Como el anfitrión: la carpeta de la aplicación, donde se escriben los errores
		AppDomain.CurrentDomain.SetData(".appPath", Path.GetTempPath());

		// The unknown NOEXISTE row rejects the whole sale. The valid P001 row is not saved either,
		// and stock stays at 50.
		Assert.Equal("", Vende(XmlVenta(40.60m, "P001", 1, 17.40m, "NOEXISTE", 1, 23.20m)));
		Assert.Equal("0", bd.Valor("SELECT COUNT(*) FROM tblGralVentas"));
		Assert.Equal(50m, Existencia("P001"));

		string sFolio = Vende(XmlVenta(17.40m, "P001", 1, 17.40m));
		// Only the article code of the payment is swapped, so a failing payment writes no cash row
		// and the note keeps status "7".
		new Venta().GeneraPagoNotaDeVenta(XmlPago(17.40m, "1", "").Replace("COD1_ART=\"P001\"", "COD1_ART=\"NOEXISTE\""),
			BaseDePrueba.TipoBD, bd.Conexion, sFolio);
		Assert.Equal("0", bd.Valor("SELECT COUNT(*) FROM tblAuxCaja"));
		Assert.Equal("7", bd.Valor("SELECT STS_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio));
	}

	[Fact]
	public void PrecioSinImpuestos_ConIepsSeparaLosImpuestosSegunGraveElIva() {
		// Code 2 is 8% with GRAVA_IMP 1. Putting it in IMP2_ART of P002 adds it as a second tax.
		bd.Ejecuta("INSERT INTO tblImpuestos (COD_IMP, POR_IMP, GRAVA_IMP) VALUES (@p0, @p1, @p2)", 2, 8, 1);
		bd.Ejecuta("UPDATE tblCatArticulos SET IMP2_ART=@p0 WHERE COD1_ART='P002'", 2);

		// IVA que grava: el IEPS y luego el IVA se quitan uno tras otro (20 * 1.08 * 1.16)
		string sFolio = Vende(XmlVenta(25.056m, "P002", 1, 25.056m));
		// Dividing out the taxes can leave a tiny remainder, so the subtotal is compared after
		// rounding to 6 places.
		Assert.Equal(20m, Math.Round(Numero("SELECT SUB_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio), 6));

		// IVA que no grava: los dos se quitan juntos (20 * 1.24)
		bd.Ejecuta("UPDATE tblImpuestos SET GRAVA_IMP=@p0 WHERE COD_IMP=1", 0);
		sFolio = Vende(XmlVenta(24.80m, "P002", 1, 24.80m));
		Assert.Equal(20m, Math.Round(Numero("SELECT SUB_DOC FROM tblGralVentas WHERE REF_DOC=@p0", sFolio), 6));
	}

	[Fact]
	public void ArticuloConLotes_SaleLotePorLoteEnOrdenDeCaducidadYLoDemasSinLote() {
		string sPrimera = Vende(XmlVenta(336m, "L001", 12, 28m));
		// Lot LT-A, with the earlier expiry, is used up at 10 before LT-B gives 2. The stock left
		// is 6, so L001 started at 18.
		Assert.Equal("L001LT-A=10@20270115 L001LT-B=2@20270301", SalidasDeAlmacen(sPrimera));
		Assert.Equal(6m, Existencia("L001"));
		Assert.Equal(232m, Numero("SELECT COS_PEPS FROM tblRenVentas WHERE REF_DOC=@p0", sPrimera));

		string sSegunda = Vende(XmlVenta(280m, "L001", 10, 28m));
		// LT-B has only 6 left, so the other 4 go out with lot S/L, dated the day of the run. That
		// takes the stock to -4.
		Assert.Equal("L001LT-B=6@20270301 L001S/L=4@" + DateTime.Now.ToString("yyyyMMdd"), SalidasDeAlmacen(sSegunda));
		Assert.Equal(-4m, Existencia("L001"));
		// Valor reads only the first row of tblCostos for L001. That row must be a SALM S/L layer
		// holding the 4 units with no stock behind them.
		Assert.Equal("SALM S/L 4", bd.Valor("SELECT TIP_MOV || ' ' || NUM_LOT || ' ' || trim_scale(EXI_ART) FROM tblCostos WHERE COD1_ART='L001'"));
	}
}
