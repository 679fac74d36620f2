-- Stand-in demo seed: the till's Config database (SQL Server) as a SQLite script, run by the
-- Microsoft.Data.SqlClient stand-in (stubs/SqlServer) when Config.db is missing or older than this
-- file. Client 4711 "Bar La Plaza SL"; its one store is CodigoLocal 1 (see Datos.sql).
-- Column types are SQL Server's: the stand-in returns each value in its column's type.

-- Rooms: Salon and Terraza, plus a room with a blank name ("Sala 3") and Sala 0, which readers skip.
CREATE TABLE CfPlano_Ca (Sala INT NOT NULL PRIMARY KEY, Descripcion NVARCHAR(50), Foto NVARCHAR(260), CentroVenta INT, Tarifa INT);
INSERT INTO CfPlano_Ca VALUES (0, 'Plantilla', NULL, NULL, NULL), (1, 'Salón', 'salon.png', 1, 1), (2, 'Terraza', '  ', 2, 2), (3, '  ', NULL, 1, 1);

-- Table layout. Sala 1 position 4 is decoration (no Mesa); Sala 2 position 3 repeats Mesa 1,
-- which the reader drops (first position wins).
CREATE TABLE CfPlano_Cu (Sala INT NOT NULL, Posicion INT NOT NULL, Mesa INT, Fila INT, Columna INT, Alto INT, Ancho INT, TextoIni NVARCHAR(20), PRIMARY KEY (Sala, Posicion));
INSERT INTO CfPlano_Cu VALUES
 (1, 1, 1, 1, 1, 1, 1, NULL), (1, 2, 2, 1, 2, 1, 1, ' 2 '), (1, 3, 3, 2, 1, 1, 2, '?'), (1, 4, NULL, 3, 3, 1, 1, 'Barra'),
 (2, 1, 21, 1, 1, 1, 1, NULL), (2, 2, 22, 1, 2, 2, 2, 'VIP'), (2, 3, 1, 2, 2, 1, 1, NULL);

-- Ticket print ranges per terminal: tables 1-20 print as PV 1, 21-40 as PV 2, and table 22 has a
-- narrower range of its own (PV 3), which wins. Range 50-60 holds no table; terminal 2 is ignored.
CREATE TABLE CfImpreFacturas (Terminal INT NOT NULL, CodigoImpresion INT NOT NULL, DesdeMesa INT NOT NULL, HastaMesa INT NOT NULL);
INSERT INTO CfImpreFacturas VALUES (1, 1, 1, 20), (1, 2, 21, 40), (1, 3, 22, 22), (1, 4, 50, 60), (2, 1, 1, 99);

-- Order printing: Logica 1 rows name the points of sale; the others route dish types (Logica =
-- Impresora code in Datos) to physical printers. CantCopias 0 drops the line.
CREATE TABLE CfImprePedidos (CodigoImpresion INT NOT NULL, Logica INT NOT NULL, Descripcion NVARCHAR(50), Fisica INT, CantCopias INT, FisicaCopia INT, CantCopiasCopia INT, PRIMARY KEY (CodigoImpresion, Logica));
INSERT INTO CfImprePedidos VALUES
 (1, 1, 'Salón', 1, 1, NULL, NULL), (1, 2, 'Cocina', 2, 1, 3, 1), (1, 3, 'Postres', 2, 0, NULL, NULL),
 (2, 1, 'Terraza', 1, 1, NULL, NULL), (2, 2, 'Cocina', 2, 1, NULL, NULL),
 (3, 1, 'Reservado VIP', 1, 2, NULL, NULL);

-- Physical printers: Windows, serial (COM3, falls back to 1), KDS, and one with no name and an
-- unsupported connection type (0), which the migration skips.
CREATE TABLE CfImpreFisicas (Fisica INT NOT NULL PRIMARY KEY, Descripcion NVARCHAR(50), TipoConexion INT, NombreConexion NVARCHAR(100), PuertoConexion INT, FisicaAuxiliar INT, Modelo INT, Anagrama BIT, AnagramaPie BIT, MensajeCocina BIT, Zumbador BIT);
INSERT INTO CfImpreFisicas VALUES
 (1, 'Impresora barra', 1, 'TICKETS-BARRA', NULL, 0, 1, 1, 1, 0, 0),
 (2, 'Impresora cocina', 2, NULL, 3, 1, 2, 0, 0, 1, 1),
 (3, 'KDS cocina', 3, NULL, NULL, 0, NULL, 0, 0, 0, 0),
 (4, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);

CREATE TABLE CfImpreCodigos (Modelo INT NOT NULL PRIMARY KEY, Descripcion NVARCHAR(50));
INSERT INTO CfImpreCodigos VALUES (1, 'Térmica 80 mm'), (2, 'Matricial cocina');

-- Two terminals of store 1 with different invoice series, a scale, a smart drawer, a card
-- terminal with suggested tip, reservations (EnlaceCover 3), fingerprint waiter login and
-- liquidation on terminal 2.
CREATE TABLE CfConfig (CodigoLocal INT NOT NULL, Terminal INT NOT NULL, CodigoCliente INT, NombreCliente NVARCHAR(100), PermiteFactura BIT, PermiteProforma BIT, SerieFacturas NVARCHAR(10), SubSerieFacturas NVARCHAR(10), DisplayRemoto BIT, Balanza BIT, BalanzaCOM INT, CajonInteligente BIT, Cajon_IP NVARCHAR(50), Datafono BIT, ForPagoDatafono INT, LiquidaForma BIT, CierreZCambioDia BIT, EnlaceCover INT, CoverRestaurante NVARCHAR(50), ImprimePropinaSugerida BIT, IdentificaCamarero INT, PRIMARY KEY (CodigoLocal, Terminal));
INSERT INTO CfConfig VALUES
 (1, 1, 4711, 'Bar La Plaza SL', 1, 1, 'A', '1', 0, 1, 2, 0, NULL, 1, 3, 0, 1, 3, 'laplaza', 1, 1),
 (1, 2, 4711, 'Bar La Plaza SL', 0, 1, 'B', '1', 1, 0, NULL, 1, '127.0.0.1', 0, NULL, 1, 0, 0, NULL, 0, 1);

-- Cash Mobile handhelds of the whole installation; number 3 is inactive and not listed.
CREATE TABLE CfCashMobile (NumeroCM INT NOT NULL PRIMARY KEY, Descripcion NVARCHAR(50), IDTerminal INT, Terminal INT, Licencia NVARCHAR(50), NumTerminal INT, ConfigTPV NVARCHAR(4000), TipoConexion INT, IP NVARCHAR(50), Puerto INT, Activo BIT);
INSERT INTO CfCashMobile VALUES
 (1, 'Camarero 1', 101, 11, 'LIC-0001', 1, '{"PermitirFactura":true,"PermitirProforma":false,"Datafono":1}', 1, '127.0.0.1', 8001, 1),
 (2, 'Camarero 2', 102, 12, 'LIC-0002', 2, '{"PermitirFactura":false,"PermitirProforma":false}', 1, '127.0.0.1', 8002, 1),
 (3, 'Retirado', 103, 13, 'LIC-0003', 3, NULL, 1, NULL, NULL, 0);

-- Kitchen screens; number 3 has no name and an unknown type.
CREATE TABLE CfKDS (CodigoLocal INT NOT NULL, NumeroKDS INT NOT NULL, Descripcion NVARCHAR(50), Tipo_KDS INT, PRIMARY KEY (CodigoLocal, NumeroKDS));
INSERT INTO CfKDS VALUES (1, 1, 'Cocina caliente', 2), (1, 2, 'Pase', 3), (1, 3, NULL, 7);

-- Receipt header and footer; '#' is a line break in the source and becomes an empty line.
CREATE TABLE CfCabPieFactura (Codigo INT NOT NULL PRIMARY KEY, Titulo NVARCHAR(50), Cabecera1 NVARCHAR(50), Cabecera2 NVARCHAR(50), Cabecera3 NVARCHAR(50), Cabecera4 NVARCHAR(50), Cabecera5 NVARCHAR(50), Cabecera6 NVARCHAR(50), Pie1 NVARCHAR(50), Pie2 NVARCHAR(50), Pie3 NVARCHAR(50), Pie4 NVARCHAR(50), Pie5 NVARCHAR(50), Pie6 NVARCHAR(50));
INSERT INTO CfCabPieFactura VALUES
 (1, 'BAR LA PLAZA', 'Bar La Plaza SL', 'CIF B00000000', 'Plaza Mayor 1', '28001 Madrid', 'Tel. 910 000 000', '#', 'Gracias por su visita', '#', NULL, NULL, 'IVA incluido', 'Vuelva pronto'),
 (2, 'PROFORMA', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);
