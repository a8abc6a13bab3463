/*
 * Tests the "errores" and "actualizar" commands for each service. The first writes the T_FEL rows
 * in state E to a DataTable XML file; the second reads that file back and writes the edits to the
 * database. The constructor seeds four invoices in states E, E, S and C, plus a row in route R2
 * with the same series and number as invoice 100. That row shows that a correction reaches only
 * the intended row.
 */
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace eSFA_FEL.Tests
{
    /// <summary>
    /// errores y actualizar, por cada implementación de IServicio.
    /// </summary>
    public class ProgramaTests : Entorno
    {
        /// <summary>
        /// Temporary path shared by both commands; it carries the exported table out and the edited
        /// table back in.
        /// </summary>
        private readonly string _archivo = Path.GetTempFileName();

        public ProgramaTests()
        {
            Factura(1, 100, "E");
            Factura(2, 101, "E");
            Factura(3, 102, "S");
            Factura(4, 103, "C");
            // Only the two rows in state E get the error text that the later assertions look for.
            Sql("UPDATE T_FEL SET FEL_ERROR = 'NIT no valido' WHERE FEL_ESTADO = 'E'");
            // Misma serie y número en otra ruta: no debe tocarse al corregir la primera
            Sql("INSERT INTO T_FEL (DOC_NUM, SERIES, ROUTE_ID, CARD_NAME, NIT, FEL_ESTADO) VALUES (100, 'A-1', 'R2', 'Otra ruta', '55', 'S')");
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        [InlineData("EvroTra")]
        public void Errores_ListaSoloLosDocumentosEnError(string servicio)
        {
            var salida = Ejecutar(servicio, null, "errores", _archivo);

            var tabla = new DataTable();
            tabla.ReadXml(_archivo);
            // The rows are sorted so the order in the file does not matter; 102, 103 and the R2
            // row must not appear.
            Assert.Equal(new[] { "100", "101" }, tabla.Rows.Cast<DataRow>().Select(r => (string)r["DOC_NUM"]).OrderBy(n => n));
            Assert.All(tabla.Rows.Cast<DataRow>(), r => Assert.Equal("NIT no valido", r["FEL_ERROR"]));
            Assert.Contains("2 documentos con error.", salida);
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        [InlineData("EvroTra")]
        public void Actualizar_EscribeLaCorreccionEnSuFilaYEnNingunaOtra(string servicio)
        {
            // Round trip: export the error rows, edit row 100, and save with its schema so ReadXml
            // inside "actualizar" can load the table.
            Ejecutar(servicio, null, "errores", _archivo);
            var tabla = new DataTable();
            tabla.ReadXml(_archivo);
            var fila = tabla.Rows.Cast<DataRow>().Single(r => (string)r["DOC_NUM"] == "100");
            fila["CARD_NAME"] = "Juan Pérez López";
            fila["ADDRESS"] = "Zona 10";
            fila["NIT"] = "7654321";
            fila["FEL_ESTADO"] = "C";
            fila["FEL_ERROR"] = "";
            tabla.WriteXml(_archivo, XmlWriteMode.WriteSchema);

            Ejecutar(servicio, null, "actualizar", _archivo);

            var corregida = Fel("A-1", 100);
            Assert.Equal(new object[] { "Juan Pérez López", "Zona 10", "7654321", "C", "" },
                new[] { corregida["CARD_NAME"], corregida["ADDRESS"], corregida["NIT"], corregida["FEL_ESTADO"], corregida["FEL_ERROR"] });
            // The R2 row has the same series and number, yet it must keep its values, so the
            // update has to match more than those two fields.
            var otraRuta = Fel("A-1", 100, "R2");
            Assert.Equal(new object[] { "Otra ruta", "55", "S" }, new[] { otraRuta["CARD_NAME"], otraRuta["NIT"], otraRuta["FEL_ESTADO"] });
            // Invoice 101 was also in the file, unedited, and must keep its NIT, state and error.
            var otraFactura = Fel("A-1", 101);
            Assert.Equal(new object[] { "123-4", "E", "NIT no valido" }, new[] { otraFactura["NIT"], otraFactura["FEL_ESTADO"], otraFactura["FEL_ERROR"] });
        }
    }
}
