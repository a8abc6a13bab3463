/*
 * Sends pending electronic tax documents (DTE) to the Guatefacturas SOAP service through the
 * generated Guatefac proxy and records each outcome in T_FEL. EnviarDocumentos runs two passes and
 * then fills the error grid. The contingency pass takes T_FEL rows in state "C", builds a
 * DocElectronico from the invoice, or from the base invoice of a credit note, and serializes it to
 * XML. It sends that XML with GenerarDocumento and lets GuardarResultadoFel update the row. The
 * cancellation pass sends cancelled invoices through AnularDocumento and
 * GuardarResultadoAnulacionFel. All progress and results go out through the ReportarItem, WriteLog
 * and GetDocumentosErroneos events, which are invoked from the sending code, so callers attach
 * handlers before calling EnviarDocumentos or ObtenerDocumentosErroneos.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using eSFA_FELCore.com.guatefacturas.pdte;
using eSFA_FELCore.Entidades;
using eSFA_FELCore.Tipos;
using eSFA_FELCore.Tipos.Tipos;
using eSFA_FELEntidades;
using Newtonsoft.Json;
using System.Xml;
using eSFA_FELCore.Jaltatia.DTO;

namespace eSFA_FELCore.GF
{
    /// <summary>
    /// Servicio de envío de DTE por Guatefacturas
    /// </summary>
    public class Servicio : IServicio
    {
        /// <summary>
        /// One proxy instance is shared by GenerarDocumento and AnularDocumento. Both methods
        /// overwrite its Url, Credentials and PreAuthenticate before calling the service, so a call
        /// does not depend on settings left by the previous one.
        /// </summary>
        private readonly Guatefac _proxy;

        /// <summary>
        /// The proxy is created once per Servicio, and its endpoint is set later from the T_CONFIG
        /// value GF_ProxyURL_Consola on each call.
        /// </summary>
        public Servicio()
        {
            _proxy = new Guatefac();
        }

        /// <summary>
        /// Handlers receive an EventParameters as the sender argument and null EventArgs, so they
        /// must read the sender to get the text. PublicarMensaje invokes this event without a null
        /// check, so a handler must be attached before any processing method runs.
        /// </summary>
        public event EventHandler ReportarItem;
        /// <summary>
        /// Carries diagnostic lines from GenerarDocumento and AnularDocumento. It is invoked inside
        /// their try blocks without a null check. With no handler attached, the resulting exception
        /// is caught there and the document is reported as an Error result.
        /// </summary>
        public event EventHandler WriteLog;
        /// <summary>
        /// The handler receives the error DataTable built by LlenarGridErrores as the sender.
        /// </summary>
        public event EventHandler GetDocumentosErroneos;


        /// <summary>
        /// The contingency pass runs first, then cancellations, and the error grid is built last so
        /// that it reflects the states written by both passes. Each pass catches its own
        /// exceptions, so a failure in the first still lets the second run.
        /// </summary>
        public void EnviarDocumentos()
        {
            this.PublicarMensaje("*******************************************", false);
            this.PublicarMensaje("Proceso Iniciado...", false);
            this.ProcesarContingencias();
            this.ProcesarAnulaciones();
            this.PublicarMensaje("Proceso Finalizado", false);
            this.PublicarMensaje("*******************************************", false);
            this.LlenarGridErrores();
        }

        /// <summary>
        /// Rebuilds and raises the error grid without contacting the service.
        /// </summary>
        public void ObtenerDocumentosErroneos()
        {
            this.LlenarGridErrores();
        }

        /// <summary>
        /// Writes back rows edited in the error grid. It expects the same column names
        /// LlenarGridErrores creates. Each row becomes one direct UPDATE keyed by DOC_NUM, SERIES
        /// and ROUTE_ID that runs immediately, so the final SaveChanges has no tracked changes from
        /// this loop. An empty table issues no statements, and a row that matches nothing changes
        /// nothing.
        /// </summary>
        public void ActualizarDocumentos(DataTable data)
        {
            using (var db = new eSFAEntities())
            {
                foreach(DataRow row in data.Rows)
                {
                    // DOC_NUM arrives as text from the grid. A non-numeric value makes
                    // Convert.ToDecimal throw, which stops the loop, while UPDATEs already
                    // executed for earlier rows stay in the database.
                    decimal docNum = Convert.ToDecimal(row["DOC_NUM"].ToString());
                    string routeID = row["ROUTE_ID"].ToString();
                    string serie = row["SERIES"].ToString();

                    // The arguments after the SQL bind positionally to @p0 through @p7 in the
                    // order they are listed, so the value list must keep the same order as the
                    // placeholders.
                    db.Database.ExecuteSqlCommand(@"UPDATE T_FEL
                                                     SET CARD_NAME = @p0
                                                     ,ADDRESS = @p1
                                                     ,NIT = @p2
                                                     ,FEL_ESTADO = @p3
                                                     ,FEL_ERROR = @p4
                                                     WHERE DOC_NUM = @p5
                                                     AND SERIES = @p6
                                                     AND ROUTE_ID = @p7",
                                                     row["CARD_NAME"].ToString(),
                                                     row["ADDRESS"].ToString(),
                                                     row["NIT"].ToString(),
                                                     row["FEL_ESTADO"].ToString(),
                                                     row["FEL_ERROR"].ToString(),
                                                     docNum,
                                                     serie,
                                                     routeID);
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Loads every T_FEL row whose FEL_ESTADO equals the text of FelTipos.Error, with no date
        /// limit, into a fresh DataTable. It then hands that table to the GetDocumentosErroneos
        /// handler.
        /// </summary>
        private void LlenarGridErrores()
        {
            DataTable data = new DataTable();

            // Columns added without a type default to string. DOC_NUM and CREATE_DATE are
            // therefore stored as text, which is why ActualizarDocumentos converts DOC_NUM back
            // with Convert.ToDecimal.
            data.Columns.Add("DOC_NUM");
            data.Columns.Add("ROUTE_ID");
            data.Columns.Add("SERIES");
            data.Columns.Add("CARD_NAME");
            data.Columns.Add("ADDRESS");
            data.Columns.Add("NIT");
            data.Columns.Add("CREATE_DATE");
            data.Columns.Add("FEL_ESTADO");
            data.Columns.Add("FEL_ERROR");

            using (var db = new eSFAEntities())
            {

                // The state text comes from Enums.GetStringValue, so the query matches whatever
                // string FelTipos.Error maps to. GuardarResultadoFel writes the same mapping.
                var estadoError = eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.Error);

                var fels = db.T_FEL.Where(x => x.FEL_ESTADO == estadoError);

                foreach (var fel in fels)
                {
                    // The values must follow the column order declared above, because Rows.Add
                    // assigns them by position.
                    data.Rows.Add(fel.DOC_NUM, fel.ROUTE_ID, fel.SERIES, fel.CARD_NAME, fel.ADDRESS, fel.NIT, fel.CREATE_DATE, fel.FEL_ESTADO, fel.FEL_ERROR);
                }
            }

            // Raised after the context is disposed; the table only holds copied values, so
            // handlers can keep it.
            GetDocumentosErroneos.Invoke(data, null);
        }

        #region Contingencias        
        /// <summary>
        /// For each T_FEL row in state "C" inside the history window, this method finds the invoice
        /// or credit note and checks that it has detail lines. For a credit note it also resolves
        /// the base invoice. It then loads and checks T_CONFIG, picks the establishment, builds and
        /// sends the XML, records the result and saves. A failed check publishes a message and
        /// moves on to the next row. Exceptions outside the per-document save end the whole pass.
        /// </summary>
        private void ProcesarContingencias()
        {
            try
            {
                using (var db = new eSFAEntities())
                {
                    using (var dbd = new eSFADocsEntities())
                    {
                        // When the DiasHistorico key is missing, Convert.ToInt32 of null gives 0,
                        // so the window starts at today's midnight. A non-numeric value throws,
                        // and the outer catch reports it.
                        var diasHistorico = Convert.ToInt32(ConfigurationManager.AppSettings["DiasHistorico"]);
                        // Both flags are true only for the exact text "S"; any other value, or a
                        // missing key, gives false.
                        bool UseCreditNote = ConfigurationManager.AppSettings["UseCreditNote"] == "S";
                        bool EstablecimientoXSerie = ConfigurationManager.AppSettings["EstablecimientoXSerie"] == "S";
                        // In the default unit of days the window starts at a midnight: with
                        // DiasHistorico 3 it begins at 00:00 three days before today.
                        DateTime fechaBusqueda = DateTime.Today.AddDays(-diasHistorico);

                        //Recalcular el historico, si se usa en minutos o en horas y si esta configurada la opcion MedidaTiempo
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "H")
                        {
                            // With MedidaTiempo "H" the same number counts hours back from the
                            // current moment, so 3 means three hours ago. "M" below counts minutes
                            // instead, and any other value keeps days.
                            fechaBusqueda = DateTime.Now.AddHours(-diasHistorico);
                        }
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "M")
                        {
                            fechaBusqueda = DateTime.Now.AddMinutes(-diasHistorico);
                        }

                        // The window applies to the T_FEL CREATE_DATE. ToList loads the rows
                        // before the loop, so the queries and updates run on the same context
                        // inside the loop do not share an open reader.
                        var fels = db.T_FEL.Where(x => x.FEL_ESTADO == "C" && x.CREATE_DATE >= fechaBusqueda).ToList();
                        int total_documentos = fels.Count();

                        PublicarMensaje("*****Procesando Contigencias*****");

                        PublicarMensaje(string.Format("Se econtrarón {0} documentos para procesar.", total_documentos), false);

                        int indice = 0;
                        foreach (var fel in fels)
                        {
                            indice++;
                            PublicarMensaje(string.Format("Procesando el documento {0} de {1}.", indice, total_documentos), false);

                            // The invoice and the credit note are both looked up by the same
                            // SERIES and DOC_NUM. When both exist, the invoice wins and the
                            // document is sent as an invoice.
                            var factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == fel.SERIES && x.DOC_NUM == fel.DOC_NUM);
                            var notaCredito = db.t_credit_note.FirstOrDefault(x => x.series == fel.SERIES && x.doc_num == fel.DOC_NUM);

                            // With no invoice, processing continues only when UseCreditNote is on
                            // and a credit note was found. Every other combination publishes a
                            // message and skips the row.
                            if (factura == null)
                            {
                                if(UseCreditNote && notaCredito == null)
                                {
                                    PublicarMensaje(string.Format("No se encontro factura o nota de credito con Serie {0} y número de documento {1}.", fel.SERIES, fel.DOC_NUM));
                                    continue;
                                }
                                else if (UseCreditNote == false)
                                {
                                    PublicarMensaje(string.Format("No se encontro la factura con Serie {0} y número de documento {1}.", fel.SERIES, fel.DOC_NUM));
                                    continue;
                                }  
                            }

                            // Only reachable with factura null when a credit note exists, because
                            // the branch above already skipped the other null cases.
                            bool esNotaCredito = (factura == null && notaCredito != null);

                            // When factura is null, the null-conditional gives a null count and
                            // null <= 0 is false, so this branch only fires for an invoice with no
                            // rows.
                            if (factura?.T_INVOICE_ROW.Count <= 0 && !esNotaCredito)
                            {
                                PublicarMensaje(string.Format("La factura con Serie {0} y número de documento {1} no tiene agregado ningun detalle.", fel.SERIES, fel.DOC_NUM));
                                continue;
                            }
                            else if(esNotaCredito)
                            {
                                // The credit note's own rows are only checked to exist here. The
                                // XML lines and totals are built later from the base invoice's
                                // rows.
                                var detNotaCredito = db.t_credit_note_row.Where(x => x.doc_entry == notaCredito.doc_entry).ToList();

                                if (esNotaCredito && detNotaCredito.Any() == false)
                                {
                                    PublicarMensaje(string.Format("No se encontro detalle para la nota de credito con doc_entry = {0}.", notaCredito.doc_entry));
                                    continue;
                                }
                            }

                            if (esNotaCredito)
                            {
                                // From here on, for a credit note, factura is the invoice it
                                // refers to through base_series and base_doc_num. ConvertirXml and
                                // the establishment query both use it.
                                factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == notaCredito.base_series && x.DOC_NUM == notaCredito.base_doc_num);
                            }

                            if(esNotaCredito && factura == null)
                            {
                                PublicarMensaje(string.Format("No se encontro la factura con Serie {0} y número de documento {1} que se relacione con la nota de credito {2}", notaCredito.series, notaCredito.doc_num, notaCredito.doc_entry));
                                continue;
                            }

                            //Recuperar Parametros de Configuracion
                            var parametros = db.Database.SqlQuery<ParametrosDeConfiguracion>("SELECT SYSTEM_COMPANY_ID, ITEM_ID, VALUE FROM T_CONFIG").ToDictionary(x => x.ITEM_ID, x => x.VALUE);

                            // On failure, parametro names the first required key that is missing,
                            // in the order ValidarParametros checks them.
                            if (!ValidarParametros(parametros, out string parametro))
                            {
                                PublicarMensaje(string.Format("No se ha podido encontrar el parámetro: {0} en la base de datos", parametro));
                                continue;
                            }

                            //Obtener el establecimiento
                            var establecimiento = Convert.ToDecimal(parametros["GF_Establecimiento"]);

                            if(EstablecimientoXSerie)
                            {
                                // With EstablecimientoXSerie, the REMARK of the T_SERIE row
                                // matching the invoice's series and serie type overrides the
                                // configured establishment. The lookup uses the DOC_ENTRY of
                                // factura, which is the base invoice for credit notes.
                                string remark = db.Database.SqlQuery<string>(@"SELECT REMARK
                                                                                  FROM T_SERIE ts
                                                                                  INNER JOIN T_INVOICE ti ON ti.SERIES = ts.SERIE_ID
	                                                                                  AND ti.SERIE_TYPE = ts.SERIE_TYPE
                                                                                  WHERE ti.DOC_ENTRY = @p0", factura.DOC_ENTRY)
                                                                                  .FirstOrDefault();

                                // TryParse sets establecimiento to 0 when it fails, so the
                                // configured value is restored. A REMARK of "5" gives 5, while a
                                // null or non-numeric REMARK gives GF_Establecimiento.
                                if(!decimal.TryParse(remark, out establecimiento))
                                {
                                    establecimiento = Convert.ToDecimal(parametros["GF_Establecimiento"]);
                                }
                            }

                            //Si se establecen las propiedades con una Nota de Credito
                            T_FEL felFactura = null;
                            if (esNotaCredito)
                            {
                                // A credit note needs the base invoice's T_FEL row, because that
                                // row's FEL_SERIE and FEL_PREIMPRESO become the associated
                                // document in the XML.
                                felFactura = db.T_FEL.FirstOrDefault(x => x.SERIES == notaCredito.base_series && x.DOC_NUM == notaCredito.base_doc_num);
                                if (felFactura == null)
                                {
                                    PublicarMensaje(string.Format("No se encontro el documento FEL de la factura con Serie {0} y número de documento {1} que se relacione con la nota de credito {2}", notaCredito.base_series, notaCredito.base_doc_num, notaCredito.doc_entry));
                                    continue;
                                }
                            }

                            // For a credit note, the second argument is the base invoice's FEL row
                            // (associated document) and the fourth is the credit note's own row
                            // (reference). For an invoice, both are the row being processed.
                            var docElectronico = ConvertirXml(factura, esNotaCredito ? felFactura : fel, esNotaCredito, fel);
                            var xmlSerializer = new XmlSerializer(typeof(DocElectronico));
                            
                            // Mapping the empty prefix to the empty namespace stops XmlSerializer
                            // from adding the xsi and xsd namespace declarations to the root
                            // element.
                            var ns = new XmlSerializerNamespaces();
                            ns.Add("", "");
                            string xml;
                            // A plain StringWriter reports UTF-16, so the XML declaration produced
                            // here states utf-16.
                            using (var sww = new StringWriter())
                            {
                                xmlSerializer.Serialize(sww, docElectronico, ns);
                                xml = sww.ToString();
                            }

                            // Credit notes are sent with the fixed value 10. Invoices use
                            // OBJECT_TYPE, which must have a value, because .Value throws on null
                            // and the outer catch then ends the pass.
                            var tipoDoc = esNotaCredito ? 10 : factura.OBJECT_TYPE.Value;

                            //Procesar el documento por POST a Guatefacturas
                            var response = this.GenerarDocumento(tipoDoc, xml, docElectronico.Encabezado.InfoDoc.Referencia, parametros, establecimiento);

                            // GuardarResultadoFel changes the tracked fel entity (the credit
                            // note's own row when sending a credit note) and returns a summary
                            // line, which is reported through ReportarItem.
                            ReportarItem?.Invoke(new EventParameters(GuardarResultadoFel(factura, fel, db, dbd, response, esNotaCredito)), null);

                            //Guardar los cambios en la factura electronica
                            try
                            {
                                // Changes are saved per document, so a save failure affects only
                                // this document. db is saved before dbd, so if dbd fails, the db
                                // changes are already committed.
                                db.SaveChanges();
                                dbd.SaveChanges();
                            }
                            catch (System.Data.Entity.Validation.DbEntityValidationException e)
                            {
                                // Validation errors are listed per entity and property. If walking
                                // them fails, the whole exception is published as JSON instead.
                                PublicarMensaje($"Ha ocurrido un error relacionado con la base de datos: {e.Message}");
                                try
                                {
                                    foreach (var eve in e.EntityValidationErrors)
                                    {
                                        PublicarMensaje($"Entity of type \"{eve.Entry.Entity.GetType().Name}\" in state \"{eve.Entry.State}\" has the following validation errors:");
                                        foreach (var ve in eve.ValidationErrors)
                                        {
                                            PublicarMensaje($"- Property: \"{ve.PropertyName}\", Error: \"{ve.ErrorMessage}\"");
                                        }
                                    }
                                }
                                catch
                                {
                                    PublicarMensaje(JsonConvert.SerializeObject(e));
                                }

                                // Only the db context is reset, so its failed changes are not
                                // saved again with the next document's SaveChanges on the same
                                // context.
                                this.RollBack(db);
                            }
                            catch (Exception e)
                            {
                                PublicarMensaje($"Ha ocurrido un error: {JsonConvert.SerializeObject(e)}");

                                this.RollBack(db);
                            }
                        }
                    }
                }

            }
            catch (System.Data.Entity.Validation.DbEntityValidationException e)
            {
                // Reached for errors outside the per-document save, such as configuration or query
                // failures. The remaining documents of this pass are skipped, but EnviarDocumentos
                // still runs the cancellation pass.
                PublicarMensaje($"Ha ocurrido un error relacionado con la base de datos: {e.Message}");
                try
                {
                    foreach (var eve in e.EntityValidationErrors)
                    {
                        PublicarMensaje($"Entity of type \"{eve.Entry.Entity.GetType().Name}\" in state \"{eve.Entry.State}\" has the following validation errors:");
                        foreach (var ve in eve.ValidationErrors)
                        {
                            PublicarMensaje($"- Property: \"{ve.PropertyName}\", Error: \"{ve.ErrorMessage}\"");
                        }
                    }
                }
                catch
                {
                    PublicarMensaje(JsonConvert.SerializeObject(e));
                }
            }
            catch (Exception e)
            {
                PublicarMensaje($"Ha ocurrido un error: {JsonConvert.SerializeObject(e)}");
            }
        }

        /// <summary>
        /// Deshace los cambios no aceptados de la base de datos en caso de que falle el guardado
        /// </summary>
        /// <param name="db"></param>
        public void RollBack(eSFAEntities db)
        {
            // Resets the change tracker in memory only; nothing is sent to the database. Modified
            // entries get their original values back, Added entries are detached, and Deleted
            // entries return to Unchanged. ToList copies the entries first, because changing their
            // states while enumerating the tracker would alter the collection being read.
            var changedEntries = db.ChangeTracker.Entries().Where(x => x.State != System.Data.Entity.EntityState.Unchanged).ToList();
            foreach (var entry in changedEntries)
            {
                switch (entry.State)
                {
                    case System.Data.Entity.EntityState.Modified:
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = System.Data.Entity.EntityState.Unchanged;
                        break;
                    case System.Data.Entity.EntityState.Added:
                        entry.State = System.Data.Entity.EntityState.Detached;
                        break;
                    case System.Data.Entity.EntityState.Deleted:
                        entry.State = System.Data.Entity.EntityState.Unchanged;
                        break;
                }
            }
        }
        #endregion Contingencias

        #region Anulaciones

        /// <summary>
        /// Procesar los documentos disponibles para Anulación
        /// </summary>
        public void ProcesarAnulaciones()
        {
            // Cancels at the service every invoice marked CANCELED = 'Y' whose T_FEL row is in
            // state 'S' or 'I' and whose invoice was created inside the history window, then
            // records the outcome. Only db.SaveChanges is called, once per document.
            try
            {
                using (var db = new eSFAEntities())
                {
                    // dbd stays null and is passed as such to GuardarResultadoAnulacionFel, whose
                    // shown code does not read it.
                    eSFADocsEntities dbd = null;

                    // Uses the same DiasHistorico and MedidaTiempo rules as the contingency pass,
                    // but this window is applied to the invoice CREATE_DATE instead of the T_FEL
                    // one.
                    var diasHistorico = Convert.ToInt32(ConfigurationManager.AppSettings["DiasHistorico"]);
                    DateTime fechaBusqueda = DateTime.Today.AddDays(-diasHistorico);

                    //Recalcular el historico, si se usa en minutos o en horas y si esta configurada la opcion MedidaTiempo
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "H")
                    {
                        fechaBusqueda = DateTime.Now.AddHours(-diasHistorico);
                    }
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("MedidaTiempo") && ConfigurationManager.AppSettings["MedidaTiempo"] == "M")
                    {
                        fechaBusqueda = DateTime.Now.AddMinutes(-diasHistorico);
                    }

                    // The window start is formatted into the SQL text as yyyyMMdd HH:mm:ss, so a
                    // start at midnight ends in 00:00:00. Rows from Database.SqlQuery are not
                    // tracked by the context, so changing properties on fel alone would not be
                    // saved by SaveChanges.
                    var fels = db.Database.SqlQuery<T_FEL>($@"SELECT TF.*
                                                                        FROM T_FEL TF
                                                                        INNER JOIN T_INVOICE TI ON TI.SERIES = TF.SERIES
                                                                            AND TI.DOC_NUM = TF.DOC_NUM
                                                                        WHERE TF.FEL_ESTADO in ('S','I')
                                                                            AND TI.CANCELED = 'Y' AND TI.CREATE_DATE >= '{fechaBusqueda:yyyyMMdd HH:mm:ss}'").ToList();

                    int total_documentos = fels.Count();

                    PublicarMensaje("*****Procesando Anulaciones*****");

                    PublicarMensaje(string.Format("Se econtrarón {0} documentos para procesar.", total_documentos), false);

                    int indice = 0;
                    foreach (var fel in fels)
                    {
                        indice++;
                        PublicarMensaje(string.Format("Procesando el documento {0} de {1} para anular.", indice, total_documentos), false);

                        // The invoice is reloaded through the tracked T_INVOICE set, so that the
                        // CANCEL_DATE set on success is saved by db.SaveChanges below.
                        var factura = db.T_INVOICE.FirstOrDefault(x => x.SERIES == fel.SERIES && x.DOC_NUM == fel.DOC_NUM);

                        if (factura == null)
                        {
                            PublicarMensaje(string.Format("No se encontro la factura con Serie {0} y número de documento {1}.", fel.SERIES, fel.DOC_NUM));
                            continue;
                        }

                        if (factura.T_INVOICE_ROW.Count <= 0)
                        {
                            PublicarMensaje(string.Format("La factura con Serie {0} y número de documento {1} no tiene agregado ningun detalle.", fel.SERIES, fel.DOC_NUM));
                            continue;
                        }

                        //Recuperar Parametros de Configuracion
                        var parametros = db.Database.SqlQuery<ParametrosDeConfiguracion>("SELECT SYSTEM_COMPANY_ID, ITEM_ID, VALUE FROM T_CONFIG").ToDictionary(x => x.ITEM_ID, x => x.VALUE);

                        if(!ValidarParametros(parametros, out string parametro))
                        {
                            PublicarMensaje(string.Format("No se ha podido encontrar el parámetro: {0} en la base de datos", parametro));
                            continue;
                        }

                        // The cancellation reuses the FEL series and number stored by an earlier
                        // successful generation, along with the T_FEL NIT, the current date and
                        // the invoice's reason_description.
                        var response = this.AnularDocumento(fel.FEL_SERIE, fel.FEL_PREIMPRESO, fel.NIT, DateTime.Now, factura.reason_description, parametros);

                        // Both branches call the same method. Success passes an empty string
                        // rather than the reply, because GuardarResultadoAnulacionFel reads the
                        // message's Length and stores it in FEL_ERROR.
                        if (response.Resultado == ResultadoOperacionTipo.Exito)
                        {
                            ReportarItem?.Invoke(new EventParameters(GuardarResultadoAnulacionFel(factura, fel, db, dbd, response.Resultado, string.Empty)), null);
                        }
                        else
                        {
                            ReportarItem?.Invoke(new EventParameters(GuardarResultadoAnulacionFel(factura, fel, db, dbd, response.Resultado, response.Mensaje)), null);
                        }

                        try
                        {
                            // This only persists CANCEL_DATE on the tracked invoice. The T_FEL
                            // state was already written by a direct UPDATE, which RollBack below
                            // cannot undo.
                            db.SaveChanges();
                        }
                        catch (System.Data.Entity.Validation.DbEntityValidationException e)
                        {
                            PublicarMensaje($"Ha ocurrido un error relacionado con la base de datos: {e.Message}");
                            try
                            {
                                foreach (var eve in e.EntityValidationErrors)
                                {
                                    PublicarMensaje($"Entity of type \"{eve.Entry.Entity.GetType().Name}\" in state \"{eve.Entry.State}\" has the following validation errors:");
                                    foreach (var ve in eve.ValidationErrors)
                                    {
                                        PublicarMensaje($"- Property: \"{ve.PropertyName}\", Error: \"{ve.ErrorMessage}\"");
                                    }
                                }
                            }
                            catch
                            {
                                PublicarMensaje(JsonConvert.SerializeObject(e));
                            }

                            this.RollBack(db);
                        }
                        catch (Exception e)
                        {
                            PublicarMensaje($"Ha ocurrido un error: {JsonConvert.SerializeObject(e)}");

                            this.RollBack(db);
                        }
                    }
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException e)
            {
                PublicarMensaje($"Ha ocurrido un error: {e.Message}");
            }
            catch (Exception e)
            {
                PublicarMensaje($"Ha ocurrido un error: {JsonConvert.SerializeObject(e)}");
            }
        }

        /// <summary>
        /// Anular un documento
        /// </summary>
        /// <param name="serie"></param>
        /// <param name="preimpreso"></param>
        /// <param name="nit"></param>
        /// <param name="fecha"></param>
        /// <param name="motivo"></param>
        /// <param name="parametros"></param>
        /// <returns></returns>
        private Operacion AnularDocumento(string serie, string preimpreso, string nit, DateTime fecha, string motivo, Dictionary<string, string> parametros)
        {
            // Calls anulaDocumento and maps the reply into an Operacion. ESTADO "ANULADO" gives
            // Exito with the parsed result. Any other parsed reply gives Parcial with the inner
            // text. Any exception, including a reply that does not deserialize, gives Error.
            try
            {
                _proxy.Url = parametros["GF_ProxyURL_Consola"];

                // With InvertirCredencialesAutentificacion "S", the HTTP Basic credentials come
                // from the GF_CredencialesGF pair and the SOAP call arguments from the GF_Proxy
                // pair. With any other value the two pairs swap roles. GenerarDocumento applies
                // the same rule.
                var networkCredential = ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S" ? new NetworkCredential(parametros["GF_CredencialesGFUsuario"], parametros["GF_CredencialesGFClave"]) : new NetworkCredential(parametros["GF_ProxyUsuario"], parametros["GF_ProxyPassword"]);

                var uri = new System.Uri(_proxy.Url);
                // NetworkCredential.GetCredential returns the same credential whatever the URI and
                // scheme; the "Basic" argument does not select a scheme.
                var credentials = networkCredential.GetCredential(uri, "Basic");
                _proxy.Credentials = credentials;
                // PreAuthenticate sends the Authorization header from the first request onward.
                _proxy.PreAuthenticate = true;

                //Configurar el protocolo TLS1.2
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The reason is logged before the "NA" substitution, so an empty reason appears
                // empty in the log.
                WriteLog.Invoke(new EventParameters($"serie: {serie}"), null);
                WriteLog.Invoke(new EventParameters($"preimpreso: {preimpreso}"), null);
                WriteLog.Invoke(new EventParameters($"nit: {nit}"), null);
                WriteLog.Invoke(new EventParameters($"motivo: {motivo}"), null);

                // A null or empty reason is sent as "NA".
                if (string.IsNullOrEmpty(motivo))
                    motivo = "NA";

                // Only the date part is sent, as yyyyMMdd; the time of day from DateTime.Now is
                // dropped.
                string response = ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S"
                    ? _proxy.anulaDocumento(
                    parametros["GF_ProxyUsuario"]
                    , parametros["GF_ProxyPassword"]
                    , parametros["GF_NitEmisor"]
                    , serie
                    , preimpreso
                    , nit
                    , fecha.ToString("yyyyMMdd")
                    , motivo)
                    : _proxy.anulaDocumento(
                    parametros["GF_CredencialesGFUsuario"]
                    , parametros["GF_CredencialesGFClave"]
                    , parametros["GF_NitEmisor"]
                    , serie
                    , preimpreso
                    , nit
                    , fecha.ToString("yyyyMMdd")
                    , motivo);

                // Cleans and escapes the reply text before deserializing it; see
                // RemoveInvalidXmlChars.
                response = RemoveInvalidXmlChars(response);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (StreamWriter writer = new StreamWriter(ms))
                    {
                        writer.Write(response);
                        writer.Flush();
                        // The stream is rewound after writing, so the deserializer reads the reply
                        // from the start. The nested usings dispose the writer together with the
                        // stream.
                        ms.Position = 0;

                        var serializer = new XmlSerializer(typeof(Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoAnular.RESULTADO));

                        //Intentar deserializar
                        var result = (Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoAnular.RESULTADO)serializer.Deserialize(ms);

                        // Any ESTADO other than exactly "ANULADO", including a missing one, counts
                        // as Parcial.
                        if (result.ESTADO != "ANULADO")
                        {
                            //Intentar obtener el InnerText del XML, si falla se retorna el string del response
                            int indexOfStartElement = response.IndexOf('>');
                            // Takes the text between the first '>' and the last '<'. For
                            // "<A>msg</A>" the indexes are 2 and 6, and Substring(3, 3) gives
                            // "msg". If the reply begins with an XML declaration, the first '>'
                            // closes that declaration. If the last '<' comes before the first '>',
                            // the negative length throws and the catch returns Error.
                            int indexOfEndElement = response.LastIndexOf('<');
                            if (indexOfStartElement > 0 && indexOfEndElement > 0)
                            {
                                string message = response.Substring(indexOfStartElement + 1, indexOfEndElement - indexOfStartElement - 1);

                                return new Operacion
                                {
                                    Mensaje = message,
                                    Resultado = ResultadoOperacionTipo.Parcial
                                };
                            }

                            // Without both markers, the whole cleaned reply becomes the message.
                            return new Operacion
                            {
                                Mensaje = response,
                                Resultado = ResultadoOperacionTipo.Parcial
                            };
                        }

                        return new Operacion
                        {
                            Dato = result,
                            Resultado = ResultadoOperacionTipo.Exito,
                            Mensaje = response
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Nothing is published here. The message with the ERR_WS_ANU_FEL prefix reaches
                // the log only through GuardarResultadoAnulacionFel.
                return new Operacion
                {
                    Resultado = ResultadoOperacionTipo.Error,
                    Mensaje = $"ERR_WS_ANU_FEL: ERROR FATAL AL GENERAR DATOS - {e.Message}"
                };
            }
        }
        #endregion Anulaciones

        /// <summary>
        /// Validar que los parámetros necesarios estén presentes en el dictionario
        /// </summary>
        /// <param name="parametros"></param>
        /// <param name="parametro"></param>
        /// <returns>Retorna el primer parámetro que no fue encontrado en el Dictionary</returns>
        private bool ValidarParametros(Dictionary<string, string> parametros, out string parametro)
        {
            // Checks eight keys in a fixed order and only tests that each is present; an empty
            // value passes. On success the out value holds the last key checked, "GF_IdMaquina",
            // which callers ignore.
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

            return true;
        }

        /// <summary>
        /// Generar un nuevo documento en Guatefacturas
        /// </summary>
        /// <param name="tipoDocumento"></param>
        /// <param name="xml"></param>
        /// <param name="referencia"></param>
        /// <param name="parametros"></param>
        /// <param name="establecimiento"></param>
        /// <returns></returns>
        public Operacion GenerarDocumento (decimal tipoDocumento, string xml, string referencia, Dictionary<string, string> parametros, decimal establecimiento)
        {
            // Stays empty when the failure happens before the service answers, which is what the
            // catch block then logs.
            string response = "";
            try
            {

                // Sends one DTE with generaDocumento and maps the reply. A reply with a Referencia
                // or a NumeroAutorizacion gives Exito. A parsed reply lacking both gives Parcial
                // with its inner text. An exception, including a reply that fails to deserialize,
                // gives Error.
                _proxy.Url = parametros["GF_ProxyURL_Consola"];
                WriteLog.Invoke(new EventParameters($"GF_ProxyURL_Consola: {parametros["GF_ProxyURL_Consola"]}"), null);

                // The verbatim patterns remove the two-character sequences backslash-quote and
                // backslash-n, not real quote or newline characters.
                xml = xml.Replace(@"\""", "\"").Replace(@"\n", string.Empty);
                // The whole serialized document is wrapped in one CDATA section. This wrapped form
                // is what is logged and sent as the xml argument.
                xml = $"<![CDATA[{xml}]]>";

                WriteLog.Invoke(new EventParameters($"xml: {xml}"), null);
                var networkCredential = ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S" ? new NetworkCredential(parametros["GF_CredencialesGFUsuario"], parametros["GF_CredencialesGFClave"]) : new NetworkCredential(parametros["GF_ProxyUsuario"], parametros["GF_ProxyPassword"]);
                if (ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S")
                {
                    WriteLog.Invoke(new EventParameters($"GF_CredencialesGFUsuario: {parametros["GF_CredencialesGFUsuario"]}"), null);
                    // Passwords are masked in the log; only the user names are written out.
                    WriteLog.Invoke(new EventParameters("GF_CredencialesGFClave: ****"), null);
                }
                else
                {
                    WriteLog.Invoke(new EventParameters($"GF_ProxyUsuario: {parametros["GF_ProxyUsuario"]}"), null);
                    WriteLog.Invoke(new EventParameters("GF_ProxyPassword: ****"), null);
                }
                var uri = new System.Uri(_proxy.Url);
                var credentials = networkCredential.GetCredential(uri, "Basic");
                _proxy.Credentials = credentials;
                _proxy.PreAuthenticate = true;

                //Configurar el protocolo TLS1.2
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // These lines log GF_CredencialesGFUsuario whatever the credential setting, even
                // when the GF_Proxy pair is the one passed to the call.
                WriteLog.Invoke(new EventParameters($"GF_CredencialesGFUsuario: {parametros["GF_CredencialesGFUsuario"]}"), null);
                WriteLog.Invoke(new EventParameters("GF_CredencialesGFClave: ****"), null);
                WriteLog.Invoke(new EventParameters($"GF_NitEmisor: {parametros["GF_NitEmisor"]}"), null);
                WriteLog.Invoke(new EventParameters($"Establecimiento: {establecimiento}"), null);
                WriteLog.Invoke(new EventParameters($"Tipo Documento: {tipoDocumento}"), null);
                WriteLog.Invoke(new EventParameters($"GF_IdMaquina: {parametros["GF_IdMaquina"]}"), null);

                if (ConfigurationManager.AppSettings["InvertirCredencialesAutentificacion"] == "S")
                {
                    // Argument order is user, password, issuer NIT, establishment, document type,
                    // machine id, the fixed text "R", and the CDATA-wrapped XML.
                    response = _proxy.generaDocumento(
                    parametros["GF_ProxyUsuario"], 
                    parametros["GF_ProxyPassword"], 
                    parametros["GF_NitEmisor"], 
                    establecimiento, 
                    tipoDocumento, 
                    parametros["GF_IdMaquina"], 
                    "R", 
                    xml);
                }
                else
                {
                    response = _proxy.generaDocumento(
                        parametros["GF_CredencialesGFUsuario"],
                        parametros["GF_CredencialesGFClave"],
                        parametros["GF_NitEmisor"],
                        establecimiento,
                        tipoDocumento,
                        parametros["GF_IdMaquina"],
                        "R",
                        xml);
                }

                response = RemoveInvalidXmlChars(response);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (StreamWriter writer = new StreamWriter(ms))
                    {
                        writer.Write(response);
                        writer.Flush();
                        // The stream is rewound after writing, so deserialization starts at the
                        // first byte of the cleaned reply.
                        ms.Position = 0;

                        var serializer = new XmlSerializer(typeof(Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoGenerar.Resultado));

                        //Intentar deserializar
                        var result = (Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoGenerar.Resultado)serializer.Deserialize(ms);

                        // Success is judged only by the presence of Referencia or
                        // NumeroAutorizacion. When both are empty the reply is treated as Parcial,
                        // and GuardarResultadoFel then stores FelTipos.Error.
                        if(string.IsNullOrEmpty(result.Referencia) && string.IsNullOrEmpty(result.NumeroAutorizacion))
                        {
                            //Intentar obtener el InnerText del XML, si falla se retorna el string del response
                            int indexOfStartElement = response.IndexOf('>');
                            int indexOfEndElement = response.LastIndexOf('<');
                            // The same first-'>' and last-'<' extraction as in AnularDocumento.
                            // The raw reply is published before the extracted message is returned.
                            if(indexOfStartElement > 0 && indexOfEndElement > 0)
                            {
                                PublicarMensaje($"Response Parcial-> {response}");
                                string message = response.Substring(indexOfStartElement + 1, indexOfEndElement - indexOfStartElement - 1);
                                
                                return new Operacion
                                {
                                    Mensaje = message,
                                    Resultado = ResultadoOperacionTipo.Parcial
                                };
                            }
                            
                            PublicarMensaje($"Response Parcial-> {response}");
                            return new Operacion
                            {
                                Mensaje = response,
                                Resultado = ResultadoOperacionTipo.Parcial
                            };
                        }

                        // Dato carries the parsed result that GuardarResultadoFel reads, and
                        // Mensaje keeps the whole cleaned reply, which ends up in ADENDA1.
                        return new Operacion
                        {
                            Dato = result,
                            Resultado = ResultadoOperacionTipo.Exito,
                            Mensaje = response
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Publishes the exception text, the wrapped XML and whatever reply was received.
                // Only the message with the ERR_WS_GEN_FEL prefix travels back in the Operacion.
                PublicarMensaje($"ERR_WS_GEN_FEL: ERROR FATAL AL GENERAR DATOS - {e.Message}. ");
                PublicarMensaje($"XML -> {xml}");
                PublicarMensaje($"Response -> {response}");
                return new Operacion
                {
                    Resultado = ResultadoOperacionTipo.Error,
                    Mensaje = $"ERR_WS_GEN_FEL: ERROR FATAL AL GENERAR DATOS - {e.Message}"
                };
            }
        }

        #region Métodos privados
        /// <summary>
        /// Overriding Encoding makes a serializer that writes to this writer declare
        /// encoding="utf-8" instead of utf-16; the characters are still held in memory as a .NET
        /// string.
        /// </summary>
        private class StringWriterUtf8 : System.IO.StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get
                {
                    return System.Text.Encoding.UTF8;
                }
            }
        }

        /// <summary>
        /// Convertir la factura a DTE XML
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="fel"></param>
        /// <returns></returns>

        private static DocElectronico ConvertirXml(T_INVOICE doc, T_FEL fel, bool esNotaCredito, T_FEL felNotaCredito)
        {
            // Maps one invoice into a DocElectronico. doc supplies the receiver, dates, numbers
            // and lines. fel supplies the reference, and for credit notes also the associated
            // series and number. felNotaCredito supplies the reference for credit notes. Sale
            // type, destination, currency and rate are fixed values, and exempt, other and ISR
            // totals are zero.
            var docElectronico = new DocElectronico()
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

            // Only credit notes get an associated-document block, filled from the base invoice's
            // FEL series and preimpreso.
            if (esNotaCredito)
                docElectronico.Detalles.DocAsociados = new DocElectronicoDetallesDocAsociados()
                {
                    DASerie = fel.FEL_SERIE,
                    DAPreimpreso = fel.FEL_PREIMPRESO
                };

            // Hyphens are stripped from the NIT, so "1234567-8" becomes "12345678". A null NIT
            // throws here.
            docElectronico.Encabezado.Receptor.NITReceptor = doc.NIT.Replace("-", string.Empty);
            // The comparison is case-insensitive through ToUpper, so "cf" or "Cf" becomes
            // "Consumidor Final"; any other name is passed through unchanged.
            docElectronico.Encabezado.Receptor.Nombre = doc.CARD_NAME.ToUpper() == "CF" ? "Consumidor Final" : doc.CARD_NAME;
            docElectronico.Encabezado.Receptor.Direccion = doc.ADDRESS;
            docElectronico.Encabezado.InfoDoc.TipoVenta = "B";
            docElectronico.Encabezado.InfoDoc.DestinoVenta = 1;
            // DOC_DATE must have a value; it is written as dd/MM/yyyy.
            docElectronico.Encabezado.InfoDoc.Fecha = doc.DOC_DATE.Value.ToString("dd/MM/yyyy");
            docElectronico.Encabezado.InfoDoc.Moneda = 1;
            docElectronico.Encabezado.InfoDoc.Tasa = 1;
            docElectronico.Encabezado.InfoDoc.Referencia = fel.FEL_REF;

            // For a credit note, the reference from fel is replaced by the credit note's own
            // FEL_REF.
            if(esNotaCredito)
            {
                docElectronico.Encabezado.InfoDoc.Referencia = felNotaCredito.FEL_REF;
            }

            // SerieAdmin keeps the text before the first hyphen, so "A-01" gives "A"; a series
            // without a hyphen is kept whole.
            docElectronico.Encabezado.InfoDoc.SerieAdmin = doc.SERIES.Split('-')[0];
            // With the custom format "####", 57 gives "57", while 0 gives an empty string because
            // '#' prints no insignificant zeros.
            docElectronico.Encabezado.InfoDoc.NumeroAdmin = doc.DOC_NUM.Value.ToString("####");
            // DISC_PRCNT is used as a fraction of OPEN_SUM. Each line's discount is rounded to two
            // decimals before summing, so 0.05 of 123.45 is 6.1725, which becomes 6.17.
            // PROMOCIONAL lines are excluded here, as in the detail loop.
            docElectronico.Encabezado.Totales.Descuento = doc.T_INVOICE_ROW
                .Where(l => l.FAMILY_ID != "PROMOCIONAL")
                .Sum(x => Math.Round((decimal)((decimal)x.DISC_PRCNT * x.OPEN_SUM), 2));
            docElectronico.Encabezado.Totales.Exento = decimal.Zero;
            docElectronico.Encabezado.Totales.Otros = decimal.Zero;
            docElectronico.Encabezado.Totales.Isr = decimal.Zero;
            docElectronico.Encabezado.DatosAdicionales.CodigoCliente = doc.CARD_CODE;

            List<DocElectronicoDetallesProductos> detalles = new List<DocElectronicoDetallesProductos>();
            var useQuantity = true;

            // UseLineQuantity "N" sends SELLING_QTY instead of QUANTITY. A missing key, or any
            // other value, keeps QUANTITY.
            if (ConfigurationManager.AppSettings.AllKeys.Contains("UseLineQuantity") && ConfigurationManager.AppSettings["UseLineQuantity"] == "N")
            {
                useQuantity = false;
            }

            // Lines with FAMILY_ID "PROMOCIONAL" are left out of the detail and therefore out of
            // every header total computed below.
            foreach (var row in doc.T_INVOICE_ROW.Where(l => l.FAMILY_ID != "PROMOCIONAL").ToList())
            {
                // Price is rounded to six decimals and amounts to two. PorcDesc turns the fraction
                // into a percentage, so 0.05 gives 5.0000. ImpNeto is taken from VAT_SUM_FRGN and
                // ImpIva from VAT_SUM. ImpDescuento uses the same product and rounding as the
                // header Descuento.
                var detalle = new DocElectronicoDetallesProductos
                {
                    Producto = row.ITEM_CODE,
                    Descripcion = row.DESCRIPTION,
                    Medida = "1",
                    Cantidad = useQuantity ? (decimal)row.QUANTITY : (decimal)row.SELLING_QTY,
                    Precio = Math.Round((decimal)row.PRICE, 6),
                    PorcDesc = Math.Round((decimal)row.DISC_PRCNT * 100, 4),
                    ImpBruto = Math.Round((decimal)row.OPEN_SUM, 2),
                    ImpDescuento = Math.Round((decimal)(row.DISC_PRCNT * row.OPEN_SUM), 2),
                    ImpExento = decimal.Zero,
                    ImpOtros = decimal.Zero,
                    ImpNeto = Math.Round((decimal)row.VAT_SUM_FRGN, 2),
                    ImpIsr = decimal.Zero,
                    ImpIva = Math.Round((decimal)row.VAT_SUM, 2),
                    ImpTotal = Math.Round((decimal)row.LINE_TOTAL, 2),
                    TipoVentaDet = "B"
                };

                detalles.Add(detalle);
            }

            // Header totals are sums of the already rounded line amounts, so they match the lines
            // sent. With no qualifying lines they are all zero and Productos is an empty array.
            docElectronico.Encabezado.Totales.Bruto = detalles.Sum(x => x.ImpBruto);
            docElectronico.Encabezado.Totales.Neto = detalles.Sum(x => x.ImpNeto);
            docElectronico.Encabezado.Totales.Iva = detalles.Sum(x => x.ImpIva);
            docElectronico.Encabezado.Totales.Total = detalles.Sum(x => x.ImpTotal);
            docElectronico.Detalles.Productos = detalles.ToArray();

            return docElectronico;
        }

        /// <summary>
        /// Guarda el resultado de la operación de parte de Guatefacturas
        /// </summary>
        /// <returns></returns>
        private string GuardarResultadoFel(T_INVOICE factura, T_FEL fel, eSFAEntities db, eSFADocsEntities dbd, Operacion op, bool esNotaCredito)
        {
            // Copies the service result into the tracked fel entity and returns a summary line;
            // saving is left to the caller. Exito stores the FEL series, preimpreso,
            // authorization, the receiver name and address returned by the service, the Enviado
            // state and the full reply in ADENDA1. Error stores the message with the Contingencia
            // state. Any other result, such as Parcial, stores the message with the Error state,
            // which makes the row appear in the error grid.
            switch (op.Resultado)
            {
                case ResultadoOperacionTipo.Exito:
                    {
                        var result = op.ObtenerDato<Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoGenerar.Resultado>();

                        fel.FEL_SERIE = result.Serie;
                        fel.FEL_PREIMPRESO = result.Preimpreso.ToString();
                        fel.FEL_AUT = result.NumeroAutorizacion;
                        fel.FEL_ESTADO = eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.Enviado);
                        fel.CARD_NAME = result.Nombre;
                        fel.ADDRESS = result.Direccion;
                        fel.ADENDA1 = op.Mensaje;
                        // "(Anulación)" is added to the summary whenever the document was sent as
                        // a credit note.
                        return $"{DateTime.Now:G} - EXITO - DOC{(esNotaCredito ? "(Anulación)" : "")}: [{factura.SERIES}][{factura.DOC_NUM}] FEL: [{result.Serie}][{result.NumeroAutorizacion}][{result.Referencia}]";
                    }
                case ResultadoOperacionTipo.Error:
                    {
                        fel.FEL_ERROR = op.Mensaje;
                        fel.FEL_ESTADO = eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.Contingencia);
                        return $"{DateTime.Now:G} - ERROR - DOC{(esNotaCredito ? "(Anulación)" : "")}: [{factura.SERIES}][{factura.DOC_NUM}] MSG: {op.Mensaje}";
                    }
            }

            fel.FEL_ERROR = op.Mensaje;
            fel.FEL_ESTADO = eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.Error);
            return $"{DateTime.Now:G} - ERROR - DOC{(esNotaCredito ? "(Anulación)" : "")}: [{factura.SERIES}][{factura.DOC_NUM}] MSG: {op.Mensaje}";
        }

        /// <summary>
        /// Guarda el resultado de la operación de parte de Guatefacturas de una anulacion
        /// </summary>
        /// <returns></returns>
        private string GuardarResultadoAnulacionFel(T_INVOICE factura, T_FEL fel, eSFAEntities db, eSFADocsEntities dbd, ResultadoOperacionTipo resultado, string mensaje)
        {
            // The message is cut to 200 characters before it is used for both FEL_ERROR and the
            // summary line. mensaje must not be null, because its Length is read.
            mensaje = mensaje.Length > 200 ? mensaje.Substring(0, 200) : mensaje;

            switch (resultado)
            {
                case ResultadoOperacionTipo.Exito:
                    {
                        // CANCEL_DATE is set on the tracked invoice and saved by the caller. The
                        // T_FEL row comes from an untracked SqlQuery, so its new state is written
                        // with a direct UPDATE instead.
                        factura.CANCEL_DATE = DateTime.Now;
                        fel.FEL_ESTADO = eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.Anulado);

                        //Forzar la actualización del registro en entity
                        db.Database.ExecuteSqlCommand("UPDATE T_FEL SET FEL_ESTADO = @p0, FEL_ERROR = '' WHERE SERIES = @p1 AND DOC_NUM = @p2 AND ROUTE_ID = @p3",
                            eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.Anulado), fel.SERIES, fel.DOC_NUM, fel.ROUTE_ID);

                        return $"{DateTime.Now:G} - EXITO - DOC: [{factura.SERIES}][{factura.DOC_NUM}] FEL: [{fel.FEL_SERIE}][{fel.FEL_PREIMPRESO}][{fel.FEL_AUT}]";
                    }
                    
            }

            // Parcial and Error results both end here, so the row is stored with the IntentoAnular
            // state and the truncated message.
            fel.FEL_ESTADO = eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.IntentoAnular);
            fel.FEL_ERROR = mensaje;

            //Forzar la actualización del registro en entity
            db.Database.ExecuteSqlCommand("UPDATE T_FEL SET FEL_ESTADO = @p0, FEL_ERROR = @p1 WHERE SERIES = @p2 AND DOC_NUM = @p3 AND ROUTE_ID = @p4",
                eSFA_FELCore.Tipos.Tipos.Enums.GetStringValue(FelTipos.IntentoAnular), mensaje, fel.SERIES, fel.DOC_NUM, fel.ROUTE_ID);

            return $"{DateTime.Now:G} - ERROR - DOC: [{factura.SERIES}][{factura.DOC_NUM}] MSG: {mensaje}";
        }

        /// <summary>
        /// Publicar un mensaje en el UI y en el Log
        /// </summary>
        /// <param name="msj"></param>
        private void PublicarMensaje(string msj, bool publicarEnLog = true)
        {
            // The publicarEnLog flag is passed to the handler inside EventParameters. Progress
            // lines pass false, and everything else uses the default true.
            ReportarItem.Invoke(new EventParameters(msj, publicarEnLog), null);
        }

        /// <summary>
        /// Remover caracters invalidos en el texto de un XML
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static string RemoveInvalidXmlChars(string text)
        {
            // IsXmlChar is tested per UTF-16 char and returns false for surrogate halves, so
            // characters outside the Basic Multilingual Plane are removed along with control
            // characters.
            var validXmlChars = text.Where(XmlConvert.IsXmlChar).ToArray();
            string newString = new string(validXmlChars);
            // "&" is escaped first, so the entities added by the next two replacements are not
            // escaped again. "a&'b" becomes "a&amp;&apos;b". An entity already in the text, such
            // as "&lt;", becomes "&amp;lt;".
            newString = newString.Replace("&", "&amp;");
            newString = newString.Replace("'", "&apos;");
            newString = newString.Replace("\"", "&quot;");

            return newString;
        }

        #endregion

    }
}
