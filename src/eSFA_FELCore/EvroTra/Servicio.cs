/*
 * Certifies pending invoices and annuls cancelled ones against remote electronic-invoicing
 * endpoints, and keeps each invoice's status row in T_FEL. EnviarDocumentos runs two passes in
 * order. Contingency rows in state "C" go through token, verify, sign and certify calls, and
 * cancelled invoices in state 'S' or 'I' go through a JSON annulment call. Both passes read the
 * look-back window from app settings and the issuer and endpoint values from T_CONFIG, build an
 * XML document from the invoice and its rows, and write the outcome back to T_FEL. Progress text,
 * request XML, errors and per-document result lines all leave through ReportarItem via
 * PublicarMensaje, while ObtenerDocumentosErroneos hands a table of error rows to
 * GetDocumentosErroneos and ActualizarDocumentos writes edited rows back.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using eSFA_FELEntidades;
using eSFA_FELCore.Tipos;
using System.Web.Services.Protocols;
using System.Data;
using System.Data.Entity.Migrations;
using System.Collections.Generic;
using eSFA_FELCore.Entidades;
using System.Linq;
using eSFA_FELCore.EvroTra.DTO;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using eSFA_FELEntidades.Clases;
using System.Net.Http;
using eSFA_FELCore.EvroTra.DTO.FELRequest;
using eSFA_FELCore.EvroTra.DTO.FELResponse;
using eSFA_FELCore.EvroTra.DTO.FELResponse.FirmaDocumento;
using eSFA_FELCore.EvroTra.DTO.FELResponse.RegistrarDocumento;
using eSFA_FELCore.EvroTra.DTO.FELResponse.SolicitarToken;
using eSFA_FELCore.EvroTra.DTO.FELResponse.ValidarDocumento;
using System.Net;

namespace eSFA_FELCore.EvroTra
{
    /// <summary>
    /// Holds no state besides the three events; every method opens its own contexts or HttpClient,
    /// so calls share nothing but the attached handlers.
    /// </summary>
    public class Servicio : IServicio
    {
        /// <summary>
        /// Raised with an EventParameters as the sender and null arguments; it carries both plain
        /// messages from PublicarMensaje and the result lines returned by GuardarResultadoFel and
        /// GuardarResultadoAnulacionFel.
        /// </summary>
        public event EventHandler ReportarItem;
        public event EventHandler WriteLog;
        /// <summary>
        /// Raised by LlenarGridErrores with the error DataTable passed as the sender argument.
        /// </summary>
        public event EventHandler GetDocumentosErroneos;

        /// <summary>
        /// Writes edited status values back to T_FEL, matching each row on ROUTE_ID, SERIES and
        /// DOC_NUM; rows without a match are skipped silently. The table must carry every column
        /// read below or the indexer throws; the table built by LlenarGridErrores has all of them.
        /// </summary>
        public void ActualizarDocumentos(DataTable data)
        {
            using (eSFAEntities e = new eSFAEntities())
            {
                foreach (DataRow row in data.Rows)
                {
                    string route_id = row["ROUTE_ID"].ToString();
                    string series = row["SERIES"].ToString();
                    // DOC_NUM goes through its string form, so a non-numeric value throws
                    // FormatException here; because SaveChanges only runs after the loop, one bad
                    // row leaves every row unsaved.
                    decimal doc_num = Convert.ToDecimal(row["DOC_NUM"].ToString());
                    T_FEL f = e.T_FEL.FirstOrDefault(
                        x => x.ROUTE_ID == route_id &&
                        x.SERIES == series &&
                        x.DOC_NUM == doc_num);
                    if (f != null)
                    {
                        f.CARD_NAME = row["CARD_NAME"].ToString();
                        f.ADDRESS = row["ADDRESS"].ToString();
                        f.NIT = row["NIT"].ToString();
                        f.FEL_ESTADO = row["FEL_ESTADO"].ToString();
                        f.FEL_ERROR = row["FEL_ERROR"].ToString();

                        // f comes from this context's own query, so it is already tracked and its
                        // new values go out with the single SaveChanges below.
                        e.T_FEL.AddOrUpdate(f);
                    }
                }
                // One SaveChanges for the whole table, so all matched rows are committed together
                // or not at all.
                e.SaveChanges();
            }
        }

        /// <summary>
        /// Contingencies run before annulments; each pass opens its own contexts and catches its
        /// own exceptions, so a failure in the first does not stop the second.
        /// </summary>
        public void EnviarDocumentos()
        {
            PublicarMensaje("*******************************************", false);
            PublicarMensaje("Proceso Iniciado...", false);

            ProcesarContingencias();
            ProcesarAnulaciones();

            PublicarMensaje("Proceso Finalizado", false);
            PublicarMensaje("*******************************************", false);
        }

        /// <summary>
        /// Annuls invoices whose T_FEL row is in state 'S' or 'I' and whose T_INVOICE has CANCELED
        /// = 'Y' inside the look-back window. For each one it builds the annulment XML, posts it
        /// through AnularDocumento with FEL_AUT as identifier and records Anulado or IntentoAnular
        /// through direct SQL; exceptions for one document are logged and the loop moves on.
        /// </summary>
        public void ProcesarAnulaciones()
        {
            try
            {
                using (eSFAEntities db = new eSFAEntities())
                {
                    using (eSFADocsEntities dbd = new eSFADocsEntities())
                    {
                        // DiasHistorico is a count whose unit depends on MedidaTiempo; a missing
                        // setting gives Convert.ToInt32(null) = 0, so the window starts at today's
                        // midnight.
                        int dias = Convert.ToInt32(ConfigurationManager.AppSettings["DiasHistorico"]);
                        // Days is the default unit, counted from today's midnight: with
                        // DiasHistorico = 3 the window opens at midnight three days back.
                        // MedidaTiempo "H" makes it now minus 3 hours and "M" now minus 3 minutes;
                        // any other value keeps days.
                        var fechaBusqueda = DateTime.Today.AddDays(-dias);
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") &&
                            ConfigurationManager.AppSettings["MedidaTiempo"] == "H")
                        {
                            fechaBusqueda = DateTime.Now.AddHours(-dias);
                        }
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") &&
                            ConfigurationManager.AppSettings["MedidaTiempo"] == "M")
                        {
                            fechaBusqueda = DateTime.Now.AddMinutes(-dias);
                        }

                        // Database.SqlQuery returns entities the context does not track, so
                        // changes to these T_FEL objects are not saved by SaveChanges; that is why
                        // GuardarResultadoAnulacionFel writes T_FEL with explicit SQL. The cutoff
                        // is formatted into the query text as yyyyMMdd HH:mm:ss.
                        var documentos = db.Database.SqlQuery<T_FEL>("SELECT * " +
                                                                     "FROM T_FEL TF " +
                                                                     "INNER JOIN T_INVOICE TI ON TI.SERIES = TF.SERIES AND TI.DOC_NUM = TF.DOC_NUM " +
                                                                     "WHERE TF.FEL_ESTADO in ('S','I') " +
                                                                     $" AND TI.CANCELED = 'Y' AND TI.CREATE_DATE >= '{fechaBusqueda:yyyyMMdd HH:mm:ss}'");

                        // Count() runs the query once for the total, and the foreach below runs it
                        // a second time.
                        var totalDocs = documentos.Count();
                        PublicarMensaje($"*****Procesando Anulaciones*****", true);
                        PublicarMensaje($"Se econtrarón {totalDocs} documentos para procesar.", false);

                        var contadorDocs = 0;

                        foreach (var fel in documentos)
                        {
                            try
                            {
                                contadorDocs++;
                                PublicarMensaje($"Procesando el documento {contadorDocs} de {totalDocs}.", false);
                                // The invoice is loaded again through the tracked set to reach its
                                // detail rows through T_INVOICE_ROW; the first match on SERIES and
                                // DOC_NUM is used.
                                var factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == fel.SERIES && x.DOC_NUM == fel.DOC_NUM);

                                if (factura == null)
                                {
                                    PublicarMensaje($"No se encontro la factura con Serie {fel.SERIES} y número de documento {fel.DOC_NUM}.", true);
                                    continue;
                                }

                                // Invoices without detail rows are skipped with their state
                                // untouched, so they are selected again on later runs while they
                                // stay inside the window.
                                if (factura.T_INVOICE_ROW.Count <= 0)
                                {
                                    PublicarMensaje($"La factura con Serie {fel.SERIES} y número de documento {fel.DOC_NUM} no tiene agregado ningun detalle.", true);
                                    continue;
                                }

                                // Configuration is re-read for every document. ToDictionary throws
                                // on a duplicate ITEM_ID, and SYSTEM_COMPANY_ID is not part of the
                                // key, so one ITEM_ID under two companies sends this document to
                                // the catch below.
                                var parametros = db.Database
                                        .SqlQuery<ParametrosDeConfiguracion>("SELECT SYSTEM_COMPANY_ID, ITEM_ID, VALUE FROM T_CONFIG")
                                        .ToDictionary(x => x.ITEM_ID, x => x.VALUE);

                                // On failure p names the first missing key in ValidarParametros'
                                // order.
                                if (!ValidarParametros(parametros, out string p))
                                {
                                    PublicarMensaje($"No se ha podido encontrar el parámetro: {p} en la base de datos", true);
                                    continue;
                                }

                                // FEL_UsuarioNit is both the issuer NIT inside the annulment XML
                                // and the nitEmisor sent in the request body.
                                var xmlAnulacion = ConvertirAnulacionXml(factura, fel, parametros["FEL_UsuarioNit"]);

                                // Serializes with the dte prefix bound to the 0.1.0 namespace URI;
                                // StringWriterUtf8 makes the XML declaration say utf-8.
                                var s = new XmlSerializer(typeof(GTAnulacionDocumento));
                                XmlSerializerNamespaces name = new XmlSerializerNamespaces();
                                name.Add("dte", "http://www.sat.gob.gt/dte/fel/0.1.0");
                                string xmlObj;
                                using (var writer = new StringWriterUtf8())
                                {
                                    s.Serialize(writer, xmlAnulacion, name);
                                    xmlObj = writer.ToString();
                                    // Strips literal backslash-quote and backslash-n sequences
                                    // from the serialized text.
                                    xmlObj = xmlObj.Replace("\\\"", "\"").Replace("\\n", string.Empty);
                                }

                                PublicarMensaje(xmlObj, false);

                                // FEL_AUT, the UUID stored when the invoice was certified,
                                // identifies the document being annulled; the copy-email argument
                                // is always empty here.
                                var responseAnulacion = AnularDocumento(xmlObj,
                                    fel.FEL_AUT,
                                    parametros["FEL_UsuarioNit"],
                                    string.Empty,
                                    parametros["FEL_Usuario"],
                                    parametros["FEL_Llave"],
                                    parametros);

                                #region "Procesar Documento"
                                // Every outcome is persisted: Parcial and Error record
                                // IntentoAnular with the message, anything else records Anulado.
                                // The line returned by GuardarResultadoAnulacionFel is reported
                                // even when it is empty.
                                switch (responseAnulacion.Resultado)
                                {
                                    case eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Parcial:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoAnulacionFel(factura, fel, db, dbd, eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Parcial, responseAnulacion.Mensaje, null)), null);
                                        db.SaveChanges();

                                        continue;
                                    case eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoAnulacionFel(factura, fel, db, dbd, eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error, responseAnulacion.Mensaje, null)), null);
                                        db.SaveChanges();
                                        continue;
                                    default:
                                        // guardar resultado
                                        var responseAnulado =  responseAnulacion.ObtenerDato<FELResponse>();
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoAnulacionFel(factura, fel, db, dbd, eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Exito, string.Empty, responseAnulado)), null);
                                        db.SaveChanges();
                                        break;
                                }
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                // Only this document is affected; the full exception is also
                                // logged as JSON before the loop continues.
                                PublicarMensaje($"Ha ocurrido un error al intentar anular la factura[DOC_NUM][SERIES] [{fel.DOC_NUM}][{fel.SERIES}]: {ex.Message}", true);
                                PublicarMensaje(Newtonsoft.Json.JsonConvert.SerializeObject(ex), true);
                            }
                        }

                        // Final flush of both contexts; the status changes themselves were already
                        // written by ExecuteSqlCommand.
                        db.SaveChanges();
                        dbd.SaveChanges();
                    }
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException dx)
            {
                // Only the top message is logged here, unlike the per-property listing in
                // ProcesarContingencias.
                PublicarMensaje($"Ha ocurrido un error: {dx.Message}", true);
            }
            catch (Exception ex)
            {
                PublicarMensaje($"Ha ocurrido un error: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Writes one annulment outcome straight to T_FEL with SQL keyed on SERIES, DOC_NUM and
        /// ROUTE_ID, because fel comes from an untracked query; the assignments to fel only keep
        /// the in-memory copy in step. Returns an empty string on success or a timestamped error
        /// line for ReportarItem.
        /// </summary>
        private string GuardarResultadoAnulacionFel(T_INVOICE factura,
                                                T_FEL fel,
                                                eSFAEntities db,
                                                eSFADocsEntities dbd,
                                                eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo resultado,
                                                string mensaje,
                                                FELResponse res)
        {
            // Truncation happens before either branch, so a 250-character message is stored and
            // reported as its first 200 characters.
            mensaje = mensaje.Length > 200 ? mensaje.Substring(0, 200) : mensaje;
            switch (resultado)
            {
                case Tipos.Tipos.ResultadoOperacionTipo.Exito:
                    fel.FEL_ESTADO = Tipos.Tipos.Enums.GetStringValue(Tipos.Tipos.FelTipos.Anulado);
                    fel.FEL_ERROR = string.Empty;
                    // The {0} to {3} placeholders are sent as SQL parameters by ExecuteSqlCommand,
                    // so the values are never spliced into the command text.
                    db.Database.ExecuteSqlCommand("UPDATE T_FEL SET FEL_ESTADO = {0}, FEL_ERROR = '' WHERE SERIES = {1} AND DOC_NUM = {2} AND ROUTE_ID = {3}",
                        Tipos.Tipos.Enums.GetStringValue(Tipos.Tipos.FelTipos.Anulado), fel.SERIES, fel.DOC_NUM, fel.ROUTE_ID);

                    return string.Empty;

                default:
                    fel.FEL_ESTADO = Tipos.Tipos.Enums.GetStringValue(Tipos.Tipos.FelTipos.IntentoAnular);
                    fel.FEL_ERROR = mensaje;
                    db.Database.ExecuteSqlCommand("UPDATE T_FEL SET FEL_ESTADO = {0}, FEL_ERROR = {1} WHERE SERIES = {2} AND DOC_NUM = {3} AND ROUTE_ID = {4}",
                        Tipos.Tipos.Enums.GetStringValue(Tipos.Tipos.FelTipos.IntentoAnular), mensaje, fel.SERIES, fel.DOC_NUM, fel.ROUTE_ID);

                    // G is the general date and time pattern of the current culture.
                    return $"{DateTime.Now:G} - ERROR - DOC: [{factura.SERIES}][{factura.DOC_NUM}] MSG: {mensaje}";
            }
        }

        /// <summary>
        /// Builds the annulment body from the invoice and its FEL row. Both dates use
        /// ToString("s"), the yyyy-MM-ddTHH:mm:ss form without offset, and then get a fixed -06:00
        /// appended whatever the server's time zone is; CREATE_DATE.Value throws when the FEL row
        /// has no date, and the caller's catch logs it. An empty NIT becomes "CF", otherwise dashes
        /// are removed, so "1234567-8" becomes "12345678"; an empty reason becomes "SIN MOTIVO".
        /// </summary>
        private GTAnulacionDocumento ConvertirAnulacionXml(T_INVOICE doc, T_FEL fel, string felUsuarioNit)
        {
            return new GTAnulacionDocumento
            {
                Version = 1.1M,
                SAT = new GTAnulacionDocumentoSAT
                {
                    AnulacionDTE = new GTAnulacionDocumentoSATAnulacionDTE
                    {
                        ID = "DatosCertificados",
                        DatosGenerales = new GTAnulacionDocumentoSATAnulacionDTEDatosGenerales
                        {
                            ID = "DatosAnulacion",
                            NITEmisor = felUsuarioNit,
                            IDReceptor = string.IsNullOrEmpty(doc.NIT) ? "CF" : doc.NIT.Replace("-", ""),
                            FechaEmisionDocumentoAnular = fel.CREATE_DATE.Value.ToString("s") + "-06:00",
                            FechaHoraAnulacion = DateTime.Now.ToString("s") + "-06:00",
                            MotivoAnulacion =  string.IsNullOrEmpty(doc.reason_description) ? "SIN MOTIVO" : doc.reason_description,
                            NumeroDocumentoAAnular = fel.FEL_AUT
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Certifies T_FEL rows in state "C" created inside the look-back window. Each document
        /// passes four calls in order: token, verification that REF1 is not already registered,
        /// signing of the XML and certification of the signed XML. The token feeds the Bearer
        /// header of the later three calls, and the signed xml_dte feeds certification. Any step
        /// that does not succeed is recorded through GuardarResultadoFel and the loop skips to the
        /// next document.
        /// </summary>
        private void ProcesarContingencias()
        {
            try
            {
                using (eSFAEntities db = new eSFAEntities())
                {
                    using (eSFADocsEntities dbd = new eSFADocsEntities())
                    {
                        // Same window rules as in ProcesarAnulaciones: days by default, hours for
                        // "H", minutes for "M".
                        int dias = Convert.ToInt32(ConfigurationManager.AppSettings["DiasHistorico"]);
                        var fechaBusqueda = DateTime.Today.AddDays(-dias);
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") &&
                            ConfigurationManager.AppSettings["MedidaTiempo"] == "H")
                        {
                            fechaBusqueda = DateTime.Now.AddHours(-dias);
                        }
                        if(ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") &&
                           ConfigurationManager.AppSettings["MedidaTiempo"] == "M")
                        {
                            fechaBusqueda = DateTime.Now.AddMinutes(-dias);
                        }
                        // These rows come from the tracked set, so the field changes made by
                        // GuardarResultadoFel are stored by the SaveChanges after the loop.
                        // Count() below runs the query once and the foreach runs it again.
                        var documentos = db.T_FEL.Where(x => x.FEL_ESTADO == "C" && x.CREATE_DATE >= fechaBusqueda).AsEnumerable();

                        var totalDocs = documentos.Count();
                        PublicarMensaje($"*****Procesando Contigencias*****", true);
                        PublicarMensaje($"Se econtrarón {totalDocs} documentos para procesar.", false);

                        var contadorDocs = 0;

                        foreach (var fel in documentos)
                        {
                            try
                            {
                                Dictionary<string, string> parametros = null;

                                contadorDocs++;
                                PublicarMensaje($"Procesando el documento {contadorDocs} de {totalDocs}.", false);
                                var factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == fel.SERIES && x.DOC_NUM == fel.DOC_NUM);

                                if (factura == null)
                                {
                                    PublicarMensaje($"No se encontro la factura con Serie {fel.SERIES} y número de documento {fel.DOC_NUM}.", true);
                                    continue;
                                }

                                if (factura.T_INVOICE_ROW.Count <= 0)
                                {
                                    PublicarMensaje($"La factura con Serie {fel.SERIES} y número de documento {fel.DOC_NUM} no tiene agregado ningun detalle.", true);
                                    continue;
                                }

                                // Re-read per document, with the same duplicate ITEM_ID rule as in
                                // the annulment pass.
                                parametros = db.Database
                                                   .SqlQuery<ParametrosDeConfiguracion>("SELECT SYSTEM_COMPANY_ID, ITEM_ID, VALUE FROM T_CONFIG")
                                                   .ToDictionary(x => x.ITEM_ID, x => x.VALUE);

                                if (!ValidarParametros(parametros, out string p))
                                {
                                    PublicarMensaje($"No se ha podido encontrar el parámetro: {p} en la base de datos", true);
                                    continue;
                                }

                                // ConvertirXml reads several T_CONFIG keys by indexer; the keys
                                // checked by ValidarParametros are already known to exist.
                                var xmlNfe = ConvertirXml(factura, fel, parametros);

                                var s = new XmlSerializer(typeof(GTDocumento));
                                XmlSerializerNamespaces name = new XmlSerializerNamespaces();
                                // Same serialization path as the annulment, but for GTDocumento
                                // and with the 0.2.0 namespace URI.
                                name.Add("dte", "http://www.sat.gob.gt/dte/fel/0.2.0");
                                string xmlObj;
                                using (var writer = new StringWriterUtf8())
                                {
                                    s.Serialize(writer, xmlNfe, name);
                                    xmlObj = writer.ToString();
                                    xmlObj = xmlObj.Replace("\\\"", "\"").Replace("\\n", string.Empty);
                                }
                                // The full unsigned XML is published with the log flag set.
                                PublicarMensaje(xmlObj, true);

                                var user = parametros["FEL_Usuario"];
                                var apikey = parametros["FEL_ApiKey"];
                                // The thread blocks on Result, so the four calls still run
                                // strictly one after another. GenerarToken reports Parcial when
                                // the service answers with errors and Error on an exception or an
                                // empty body.
                                var responseToken = Task.Factory.StartNew(() => GenerarToken(user, apikey, parametros)).Result;
                                #region "Generar Token"
                                // A token failure reaches GuardarResultadoFel with a null
                                // response, so only FEL_ERROR changes; the row stays "C" and is
                                // retried on the next run.
                                switch (responseToken.Resultado)
                                {
                                    case Tipos.Tipos.ResultadoOperacionTipo.Parcial:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Parcial, responseToken.Mensaje, null)), null);
                                        continue;
                                    case Tipos.Tipos.ResultadoOperacionTipo.Error:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Error, responseToken.Mensaje, null)), null);
                                        continue;
                                    default:
                                        break;
                                }
                                #endregion

                                // The token string from SolicitaTokenResponse is reused for
                                // verify, sign and certify.
                                var token = responseToken.ObtenerDato<SolicitaTokenResponse>().token;
                                // REF1 of the invoice is the identifier sent to verify, sign and
                                // certify.
                                var responseValidaDoc = Task.Factory.StartNew(() => VerificarDocumento(factura.REF1, token, parametros)).Result;
                                #region "Verificar Documento"
                                // Parcial from VerificarDocumento means the service already lists
                                // the document. It is passed on as YaExistente so
                                // GuardarResultadoFel reads the UUID from the message and marks
                                // the row as sent without signing again.
                                switch (responseValidaDoc.Resultado)
                                {
                                    case Tipos.Tipos.ResultadoOperacionTipo.Parcial:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.YaExistente, responseValidaDoc.Mensaje, null)), null);
                                        continue;
                                    case Tipos.Tipos.ResultadoOperacionTipo.Error:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Error, responseValidaDoc.Mensaje, null)), null);
                                        continue;
                                    default:

                                        break;
                                }
                                #endregion

                                // The unsigned XML goes out for signing, and its signed form comes
                                // back in xml_dte.
                                var responseFirmaDocumento = Task.Factory.StartNew(() => FirmarDocumento(xmlObj, factura.REF1, token, parametros)).Result;
                                #region "FirmaDocumento"
                                switch (responseFirmaDocumento.Resultado)
                                {
                                    case Tipos.Tipos.ResultadoOperacionTipo.Parcial:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Parcial, responseFirmaDocumento.Mensaje, null)), null);
                                        continue;
                                    case Tipos.Tipos.ResultadoOperacionTipo.Error:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Error, responseFirmaDocumento.Mensaje, null)), null);
                                        continue;
                                    default:

                                        break;
                                }
                                #endregion

                                var xmlfirmado = responseFirmaDocumento.ObtenerDato<FirmaDocumentoResponse>().xml_dte;
                                // Certification receives the signed XML, not xmlObj.
                                var responseCertifica = Task.Factory.StartNew(() => GenerarDocumento(xmlfirmado, factura.REF1, token, parametros)).Result;
                                #region "Certifica Documento"
                                // Success passes the RegistraDocumentoXMLResponse on so that its
                                // uuid fills FEL_SERIE, FEL_PREIMPRESO and FEL_AUT; failures pass
                                // null.
                                switch (responseCertifica.Resultado)
                                {
                                    case Tipos.Tipos.ResultadoOperacionTipo.Parcial:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Parcial, responseCertifica.Mensaje, null)), null);
                                        continue;
                                    case Tipos.Tipos.ResultadoOperacionTipo.Error:
                                        // guardar resultado
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Error, responseCertifica.Mensaje, null)), null);
                                        continue;
                                    default:
                                        var certificaDoc = responseCertifica.ObtenerDato<RegistraDocumentoXMLResponse>();
                                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, Tipos.Tipos.ResultadoOperacionTipo.Exito, string.Empty, certificaDoc)), null);
                                        continue;
                                }
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from this document, such as a null date or a T_CONFIG
                                // key missing from the dictionary, are logged with the full
                                // exception as JSON and the loop moves on.
                                PublicarMensaje($"Ha ocurrido un error al intentar procesar la factura[DOC_NUM][SERIES] [{fel.DOC_NUM}][{fel.SERIES}]: {ex.Message}", true);
                                PublicarMensaje(Newtonsoft.Json.JsonConvert.SerializeObject(ex), true);
                            }
                        }

                        // In EF6 SaveChanges commits all pending changes in one transaction, so
                        // one row that fails validation keeps every status change of this run from
                        // being stored.
                        db.SaveChanges();
                        dbd.SaveChanges();
                    }
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException dx)
            {
                // Validation errors from that SaveChanges are listed entity by entity and property
                // by property.
                PublicarMensaje($"Ha ocurrido un error relacionado con la base de datos: {dx.Message}", true);
                try
                {
                    foreach (var eve in dx.EntityValidationErrors)
                    {
                        PublicarMensaje($"Entity of type \"{eve.Entry.Entity.GetType().Name}\" in state \"{eve.Entry.State}\" has the following validation errors:", true);
                        foreach (var ve in eve.ValidationErrors)
                        {
                            PublicarMensaje($"- Property: \"{ve.PropertyName}\", Error: \"{ve.ErrorMessage}\"", true);
                        }
                    }
                }
                catch
                {
                    // If walking the validation errors throws, the whole exception is logged as
                    // JSON instead.
                    PublicarMensaje(Newtonsoft.Json.JsonConvert.SerializeObject(dx), true);
                }
            }
            catch (Exception ex)
            {
                PublicarMensaje($"Ha ocurrido un error: {ex.Message}", true);
                PublicarMensaje(Newtonsoft.Json.JsonConvert.SerializeObject(ex), true);
            }
        }

        /// <summary>
        /// Asks the service whether referencia is already registered. tipo_respuesta "0" with no
        /// listado_documentos gives Exito; any other tipo_respuesta gives Error with every
        /// desc_error joined as "[ERROR]text" lines; "0" with a list gives Parcial with "Documento
        /// ya existente [first entry]", which GuardarResultadoFel later parses. A non-200 status,
        /// an empty body or any exception gives Error.
        /// </summary>
        public Operacion VerificarDocumento(string referencia, string token, Dictionary<string, string> parametros)
        {
            try
            {
                var request = new VerificaDocumentoRequest
                {
                    id = referencia
                };

                var s = new XmlSerializer(typeof(VerificaDocumentoRequest));
                XmlSerializerNamespaces name = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace keeps XmlSerializer from writing
                // the xsi and xsd declarations on the root element.
                name.Add("", "");

                string xmlObj;
                using (var writer = new StringWriterUtf8())
                {
                    s.Serialize(writer, request, name);
                    xmlObj = writer.ToString();
                }

                // Keeps the declaration at utf-8 to match the UTF-8 StringContent;
                // StringWriterUtf8 already makes the serializer write utf-8, so this only acts on
                // a utf-16 declaration.
                xmlObj = xmlObj.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                using (var client = new HttpClient())
                {
                    var content = new StringContent(xmlObj, System.Text.Encoding.UTF8, "application/xml");
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // Result blocks until the POST completes. No TLS protocol is set here, so the
                    // call uses whatever ServicePointManager holds; in ProcesarContingencias
                    // GenerarToken has already set Tls12.
                    var response = client.PostAsync(parametros["FEL_UrlVerificar"], content);
                    if (response.Result.StatusCode != HttpStatusCode.OK)
                        return new Operacion
                        {
                            Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = $"HTTP Request Failed {response.Result.StatusCode}"
                        };

                    var responseStream = response.Result.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(responseStream.Result))
                        return new Operacion
                        {
                            Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = $"Respuesta nula, no se obtuvo stream de respuesta"
                        };

                    VerificaDocumentoResponse responseObject;
                    XmlSerializer serializer = new XmlSerializer(typeof(VerificaDocumentoResponse));
                    using (StringReader reader = new StringReader(responseStream.Result))
                    {
                        responseObject = (VerificaDocumentoResponse)serializer.Deserialize(reader);
                    }

                    if (responseObject.tipo_respuesta == "0" && responseObject.listado_documentos == null)
                        return new Operacion
                        {
                            Resultado = Tipos.Tipos.ResultadoOperacionTipo.Exito,
                            Dato = responseObject
                        };
                    // listado_errores is read without a null check; a null list throws inside
                    // Aggregate and the catch returns Error.
                    if (responseObject.tipo_respuesta != "0")
                        return new Operacion
                        {
                            Resultado = Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = responseObject.listado_errores.Aggregate(string.Empty, (current, error) => current + ("[ERROR]" + error.desc_error) + System.Environment.NewLine)
                        };
                    // Only the first listed document goes into the message, between the brackets
                    // that GuardarResultadoFel searches for.
                    return new Operacion
                    {
                        Resultado = Tipos.Tipos.ResultadoOperacionTipo.Parcial,
                        Mensaje = $"Documento ya existente [{responseObject.listado_documentos[0]}]"
                    };
                }
            }
            catch (Exception ex)
            {
                return new Operacion
                {
                    Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                    Mensaje = $"ERR_WS_GEN_FEL: Error al generar datos - {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Turns one contingency outcome into field changes on the tracked fel row plus a result
        /// line for ReportarItem; the row is stored only by the caller's SaveChanges after the
        /// loop. Any exception inside, such as a hex parse failure, is logged as JSON and returned
        /// as an error line.
        /// </summary>
        private string GuardarResultadoFel(T_INVOICE factura,
                                                T_FEL fel,
                                                eSFAEntities db,
                                                eSFADocsEntities dbd,
                                                Tipos.Tipos.ResultadoOperacionTipo resultado,
                                                string mensaje,
                                                RegistraDocumentoXMLResponse res)
        {
            try
            {
                // For YaExistente the UUID lies between the first '[' and first ']' of the
                // message. Example: "Documento ya existente [A1-0000-001F-9]" gives uuid
                // "A1-0000-001F-9", FEL_SERIE "A1" and FEL_PREIMPRESO from hex "0000001F", which
                // is 31.
                if (resultado == Tipos.Tipos.ResultadoOperacionTipo.YaExistente)
                {
                    var startIndex = mensaje.IndexOf('[') + 1;
                    var endIndex = mensaje.IndexOf(']');
                    // Without both brackets, or with fewer than four dash-separated parts, control
                    // falls through to the res == null branch, because callers pass null with
                    // YaExistente, and the message is stored as an error.
                    if (startIndex > 0 && endIndex > 0 && endIndex > startIndex)
                    {
                        var uuid = mensaje.Substring(startIndex, endIndex - startIndex);

                        string[] sp = uuid.Split('-');
                        if (sp.Length >= 4)
                        {
                            fel.FEL_SERIE = sp[0];
                            // The second and third dash groups are joined and read as one
                            // hexadecimal number; a non-hex character or more than 16 digits
                            // throws and ends in the catch.
                            fel.FEL_PREIMPRESO = long.Parse($"{sp[1]}{sp[2]}", System.Globalization.NumberStyles.HexNumber).ToString();
                            fel.FEL_AUT = uuid;
                            fel.FEL_ESTADO = Tipos.Tipos.Enums.GetStringValue(Tipos.Tipos.FelTipos.Enviado);
                            fel.FEL_ERROR = string.Empty;
                            return $"{DateTime.Now:G} - EXITO - DOC: [{factura.SERIES}][{factura.DOC_NUM}] FEL: [{sp[0]}][{fel.FEL_PREIMPRESO}][{uuid}]";
                        }
                    }
                }

                // Every failing step in ProcesarContingencias passes null, so token, verify, sign
                // and certify failures all end here. FEL_ERROR gets at most 200 characters of the
                // message, and FEL_ESTADO is left alone, so the row stays "C" and is tried again
                // while inside the window.
                if (res == null)
                {
                    PublicarMensaje(mensaje, true);
                    fel.FEL_ERROR = mensaje.Length > 200 ? mensaje.Substring(0, 200) : mensaje;
                    return $"{DateTime.Now:G} - ERROR - DOC: [{factura.SERIES}][{factura.DOC_NUM}] MSG: 'Documento no certificado.{mensaje}'";
                }

                if (resultado != Tipos.Tipos.ResultadoOperacionTipo.Exito)
                {
                    PublicarMensaje(mensaje, true);
                }

                mensaje = mensaje.Length > 200 ? mensaje.Substring(0, 200) : mensaje;

                // res.uuid is published and split on '-'; the first group becomes FEL_SERIE and
                // groups two and three, read as hex, become FEL_PREIMPRESO, the same rule as the
                // YaExistente branch.
                PublicarMensaje(res.uuid, true);
                var sa = res.uuid.Split('-');
                switch (resultado)
                {
                    case Tipos.Tipos.ResultadoOperacionTipo.Exito:
                        fel.FEL_SERIE = sa[0];
                        fel.FEL_PREIMPRESO = long.Parse($"{sa[1]}{sa[2]}", System.Globalization.NumberStyles.HexNumber).ToString();
                        fel.FEL_AUT = res.uuid;
                        fel.FEL_ESTADO = Tipos.Tipos.Enums.GetStringValue(Tipos.Tipos.FelTipos.Enviado);
                        fel.FEL_ERROR = string.Empty;
                        return $"{DateTime.Now:G} - EXITO - DOC: [{factura.SERIES}][{factura.DOC_NUM}] FEL: [{sa[0]}][{fel.FEL_PREIMPRESO}][{res.uuid}]";

                    default:
                        fel.FEL_ERROR = mensaje;
                        // Resetting CREATE_DATE to now keeps the row inside the look-back window
                        // of the following runs.
                        fel.CREATE_DATE = DateTime.Now;
                        return $"{DateTime.Now:G} - ERROR - DOC: [{factura.SERIES}][{factura.DOC_NUM}] MSG: {mensaje}";
                }
            }
            catch (Exception ex)
            {
                PublicarMensaje(Newtonsoft.Json.JsonConvert.SerializeObject(ex), true);
                return $"{DateTime.Now:G} - ERROR - DOC: [{factura.SERIES}][{factura.DOC_NUM}] MSG: {ex.Message}";
            }
        }

        /// <summary>
        /// Drops every character that XmlConvert.IsXmlChar rejects, such as control characters
        /// other than tab, line feed and carriage return, so the text can be placed in XML; null
        /// and empty input come back unchanged.
        /// </summary>
        private string RemoveInvalidCharacter(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var validXmlChars = text.Where(XmlConvert.IsXmlChar).ToArray();
            return new string(validXmlChars);
        }
        /// <summary>
        /// Maps an invoice and its detail rows to the GTDocumento body. Each T_INVOICE_ROW becomes
        /// one item, and GranTotal sums the already rounded line totals. Math.Round on decimal
        /// rounds halves to even, so line totals 10.005 and 2.675 become 10.00 and 2.68 and
        /// GranTotal is 12.68. The .Value reads throw InvalidOperationException when TOTAL_FRGN,
        /// OPEN_SUM, LINE_TOTAL or CREATE_DATE is null, which ends in the caller's catch.
        /// </summary>
        private GTDocumento ConvertirXml(T_INVOICE doc, T_FEL fel, Dictionary<string, string> parametros)
        {
            var fes = new List<GTDocumentoSATDTEDatosEmisionItem>();
            bool useQuantity = true;

            // UseLineQuantity "N" takes the item quantity from SELLING_QTY; a missing key or any
            // other value keeps QUANTITY.
            if (ConfigurationManager.AppSettings.AllKeys.Contains("UseLineQuantity") && ConfigurationManager.AppSettings["UseLineQuantity"] == "N")
            {
                useQuantity = false;
            }

            foreach (var row in doc.T_INVOICE_ROW)
            {
                // Descuento comes from TOTAL_FRGN, Precio from OPEN_SUM and MontoGravable from
                // VAT_SUM_FRGN; null VAT amounts become 0.00, and every item is fixed as "B" with
                // unit "UN" and tax "IVA".
                fes.Add(new GTDocumentoSATDTEDatosEmisionItem
                {
                    Cantidad = useQuantity ? row.QUANTITY : row.SELLING_QTY,
                    Descripcion = RemoveInvalidCharacter(row.DESCRIPTION),
                    BienOServicio = "B",
                    Descuento = row.TOTAL_FRGN.Value,
                    NumeroLinea = (int)row.LINE_NUM,
                    Precio = row.OPEN_SUM.Value,
                    PrecioUnitario = row.PRICE,
                    Total = Math.Round(row.LINE_TOTAL.Value,2),
                    UnidadMedida = "UN",
                    Impuestos = new GTDocumentoSATDTEDatosEmisionItemImpuestos
                    {
                        Impuesto = new GTDocumentoSATDTEDatosEmisionItemImpuestosImpuesto
                        {
                            CodigoUnidadGravable = "1",
                            MontoImpuesto = row.VAT_SUM ?? 0.00M,
                            MontoGravable = row.VAT_SUM_FRGN ?? 0.00M,
                            NombreCorto = "IVA"

                        }
                    }
                });
            }

            var fe = new eSFA_FELCore.EvroTra.DTO.GTDocumento();
            fe.Version = 1.1M;
            // FechaHoraEmision uses the same "s" format with the fixed -06:00 suffix as the
            // annulment, and the issuer block comes entirely from T_CONFIG; NombreEmisor takes
            // FEL_Usuario, the same value sent as the token user.
            fe.SAT = new GTDocumentoSAT()
            {
                ClaseDocumento = "dte",
                DTE = new GTDocumentoSATDTE()
                {
                    ID = "DatosCertificados",
                    DatosEmision = new GTDocumentoSATDTEDatosEmision
                    {
                        ID = "DatosEmision",
                        DatosGenerales = new GTDocumentoSATDTEDatosEmisionDatosGenerales
                        {
                            CodigoMoneda = parametros["FEL_CodigoMoneda"],
                            FechaHoraEmision = doc.CREATE_DATE.Value.ToString("s") + "-06:00",
                            Tipo = "FACT",
                        },
                        Emisor = new GTDocumentoSATDTEDatosEmisionEmisor
                        {
                            AfiliacionIVA = "GEN",
                            CodigoEstablecimiento = parametros["FEL_CodigoEstablecimiento"],
                            NITEmisor = parametros["FEL_UsuarioNit"],
                            NombreEmisor = parametros["FEL_Usuario"],
                            NombreComercial = parametros["FEL_UsuarioComercial"],
                            DireccionEmisor = new GTDocumentoSATDTEDatosEmisionEmisorDireccionEmisor
                            {
                                Direccion = RemoveInvalidCharacter(parametros["FEL_Direccion"]),
                                Municipio = parametros["FEL_Municipio"],
                                Pais = "GT",
                                CodigoPostal = "0",
                                Departamento = parametros["FEL_Departamento"]
                            }
                        },
                        Frases = new GTDocumentoSATDTEDatosEmisionFrase[2]
                        {
                            new GTDocumentoSATDTEDatosEmisionFrase()
                            {
                                // The two phrases take scenario code and phrase type from the
                                // FEL_AgenteIVA and FEL_PagoISR key pairs, in that fixed order.
                                // Below, the receiver ID strips both '-' and '/', while the
                                // annulment strips only '-'; a null client municipality or
                                // department becomes "GUATEMALA".
                                CodigoEscenario = parametros["FEL_AgenteIVA1"],
                                TipoFrase = parametros["FEL_AgenteIVA2"],
                            },
                            new GTDocumentoSATDTEDatosEmisionFrase()
                            {
                                CodigoEscenario = parametros["FEL_PagoISR1"],
                                TipoFrase = parametros["FEL_PagoISR2"],
                            },
                        },
                        Receptor = new GTDocumentoSATDTEDatosEmisionReceptor
                        {
                            CorreoReceptor = String.Empty,
                            IDReceptor = string.IsNullOrEmpty(doc.NIT) ? "CF" : doc.NIT.Replace("-", "").Replace("/", ""),
                            NombreReceptor = RemoveInvalidCharacter(doc.CARD_NAME),
                            DireccionReceptor = new GTDocumentoSATDTEDatosEmisionReceptorDireccionReceptor
                            {
                                Direccion = RemoveInvalidCharacter(doc.ADDRESS),
                                Municipio = fel.MUNICIPIO_CLIENTE ?? "GUATEMALA",
                                Pais = "GT",
                                CodigoPostal = "0",
                                Departamento = fel.DEPARTAMENTO_CLIENTE ?? "GUATEMALA"
                            }
                        },
                        Items = fes.ToArray(),
                        Totales = new GTDocumentoSATDTEDatosEmisionTotales
                        {
                            GranTotal = fes.Sum(x => x.Total).Value,
                            TotalImpuestos = new GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestos
                            {
                                TotalImpuesto = new GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestosTotalImpuesto
                                {
                                    NombreCorto = "IVA",
                                    TotalMontoImpuesto = fes.Sum(x => x.Impuestos.Impuesto.MontoImpuesto) ?? 0.00M
                                }
                            }
                        }
                    }
                }
            };

            return fe;
        }

        /// <summary>
        /// Fills the error table and raises GetDocumentosErroneos synchronously before returning.
        /// </summary>
        public void ObtenerDocumentosErroneos()
        {
            LlenarGridErrores();
        }

        /// <summary>
        /// Builds a nine-column table of the T_FEL rows in the Error state; columns added by name
        /// only are typed as string. The column names match those ActualizarDocumentos reads, so
        /// the same table can be written back.
        /// </summary>
        private void LlenarGridErrores()
        {
            var dtError = new DataTable();
            dtError.Columns.Add("DOC_NUM");
            dtError.Columns.Add("ROUTE_ID");
            dtError.Columns.Add("SERIES");
            dtError.Columns.Add("CARD_NAME");
            dtError.Columns.Add("ADDRESS");
            dtError.Columns.Add("NIT");
            dtError.Columns.Add("CREATE_DATE");
            dtError.Columns.Add("FEL_ESTADO");
            dtError.Columns.Add("FEL_ERROR");
            using (eSFAEntities db = new eSFAEntities())
            {
                // The state string is computed outside the query because LINQ to Entities cannot
                // translate a call to GetStringValue into SQL.
                var estadoError = Tipos.Tipos.Enums.GetStringValue(Tipos.Tipos.FelTipos.Error);
                var docsError = db.T_FEL.Where(x => x.FEL_ESTADO == estadoError);
                foreach (var item in docsError)
                {
                    dtError.Rows.Add(new object[]{
                                item.DOC_NUM,
                                item.ROUTE_ID,
                                item.SERIES,
                                item.CARD_NAME,
                                item.ADDRESS,
                                item.NIT,
                                item.CREATE_DATE,
                                item.FEL_ESTADO,
                                item.FEL_ERROR
                    });
                }
            }
            // A handler must be attached before this runs, since the event is invoked directly.
            GetDocumentosErroneos.Invoke(dtError, null);
        }

        /// <summary>
        /// Requests an access token by posting user and API key as XML to FEL_UrlToken.
        /// tipo_respuesta "0" gives Exito with the whole response, any other value gives Parcial
        /// with joined "[ERROR]" lines, and an empty body or an exception gives Error. The status
        /// code is not checked, so a non-200 body is still parsed and a non-XML body throws into
        /// the catch.
        /// </summary>
        public Operacion GenerarToken(string user, string key, Dictionary<string, string> parametros)
        {
            try
            {
                var request = new SolicitaTokenRequest
                {
                    apikey = key,
                    usuario = user
                };

                var s = new XmlSerializer(typeof(SolicitaTokenRequest));

                string xmlObj;
                using (var writer = new StringWriterUtf8())
                {
                    // No namespaces argument, so this request keeps XmlSerializer's default xsi
                    // and xsd declarations, unlike the other three requests.
                    s.Serialize(writer, request);
                    xmlObj = writer.ToString();
                }

                using (var client = new HttpClient())
                {
                    // SecurityProtocol is a static, process-wide setting, so Tls12 set here also
                    // applies to every later request in the process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var content = new StringContent(xmlObj, System.Text.Encoding.UTF8, "application/xml");
                    var response = client.PostAsync(parametros["FEL_UrlToken"], content);
                    var responseStream = response.Result.Content.ReadAsStringAsync();

                    if (string.IsNullOrEmpty(responseStream.Result))
                        return new Operacion
                        {
                            Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = $"Respuesta nula, no se obtuvo stream de respuesta"
                        };

                    SolicitaTokenResponse responseObject;
                    XmlSerializer serializer = new XmlSerializer(typeof(SolicitaTokenResponse));
                    using (StringReader reader = new StringReader(responseStream.Result))
                    {
                        responseObject = (SolicitaTokenResponse)serializer.Deserialize(reader);
                    }

                    if (responseObject.tipo_respuesta == "0")
                        return new Operacion
                        {
                            Resultado = Tipos.Tipos.ResultadoOperacionTipo.Exito,
                            Dato = responseObject
                        };
                    var errores = responseObject.listado_errores.Aggregate(string.Empty, (current, error) => current + ("[ERROR]" + error.desc_error) + System.Environment.NewLine);
                    return new Operacion
                    {
                        Resultado = Tipos.Tipos.ResultadoOperacionTipo.Parcial,
                        Mensaje = errores
                    };
                }
            }
            catch (Exception ex)
            {
                return new Operacion
                {
                    Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                    Mensaje = $"ERR_WS_GEN_FEL: Error al generar datos - {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Sends the unsigned document for signing. Outcomes follow the rules in GenerarToken, and
        /// on success the signed XML is in FirmaDocumentoResponse.xml_dte.
        /// </summary>
        public Operacion FirmarDocumento(string xmldoc, string referencia, string token, Dictionary<string, string> parametros)
        {
            try
            {
                var request = new FirmaDocumentoRequest
                {
                    id = referencia,
                    xml_dte = "{0}"
                };

                var s = new XmlSerializer(typeof(FirmaDocumentoRequest));
                XmlSerializerNamespaces name = new XmlSerializerNamespaces();
                name.Add("", "");

                string xmlObj;
                using (var writer = new StringWriterUtf8())
                {
                    s.Serialize(writer, request, name);
                    xmlObj = writer.ToString();
                }

                // Forces the embedded document's declaration to utf-8 when it reads utf-16.
                xmldoc = xmldoc.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                // The placeholder is replaced after serialization because XmlSerializer escapes
                // '<' and '>' in a string property; inside CDATA the document travels as raw
                // markup.
                xmlObj = xmlObj.Replace("{0}", $"<![CDATA[{xmldoc}]]>");

                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    var content = new StringContent(xmlObj, System.Text.Encoding.UTF8, "application/xml");
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    var response = client.PostAsync(parametros["FEL_UrlFirma"], content);
                    var responseStream = response.Result.Content.ReadAsStringAsync();

                    if (string.IsNullOrEmpty(responseStream.Result))
                        return new Operacion
                        {
                            Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = $"Respuesta nula, no se obtuvo stream de respuesta"
                        };

                    FirmaDocumentoResponse responseObject;
                    XmlSerializer serializer = new XmlSerializer(typeof(FirmaDocumentoResponse));
                    using (StringReader reader = new StringReader(responseStream.Result))
                    {
                        responseObject = (FirmaDocumentoResponse)serializer.Deserialize(reader);
                    }

                    if (responseObject.tipo_respuesta == "0")
                        return new Operacion
                        {
                            Resultado = Tipos.Tipos.ResultadoOperacionTipo.Exito,
                            Dato = responseObject
                        };

                    var errores = responseObject.listado_errores.Aggregate(string.Empty, (current, error) => current + ("[ERROR]" + error.desc_error) + System.Environment.NewLine);
                    return new Operacion
                    {
                        Resultado = Tipos.Tipos.ResultadoOperacionTipo.Parcial,
                        Mensaje = errores
                    };
                }
            }
            catch (Exception ex)
            {
                return new Operacion
                {
                    Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                    Mensaje = $"ERR_WS_GEN_FEL: Error al generar datos - {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Sends the signed XML to FEL_UrlCertificado, using the same placeholder and CDATA
        /// wrapping as FirmarDocumento. On success the RegistraDocumentoXMLResponse carries the
        /// uuid that GuardarResultadoFel splits into series and number.
        /// </summary>
        public Operacion GenerarDocumento(string xmldoc, string referencia, string token, Dictionary<string, string> parametros)
        {
            try
            {
                var request = new RegistraDocumentoXMLRequest
                {
                    id = referencia,
                    xml_dte = "{0}"
                };

                var s = new XmlSerializer(typeof(RegistraDocumentoXMLRequest));
                XmlSerializerNamespaces name = new XmlSerializerNamespaces();
                name.Add("", "");

                string xmlObj;
                using (var writer = new StringWriterUtf8())
                {
                    s.Serialize(writer, request, name);
                    xmlObj = writer.ToString();
                }

                xmldoc = xmldoc.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                xmlObj = xmlObj.Replace("{0}", $"<![CDATA[{xmldoc}]]>");

                // Publishes the full request, signed document included, with the default log flag
                // of true.
                PublicarMensaje(xmlObj);
                using (var client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var content = new StringContent(xmlObj, System.Text.Encoding.UTF8, "application/xml");
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    var response = client.PostAsync(parametros["FEL_UrlCertificado"], content);
                    var responseStream = response.Result.Content.ReadAsStringAsync();

                    if (string.IsNullOrEmpty(responseStream.Result))
                        return new Operacion
                        {
                            Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = $"Respuesta nula, no se obtuvo stream de respuesta"
                        };

                    RegistraDocumentoXMLResponse responseObject;
                    XmlSerializer serializer = new XmlSerializer(typeof(RegistraDocumentoXMLResponse));
                    using (StringReader reader = new StringReader(responseStream.Result))
                    {
                        responseObject = (RegistraDocumentoXMLResponse)serializer.Deserialize(reader);
                    }

                    if (responseObject.tipo_respuesta == "0")
                        return new Operacion
                        {
                            Resultado = Tipos.Tipos.ResultadoOperacionTipo.Exito,
                            Dato = responseObject
                        };

                    var errores = responseObject.listado_errores.Aggregate(string.Empty, (current, error) => current + ("[ERROR]" + error.desc_error) + System.Environment.NewLine);
                    return new Operacion
                    {
                        Resultado = Tipos.Tipos.ResultadoOperacionTipo.Parcial,
                        Mensaje = errores
                    };
                }
            }
            catch (Exception ex)
            {
                return new Operacion
                {
                    Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                    Mensaje = $"ERR_WS_GEN_FEL: Error al generar datos - {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Annuls through a JSON body of nitEmisor, correoCopia and xml, with user, key and
        /// identifier sent as content headers. A non-200 status or an empty body gives Error, and
        /// so does any exception.
        /// </summary>
        public Operacion AnularDocumento(string xml, string referencia, string nitEmisor, string correoCopia, string usuario, string llave, Dictionary<string, string> parametros)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var requestJson = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        nitEmisor,
                        correoCopia,
                        xml
                    });
                    var content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json");
                    // The headers are added to this request's content, so they travel with this
                    // one request only.
                    content.Headers.Add("usuario", usuario);
                    content.Headers.Add("llave", llave);
                    content.Headers.Add("identificador", referencia);

                    var response = client.PostAsync(parametros["FEL_UrlAnulacion"], content);
                    if (response.Result.StatusCode != HttpStatusCode.OK)
                        return new Operacion
                        {
                            Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = $"HTTP Request Failed {response.Result.StatusCode}"
                        };

                    var responseStream = response.Result.Content.ReadAsStringAsync();

                    if (string.IsNullOrEmpty(responseStream.Result))
                        return new Operacion
                        {
                            Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                            Mensaje = $"Respuesta nula, no se obtuvo stream de respuesta"
                        };

                    // Any 200 response with a body is reported as Exito, and the FELResponse is
                    // passed on as Dato without being inspected.
                    FELResponse feldoc = Newtonsoft.Json.JsonConvert.DeserializeObject<FELResponse>(responseStream.Result);

                    return new Operacion
                    {
                        Resultado = Tipos.Tipos.ResultadoOperacionTipo.Exito,
                        Dato = feldoc
                    };
                }
            }
            catch (Exception ex)
            {
                return new Operacion
                {
                    Resultado = eSFA_FELCore.Tipos.Tipos.ResultadoOperacionTipo.Error,
                    Mensaje = $"Error al Anular Documento: - {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Wraps the message and its log flag in EventParameters and raises ReportarItem; a handler
        /// must be attached, since Invoke is called directly.
        /// </summary>
        private void PublicarMensaje(string msj, bool publicarEnLog = true)
        {
            ReportarItem.Invoke(new EventParameters(msj, publicarEnLog), null);
        }

        /// <summary>
        /// Checks that each required T_CONFIG key is present, in a fixed order. parametro is
        /// assigned before each test, so on false it names the first missing key and on true it
        /// holds "FEL_UrlVerificar". Only presence is checked; empty values pass.
        /// </summary>
        private bool ValidarParametros(Dictionary<string, string> parametros, out string parametro)
        {
            if (!parametros.ContainsKey(parametro = "FEL_CodigoMoneda"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_CodigoEstablecimiento"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_UsuarioNit"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_Usuario"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_UsuarioComercial"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_Direccion"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_Municipio"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_Departamento"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_AgenteIVA1"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_AgenteIVA2"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_PagoISR1"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_PagoISR2"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_UrlCertificado"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_UrlFirma"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_UrlToken"))
                return false;
            if (!parametros.ContainsKey(parametro = "FEL_UrlVerificar"))
                return false;

            return true;
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default, and XmlSerializer writes the writer's encoding
        /// into the declaration; overriding Encoding makes it write utf-8. The text is still a .NET
        /// string, and it becomes UTF-8 bytes only when StringContent encodes it.
        /// </summary>
        private class StringWriterUtf8 : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
    }
}
