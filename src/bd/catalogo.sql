-- Catálogo de ejemplo: una sucursal, su caja, su almacén y unos artículos para vender.

INSERT INTO tblParametrosGenerales (COD_SUCU, PV_COSTOREP) VALUES ('01', 0);
INSERT INTO tblEmpresa (COD_EMPRESA, FOLIO_NV, FOLIO_FACT) VALUES (1, '000001', '000001');
INSERT INTO tblConceptos (COD_CON, DES_CON, TIP_MOV, FOL_CON, FOL_EXTRA, AGOTADO) VALUES
	('NVEN', 'NOTA DE VENTA', 'NVEN', '000001', '', 0),
	('SALM', 'SALIDA DE ALMACEN', 'SALM', '000001', '', 0);
INSERT INTO tblTipoConcepto (COD_TIP, DES_TIP, FOL_TIP, FOL_EXTRA, AGOTADO) VALUES
	('NVEN', 'NOTAS DE VENTA', '000001', '', 0),
	('SALM', 'SALIDAS DE ALMACEN', '000001', '', 0);
INSERT INTO tblCajas (COD_CAJ, TUR_CAJ) VALUES (1, 1);
INSERT INTO tblCatAlmacenes (COD_ALM, COD_SUCU) VALUES ('01', '01');
-- IVA 16 y el código 0 (0%) para los artículos sin segundo impuesto
INSERT INTO tblImpuestos (COD_IMP, POR_IMP, GRAVA_IMP) VALUES (1, 16, 1), (0, 0, 0);
INSERT INTO tblMonedas (COD_MON, TIP_CAM) VALUES (1, 1);
INSERT INTO tblVendedores (COD_VEN, COM_VEN) VALUES ('V01', 2);
INSERT INTO tblCatClientes (COD_CLI, PLA_CRE, DP_CLI) VALUES ('PUBLIC', 0, '');
-- Efectivo y tarjeta bancaria (tipo de pago con TARJ_BAN=1)
INSERT INTO tblTiposPago (COD_PAG, TARJ_BAN) VALUES (1, 0), (2, 1);
INSERT INTO tblFormasPago (COD_FRP, DES_FRP, COD_PAG) VALUES (1, 'EFECTIVO', 1), (4, 'TARJETA BANCARIA', 2);

-- Artículos: COD_TIPO 1 producto, 2 segmentable, 3 segmento; ART_CAD 1 controla lotes y caducidades
INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, DES2_ART, COD_IMP, IMP2_ART, COD_MON, FEC_UCO, FEC_UCP, FEC_ING, FEC_VEN, PTO_MAR,
	REST_PTOS, ART_CAD, ES_SERVICIO, EXI_ACT, ART_PAQ, COD_TIPO, VTA_SOLOBASE) VALUES
	('P001', 'REFRESCO 600 ML', '', 1, 0, 1, '', '', '20261101', '', 0, 0, 0, 0, 50, 0, 1, 0),
	('P002', 'GALLETAS 200 G', '', 1, 0, 1, '', '', '20261101', '', 0, 0, 0, 0, 40, 0, 1, 0),
	('S001', 'SERVICIO DE ENTREGA', '', 1, 0, 1, '', '', '20261101', '', 0, 0, 0, 1, 0, 0, 1, 0),
	('PQD01', 'PAQUETE 6 REFRESCOS', '', 1, 0, 1, '', '', '20261101', '', 0, 0, 0, 0, 0, 1, 1, 0),
	('PQP01', 'PROMOCION REFRESCO Y GALLETAS', '', 1, 0, 1, '', '', '20261101', '', 0, 0, 0, 0, 0, 1, 1, 0),
	('Q001', 'QUESO EN BLOQUE', '', 0, 0, 1, '', '', '20261101', '', 0, 0, 0, 0, 10, 0, 2, 0),
	('Q001-KG', 'QUESO A GRANEL', '', 0, 0, 1, '', '', '20261101', '', 0, 0, 0, 0, 0, 0, 3, 0),
	('L001', 'LECHE 1 L', '', 0, 0, 1, '', '', '20261101', '', 0, 0, 1, 0, 18, 0, 1, 0);
INSERT INTO tblUndCosPreArt (COD1_ART, COD_UND, EQV_UND, PRE_UND, PRE_IVA, IMPTO_IMP, COS_PRO, COS_REP) VALUES
	('P001', 'PZA', 1, 15, 17.40, 0, 10, 11),
	('P002', 'PZA', 1, 20, 23.20, 0, 12, 12),
	('S001', 'SERV', 1, 50, 58, 0, 0, 0),
	('PQD01', 'PAQ', 1, 75, 87, 0, 60, 66),
	('PQP01', 'PAQ', 1, 30, 34.80, 0, 22, 23),
	('Q001', 'KG', 1, 150, 150, 0, 100, 100),
	('Q001-KG', 'KG', 1, 150, 150, 0, 100, 100),
	('L001', 'PZA', 1, 28, 28, 0, 20, 20);
INSERT INTO tblEncPaquetes (COD1_PAQ, ES_DEPEND, REC_BASE, REC_MODIF) VALUES ('PQD01', 1, 0, 0), ('PQP01', 2, 0, 0);
INSERT INTO tblRenPaquetes (COD1_PAQ, COD1_ART, CAN_ART, COD_UND) VALUES
	('PQD01', 'P001', 6, 'PZA'),
	('PQP01', 'P001', 1, 'PZA'),
	('PQP01', 'P002', 1, 'PZA');
INSERT INTO tblSegmentables (COD_ART, COD_SEG) VALUES ('Q001', 'Q001-KG');

-- Existencias y capas de costo de entrada
INSERT INTO tblExiPorAlmacen (COD1_ART, COD_ALM, EXI_ALM) VALUES ('P001', '01', 50), ('P002', '01', 40), ('Q001', '01', 10), ('L001', '01', 18);
INSERT INTO tblCostos (REF_MOV, FEC_MOV, COD1_ART, CAN_ART, COD_UND, EQV_UND, COS_UNI, COD_MON, TIP_CAM, COD_ALM, SAL_ART, EXI_ART,
	TIP_MOV, NUM_LOT, FEC_CAD, NUM_PEDIM, FEC_PEDIM) VALUES
	('01EALM000001', '20261101', 'P001', 30, 'PZA', 1, 9.50, 1, 1, '01', 0, 30, 'EALM', '', '18000101', '', '20261101'),
	('01EALM000002', '20261115', 'P001', 20, 'PZA', 1, 10.75, 1, 1, '01', 0, 20, 'EALM', '', '18000101', '', '20261115'),
	('01EALM000001', '20261101', 'P002', 40, 'PZA', 1, 12, 1, 1, '01', 0, 40, 'EALM', '', '18000101', '', '20261101'),
	('01EALM000001', '20261101', 'Q001', 10, 'KG', 1, 100, 1, 1, '01', 0, 10, 'EALM', '', '18000101', '', '20261101'),
	('01EALM000001', '20261101', 'L001', 8, 'PZA', 1, 21, 1, 1, '01', 0, 8, 'EALM', 'LT-B', '20270301', '', '20261101'),
	('01EALM000002', '20261120', 'L001', 10, 'PZA', 1, 19, 1, 1, '01', 0, 10, 'EALM', 'LT-A', '20270115', '', '20261120');
