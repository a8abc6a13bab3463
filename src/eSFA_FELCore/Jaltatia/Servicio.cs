/*
 * Sends pending electronic invoices and credit notes to a remote SOAP service, cancels invoices
 * marked as canceled, and writes each outcome back to the T_FEL tracking table. EnviarDocumentos
 * runs contingency invoices, then contingency credit notes, then cancellations, and ends by
 * publishing the rows left in error. Each pass reads T_FEL rows inside a look-back window taken
 * from app settings and loads T_CONFIG parameters per document. It builds and serializes a
 * DocElectronico through ConvertirXml, calls GenerarDocumento or AnularDocumento through the one
 * shared proxy, records the result on tracked entities, and saves once after the loop. Progress
 * goes out through ReportarItem, diagnostics through WriteLog and the error table through
 * GetDocumentosErroneos.
 */
using eSFA_FELCore.com.guatefacturas.pdte;
using eSFA_FELCore.Jaltatia.DTO;
using eSFA_FELCore.Entidades;
using eSFA_FELCore.Tipos;
using eSFA_FELCore.Tipos.Tipos;
using eSFA_FELEntidades;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoAnular;
using Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoGenerar;
using System.IO;

namespace eSFA_FELCore.Jaltatia
{
    /// <summary>
    /// Stateful service object: every document call reconfigures the same proxy instance, so one
    /// instance should not run two passes at the same time.
    /// </summary>
    public class Servicio : IServicio
    {
        #region Propiedades
        /// <summary>
        /// Shared web-service client; its Url, Credentials and PreAuthenticate are overwritten on
        /// each GenerarDocumento and AnularDocumento call, so the settings from the last call carry
        /// over to the next.
        /// </summary>
        private readonly Guatefac _proxy;
        #endregion

        #region Constructores
        public Servicio()
        {
            // The proxy is created once per service instance, and its endpoint is only set later
            // from the GF_ProxyURL_Consola parameter.
            _proxy = new Guatefac();
        }
        #endregion

        #region Eventos
        /// <summary>
        /// Raised with an EventParameters payload passed in the sender slot and null event args;
        /// PublicarMensaje calls it without a null check, so a handler must be attached before any
        /// processing starts.
        /// </summary>
        public event EventHandler ReportarItem;
        /// <summary>
        /// Receives diagnostic lines (endpoint, user names, XML, inputs) as an EventParameters
        /// sender; it is invoked directly, so a handler must be attached.
        /// </summary>
        public event EventHandler WriteLog;
        /// <summary>
        /// Receives the DataTable of erroneous documents as the sender argument and null args.
        /// </summary>
        public event EventHandler GetDocumentosErroneos;
        #endregion

        #region Métodos públicos
        /// <summary>
        /// Full batch: each step catches its own exceptions and reports them, so a failure in the
        /// contingency pass still lets cancellations and the error grid run.
        /// </summary>
        public void EnviarDocumentos()
        {
            PublicarMensaje("*******************************************", false);
            PublicarMensaje("Proceso Iniciado...", false);

            // Contingencies run before cancellations, and each pass opens and saves its own
            // contexts, so the cancellation pass reads what the contingency pass already
            // committed.
            ProcesarContingencias();
            ProcesarAnulaciones();

            PublicarMensaje("Proceso Finalizado", false);
            PublicarMensaje("*******************************************", false);

            // The grid is refreshed last so it reflects the states written by both passes.
            LlenarGridErrores();
        }

        /// <summary>
        /// Only re-queries and republishes the rows currently in the error state, without
        /// contacting the service.
        /// </summary>
        public void ObtenerDocumentosErroneos()
        {
            LlenarGridErrores();
        }

        /// <summary>
        /// Writes user edits from the grid table back to T_FEL, one raw UPDATE per row, matched on
        /// DOC_NUM, SERIES and ROUTE_ID; the {n} placeholders are sent as command parameters.
        /// </summary>
        public void ActualizarDocumentos(DataTable data)
        {
            using (eSFAEntities db = new eSFAEntities())
            {
                // Each ExecuteSqlCommand runs at once, so if a later row throws (for example a
                // DOC_NUM that does not parse), the rows before it have already been updated.
                foreach (DataRow item in data.Rows)
                {
                    // DOC_NUM goes through its string form; a cell such as "1234" becomes 1234m,
                    // while an empty or non-numeric cell throws a FormatException.
                    decimal doc_num = Convert.ToDecimal(item["DOC_NUM"].ToString());
                    string route_id = item["ROUTE_ID"].ToString();
                    string series = item["SERIES"].ToString();
                    //Actualizando T_FEL
                    db.Database.ExecuteSqlCommand(@"UPDATE T_FEL
                                                     SET CARD_NAME = {0}
                                                     ,ADDRESS = {1}
                                                     ,NIT = {2}
                                                     ,FEL_ESTADO = {3}
                                                     ,FEL_ERROR = {4}
                                                     WHERE DOC_NUM = {5}
                                                     AND SERIES = {6}
                                                     AND ROUTE_ID = {7}",
                                                     item["CARD_NAME"].ToString(),
                                                     item["ADDRESS"].ToString(),
                                                     item["NIT"].ToString(),
                                                     item["FEL_ESTADO"].ToString(),
                                                     item["FEL_ERROR"].ToString(),
                                                     doc_num,
                                                     series,
                                                     route_id);
                }
                db.SaveChanges();
            }
        }
        #endregion

        #region Métodos privados
        /// <summary>
        /// Builds the table of T_FEL rows in the error state and hands it to GetDocumentosErroneos;
        /// it is used both after a batch and on demand.
        /// </summary>
        private void LlenarGridErrores()
        {
            //Crear tabla vacía
            DataTable dt = new DataTable();
            // Columns added only by name default to string, so DOC_NUM, CREATE_DATE and the other
            // values are stored as text in the grid.
            dt.Columns.Add("DOC_NUM");
            dt.Columns.Add("ROUTE_ID");
            dt.Columns.Add("SERIES");
            dt.Columns.Add("CARD_NAME");
            dt.Columns.Add("ADDRESS");
            dt.Columns.Add("NIT");
            dt.Columns.Add("CREATE_DATE");
            dt.Columns.Add("FEL_ESTADO");
            dt.Columns.Add("FEL_ERROR");

            using (eSFAEntities db = new eSFAEntities())
            {
                // The state value is taken from the enum's string mapping, so the filter matches
                // exactly what GuardarResultadoFel writes for its default branch.
                string estadoError = Enums.GetStringValue(FelTipos.Error);

                var query = db.T_FEL.Where(x => x.FEL_ESTADO == estadoError);
                foreach (var item in query)
                {
                    dt.Rows.Add(
                        item.DOC_NUM,
                        item.ROUTE_ID,
                        item.SERIES,
                        item.CARD_NAME,
                        item.ADDRESS,
                        item.NIT,
                        item.CREATE_DATE,
                        item.FEL_ESTADO,
                        item.FEL_ERROR
                        );
                }
            }

            // The table travels in the sender position, with null event args, matching the way the
            // other events are raised.
            GetDocumentosErroneos(dt, null);
        }

        /// <summary>
        /// Invoices go before credit notes because a credit note is sent only when its base
        /// invoice's T_FEL row already has state "S"; an invoice committed by the first step is
        /// visible to the second step's fresh context.
        /// </summary>
        private void ProcesarContingencias()
        {
            try
            {
                // Both sub-steps catch their own exceptions, so this outer handler mainly covers
                // failures raised while publishing messages.
                PublicarMensaje("Procesando Facturas en contingencia...");

                //Procesar Facturas en Contingencias
                ProcesarFacturasContingencias();

                // This message is published even when the invoice step has logged an error,
                // because that step swallows its exceptions.
                PublicarMensaje("¡Facturas procesadas!");

                PublicarMensaje("Procesando Notas de credito en contingencia...");

                //Procesar Notas de Credito en Contingencias
                ProcesarNotasCreditoContingencias();

                PublicarMensaje("¡Notas de credito procesadas!");
            }
            catch (Exception ex)
            {
                PublicarMensaje(String.Format("Ha ocurrido un error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Resends invoices whose T_FEL row is in state 'C' and was created within the look-back
        /// window; all status changes stay in the context until both SaveChanges calls after the
        /// loop.
        /// </summary>
        private void ProcesarFacturasContingencias()
        {
            try
            {
                using (eSFAEntities db = new eSFAEntities())
                using (eSFADocsEntities dbd = new eSFADocsEntities())
                {
                    // Convert.ToInt32 of a missing setting gives 0, which makes the cutoff today
                    // at midnight.
                    var diasHistorico = Convert.ToInt32(ConfigurationManager.AppSettings["DiasHistorico"]);
                    // Only the exact value "S" turns on the per-series establishment lookup
                    // further down.
                    bool establecimientoXSerie = ConfigurationManager.AppSettings["EstablecimientoXSerie"] == "S";
                    // The unit defaults to days from midnight: DiasHistorico = 3 gives midnight
                    // three days ago; MedidaTiempo "H" gives three hours before now, and "M" gives
                    // three minutes before now.
                    DateTime fechaHistorico = DateTime.Today.AddDays(-diasHistorico);
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "H")
                    {
                        fechaHistorico = System.DateTime.Now.AddHours(-diasHistorico);
                    }
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "M")
                    {
                        fechaHistorico = System.DateTime.Now.AddMinutes(-diasHistorico);
                    }

                    // DbSet.SqlQuery returns tracked T_FEL entities, so the changes
                    // GuardarResultadoFel makes to them are persisted by db.SaveChanges; the
                    // cutoff is inlined as text in yyyyMMdd HH:mm:ss form.
                    var facturasContingencias = db.T_FEL.SqlQuery
                        (
                                    @"SELECT TF.*
                                        FROM T_FEL TF
                                        INNER JOIN T_INVOICE TI ON TI.SERIES = TF.SERIES
                                            AND TI.DOC_NUM = TF.DOC_NUM
                                        WHERE TF.FEL_ESTADO = 'C' AND TF.CREATE_DATE >= '" + fechaHistorico.ToString("yyyyMMdd HH:mm:ss") + "'");
                    // Count runs the SQL once for the progress total, and the foreach below runs
                    // it again to get the entities.
                    var total = facturasContingencias.Count();

                    PublicarMensaje("*****Procesando Contigencias*****");
                    PublicarMensaje(String.Format("Se econtrarón {0} facturas para procesar.", total), false);
                    var i = 0;
                    // Any exception escaping this loop skips both SaveChanges calls, so every
                    // state change from the run is dropped and the documents stay eligible for the
                    // next run.
                    foreach (var fel in facturasContingencias)
                    {
                        i++;
                        PublicarMensaje(String.Format("Procesando el documento {0} de {1}.", i, total), false);

                        // The invoice is looked up again by SERIES and DOC_NUM so its rows
                        // (T_INVOICE_ROW) are available to ConvertirXml.
                        var factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == fel.SERIES && x.DOC_NUM == fel.DOC_NUM);
                        // A document with no detail rows is reported and skipped; its T_FEL row is
                        // left unchanged and is selected again on the next run.
                        if (factura != null && factura.T_INVOICE_ROW.Count <= 0)
                        {
                            PublicarMensaje(String.Format("La factura con Serie {0} y número de documento {1} no tiene agregado ningun detalle.", fel.SERIES, fel.DOC_NUM));
                            continue;
                        }

                        // The configuration is reloaded for every document and keyed by ITEM_ID; a
                        // duplicate ITEM_ID makes ToDictionary throw, which ends the whole pass
                        // through the outer catch without saving.
                        var parametros = db.Database.SqlQuery<ParametrosDeConfiguracion>("SELECT SYSTEM_COMPANY_ID, ITEM_ID, VALUE FROM T_CONFIG")
                                            .ToDictionary(x => x.ITEM_ID, x => x.VALUE);

                        string parametro;
                        // On failure, parametro holds the first missing key in ValidarParametros'
                        // fixed order, and the document is skipped.
                        if (!ValidarParametros(parametros, out parametro))
                        {
                            PublicarMensaje(string.Format("No se ha podido encontrar el parámetro: {0} en la base de datos", parametro));
                            continue;
                        }

                        // The default establishment comes from GF_Establecimiento;
                        // Convert.ToDecimal throws if that value is not numeric.
                        decimal establecimiento = Convert.ToDecimal(parametros["GF_Establecimiento"]);
                        var usuarioSap = parametros["GF_UsuarioSap"];
                        // Per-series mode takes the establishment from the REMARK column of
                        // T_SERIE for the invoice's series and series type.
                        if (establecimientoXSerie)
                        {
                            string remark = db.Database.SqlQuery<string>(@"SELECT REMARK
                                                                                  FROM T_SERIE ts
                                                                                  INNER JOIN T_INVOICE ti ON ti.SERIES = ts.SERIE_ID
	                                                                                  AND ti.SERIE_TYPE = ts.SERIE_TYPE
                                                                                  WHERE ti.DOC_ENTRY = " + factura.DOC_ENTRY).FirstOrDefault();
                            // A null or non-numeric REMARK falls back to the configured value; for
                            // example, REMARK "3" gives establishment 3, while a REMARK of null
                            // gives GF_Establecimiento.
                            if (!decimal.TryParse(remark, out establecimiento))
                            {
                                establecimiento = Convert.ToDecimal(parametros["GF_Establecimiento"]);
                            }
                        }

                        // For a plain invoice the same T_FEL row is passed as both the invoice and
                        // the credit-note record, and esNotaCredito is false, so no associated
                        // document is added.
                        var docElectronico = ConvertirXml(factura, fel, false, fel, db, usuarioSap);
                        XmlSerializer ser = new XmlSerializer(typeof(DocElectronico));
                        // Mapping the empty prefix to the empty namespace keeps the serializer
                        // from writing xsi and xsd namespace declarations on the root element.
                        XmlSerializerNamespaces xmlns = new XmlSerializerNamespaces(); // instanciate an empty namespace
                        xmlns.Add("", ""); // add an empty namespace declaratio


                        string xml;
                        // A StringWriter reports UTF-16, so the XML declaration written into the
                        // string says utf-16.
                        using (StringWriter textWriter = new StringWriter())
                        {
                            ser.Serialize(textWriter, docElectronico, xmlns);                            
                            xml = textWriter.ToString();
                        }

                        // OBJECT_TYPE is sent as the service's document type; .Value throws if the
                        // invoice has no type, which ends the pass without saving.
                        var tipoDocumento = factura.OBJECT_TYPE.Value;

                        // GenerarDocumento catches its own exceptions and returns an Operacion, so
                        // a service failure does not stop the loop.
                        var res = GenerarDocumento(tipoDocumento, xml, docElectronico.Encabezado.InfoDoc.Referencia, parametros, establecimiento);
                        // GuardarResultadoFel updates the tracked T_FEL row and returns a summary
                        // line, which is published through ReportarItem.
                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, res, false)), null);
                    }
                    //Actualizar la base de datos solo si todo es correcto porque si existe un error el contexto queda en un estado inválido
                    db.SaveChanges();
                    // The documents context is saved after the main context; if db.SaveChanges
                    // throws, this call does not run.
                    dbd.SaveChanges();
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException e)
            {
                // Validation errors are reported per entity and per property so the field that
                // failed can be identified.
                PublicarMensaje(String.Format("Ha ocurrido un error relacionado con la base de datos: {0}", e.Message));
                // The detail loop has its own try so that a failure while reading the validation
                // errors still leaves some trace.
                try
                {
                    foreach (var eve in e.EntityValidationErrors)
                    {
                        PublicarMensaje(string.Format("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:",
                            eve.Entry.Entity.GetType().Name, eve.Entry.State));
                        foreach (var ve in eve.ValidationErrors)
                        {
                            PublicarMensaje(string.Format("- Property: \"{0}\", Error: \"{1}\"",
                                ve.PropertyName, ve.ErrorMessage));
                        }
                    }
                }
                catch
                {
                    // Fallback: the whole exception is serialized to JSON when walking the
                    // validation errors fails.
                    PublicarMensaje(JsonConvert.SerializeObject(e));
                }
            }
            catch (Exception ex)
            {
                // Any other error ends this pass without saving; the credit-note pass still runs
                // after it.
                PublicarMensaje(String.Format("Ha ocurrido un error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Same flow as the invoice pass, but for credit notes: the note's T_FEL row must be in
        /// state 'C', and the base invoice must exist and already have state "S".
        /// </summary>
        private void ProcesarNotasCreditoContingencias()
        {
            try
            {
                using (eSFAEntities db = new eSFAEntities())
                using (eSFADocsEntities dbd = new eSFADocsEntities())
                {
                    // The look-back window is computed exactly as in the invoice pass, from
                    // DiasHistorico and MedidaTiempo.
                    var diasHistorico = Convert.ToInt32(ConfigurationManager.AppSettings["DiasHistorico"]);
                    bool establecimientoXSerie = ConfigurationManager.AppSettings["EstablecimientoXSerie"] == "S";
                    DateTime fechaHistorico = DateTime.Today.AddDays(-diasHistorico);
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "H")
                    {
                        fechaHistorico = System.DateTime.Now.AddHours(-diasHistorico);
                    }
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "M")
                    {
                        fechaHistorico = System.DateTime.Now.AddMinutes(-diasHistorico);
                    }

                    // This joins on t_credit_note, so only T_FEL rows whose series and number
                    // belong to a credit note are returned, as tracked entities.
                    var notasCreditoContingencia = db.T_FEL.SqlQuery
                        (
                                    @"SELECT TF.*
                                        FROM T_FEL TF
                                        INNER JOIN t_credit_note TI ON TI.series = TF.SERIES
                                            AND TI.doc_num = TF.DOC_NUM
                                        WHERE TF.FEL_ESTADO = 'C' AND TF.CREATE_DATE >= '" + fechaHistorico.ToString("yyyyMMdd HH:mm:ss") + "'");
                    var total = notasCreditoContingencia.Count();

                    PublicarMensaje("*****Procesando Contigencias*****");
                    PublicarMensaje(String.Format("Se econtrarón {0} notas de crédito para procesar.", total), false);
                    var i = 0;
                    foreach (var felNc in notasCreditoContingencia)
                    {
                        i++;
                        PublicarMensaje(String.Format("Procesando el documento {0} de {1}.", i, total), false);

                        // The credit note is found by series and number; its doc_entry then links
                        // it to its detail rows.
                        var notaCredito = db.t_credit_note.FirstOrDefault(x => x.series == felNc.SERIES && x.doc_num == felNc.DOC_NUM);
                        // The detail rows are only used to check that the note is not empty; the
                        // lines actually sent come from the base invoice through ConvertirXml.
                        var detalles = db.t_credit_note_row.Where(x => x.doc_entry == notaCredito.doc_entry).ToList();

                        // A note without rows is reported and skipped, and its T_FEL row stays in
                        // state 'C' for the next run.
                        if (detalles.Count <= 0)
                        {
                            PublicarMensaje(String.Format("No se encontro detalle para la nota de credito con doc_entry = {0}.", notaCredito.doc_entry));
                            continue;
                        }

                        // The base invoice is located through base_series and base_doc_num on the
                        // credit note.
                        var factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == notaCredito.base_series && x.DOC_NUM == notaCredito.base_doc_num);
                        if (factura == null)
                        {
                            PublicarMensaje(String.Format("No se encontro la factura con Serie {0} y número de documento {1} que se relacione con la nota de credito {2}", notaCredito.series, notaCredito.doc_num, notaCredito.doc_entry));
                            continue;
                        }

                        // The base invoice's T_FEL row must already be in state "S"; its FEL_SERIE
                        // and FEL_PREIMPRESO become the associated-document reference.
                        var fel = db.T_FEL.FirstOrDefault(x => x.SERIES == notaCredito.base_series && x.DOC_NUM == notaCredito.base_doc_num);
                        if (fel == null || fel.FEL_ESTADO != "S")
                        {
                            PublicarMensaje(String.Format("La factura con Serie {0} y número de documento {1} que se relacione con la nota de credito {2} no ha sido procesada aun.", notaCredito.series, notaCredito.doc_num, notaCredito.doc_entry));
                            continue;
                        }

                        // Configuration is reloaded and checked per document, with the same rules
                        // as the invoice pass.
                        var parametros = db.Database.SqlQuery<ParametrosDeConfiguracion>("SELECT SYSTEM_COMPANY_ID, ITEM_ID, VALUE FROM T_CONFIG")
                                            .ToDictionary(x => x.ITEM_ID, x => x.VALUE);

                        string parametro;
                        if (!ValidarParametros(parametros, out parametro))
                        {
                            PublicarMensaje(string.Format("No se ha podido encontrar el parámetro: {0} en la base de datos", parametro));
                            continue;
                        }

                        // The establishment is resolved from the base invoice's series, using the
                        // same fallback to GF_Establecimiento.
                        decimal establecimiento = Convert.ToDecimal(parametros["GF_Establecimiento"]);
                        var usuarioSap = parametros["GF_UsuarioSap"];
                        if (establecimientoXSerie)
                        {
                            string remark = db.Database.SqlQuery<string>(@"SELECT REMARK
                                                                                  FROM T_SERIE ts
                                                                                  INNER JOIN T_INVOICE ti ON ti.SERIES = ts.SERIE_ID
	                                                                                  AND ti.SERIE_TYPE = ts.SERIE_TYPE
                                                                                  WHERE ti.DOC_ENTRY = " + factura.DOC_ENTRY).FirstOrDefault();
                            if (!decimal.TryParse(remark, out establecimiento))
                            {
                                establecimiento = Convert.ToDecimal(parametros["GF_Establecimiento"]);
                            }
                        }

                        // With esNotaCredito true, the receptor, lines and totals come from the
                        // base invoice, Referencia comes from the note's T_FEL row, and
                        // DocAsociados points to the invoice's issued series and number.
                        var docElectronico = ConvertirXml(factura, fel, true, felNc, db, usuarioSap);
                        XmlSerializer ser = new XmlSerializer(typeof(DocElectronico));
                        XmlSerializerNamespaces xmlns = new XmlSerializerNamespaces(); // instanciate an empty namespace
                        xmlns.Add("", ""); // add an empty namespace declaratio


                        string xml;
                        using (StringWriter textWriter = new StringWriter())
                        {
                            ser.Serialize(textWriter, docElectronico, xmlns);
                            xml = textWriter.ToString();
                        }

                        // Credit notes always use the fixed document type 10 instead of the
                        // invoice's OBJECT_TYPE.
                        int tipoDocumento = 10;

                        var res = GenerarDocumento(tipoDocumento, xml, docElectronico.Encabezado.InfoDoc.Referencia, parametros, establecimiento);

                        //Actualizando ESFA_STATUS en T_INVOICE
                        if (res.Resultado == ResultadoOperacionTipo.Exito && factura.ESFA_STATUS.Trim() == "-")
                        {
                            factura.ESFA_STATUS = "0";
                            factura.ERROR_CODE = null;
                            factura.ERROR_DESCRIPTION = null;
                        }

                        // The note's own T_FEL row gets the result, and the summary line is tagged
                        // "(Anulación)".
                        ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, felNc, db, dbd, res, true)), null);
                    }

                    //Actualizar la base de datos solo si todo es correcto porque si existe un error el contexto queda en un estado inválido
                    db.SaveChanges();
                    dbd.SaveChanges();
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException e)
            {
                PublicarMensaje(String.Format("Ha ocurrido un error relacionado con la base de datos: {0}", e.Message));
                try
                {
                    foreach (var eve in e.EntityValidationErrors)
                    {
                        PublicarMensaje(string.Format("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:",
                            eve.Entry.Entity.GetType().Name, eve.Entry.State));
                        foreach (var ve in eve.ValidationErrors)
                        {
                            PublicarMensaje(string.Format("- Property: \"{0}\", Error: \"{1}\"",
                                ve.PropertyName, ve.ErrorMessage));
                        }
                    }
                }
                catch
                {
                    PublicarMensaje(JsonConvert.SerializeObject(e));
                }
            }
            catch (Exception ex)
            {
                PublicarMensaje(String.Format("Ha ocurrido un error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Cancels issued invoices whose T_INVOICE row has CANCELED = 'Y', created within the
        /// look-back window, and whose T_FEL state is 'S' or 'I'.
        /// </summary>
        public void ProcesarAnulaciones()
        {
            try
            {
                using (eSFAEntities db = new eSFAEntities())
                {
                    // No documents context is opened here; the null value is only passed along to
                    // GuardarResultadoAnulacionFel.
                    eSFADocsEntities dbd = null;
                    {
                        // The cutoff rules match the other passes, but here they are compared
                        // against the invoice's CREATE_DATE, not T_FEL's.
                        var diasHistorico = Convert.ToInt32(ConfigurationManager.AppSettings["DiasHistorico"]);
                        DateTime fechaHistorico = DateTime.Today.AddDays(-diasHistorico);
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "H")
                        {
                            fechaHistorico = System.DateTime.Now.AddHours(-diasHistorico);
                        }
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "M")
                        {
                            fechaHistorico = System.DateTime.Now.AddMinutes(-diasHistorico);
                        }

                        // Database.SqlQuery returns untracked T_FEL objects, so they are used only
                        // to collect DOC_ENTRY keys.
                        var docs = db.Database.SqlQuery<T_FEL>
                    (
                                @"SELECT TF.*
                                        FROM T_FEL TF
                                        INNER JOIN T_INVOICE TI ON TI.SERIES = TF.SERIES
                                            AND TI.DOC_NUM = TF.DOC_NUM
                                        WHERE TF.FEL_ESTADO in ('S','I')
                                            AND TI.CANCELED = 'Y' AND TI.CREATE_DATE >= '" + fechaHistorico.ToString("yyyyMMdd HH:mm:ss") + "'");

                        var entries = docs.Select(x => x.DOC_ENTRY);
                        // Re-reading through the DbSet with Contains (sent as an IN list) yields
                        // tracked entities, so the state changes made later are saved by
                        // SaveChanges.
                        var query = db.T_FEL.Where(x => entries.Contains(x.DOC_ENTRY));

                        // The progress total counts the raw rows, while the loop walks the re-read
                        // set.
                        var total = docs.Count();

                        PublicarMensaje("*****Procesando Anulaciones*****");
                        PublicarMensaje(String.Format("Se econtrarón {0} documentos para procesar.", total), false);
                        var i = 0;
                        foreach (var fel in query)
                        {
                            i++;
                            PublicarMensaje(String.Format("Procesando el documento {0} de {1} para anular.", i, total), false);

                            // A missing invoice is reported and skipped, leaving the T_FEL state
                            // as it is.
                            var factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == fel.SERIES && x.DOC_NUM == fel.DOC_NUM);
                            if (factura == null)
                            {
                                PublicarMensaje(String.Format("No se encontro la factura con Serie {0} y número de documento {1}.", fel.SERIES, fel.DOC_NUM));
                                continue;
                            }
                            // A document with no rows is skipped the same way as in the
                            // contingency pass.
                            if (factura.T_INVOICE_ROW.Count <= 0)
                            {
                                PublicarMensaje(String.Format("La factura con Serie {0} y número de documento {1} no tiene agregado ningun detalle.", fel.SERIES, fel.DOC_NUM));
                                continue;
                            }

                            // The parameters are reloaded and checked per document, since
                            // AnularDocumento reads the proxy keys from them.
                            var parametros = db.Database.SqlQuery<ParametrosDeConfiguracion>("SELECT SYSTEM_COMPANY_ID, ITEM_ID, VALUE FROM T_CONFIG")
                                                .ToDictionary(x => x.ITEM_ID, x => x.VALUE);

                            string parametro;
                            if (!ValidarParametros(parametros, out parametro))
                            {
                                PublicarMensaje(string.Format("No se ha podido encontrar el parámetro: {0} en la base de datos", parametro));
                                continue;
                            }

                            // The service needs the issued series and number plus the receptor NIT
                            // from T_FEL; the cancellation date is the current time, and the
                            // reason comes from the invoice.
                            var resAnular = AnularDocumento(fel.FEL_SERIE, fel.FEL_PREIMPRESO, fel.NIT, DateTime.Now, factura.reason_description, parametros);

                            // Only Exito marks the document as canceled; Parcial (rejected or
                            // unreadable reply) and Error (exception) both take the else branch
                            // and store the message.
                            if (resAnular.Resultado == ResultadoOperacionTipo.Exito)
                            {
                                //SE ACTUALIZAN LOS DATOS EN LAS ENTIDADES Y EN EL GRID PARA SENTRAR QUE SE APLICO CORRECTAMENTE
                                ReportarItem?.Invoke(new EventParameters(GuardarResultadoAnulacionFel(factura, fel, db, dbd, ResultadoOperacionTipo.Exito, string.Empty)), null);
                            }
                            else
                            {
                                //SE ACTUALIZAN LOS DATOS EN LAS ENTIDADES Y EN EL GRID PARA SENTRAR QUE OCURRIO UN INCOVENIENTE
                                ReportarItem?.Invoke(new EventParameters(GuardarResultadoAnulacionFel(factura, fel, db, dbd, ResultadoOperacionTipo.Error, resAnular.Mensaje)), null);
                            }
                        }
                    }
                    //Actualizar la base de datos solo si todo es correcto porque si existe un error el contexto queda en un estado inválido
                    db.SaveChanges();
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                // Validation errors here are reported with only their top-level message, and
                // nothing from the pass is saved.
                PublicarMensaje(String.Format("Ha ocurrido un error: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                PublicarMensaje(String.Format("Ha ocurrido un error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Configures the proxy, requests cancellation of one issued document, and maps the XML
        /// reply to an Operacion: Exito when ESTADO is "ANULADO", Parcial for any other state, and
        /// Error on any exception.
        /// </summary>
        private Operacion AnularDocumento(string serie, string preimpreso, string nit, DateTime fecha, string motivo, Dictionary<string, string> parametros)
        {
            try
            {
                // The endpoint and credentials are reapplied on every call because the shared
                // proxy may carry settings from a previous call.
                _proxy.Url = parametros["GF_ProxyURL_Consola"];
                // InvertirCredencialesAutentificacion = "S" uses the GF_CredencialesGF pair for
                // HTTP Basic authentication and the GF_Proxy pair as SOAP arguments; any other
                // value swaps the two pairs.
                var credenciales = ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S" ?
                               new NetworkCredential(parametros["GF_CredencialesGFUsuario"], parametros["GF_CredencialesGFClave"]) :
                               new NetworkCredential(parametros["GF_ProxyUsuario"], parametros["GF_ProxyPassword"]);
                var uri = new Uri(_proxy.Url);
                var credentials = credenciales.GetCredential(uri, "Basic");
                _proxy.Credentials = credentials;
                // PreAuthenticate lets the client send the Authorization header with later
                // requests to the same endpoint.
                _proxy.PreAuthenticate = true;
                // ServicePointManager is process-wide, so this forces TLS 1.2 for every HTTP
                // connection the process opens afterward.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                WriteLog(new EventParameters(string.Format("serie: {0}", serie)), null);
                WriteLog(new EventParameters(string.Format("preimpreso: {0}", preimpreso)), null);
                WriteLog(new EventParameters(string.Format("nit: {0}", nit)), null);
                WriteLog(new EventParameters(string.Format("motivo: {0}", motivo)), null);

                // An empty or null reason is replaced with "NA" after it has been logged, so the
                // log shows the original value.
                if (string.IsNullOrEmpty(motivo))
                    motivo = "NA";

                // The date is sent as yyyyMMdd; for example, a cancellation on the fifth day of
                // March is sent as the year followed by 0305.
                var xml = ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S" ?
                    _proxy.anulaDocumento(parametros["GF_ProxyUsuario"], parametros["GF_ProxyPassword"], parametros["GF_NitEmisor"], serie, preimpreso, nit, fecha.ToString("yyyyMMdd"), motivo) :
                    _proxy.anulaDocumento(parametros["GF_CredencialesGFUsuario"], parametros["GF_CredencialesGFClave"], parametros["GF_NitEmisor"], serie, preimpreso, nit, fecha.ToString("yyyyMMdd"), motivo);

                // The reply is filtered of characters that are not allowed in XML, and &, ' and "
                // are escaped, before it is parsed.
                xml = RemoveInvalidXmlChars(xml);

                // The text is written into a memory stream with the writer's default UTF-8
                // encoding, then flushed and rewound so the deserializer reads from position 0.
                using (var stream = new MemoryStream())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(xml);
                    writer.Flush();
                    stream.Position = 0;

                    var serializer = new XmlSerializer(typeof(RESULTADO));
                    var data = (RESULTADO)serializer.Deserialize(stream);

                    // Any ESTADO other than exactly "ANULADO" counts as not canceled, and the
                    // reply text becomes the message.
                    if (data.ESTADO != "ANULADO")
                    {
                        // The message is the text between the first '>' and the last '<'; for
                        // "<a>msg</a>", IndexOf gives 2 and LastIndexOf gives 6, so Substring(3,
                        // 3) returns "msg".
                        var posInicio = xml.IndexOf('>');
                        var posFin = xml.LastIndexOf('<');

                        // If either bracket is missing (-1), or the reply starts with '<' so the
                        // last '<' sits at 0, the whole reply is returned as the message.
                        if (posInicio > 0 && posFin > 0)
                        {
                            var mensaje = xml.Substring(posInicio + 1, posFin - posInicio - 1);
                            return new Operacion() { Mensaje = mensaje, Resultado = ResultadoOperacionTipo.Parcial };
                        }

                        return new Operacion { Mensaje = xml, Resultado = ResultadoOperacionTipo.Parcial };
                    }
                    // The parsed RESULTADO is kept as Dato, and the raw reply as Mensaje.
                    return new Operacion { Dato = data, Resultado = ResultadoOperacionTipo.Exito, Mensaje = xml };
                }
            }
            catch (Exception ex)
            {
                // Network, authentication and XML parsing failures all end up here, tagged
                // ERR_WS_ANU_FEL.
                return new Operacion { Resultado = ResultadoOperacionTipo.Error, Mensaje = string.Format("ERR_WS_ANU_FEL: ERROR FATAL AL GENERAR DATOS - {0}", ex.Message) };
            }
        }

        /// <summary>
        /// Checks that all nine required configuration keys exist, in a fixed order, and stops at
        /// the first missing one; only presence is checked, not the value. On success, parametro is
        /// left as "GF_UsuarioSap".
        /// </summary>
        private bool ValidarParametros(Dictionary<string, string> parametros, out string parametro)
        {
            parametro = "GF_ProxyURL_Consola";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_CredencialesGFUsuario";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_CredencialesGFClave";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_ProxyUsuario";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_ProxyPassword";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_NitEmisor";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_Establecimiento";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_IdMaquina";
            if (!parametros.ContainsKey(parametro))
                return false;

            parametro = "GF_UsuarioSap";
            if (!parametros.ContainsKey(parametro))
                return false;

            return true;
        }

        /// <summary>
        /// Sends one serialized document to the issuing service and returns Exito with the parsed
        /// Resultado, Parcial when the reply has neither reference nor authorization number, or
        /// Error on any exception.
        /// </summary>
        public Operacion GenerarDocumento(decimal tipoDocumento, string xml, string referencia, Dictionary<string, string> parametros, decimal establecimiento)
        {
            // The reply starts empty so that the catch block can log it even when the call itself
            // failed.
            string salida = "";
            try
            {

                // The endpoint comes from configuration on every call, overriding whatever the
                // shared proxy last used.
                _proxy.Url = parametros["GF_ProxyURL_Consola"];
                WriteLog(new EventParameters(String.Format("GF_ProxyURL_Consola: {0}", parametros["GF_ProxyURL_Consola"])), null);

                // This removes the two-character sequences backslash-quote (keeping the quote) and
                // backslash-n (dropped entirely); real newline characters are not affected.
                xml = xml.Replace(@"\""", @"""").Replace(@"\n", string.Empty);
                // The whole document is wrapped in a CDATA section and passed as one string
                // argument; the catch block logs this wrapped form.
                xml = string.Format("<![CDATA[{0}]]>", xml);
                WriteLog(new EventParameters(String.Format("xml: {0}", xml)), null);

                // The credential pairs swap on InvertirCredencialesAutentificacion, as in
                // AnularDocumento; only the user name of the pair used for HTTP is logged, and the
                // password is masked.
                var credenciales = ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S" ?
                               new NetworkCredential(parametros["GF_CredencialesGFUsuario"], parametros["GF_CredencialesGFClave"]) :
                               new NetworkCredential(parametros["GF_ProxyUsuario"], parametros["GF_ProxyPassword"]);
                if (ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S")
                {
                    WriteLog(new EventParameters(String.Format("GF_CredencialesGFUsuario: {0}", parametros["GF_CredencialesGFUsuario"])), null);
                    WriteLog(new EventParameters("GF_CredencialesGFClave: ****"), null);
                }
                else
                {
                    WriteLog(new EventParameters(String.Format("GF_ProxyUsuario: {0}", parametros["GF_ProxyUsuario"])), null);
                    WriteLog(new EventParameters("GF_ProxyPassword: ****"), null);
                }
                var uri = new Uri(_proxy.Url);
                var credentials = credenciales.GetCredential(uri, "Basic");
                _proxy.Credentials = credentials;
                _proxy.PreAuthenticate = true;
                // This also resets the process-wide protocol to TLS 1.2 before the call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // This user line is logged regardless of the swap setting, so it may not name the
                // pair sent as SOAP arguments.
                WriteLog(new EventParameters(String.Format("GF_CredencialesGFUsuario: {0}", parametros["GF_CredencialesGFUsuario"])), null);
                WriteLog(new EventParameters("GF_CredencialesGFClave: ****"), null);
                WriteLog(new EventParameters(String.Format("GF_NitEmisor: {0}", parametros["GF_NitEmisor"])), null);
                WriteLog(new EventParameters(String.Format("Establecimiento: {0}", establecimiento)), null);
                WriteLog(new EventParameters(String.Format("Tipo Documento: {0}", tipoDocumento)), null);
                WriteLog(new EventParameters(String.Format("GF_IdMaquina: {0}", parametros["GF_IdMaquina"])), null);

                // When "S" is set, the GF_Proxy pair goes into the SOAP arguments; the other
                // arguments are the issuer NIT, the establishment, the document type, the machine
                // id, the literal "R" and the CDATA XML.
                if (ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S")
                {
                    salida = _proxy.generaDocumento(parametros["GF_ProxyUsuario"], parametros["GF_ProxyPassword"], parametros["GF_NitEmisor"], establecimiento, tipoDocumento, parametros["GF_IdMaquina"], "R", xml);
                }
                else
                {
                    salida = _proxy.generaDocumento(parametros["GF_CredencialesGFUsuario"], parametros["GF_CredencialesGFClave"], parametros["GF_NitEmisor"], establecimiento, tipoDocumento, parametros["GF_IdMaquina"], "R", xml);
                }

                // The reply is cleaned and re-escaped by RemoveInvalidXmlChars before it is
                // deserialized into Resultado.
                salida = RemoveInvalidXmlChars(salida);

                using (var stream = new MemoryStream())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(salida);
                    writer.Flush();
                    // The stream is rewound after flushing; otherwise the deserializer would start
                    // at the end and find no content.
                    stream.Position = 0;

                    var serializer = new XmlSerializer(typeof(Resultado));

                    var data = (Resultado)serializer.Deserialize(stream);
                    // A reply counts as accepted when it has a Referencia or a NumeroAutorizacion;
                    // when both are empty, the text between the outer tags is returned as a
                    // Parcial message.
                    if (string.IsNullOrEmpty(data.Referencia) && String.IsNullOrEmpty(data.NumeroAutorizacion))
                    {
                        var posInicio = salida.IndexOf('>');
                        var posFin = salida.LastIndexOf('<');

                        if (posInicio > 0 && posFin > 0)
                        {
                            var mensaje = salida.Substring(posInicio + 1, posFin - posInicio - 1);
                            return new Operacion() { Mensaje = mensaje, Resultado = ResultadoOperacionTipo.Parcial };
                        }

                        return new Operacion { Mensaje = salida, Resultado = ResultadoOperacionTipo.Parcial };
                    }

                    // Dato carries the parsed Resultado that GuardarResultadoFel reads back, and
                    // Mensaje keeps the raw reply for ADENDA1.
                    return new Operacion { Dato = data, Resultado = ResultadoOperacionTipo.Exito, Mensaje = salida };
                }
            }
            catch (Exception ex)
            {
                // The log shows the XML as it stood at the point of failure (CDATA-wrapped if the
                // failure came after wrapping) and whatever reply was received.
                PublicarMensaje(string.Format("ERR_WS_GEN_FEL: ERROR FATAL AL GENERAR DATOS - {0}. ", ex.Message));
                PublicarMensaje(String.Format("XML -> {0}", xml));
                PublicarMensaje(String.Format("Response -> {0}", salida));

                // Error results are turned into the contingency state by GuardarResultadoFel,
                // unlike Parcial results.
                return new Operacion { Resultado = ResultadoOperacionTipo.Error, Mensaje = string.Format("ERR_WS_GEN_FEL: ERROR FATAL AL GENERAR DATOS - {0}", ex.Message) };
            }
        }

        /// <summary>
        /// Maps an invoice and its rows to the service's DocElectronico; for a credit note it adds
        /// the associated issued document and uses the note's reference. It reads the customer
        /// email and seller id through db.
        /// </summary>
        private static DocElectronico ConvertirXml(T_INVOICE doc, T_FEL fel, bool esNotaCredito, T_FEL felNotaCredito, eSFAEntities db, string usuarioSap)
        {
            // OBJECT_TYPE 2 marks a credit sale in Adicional03; any other value, including null,
            // yields "Contado".
            int ventaCredito = 2;
            DocElectronico docElectronico = new DocElectronico()
            {
                Encabezado = new DocElectronicoEncabezado()
                {
                    InfoDoc = new DocElectronicoEncabezadoInfoDoc(),
                    Totales = new DocElectronicoEncabezadoTotales(),
                    Receptor = new DocElectronicoEncabezadoReceptor(),
                    DatosAdicionales = new DocElectronicoEncabezadoDatosAdicionales()
                },
                Detalles = new DocElectronicoDetalles()
            };

            // For a credit note, the associated document is the base invoice's issued series and
            // pre-printed number taken from its T_FEL row.
            if (esNotaCredito)
                docElectronico.Detalles.DocAsociados = new DocElectronicoDetallesDocAsociados() { DASerie = fel.FEL_SERIE, DAPreimpreso = fel.FEL_PREIMPRESO };

            //información de receptor
            docElectronico.Encabezado.Receptor.NITReceptor = doc.NIT.Replace("-", string.Empty);
            // The comparison ignores case, so "cf" or "Cf" is also sent as "Consumidor Final"; any
            // other name is sent unchanged.
            docElectronico.Encabezado.Receptor.Nombre = doc.CARD_NAME.ToUpper() == "CF" ? "Consumidor Final" : doc.CARD_NAME;
            docElectronico.Encabezado.Receptor.Direccion = doc.ADDRESS;
            //información documento
            docElectronico.Encabezado.InfoDoc.TipoVenta = "B";//BIEN
            docElectronico.Encabezado.InfoDoc.DestinoVenta = 1;//Nacional
            // The date is sent as dd/MM/yyyy; .Value throws if DOC_DATE is null.
            docElectronico.Encabezado.InfoDoc.Fecha = doc.DOC_DATE.Value.ToString("dd/MM/yyyy");
            docElectronico.Encabezado.InfoDoc.Moneda = 1;
            docElectronico.Encabezado.InfoDoc.Tasa = 1;

            // The reference defaults to the invoice's FEL_REF and is replaced by the credit note's
            // own FEL_REF when esNotaCredito is set.
            docElectronico.Encabezado.InfoDoc.Referencia = fel.FEL_REF;
            if (esNotaCredito)
            {
                docElectronico.Encabezado.InfoDoc.Referencia = felNotaCredito.FEL_REF;
            }
            //Aqui obtenemos la serie que hara referencia a la tienda
            docElectronico.Encabezado.InfoDoc.SerieAdmin = doc.SERIES.Split('-')[0];
            // The custom "####" format drops leading zeros and decimals: 1234 gives "1234", 12.7
            // rounds to "13", and 0 gives an empty string.
            docElectronico.Encabezado.InfoDoc.NumeroAdmin = doc.DOC_NUM.Value.ToString("####");
            //Sumatoria de los totales
            docElectronico.Encabezado.Totales.Descuento = doc.T_INVOICE_ROW.Where(l => l.FAMILY_ID != "PROMOCIONAL").Sum(x => Math.Round((decimal)x.DISC_PRCNT * (decimal)x.OPEN_SUM, 2));
            docElectronico.Encabezado.Totales.Exento = 0M;
            docElectronico.Encabezado.Totales.Otros = 0M;
            docElectronico.Encabezado.Totales.Isr = 0M;
            // FirstOrDefault returns null when the customer has no row, and the email then falls
            // back to "N/A".
            var correo = db.Database.SqlQuery<string>(@"SELECT e_mail
                                                                FROM t_customer
                                                                WHERE CUSTOMER_ID = {0}", doc.CARD_CODE).FirstOrDefault();
            var vendedor = db.Database.SqlQuery<string>(@"SELECT vendedor_id
                                                                    FROM T_USER
                                                                    WHERE USER_ID = {0}", doc.SLP_CODE).FirstOrDefault();
            // Enviar is always "S", and Adicional01 through Adicional04 carry the customer code,
            // seller id, sale kind and GF_UsuarioSap.
            docElectronico.Encabezado.DatosAdicionales.Enviar = "S";
            docElectronico.Encabezado.DatosAdicionales.Email = string.IsNullOrEmpty(correo) ? "N/A" : correo;
            docElectronico.Encabezado.DatosAdicionales.Adicional01 = doc.CARD_CODE;
            docElectronico.Encabezado.DatosAdicionales.Adicional02 = vendedor;
            docElectronico.Encabezado.DatosAdicionales.Adicional03 = (doc.OBJECT_TYPE == ventaCredito) ? "Credito" : "Contado";
            docElectronico.Encabezado.DatosAdicionales.Adicional04 = usuarioSap;
            var PRODUCTO = new List<DocElectronicoDetallesProductos>();
            // Lines use QUANTITY by default; only the setting UseLineQuantity = "N" switches them
            // to SELLING_QTY.
            bool UseLineQuantity = true;
            if (ConfigurationManager.AppSettings.AllKeys.Contains("UseLineQuantity") && ConfigurationManager.AppSettings["UseLineQuantity"] == "N")
            {
                UseLineQuantity = false;
            }
            // Rows with PROMOTIONAL "D" are left out of the lines, and so also out of the header
            // totals summed from them.
            foreach (T_INVOICE_ROW factd in doc.T_INVOICE_ROW.Where(x => x.PROMOTIONAL != "D"))
            {
                // The percentage is the fraction times 100, rounded to 4 places, so 0.125 gives
                // 12.5; the discount amount is DISC_PRCNT × OPEN_SUM rounded to 2 places, and
                // ImpNeto is taken from VAT_SUM_FRGN.
                var PROD = new DocElectronicoDetallesProductos()
                {
                    Producto = factd.ITEM_CODE,
                    Descripcion = factd.DESCRIPTION,
                    Medida = "1",
                    Cantidad = UseLineQuantity ? factd.QUANTITY.Value : factd.SELLING_QTY.Value,
                    Precio = Math.Round(factd.PRICE.Value, 6),
                    PorcDesc = Math.Round(factd.DISC_PRCNT.Value * 100, 4),
                    ImpBruto = Math.Round(factd.OPEN_SUM.Value, 2),
                    ImpDescuento = Math.Round(factd.DISC_PRCNT.Value * factd.OPEN_SUM.Value, 2),
                    ImpExento = 0M,
                    ImpOtros = 0M,
                    ImpNeto = Math.Round(factd.VAT_SUM_FRGN.Value, 2),
                    ImpIsr = 0M,
                    ImpIva = Math.Round(factd.VAT_SUM.Value, 2),
                    ImpTotal = Math.Round(factd.LINE_TOTAL.Value, 2),
                    TipoVentaDet = "B"
                };

                PRODUCTO.Add(PROD);
            }
            // The header Bruto, Neto, Iva and Total are sums of the already rounded line amounts,
            // so they match the lines that are sent exactly.
            docElectronico.Encabezado.Totales.Bruto = PRODUCTO.Sum(x => x.ImpBruto);
            docElectronico.Encabezado.Totales.Neto = PRODUCTO.Sum(x => x.ImpNeto);
            docElectronico.Encabezado.Totales.Iva = PRODUCTO.Sum(x => x.ImpIva);
            docElectronico.Encabezado.Totales.Total = PRODUCTO.Sum(x => x.ImpTotal);
            docElectronico.Detalles.Productos = PRODUCTO.ToArray();
            return docElectronico;
        }

        /// <summary>
        /// Writes a generation result onto the tracked T_FEL row and returns a one-line summary:
        /// Exito stores the issued data and the Enviado state, Error goes to the contingency state,
        /// and any other result goes to the error state shown in the grid.
        /// </summary>
        private string GuardarResultadoFel(T_INVOICE factura, T_FEL fel, eSFAEntities db, eSFADocsEntities dbd, Operacion op, bool esNotaCredito)
        {
            switch (op.Resultado)
            {
                case ResultadoOperacionTipo.Exito:
                    {
                        // The service's serie, pre-printed number, authorization number, name and
                        // address overwrite the T_FEL values, and the raw reply goes to ADENDA1.
                        var dato = op.ObtenerDato<Resultado>();
                        fel.FEL_SERIE = dato.Serie;
                        fel.FEL_PREIMPRESO = dato.Preimpreso.ToString();
                        fel.FEL_AUT = dato.NumeroAutorizacion;
                        fel.FEL_ESTADO = Enums.GetStringValue(FelTipos.Enviado);
                        fel.CARD_NAME = dato.Nombre;
                        fel.ADDRESS = dato.Direccion;
                        fel.ADENDA1 = op.Mensaje;
                        return string.Format("{0:G} - EXITO - DOC{1}: [{2}][{3}] FEL: [{4}][{5}][{6}]", DateTime.Now, esNotaCredito ? "(Anulación)" : "", factura.SERIES, factura.DOC_NUM, dato.Serie, dato.NumeroAutorizacion, dato.Referencia);
                    }
                // Error comes from an exception in GenerarDocumento, and the row is set to the
                // contingency state.
                case ResultadoOperacionTipo.Error:
                    {
                        fel.FEL_ERROR = op.Mensaje;
                        fel.FEL_ESTADO = Enums.GetStringValue(FelTipos.Contingencia);
                        return string.Format("{0:G} - ERROR - DOC{1}: [{2}][{3}] MSG: {4}", DateTime.Now, esNotaCredito ? "(Anulación)" : "", factura.SERIES, factura.DOC_NUM, op.Mensaje);
                    }
                // Parcial, meaning a reply without reference or authorization, reaches this branch
                // and sets the error state that LlenarGridErrores lists.
                default:
                    {
                        fel.FEL_ERROR = op.Mensaje;
                        fel.FEL_ESTADO = Enums.GetStringValue(FelTipos.Error);
                        return string.Format("{0:G} - ERROR - DOC{1}: [{2}][{3}] MSG: {4}", DateTime.Now, esNotaCredito ? "(Anulación)" : "", factura.SERIES, factura.DOC_NUM, op.Mensaje);
                    }
            }
        }

        /// <summary>
        /// Records a cancellation result on T_FEL both in the tracked entity and through an
        /// immediate UPDATE by SERIES, DOC_NUM and ROUTE_ID; for example, a 350-character message
        /// is cut to its first 200 characters.
        /// </summary>
        private string GuardarResultadoAnulacionFel(T_INVOICE factura, T_FEL fel, eSFAEntities db, eSFADocsEntities dbd, ResultadoOperacionTipo resultado, string mensaje)
        {
            //Se limitan los caracteres para que puedan guardarse en la base de datos
            mensaje = mensaje.Length > 200 ? mensaje.Substring(0, 200) : mensaje;
            switch (resultado)
            {
                //SE ACTUALIZAN LOS DATOS EN LAS ENTIDADES Y EN EL GRID PARA SENTRAR QUE SE APLICO CORRECTAMENTE
                case ResultadoOperacionTipo.Exito:
                    {
                        // CANCEL_DATE is set only on the tracked invoice, so it is written when
                        // the pass calls SaveChanges, while the T_FEL UPDATE below runs at once.
                        factura.CANCEL_DATE = DateTime.Now;
                        fel.FEL_ESTADO = Enums.GetStringValue(FelTipos.Anulado);
                        db.Database.ExecuteSqlCommand(@"UPDATE T_FEL SET FEL_ESTADO = {0}, FEL_ERROR = '' WHERE SERIES = {1} AND DOC_NUM = {2} AND ROUTE_ID = {3}", Enums.GetStringValue(FelTipos.Anulado), fel.SERIES, fel.DOC_NUM, fel.ROUTE_ID);
                        return string.Format("{0:G} - EXITO - DOC: [{1}][{2}] FEL: [{3}][{4}][{5}]", DateTime.Now, factura.SERIES, factura.DOC_NUM, fel.FEL_SERIE, fel.FEL_PREIMPRESO, fel.FEL_AUT);
                    }
                //SE ACTUALIZAN LOS DATOS EN LAS ENTIDADES Y EN EL GRID PARA SENTRAR QUE OCURRIO UN INCOVENIENTE
                case ResultadoOperacionTipo.Error:
                    {
                        // A failed cancellation sets the attempted-cancel state and stores the
                        // trimmed message; the default branch does the same thing.
                        fel.FEL_ESTADO = Enums.GetStringValue(FelTipos.IntentoAnular);
                        fel.FEL_ERROR = mensaje;
                        db.Database.ExecuteSqlCommand(@"UPDATE T_FEL SET FEL_ESTADO = {0}, FEL_ERROR = {1} WHERE SERIES = {2} AND DOC_NUM = {3} AND ROUTE_ID = {4}", Enums.GetStringValue(FelTipos.IntentoAnular), mensaje, fel.SERIES, fel.DOC_NUM, fel.ROUTE_ID);
                        return string.Format("{0:G} - ERROR - DOC: [{1}][{2}] MSG: {3}", DateTime.Now, factura.SERIES, factura.DOC_NUM, mensaje);
                    }
                default:
                    {
                        fel.FEL_ESTADO = Enums.GetStringValue(FelTipos.IntentoAnular);
                        fel.FEL_ERROR = mensaje;
                        db.Database.ExecuteSqlCommand(@"UPDATE T_FEL SET FEL_ESTADO = {0}, FEL_ERROR = {1} WHERE SERIES = {2} AND DOC_NUM = {3} AND ROUTE_ID = {4}", Enums.GetStringValue(FelTipos.IntentoAnular), mensaje, fel.SERIES, fel.DOC_NUM, fel.ROUTE_ID);
                        return string.Format("{0:G} - ERROR - DOC: [{1}][{2}] MSG: {3}", DateTime.Now, factura.SERIES, factura.DOC_NUM, mensaje);
                    }
            }
        }

        /// <summary>
        /// Progress and banner lines pass false so the handler can keep them out of the log; errors
        /// use the default true.
        /// </summary>
        private void PublicarMensaje(string msj, bool publicarEnLog = true)
        {
            ReportarItem.Invoke(new EventParameters(msj, publicarEnLog), null);
        }

        /// <summary>
        /// Keeps only characters that XmlConvert.IsXmlChar accepts; it tests each UTF-16 unit
        /// alone, so surrogate halves are dropped as well.
        /// </summary>
        private static string RemoveInvalidXmlChars(string text)
        {
            var validXmlChars = text.Where(XmlConvert.IsXmlChar).ToArray();

            //Remover los ivalid chars
            string tmp = new string(validXmlChars);

            // & is escaped first so the entities added next are not escaped again: "a'b" becomes
            // "a&apos;b", not "a&amp;apos;b".
            tmp = tmp.Replace("&", "&amp;");
            tmp = tmp.Replace("'", "&apos;");
            tmp = tmp.Replace("\"", "&quot;");

            return tmp;
        }
        #endregion
    }
}
