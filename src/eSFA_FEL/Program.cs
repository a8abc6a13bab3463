/*
 * Runs one FEL job from the command line: it picks an IServicio implementation from the Servicio
 * app setting, attaches console and log-file handlers to its three events, then dispatches on the
 * first argument. The handlers go on before any command runs, since this code gets messages and
 * the table of failed documents only through those events. The exit code is 0 when a command
 * finishes and 1 on a bad setting or bad usage.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using eSFA_FELCore;
using eSFA_FELCore.Tipos;

namespace eSFA_FEL
{
    /// <summary>
    /// Consola del envío FEL: enviar (por omisión), errores [archivo], actualizar archivo.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Resolved against the executable's folder, so the log's location does not depend on the
        /// working directory.
        /// </summary>
        private static readonly string ArchivoLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eSFA_FEL.log");

        public static int Main(string[] args)
        {
            // No arguments means enviar; for example "errores fallas.xml" gives comando errores
            // and archivo fallas.xml.
            var comando = args.Length > 0 ? args[0] : "enviar";
            var archivo = args.Length > 1 ? args[1] : null;

            IServicio servicio;
            switch (ConfigurationManager.AppSettings["Servicio"])
            {
                case "GF": servicio = new eSFA_FELCore.GF.Servicio(); break;
                case "Jaltatia": servicio = new eSFA_FELCore.Jaltatia.Servicio(); break;
                case "EvroTra": servicio = new eSFA_FELCore.EvroTra.Servicio(); break;
                default:
                    Console.Error.WriteLine("El valor de Servicio en App.config debe ser GF, Jaltatia o EvroTra.");
                    return 1;
            }

            servicio.ReportarItem += (sender, e) =>
            {
                // The EventParameters arrive as the sender, not in the EventArgs.
                var parametros = (EventParameters)sender;
                Console.WriteLine(parametros.Mensaje);
                if (parametros.PublicarEnLog)
                    EscribirLog(parametros.Mensaje);
            };
            servicio.WriteLog += (sender, e) => EscribirLog(((EventParameters)sender).Mensaje);
            servicio.GetDocumentosErroneos += (sender, e) =>
            {
                var tabla = (DataTable)sender;
                foreach (DataRow fila in tabla.Rows)
                    Console.WriteLine(string.Join(" | ", fila.ItemArray));
                Console.WriteLine("{0} documentos con error.", tabla.Rows.Count);
                if (comando == "errores" && archivo != null)
                {
                    // DataTable.WriteXml throws on a table with no name, and the inline schema it
                    // writes lets actualizar rebuild the columns.
                    tabla.TableName = "T_FEL";
                    tabla.WriteXml(archivo, XmlWriteMode.WriteSchema);
                }
            };

            switch (comando)
            {
                case "enviar":
                    servicio.EnviarDocumentos();
                    return 0;
                case "errores":
                    servicio.ObtenerDocumentosErroneos();
                    return 0;
                case "actualizar" when archivo != null:
                    var datos = new DataTable();
                    // DataTable.ReadXml cannot infer columns from plain XML, so the file must
                    // carry the inline schema that errores writes.
                    datos.ReadXml(archivo);
                    servicio.ActualizarDocumentos(datos);
                    Console.WriteLine("{0} documentos actualizados.", datos.Rows.Count);
                    return 0;
                default:
                    Console.Error.WriteLine("Uso: eSFA_FEL.exe [enviar | errores [archivo] | actualizar archivo]");
                    return 1;
            }
        }

        private static void EscribirLog(string mensaje)
        {
            File.AppendAllText(ArchivoLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensaje}{Environment.NewLine}");
        }
    }
}
