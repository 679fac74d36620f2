-- Stand-in demo seed: the till's Datos database (SQL Server) as a SQLite script, run by the
-- Microsoft.Data.SqlClient stand-in (stubs/SqlServer) when Datos.db is missing or older than this
-- file. One store, CodigoLocal 1 "Bar La Plaza"; its configuration is in Config.sql.
-- Column types are SQL Server's: the stand-in returns each value in its column's type.
-- Seeded source fault: article 1001 appears twice in group 10 (Grup_Cu Posi 10 and 90).

CREATE TABLE Cab_Empresa (CodigoLocal INT NOT NULL PRIMARY KEY, Nombre NVARCHAR(100));
INSERT INTO Cab_Empresa VALUES (1, 'Bar La Plaza');

CREATE TABLE Color (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Color INT, ColorTexto INT, PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO Color VALUES (1, 1, 255, 16777215), (1, 2, 32768, 0);

-- Families: family 3 has a blank name ("Familia 3"); subfamily 21 too ("Subfamilia 21");
-- subfamily 40 has no family and goes under the fallback family 9999.
CREATE TABLE Articulo_FamMayor (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50), PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO Articulo_FamMayor VALUES (1, 1, 'Bebidas'), (1, 2, 'Comidas'), (1, 3, '   ');
CREATE TABLE Articulo_Familia (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50), FamMayor INT, PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO Articulo_Familia VALUES (1, 10, 'Refrescos', 1), (1, 11, 'Licores', 1), (1, 20, 'Bocadillos', 2), (1, 21, '', 2), (1, 30, 'Menús', 3), (1, 40, 'Varios', NULL);

-- Articles: 1003 inactive; 2001 has combos (2002-2004); 2004 opens modifier group 1; 3001/3002
-- ask for modifiers of group 2; 3003 is only in an inactive group line and 5001 only under an
-- inactive group (no sales use); 4001 is a menu header (Menu 3); 4002/4003 are menu dishes (Menu 2).
CREATE TABLE Articulo (CodigoLocal INT NOT NULL, ArticuloID BIGINT NOT NULL, Referencia BIGINT NOT NULL, PLU BIGINT, Descripcion NVARCHAR(100), DescCorta NVARCHAR(50), Familia INT, Extras INT, CantExtras INT, TipoIva INT, Activo BIT, Menu INT, PedirPeso INT, Impresora INT, Color INT, Coste DECIMAL(18,4), PVPInicial DECIMAL(18,4), PRIMARY KEY (CodigoLocal, ArticuloID));
INSERT INTO Articulo VALUES
 (1, 1001, 1001, 11, 'Coca-Cola', 'Coca', 10, NULL, NULL, 2, 1, 0, 0, 1, 1, 0.45, 2.2),
 (1, 1002, 1002, 12, 'Agua mineral', '  ', 10, NULL, NULL, 2, 1, 0, 0, 1, NULL, 0.2, 1.5),
 (1, 1003, 1003, NULL, 'Tónica', NULL, 10, NULL, NULL, 2, 0, 0, 0, 1, NULL, 0.5, 2),
 (1, 2001, 2001, 21, 'Ron', NULL, 11, 0, 0, 3, 1, 0, 0, 1, NULL, 6, 0),
 (1, 2002, 2002, NULL, 'Copa Ron', NULL, 11, 0, 0, 3, 1, 0, 0, 1, NULL, 1.2, 6),
 (1, 2003, 2003, NULL, 'Chupito Ron', NULL, 11, 0, 0, 3, 1, 0, 0, 1, NULL, 0.6, 3),
 (1, 2004, 2004, NULL, 'Ron combinado', NULL, 11, 1, 1, 3, 1, 0, 0, 1, NULL, 1.5, 7.5),
 (1, 3001, 3001, 31, 'Bocadillo jamón', 'Boc. jamón', 20, 2, 1, 2, 1, 0, 0, 2, 2, 1.8, 4.5),
 (1, 3002, 3002, 32, 'Bocadillo queso', NULL, 20, 2, 1, 2, 1, 0, 0, 2, NULL, 1.2, 4),
 (1, 3003, 3003, NULL, 'Tarta de queso', NULL, 21, NULL, NULL, 2, 1, 0, 0, 3, NULL, 1, 4.5),
 (1, 4001, 4001, NULL, 'Menú del día', NULL, 30, NULL, NULL, 2, 1, 3, 0, 2, NULL, 0, 12.5),
 (1, 4002, 4002, NULL, 'Ensalada mixta', NULL, 30, NULL, NULL, 2, 1, 2, 0, 2, NULL, 1.5, 0),
 (1, 4003, 4003, NULL, 'Pollo asado', NULL, 30, NULL, NULL, 2, 1, 2, 0, 2, NULL, 2.5, 0),
 (1, 5001, 5001, NULL, 'Bolsa', NULL, 40, NULL, NULL, 1, 1, 0, 0, 0, NULL, 0.05, 0.1);

-- Prices: price list 1 is the base (CodigoTarifa 1, Tarifa 1); a NULL price is not read.
CREATE TABLE Tarifa_Cu (CodigoLocal INT NOT NULL, ArticuloID BIGINT NOT NULL, CodigoTarifa INT NOT NULL, Tarifa INT NOT NULL, Precio DECIMAL(18,4), PRIMARY KEY (CodigoLocal, ArticuloID, CodigoTarifa, Tarifa));
INSERT INTO Tarifa_Cu VALUES
 (1, 1001, 1, 1, 2.2), (1, 1001, 1, 2, 2.5), (1, 1002, 1, 1, 1.5), (1, 1003, 1, 1, 2), (1, 1003, 1, 2, NULL),
 (1, 2002, 1, 1, 6), (1, 2002, 1, 2, 6.5), (1, 2003, 1, 1, 3), (1, 2004, 1, 1, 7.5),
 (1, 3001, 1, 1, 4.5), (1, 3002, 1, 1, 4), (1, 3003, 1, 1, 4.5), (1, 4001, 1, 1, 12.5),
 (1, 4002, 1, 1, 0), (1, 4003, 1, 1, 1.5), (1, 5001, 1, 1, 0.1);

-- Price lists are Valores rows of Tipo 'Tarifa'; list 3 has a blank name ("Tarifa 3") and a row
-- without ValorInt is not read.
CREATE TABLE Valores (CodigoLocal INT NOT NULL, Tipo NVARCHAR(50) NOT NULL, ValorInt INT, Descripcion NVARCHAR(100));
INSERT INTO Valores VALUES (1, 'Tarifa', 1, 'Salón'), (1, 'Tarifa', 2, 'Terraza'), (1, 'Tarifa', 3, ' '), (1, 'Tarifa', NULL, 'Sin código'), (1, 'IVA', 2, '10 %');

CREATE TABLE Articulo_CBarras (CodigoLocal INT NOT NULL, ArticuloID BIGINT NOT NULL, CodigoBarras NVARCHAR(50));
INSERT INTO Articulo_CBarras VALUES (1, 1001, '5449000000996'), (1, 1002, ' 8410000000029 '), (1, 1002, '   '), (1, 1003, NULL);

-- Article groups (buttons): group 90 is inactive; line Posi 30 of group 20 is inactive.
CREATE TABLE Grup_Ca (CodigoLocal INT NOT NULL, Grupo INT NOT NULL, Descripcion NVARCHAR(50), Activo INT, Color INT, PRIMARY KEY (CodigoLocal, Grupo));
INSERT INTO Grup_Ca VALUES (1, 10, 'Bebidas', 1, 1), (1, 20, 'Comida', 1, 2), (1, 30, 'Menús', NULL, NULL), (1, 90, 'Antiguos', 0, NULL);
CREATE TABLE Grup_Cu (CodigoLocal INT NOT NULL, Grupo INT NOT NULL, Posi INT NOT NULL, ArticuloID BIGINT NOT NULL, Activo INT, PRIMARY KEY (CodigoLocal, Grupo, Posi));
INSERT INTO Grup_Cu VALUES
 (1, 10, 10, 1001, 1), (1, 10, 20, 1002, 1), (1, 10, 30, 1003, 1), (1, 10, 40, 2001, 1), (1, 10, 90, 1001, 1),
 (1, 20, 10, 3001, 1), (1, 20, 20, 3002, 1), (1, 20, 30, 3003, 0),
 (1, 30, 10, 4001, 1), (1, 30, 20, 4002, 1),
 (1, 90, 10, 5001, 1), (1, 90, 20, 4003, 1);

-- Modifier groups: group 3 is inactive; blank lines are not read; Posi runs in tens.
CREATE TABLE Extra_Ca (CodigoLocal INT NOT NULL, Extra INT NOT NULL, Descripcion NVARCHAR(50), Activo INT, Color INT, PRIMARY KEY (CodigoLocal, Extra));
INSERT INTO Extra_Ca VALUES (1, 1, 'Refresco para combinar', 1, 1), (1, 2, 'Tipo de pan', 1, NULL), (1, 3, 'Punto de la carne', 0, NULL);
CREATE TABLE Extra_Cu (CodigoLocal INT NOT NULL, Extra INT NOT NULL, Posi INT NOT NULL, ArticuloID BIGINT, Descripcion NVARCHAR(50), Activo INT, PRIMARY KEY (CodigoLocal, Extra, Posi));
INSERT INTO Extra_Cu VALUES
 (1, 1, 10, 1001, 'Con Coca-Cola', 1), (1, 1, 20, 1003, 'Con tónica', 1), (1, 1, 30, NULL, '   ', 1),
 (1, 2, 10, NULL, 'Pan blanco', 1), (1, 2, 20, NULL, 'Pan integral', 1), (1, 2, 30, NULL, 'Sin gluten', 0),
 (1, 3, 10, NULL, 'Poco hecho', 1), (1, 3, 20, NULL, 'Al punto', 1);

-- Combos of Ron: "Copa ", "Chu. " and "Comb. " match the default formats; "Copa Ron doble"
-- repeats the Copa format. The combinado (2004) has modifiers, so Ron gets a combined group.
CREATE TABLE Articulo_Combo (CodigoLocal INT NOT NULL, ArticuloID BIGINT NOT NULL, Posi INT NOT NULL, Descripcion NVARCHAR(50), ComboID BIGINT, PRIMARY KEY (CodigoLocal, ArticuloID, Posi));
INSERT INTO Articulo_Combo VALUES (1, 2001, 1, 'Copa Ron', 2002), (1, 2001, 2, 'Chu. Ron', 2003), (1, 2001, 3, 'Comb. Ron con refresco', 2004), (1, 2001, 4, 'Copa Ron doble', 2002);

-- Dish types (printers of the till); code 0 is not read and code 3 has a blank name.
CREATE TABLE Impresora (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50), PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO Impresora VALUES (1, 0, 'Ninguna'), (1, 1, 'Barra'), (1, 2, 'Cocina'), (1, 3, '');

CREATE TABLE Empleado_Permi (CodigoLocal INT NOT NULL, CodPermi INT NOT NULL, Descripcion NVARCHAR(50), PRIMARY KEY (CodigoLocal, CodPermi));
INSERT INTO Empleado_Permi VALUES (1, 1, 'Camarero'), (1, 2, 'Encargado'), (1, 3, NULL);

-- Employee 3 has no name ("Empleado 3") and is inactive.
CREATE TABLE Empleado (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Nombre NVARCHAR(50), Direccion NVARCHAR(100), Poblacion NVARCHAR(50), Provincia NVARCHAR(50), Pais NVARCHAR(50), CPostal NVARCHAR(10), NIF NVARCHAR(20), Telefono NVARCHAR(20), Movil NVARCHAR(20), Cargo INT, ClaveAcceso INT, Permisos INT, TarjetaID BIGINT, Activo BIT, PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO Empleado VALUES
 (1, 1, 'Ana García', 'Calle Sol 3', 'Madrid', 'Madrid', 'España', '28013', '00000000T', '910 000 001', '600 000 001', 2, 1234, 2, 900001, 1),
 (1, 2, 'Luis Pérez', NULL, 'Getafe', ' ', NULL, NULL, NULL, NULL, '600000002', 1, 0, NULL, NULL, 1),
 (1, 3, '  ', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1, NULL, 1, NULL, 0);

-- Tables of the rooms in Config.CfPlano_Cu; table 3 is blocked.
CREATE TABLE Mesas (CodigoLocal INT NOT NULL, Sala INT NOT NULL, Mesa INT NOT NULL, Personas INT, Bloqueada BIT, TipoMesa INT, PedirPersonas BIT, PRIMARY KEY (CodigoLocal, Sala, Mesa));
INSERT INTO Mesas VALUES (1, 1, 1, 4, 0, 1, 1), (1, 1, 2, 4, 0, 1, 1), (1, 1, 3, 6, 1, 2, 1), (1, 2, 21, 2, 0, 1, 0), (1, 2, 22, 8, 0, 3, 1);

-- Customers: ticket customer 3 has a blank name and is not read; delivery names and addresses
-- come in parts.
CREATE TABLE ClienteTicket (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Tarjeta INT, Nombre NVARCHAR(100), Direccion NVARCHAR(100), Poblacion NVARCHAR(50), Provincia NVARCHAR(50), CPostal NVARCHAR(10), Telefono NVARCHAR(20), Telefono2 NVARCHAR(20), CIF NVARCHAR(20), EMail NVARCHAR(100), Activo BIT, Memo NVARCHAR(4000), Pais NVARCHAR(50), PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO ClienteTicket VALUES
 (1, 1, 5001, 'Juan López', 'Calle Luna 5', 'Madrid', 'Madrid', '28004', '910 000 010', NULL, '00000001R', 'juan@example.com', 1, 'Cliente habitual', 'España'),
 (1, 2, NULL, ' María Ruiz ', NULL, 'Alcalá', NULL, NULL, '600 000 011', ' ', NULL, NULL, 0, '  ', NULL),
 (1, 3, NULL, '   ', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1, NULL, NULL);
CREATE TABLE ClienteEnCuenta (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Tarjeta INT, Nombre NVARCHAR(100), Direccion NVARCHAR(100), Poblacion NVARCHAR(50), Provincia NVARCHAR(50), CPostal NVARCHAR(10), Telefono NVARCHAR(20), Telefono2 NVARCHAR(20), CIF NVARCHAR(20), eMail NVARCHAR(100), Activo BIT, PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO ClienteEnCuenta VALUES
 (1, 1, 7001, 'Construcciones Ejemplo SL', 'Polígono Norte 7', 'Madrid', 'Madrid', '28050', '910 000 020', NULL, 'B00000001', 'admin@example.com', 1),
 (1, 2, NULL, 'Hotel Centro', NULL, 'Madrid', NULL, NULL, NULL, NULL, NULL, NULL, NULL);
CREATE TABLE Delivery_Cliente (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Telefono NVARCHAR(20), Nombre NVARCHAR(50), Apellido1 NVARCHAR(50), Apellido2 NVARCHAR(50), Direccion NVARCHAR(100), Numero NVARCHAR(10), Escalera NVARCHAR(10), Piso NVARCHAR(10), Puerta NVARCHAR(10), Bloque NVARCHAR(10), Urbanizacion NVARCHAR(50), CPostal NVARCHAR(10), Poblacion NVARCHAR(50), Provincia NVARCHAR(50), EMail NVARCHAR(100), Observaciones NVARCHAR(500), PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO Delivery_Cliente VALUES
 (1, 1, '600000031', ' Ana ', NULL, 'Ruiz', 'Mayor', '12', 'B', '3', NULL, NULL, 'Los Pinos', '28001', 'Madrid', 'Madrid', NULL, 'Llamar al llegar'),
 (1, 2, '600000032', NULL, 'Gómez', NULL, NULL, '7', NULL, NULL, NULL, NULL, NULL, NULL, 'Getafe', NULL, 'gomez@example.com', NULL),
 (1, 3, '600000033', '  ', NULL, ' ', 'Sol', '1', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);

-- Cash movement concepts: 3 has no Entrada (an exit) and is inactive; 4 is blank and not read.
CREATE TABLE MvtDesc (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50), Entrada BIT, Activo BIT, PRIMARY KEY (CodigoLocal, Codigo));
INSERT INTO MvtDesc VALUES (1, 1, 'Fondo de caja', 1, 1), (1, 2, 'Pago a proveedor', 0, 1), (1, 3, 'Propinas', NULL, 0), (1, 4, '  ', 1, 1);

-- Tables read only for the post-migration checklist; Password is never selected.
CREATE TABLE CfProcesos (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50), Mail NVARCHAR(100), Password NVARCHAR(50));
INSERT INTO CfProcesos VALUES (1, 1, 'Cierre diario', 'cierre@example.com', 'secreto'), (1, 2, 'Copia de seguridad', NULL, NULL);
CREATE TABLE CfCentroVenta (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50));
INSERT INTO CfCentroVenta VALUES (1, 1, 'Salón'), (1, 2, 'Terraza');
CREATE TABLE CfZonasFac (CodigoLocal INT NOT NULL, Zona INT NOT NULL, Descripcion NVARCHAR(50), FEdit DATETIME);
INSERT INTO CfZonasFac VALUES (1, 2, 'Zona terraza', '2024-03-01 09:30:00'), (1, 1, 'Zona salón', '2024-01-15 10:00:00');
CREATE TABLE CfPromocion (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50), Descuento DECIMAL(9,2), Familias NVARCHAR(200));
INSERT INTO CfPromocion VALUES (1, 1, 'Happy hour', 20, '10;11'), (1, 2, 'Menú infantil', 10.5, '30');
CREATE TABLE Formas_Cobro (CodigoLocal INT NOT NULL, Codigo INT NOT NULL, Descripcion NVARCHAR(50), Efectivo BIT, Tarjeta BIT, Ticket BIT, Cuenta BIT, Banco BIT, Internet BIT, Pendiente BIT, Habitacion BIT, Imagen VARBINARY(8000));
INSERT INTO Formas_Cobro VALUES
 (1, 1, 'Efectivo', 1, 0, 0, 0, 0, 0, 0, 0, X'89504E47'),
 (1, 2, 'Tarjeta', 0, 1, 0, 0, 0, 0, 0, 0, NULL),
 (1, 3, 'Invitación', 0, 0, 0, 0, 0, 0, 0, 0, NULL);
