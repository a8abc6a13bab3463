/*
 * Runs the same scenarios against the Guatefacturas substitute for the GF and Jaltatia services
 * through xUnit theories, and checks the T_FEL rows against the documents the certifier recorded,
 * in the order it received them. Credit notes are sent only when the UseCreditNote override is
 * passed to Ejecutar; tests that pass null leave them out. The cases are: an invoice followed by
 * its credit note, cancellations that the certifier accepts, does not know or rejects, a credit
 * note whose invoice has no T_FEL row, a missing parameter, an invoice without lines, wrong
 * credentials, and no certifier at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace eSFA_FEL.Tests
{
    /// <summary>
    /// GF y Jaltatia: envío y anulación con el servicio de Guatefacturas (sustituto).
    /// </summary>
    public class GuatefacturasTests : Entorno
    {
        /// <summary>
        /// Extra setting passed to Ejecutar that turns on credit notes; the other tests pass null
        /// and send invoices only.
        /// </summary>
        private static readonly Dictionary<string, string> ConNotasCredito = new Dictionary<string, string> { ["UseCreditNote"] = "S" };

        public GuatefacturasTests()
        {
            ConfigurarGuatefacturas();
        }

        /// <summary>
        /// Compares the T_FEL row with the document at the given index in the certifier's arrival
        /// order: state S, plus the series, preimpreso and authorization the certifier assigned.
        /// </summary>
        private void AssertCertificado(string serie, decimal docNum, int indice)
        {
            var documento = Certificador.Documentos[indice];
            var fel = Fel(serie, docNum);
            Assert.Equal(new object[] { "S", documento.Serie, documento.Preimpreso.ToString(), documento.Autorizacion },
                new[] { fel["FEL_ESTADO"], fel["FEL_SERIE"], fel["FEL_PREIMPRESO"], fel["FEL_AUT"] });
        }

        /// <summary>
        /// Both services share the flow, but each leaves a different ESFA_STATUS on the invoice:
        /// "-" for GF and "0" for Jaltatia.
        /// </summary>
        [Theory]
        [InlineData("GF", "-")]
        [InlineData("Jaltatia", "0")]
        public void Enviar_CertificaLaFacturaYLuegoSuNotaDeCreditoConSuDocumentoAsociado(string servicio, string estadoFactura)
        {
            Factura(1, 100);
            NotaCredito(50, 7, 100);

            Ejecutar(servicio, ConNotasCredito, "enviar");

            // The invoice must be certified first (index 0), because the credit note's associated
            // document has to carry the invoice's certified series and preimpreso.
            Assert.Equal(2, Certificador.Documentos.Count);
            AssertCertificado("A-1", 100, 0);
            AssertCertificado("NC-1", 7, 1);
            var factura = Certificador.Documentos[0];
            var asociado = Certificador.Documentos[1].Xml.Element("Detalles").Element("DocAsociados");
            Assert.Equal(new[] { factura.Serie, factura.Preimpreso.ToString() }, new[] { asociado.Element("DASerie").Value, asociado.Element("DAPreimpreso").Value });
            // The credit note receives its own certified series, FEL2-10, which differs from the
            // invoice's.
            Assert.Equal("FEL2-10", Certificador.Documentos[1].Serie);
            Assert.Equal(estadoFactura, Valor("SELECT ESFA_STATUS FROM T_INVOICE"));
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        public void Enviar_AnulaLaFacturaCanceladaYLaQueElCertificadorNoConoceQuedaEnIntento(string servicio)
        {
            Factura(1, 100);
            Ejecutar(servicio, null, "enviar");
            Factura(2, 101, "S", "Y");
            // Points 101 at a series and preimpreso the substitute never issued; the expected
            // error repeats them as "FEL2-1-99".
            Sql("UPDATE T_FEL SET FEL_SERIE = 'FEL2-1', FEL_PREIMPRESO = '99' WHERE DOC_NUM = 101");
            Sql("UPDATE T_INVOICE SET CANCELED = 'Y'");

            var salida = Ejecutar(servicio, null, "enviar");

            // The program output is passed as the failure message so the run's log is visible if
            // the cancellation did not happen.
            Assert.True(Certificador.Documentos[0].Anulado, salida);
            Assert.Equal("A", Fel("A-1", 100)["FEL_ESTADO"]);
            // A successful cancellation must also set CANCEL_DATE on the invoice.
            Assert.IsType<DateTime>(Valor("SELECT CANCEL_DATE FROM T_INVOICE WHERE DOC_NUM = 100"));
            var desconocida = Fel("A-1", 101);
            Assert.Equal(new object[] { "I", "No existe el documento FEL2-1-99 del emisor 1234567" }, new[] { desconocida["FEL_ESTADO"], desconocida["FEL_ERROR"] });
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        public void Enviar_AnulacionRechazadaPorElCertificadorNoSeDaPorAnulada(string servicio)
        {
            Factura(1, 100);
            Ejecutar(servicio, null, "enviar");
            // Marks the certifier's copy as already cancelled so that it refuses the new
            // cancellation; the row must then go to state I, not A.
            Certificador.Documentos[0].Anulado = true;
            Sql("UPDATE T_INVOICE SET CANCELED = 'Y'");

            Ejecutar(servicio, null, "enviar");

            Assert.Equal("I", Fel("A-1", 100)["FEL_ESTADO"]);
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        public void Enviar_NotaDeCreditoDeFacturaSinFilaEnT_FELNoDetieneLasDemas(string servicio)
        {
            Factura(1, 100);
            Factura(2, 101);
            Ejecutar(servicio, null, "enviar");
            // Removes invoice 100's T_FEL row so its credit note cannot find the certified
            // invoice.
            Sql("DELETE FROM T_FEL WHERE DOC_NUM = 100");
            NotaCredito(50, 7, 100);
            NotaCredito(51, 8, 101);

            Ejecutar(servicio, ConNotasCredito, "enviar");

            // Credit note 7 stays in state C while credit note 8 is still certified, so one
            // failure does not stop the rest of the batch.
            Assert.Equal(new object[] { "C", "S" }, new[] { Fel("NC-1", 7)["FEL_ESTADO"], Fel("NC-1", 8)["FEL_ESTADO"] });
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        public void Enviar_SinUnParametroNoEnviaNadaYLoNombra(string servicio)
        {
            Factura(1, 100);
            // Both services read GF_IdMaquina, so removing it blocks sending for either one, and
            // the T_FEL row stays in state C.
            Sql("DELETE FROM T_CONFIG WHERE ITEM_ID = 'GF_IdMaquina'");

            var salida = Ejecutar(servicio, null, "enviar");

            Assert.Contains("No se ha podido encontrar el parámetro: GF_IdMaquina en la base de datos", salida);
            Assert.Empty(Certificador.Documentos);
            Assert.Equal("C", Fel("A-1", 100)["FEL_ESTADO"]);
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        public void Enviar_FacturaSinLineasNoSeEnvia(string servicio)
        {
            Factura(1, 100, conLineas: false);

            var salida = Ejecutar(servicio, null, "enviar");

            Assert.Contains("La factura con Serie A-1 y número de documento 100 no tiene agregado ningun detalle.", salida);
            Assert.Empty(Certificador.Documentos);
        }

        [Fact]
        public void EnviarJaltatia_NotaDeCreditoDeFacturaSinCertificarEsperaASuFactura()
        {
            // The invoice is left in state E, so it is not certified yet; its credit note must not
            // be sent and keeps state C.
            Factura(1, 100, "E");
            NotaCredito(50, 7, 100);

            var salida = Ejecutar("Jaltatia", null, "enviar");

            Assert.Contains("no ha sido procesada aun", salida);
            Assert.Empty(Certificador.Documentos);
            Assert.Equal("C", Fel("NC-1", 7)["FEL_ESTADO"]);
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        public void Enviar_CredencialesIncorrectasDejanLaRespuestaDelCertificadorEnError(string servicio)
        {
            Sql("DELETE FROM T_CONFIG");
            // With the wrong credential the certifier does answer, and its message is stored as
            // the error with state E.
            ConfigurarGuatefacturas("otra");
            Factura(1, 100);

            Ejecutar(servicio, null, "enviar");

            var fel = Fel("A-1", 100);
            Assert.Equal(new object[] { "E", "Usuario o clave incorrectos" }, new[] { fel["FEL_ESTADO"], fel["FEL_ERROR"] });
        }

        [Theory]
        [InlineData("GF")]
        [InlineData("Jaltatia")]
        public void Enviar_SinCertificadorElDocumentoSigueEnContingencia(string servicio)
        {
            // Disposing the substitute first means no request can be answered; the document must
            // stay in contingency (state C) with the generic error prefix.
            Certificador.Dispose();
            Factura(1, 100);

            Ejecutar(servicio, null, "enviar");

            var fel = Fel("A-1", 100);
            Assert.Equal("C", fel["FEL_ESTADO"]);
            Assert.StartsWith("ERR_WS_GEN_FEL: ERROR FATAL AL GENERAR DATOS", (string)fel["FEL_ERROR"]);
        }
    }
}
