/*
 * Tests the EvroTra service against the substitute certifier, running the "enviar" command on
 * invoices seeded into the database and then reading both the T_FEL rows and the documents the
 * substitute recorded. The constructor writes the EvroTra settings before every test, because
 * xUnit builds a new instance for each one. AssertEnviada links the two sides by checking that the
 * T_FEL row was derived from the returned UUID. The remaining tests cover cancelling invoices,
 * reusing a registration already made under the same REF1, keeping special characters unchanged,
 * and stopping early on a wrong apikey, a missing parameter or an invoice without lines.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace eSFA_FEL.Tests
{
    /// <summary>
    /// EvroTra: token, verificación, firma y registro de facturas, y su anulación, con el certificador sustituto.
    /// </summary>
    public class EvroTraTests : Entorno
    {
        /// <summary>
        /// Fixed REF1 given to the seeded invoices; the substitute is expected to use it as the Id
        /// of the registered document.
        /// </summary>
        private const string Ref1 = "8A3F2B1C-1234-4ABC-9DEF-0123456789AB";

        public EvroTraTests()
        {
            ConfigurarEvroTra();
        }

        /// <summary>
        /// Checks that the T_FEL row for series A-1 is in state S and was derived from the UUID.
        /// The series is the first group, the preimpreso is the second and third groups joined and
        /// read as hex, and the authorization is the whole UUID. For example,
        /// "8A3F2B1C-1234-4ABC-…" gives series 8A3F2B1C and preimpreso 0x12344ABC = 305416892.
        /// </summary>
        private static void AssertEnviada(decimal docNum, string uuid)
        {
            var partes = uuid.Split('-');
            var fel = Fel("A-1", docNum);
            Assert.Equal(new object[] { "S", partes[0], long.Parse(partes[1] + partes[2], NumberStyles.HexNumber).ToString(), uuid },
                new[] { fel["FEL_ESTADO"], fel["FEL_SERIE"], fel["FEL_PREIMPRESO"], fel["FEL_AUT"] });
        }

        [Fact]
        public void Enviar_CertificaLaFacturaConElUuidDelRegistro()
        {
            Factura(1, 100, ref1: Ref1);

            Ejecutar("EvroTra", null, "enviar");

            // Single also asserts that exactly one document reached the certifier.
            var documento = Certificador.Documentos.Single();
            Assert.Equal(Ref1, documento.Id);
            AssertEnviada(100, documento.Autorizacion);
            // Items are compared in order as "description|total"; totals carry two decimals, and
            // 20.00 + 5.00 must equal the GranTotal of 25.00.
            var items = documento.Xml.Descendants().Where(e => e.Name.LocalName == "Item").ToList();
            Assert.Equal(new[] { "Cerveza|20.00", "Agua|5.00" }, items.Select(i => i.Elements().First(e => e.Name.LocalName == "Descripcion").Value + "|" + i.Elements().First(e => e.Name.LocalName == "Total").Value));
            Assert.Equal("25.00", documento.Xml.Descendants().First(e => e.Name.LocalName == "GranTotal").Value);
        }

        [Fact]
        public void Enviar_AnulaLaFacturaCanceladaYLaDesconocidaQuedaEnIntento()
        {
            Factura(1, 100, ref1: Ref1);
            Ejecutar("EvroTra", null, "enviar");
            // Document 101 is never certified by the substitute, so the list still holds only
            // invoice 100.
            Factura(2, 101, "S", "Y");
            // Gives 101 an authorization the substitute never registered, so cancelling it gets a
            // NotFound answer.
            Sql("UPDATE T_FEL SET FEL_AUT = '00000000-0000-0000-0000-000000000000' WHERE DOC_NUM = 101");
            // This has no WHERE clause, so it marks both invoices as cancelled for the second run.
            Sql("UPDATE T_INVOICE SET CANCELED = 'Y'");

            Ejecutar("EvroTra", null, "enviar");

            Assert.True(Certificador.Documentos.Single().Anulado);
            Assert.Equal("A", Fel("A-1", 100)["FEL_ESTADO"]);
            var desconocida = Fel("A-1", 101);
            Assert.Equal(new object[] { "I", "HTTP Request Failed NotFound" }, new[] { desconocida["FEL_ESTADO"], desconocida["FEL_ERROR"] });
        }

        [Fact]
        public void Enviar_FacturaYaRegistradaBajoSuRef1TomaElUuidDelRegistro()
        {
            Factura(1, 100, ref1: Ref1);
            Ejecutar("EvroTra", null, "enviar");
            // The second invoice reuses the same REF1. Single proves that no new registration was
            // made, and 101 must take the UUID already registered.
            Factura(2, 101, ref1: Ref1);

            Ejecutar("EvroTra", null, "enviar");

            AssertEnviada(101, Certificador.Documentos.Single().Autorizacion);
        }

        [Fact]
        public void Enviar_NombreYDescripcionLleganAlCertificadorComoEstan()
        {
            Factura(1, 100);
            // The ampersand has to be escaped in the XML that is sent; the assertions read parsed
            // values, so the text must come back exactly as it was stored.
            Sql("UPDATE T_INVOICE SET CARD_NAME = 'Perez & Hijos'");
            Sql("UPDATE T_INVOICE_ROW SET DESCRIPTION = 'Cerveza 1/2' WHERE LINE_NUM = 1");

            Ejecutar("EvroTra", null, "enviar");

            var dte = Certificador.Documentos.Single().Xml;
            Assert.Equal("Perez & Hijos", (string)dte.Descendants().Single(e => e.Name.LocalName == "Receptor").Attribute("NombreReceptor"));
            Assert.Equal("Cerveza 1/2", dte.Descendants().First(e => e.Name.LocalName == "Descripcion").Value);
        }

        [Fact]
        public void Enviar_ApikeyIncorrectaNoCertificaNada()
        {
            Sql("DELETE FROM T_CONFIG");
            // Clears every setting and writes them again with a different credential, which the
            // substitute rejects.
            ConfigurarEvroTra("otra");
            Factura(1, 100);

            var salida = Ejecutar("EvroTra", null, "enviar");

            Assert.Contains("[ERROR]Usuario o apikey incorrectos", salida);
            Assert.Empty(Certificador.Documentos);
            // After the rejection the invoice stays in state C, untouched.
            Assert.Equal("C", Fel("A-1", 100)["FEL_ESTADO"]);
        }

        [Fact]
        public void Enviar_SinUnParametroNoEnviaNadaYLoNombra()
        {
            Factura(1, 100);
            // Removing a single setting must stop the whole run, and the error message must name
            // the missing key.
            Sql("DELETE FROM T_CONFIG WHERE ITEM_ID = 'FEL_UrlVerificar'");

            var salida = Ejecutar("EvroTra", null, "enviar");

            Assert.Contains("No se ha podido encontrar el parámetro: FEL_UrlVerificar en la base de datos", salida);
            Assert.Empty(Certificador.Documentos);
        }

        [Fact]
        public void Enviar_FacturaSinLineasNoSeEnvia()
        {
            Factura(1, 100, conLineas: false);

            var salida = Ejecutar("EvroTra", null, "enviar");

            Assert.Contains("La factura con Serie A-1 y número de documento 100 no tiene agregado ningun detalle.", salida);
            Assert.Empty(Certificador.Documentos);
        }
    }
}
