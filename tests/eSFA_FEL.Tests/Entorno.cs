/*
 * Prepares each test: it runs eSFA.sql against the MySQL database esfa_pruebas, empties nine
 * tables, and starts a certifier Servidor on a free loopback port. Helpers then insert
 * configuration, invoices and credit notes, run eSFA_FEL.exe under mono with a generated config,
 * and read rows back. ConfigurarGuatefacturas and ConfigurarEvroTra need Puerto, and the
 * constructor empties T_CONFIG, so they only work after the base constructor has run. All tests
 * share one database, so test parallelization is disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Certificador;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eSFA_FEL.Tests
{
    /// <summary>
    /// Base de datos esfa_pruebas vacía, el certificador sustituto en un puerto libre y eSFA_FEL.exe ejecutado con mono.
    /// </summary>
    public abstract class Entorno : IDisposable
    {
        /// <summary>
        /// Every helper connects with this string, and Ejecutar also writes it into the program's
        /// config, so the program and the test's checks see the same database.
        /// </summary>
        private const string Cadena = "Server=127.0.0.1;Port=3306;Database=esfa_pruebas;User ID=esfa;Password=esfa";
        /// <summary>
        /// eSFA.sql, eSFA_FEL.base.config and eSFA_FEL.exe are read from this folder, and the
        /// generated eSFA_FEL.exe.config is written to it.
        /// </summary>
        private static readonly string Carpeta = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly int Puerto;
        protected readonly Servidor Certificador;

        protected Entorno()
        {
            // The whole script is sent as a single command.
            Sql(File.ReadAllText(Path.Combine(Carpeta, "eSFA.sql")));
            // The deletes run after the script, so each test starts with these tables empty,
            // whatever the script left in them.
            foreach (var tabla in new[] { "T_FEL", "T_INVOICE", "T_INVOICE_ROW", "t_credit_note", "t_credit_note_row", "T_CONFIG", "T_SERIE", "t_customer", "T_USER" })
                Sql($"DELETE FROM {tabla}");
            // Binding port 0 makes the OS choose a free port. The listener is stopped once its
            // port is read, so that Servidor can bind the same port.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // ConfigurarGuatefacturas and ConfigurarEvroTra default to this same user and key, so
            // passing another clave or apikey makes the server's credential check fail.
            Certificador = new Servidor(Puerto, "usuario", "clave");
        }

        public void Dispose()
        {
            // Only the certifier is released. The database rows stay until the next test's
            // constructor deletes them.
            Certificador.Dispose();
        }

        protected static void Sql(string sql, params object[] valores)
        {
            using (var conexion = new MySqlConnection(Cadena))
            using (var comando = new MySqlCommand(sql, conexion))
            {
                conexion.Open();
                for (var i = 0; i < valores.Length; i++)
                    comando.Parameters.AddWithValue("@p" + i, valores[i]);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Serie, docNum and ruta are written into the SQL text rather than bound as parameters.
        /// Rows[0] throws when no T_FEL row matches.
        /// </summary>
        protected static DataRow Fel(string serie, decimal docNum, string ruta = "R1")
        {
            var tabla = new DataTable();
            using (var adaptador = new MySqlDataAdapter($"SELECT * FROM T_FEL WHERE SERIES = '{serie}' AND DOC_NUM = {docNum} AND ROUTE_ID = '{ruta}'", Cadena))
                adaptador.Fill(tabla);
            return tabla.Rows[0];
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row. It gives null when there is no
        /// row and DBNull when the value is NULL.
        /// </summary>
        protected static object Valor(string sql)
        {
            using (var conexion = new MySqlConnection(Cadena))
            using (var comando = new MySqlCommand(sql, conexion))
            {
                conexion.Open();
                return comando.ExecuteScalar();
            }
        }

        /// <summary>
        /// Ejecuta el programa con su App.config, apuntado a esfa_pruebas y con los ajustes dados; devuelve lo que imprime.
        /// </summary>
        protected static string Ejecutar(string servicio, Dictionary<string, string> ajustes, params string[] argumentos)
        {
            // Each run starts again from the base config, so settings from an earlier Ejecutar do
            // not carry over.
            var config = XDocument.Load(Path.Combine(Carpeta, "eSFA_FEL.base.config"));
            foreach (var cadena in config.Descendants("connectionStrings").Elements("add"))
                cadena.SetAttributeValue("connectionString", Cadena);
            // The ajustes are copied (null counts as empty) and Servicio is added or overwritten
            // with servicio. Each key must match exactly one existing appSettings entry, or Single
            // throws. For example, {"X":"1"} with servicio "GF" sets X=1 and Servicio=GF.
            foreach (var ajuste in new Dictionary<string, string>(ajustes ?? new Dictionary<string, string>()) { ["Servicio"] = servicio })
                config.Descendants("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == ajuste.Key).SetAttributeValue("value", ajuste.Value);
            // The .NET runtime reads eSFA_FEL.exe.config as the App.config of eSFA_FEL.exe.
            config.Save(Path.Combine(Carpeta, "eSFA_FEL.exe.config"));

            // The executable path and each argument are wrapped in double quotes and joined with
            // spaces. For example, the argument a b becomes mono "<folder>/eSFA_FEL.exe" "a b".
            var inicio = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Carpeta, "eSFA_FEL.exe") }.Concat(argumentos).Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Carpeta
            };
            using (var proceso = Process.Start(inicio))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full output pipe while the test waits for it.
                var salida = proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
                // A non-zero exit code fails the test, with the program's printed output as the
                // message.
                Assert.True(proceso.ExitCode == 0, salida);
                return salida;
            }
        }

        /// <summary>
        /// Parámetros de T_CONFIG para Guatefacturas (GF y Jaltatia), apuntados al certificador sustituto.
        /// </summary>
        protected void ConfigurarGuatefacturas(string clave = "clave")
        {
            Configurar(new Dictionary<string, string>
            {
                ["GF_ProxyURL_Consola"] = $"http://127.0.0.1:{Puerto}/guatefac",
                ["GF_CredencialesGFUsuario"] = "usuario",
                ["GF_CredencialesGFClave"] = clave,
                ["GF_ProxyUsuario"] = "proxy",
                ["GF_ProxyPassword"] = "proxy",
                ["GF_NitEmisor"] = "1234567",
                ["GF_Establecimiento"] = "2",
                ["GF_IdMaquina"] = "001",
                ["GF_UsuarioSap"] = "sap"
            });
        }

        /// <summary>
        /// Parámetros de T_CONFIG para EvroTra, apuntados al certificador sustituto.
        /// </summary>
        protected void ConfigurarEvroTra(string apikey = "clave")
        {
            // The URL ends in a slash, so each appended name matches one of the server's /evrotra/
            // routes. Only FEL_ApiKey follows the apikey argument; FEL_Llave always stays "clave".
            var url = $"http://127.0.0.1:{Puerto}/evrotra/";
            Configurar(new Dictionary<string, string>
            {
                ["FEL_UrlToken"] = url + "token",
                ["FEL_UrlVerificar"] = url + "verificar",
                ["FEL_UrlFirma"] = url + "firma",
                ["FEL_UrlCertificado"] = url + "registro",
                ["FEL_UrlAnulacion"] = url + "anulacion",
                ["FEL_Usuario"] = "usuario",
                ["FEL_ApiKey"] = apikey,
                ["FEL_Llave"] = "clave",
                ["FEL_UsuarioNit"] = "1234567",
                ["FEL_CodigoMoneda"] = "GTQ",
                ["FEL_CodigoEstablecimiento"] = "2",
                ["FEL_UsuarioComercial"] = "Distribuidora",
                ["FEL_Direccion"] = "Zona 4",
                ["FEL_Municipio"] = "GUATEMALA",
                ["FEL_Departamento"] = "GUATEMALA",
                ["FEL_AgenteIVA1"] = "1",
                ["FEL_AgenteIVA2"] = "1",
                ["FEL_PagoISR1"] = "1",
                ["FEL_PagoISR2"] = "2"
            });
        }

        /// <summary>
        /// Each entry becomes a row ('1', key, value) in the table's column order. Calling both
        /// Configurar methods inserts both sets, and calling one twice inserts the same keys twice.
        /// </summary>
        private static void Configurar(Dictionary<string, string> parametros)
        {
            foreach (var p in parametros)
                Sql("INSERT INTO T_CONFIG VALUES ('1', @p0, @p1)", p.Key, p.Value);
        }

        /// <summary>
        /// Factura con dos líneas (total 25.00) y su fila en T_FEL.
        /// </summary>
        protected static void Factura(decimal docEntry, decimal docNum, string estado = "C", string cancelada = "N", bool conLineas = true, string ref1 = null)
        {
            // When ref1 is null, each invoice gets a fresh upper-case GUID as REF1.
            Sql(@"INSERT INTO T_INVOICE (DOC_ENTRY, DOC_NUM, SERIES, SERIE_TYPE, OBJECT_TYPE, CARD_CODE, CARD_NAME, ADDRESS, NIT, DOC_DATE, CREATE_DATE, SLP_CODE, REF1, CANCELED, ESFA_STATUS)
                  VALUES (@p0, @p1, 'A-1', 'F', 1, 'C001', 'Juan Perez', 'Zona 1', '123-4', NOW(), NOW(), 5, @p2, @p3, '-')",
                docEntry, docNum, ref1 ?? Guid.NewGuid().ToString().ToUpperInvariant(), cancelada);
            // The line totals are 2×10 = 20 and 1×5 = 5, giving 25.00. In each line VAT_SUM plus
            // VAT_SUM_FRGN equals LINE_TOTAL: 2.14 + 17.86 = 20 and 0.54 + 4.46 = 5. With
            // conLineas false the invoice has no rows.
            if (conLineas)
                Sql(@"INSERT INTO T_INVOICE_ROW (DOC_ENTRY, LINE_NUM, ITEM_CODE, DESCRIPTION, FAMILY_ID, PROMOTIONAL, QUANTITY, SELLING_QTY, PRICE, DISC_PRCNT, OPEN_SUM, LINE_TOTAL, VAT_SUM, VAT_SUM_FRGN, TOTAL_FRGN)
                      VALUES (@p0, 1, 'P1', 'Cerveza', 'BEBIDAS', 'N', 2, 2, 10, 0, 20, 20, 2.14, 17.86, 0), (@p0, 2, 'P2', 'Agua', 'BEBIDAS', 'N', 1, 1, 5, 0, 5, 5, 0.54, 4.46, 0)", docEntry);
            // @p1 is used twice, so FEL_REF equals DOC_NUM. The default estado "C" is the letter
            // for FelTipos.Contingencia. Series A-1 and route R1 match the defaults of Fel.
            Sql("INSERT INTO T_FEL (DOC_ENTRY, DOC_NUM, SERIES, ROUTE_ID, CARD_NAME, ADDRESS, NIT, CREATE_DATE, FEL_ESTADO, FEL_REF) VALUES (@p0, @p1, 'A-1', 'R1', 'Juan Perez', 'Zona 1', '123-4', NOW(), @p2, @p1)",
                docEntry, docNum, estado);
        }

        /// <summary>
        /// Nota de crédito de la factura A-1 número numeroFactura, con una línea y su fila en T_FEL.
        /// </summary>
        protected static void NotaCredito(decimal docEntry, decimal docNum, decimal numeroFactura)
        {
            // The positional values are docEntry, docNum, the note's series NC-1, the invoice
            // series A-1 and numeroFactura. Together the last two point at an invoice created by
            // Factura.
            Sql("INSERT INTO t_credit_note VALUES (@p0, @p1, 'NC-1', 'A-1', @p2)", docEntry, docNum, numeroFactura);
            Sql("INSERT INTO t_credit_note_row VALUES (@p0, 1)", docEntry);
            // The T_FEL row has no ADDRESS value, starts in state C and reuses docNum as FEL_REF.
            // Fel("NC-1", docNum) reads it back.
            Sql("INSERT INTO T_FEL (DOC_ENTRY, DOC_NUM, SERIES, ROUTE_ID, CARD_NAME, NIT, CREATE_DATE, FEL_ESTADO, FEL_REF) VALUES (@p0, @p1, 'NC-1', 'R1', 'Juan Perez', '123-4', NOW(), 'C', @p1)",
                docEntry, docNum);
        }
    }
}
