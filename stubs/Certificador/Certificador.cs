// Stand-in for the certifiers that eSFA FEL talks to, which cannot be had here: one small HTTP server
// on 127.0.0.1 answering the Guatefacturas SOAP service (/guatefac) and the EvroTra certifier
// (/evrotra/token, /verificar, /firma, /registro, /anulacion). Each answer is computed from the
// request, and what it certifies is kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Certificador
{
    public partial class Servidor : IDisposable
    {
        private readonly HttpListener _escucha = new HttpListener();
        private readonly string _usuario;
        private readonly string _clave;

        public Servidor(int puerto, string usuario, string clave)
        {
            _usuario = usuario;
            _clave = clave;
            _escucha.Prefixes.Add($"http://127.0.0.1:{puerto}/");
            _escucha.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Documentos certificados, en el orden en que llegaron.
        /// </summary>
        public List<Documento> Documentos { get; } = new List<Documento>();

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Uso: Certificador.exe puerto usuario clave");
                Environment.Exit(1);
            }
            using (new Servidor(int.Parse(args[0]), args[1], args[2]))
            {
                Console.WriteLine($"Certificador en http://127.0.0.1:{args[0]}/ (guatefac, evrotra/...)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _escucha.Close();
        }

        private void Atender()
        {
            while (_escucha.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = _escucha.GetContext(); } catch (Exception) { return; }
                var estado = 200;
                string tipo = "text/xml; charset=utf-8", respuesta;
                try
                {
                    string cuerpo;
                    using (var lector = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                        cuerpo = lector.ReadToEnd();
                    lock (Documentos)
                        respuesta = Responder(contexto.Request, cuerpo, ref estado, ref tipo);
                }
                catch (Exception e)
                {
                    estado = 500;
                    respuesta = e.Message;
                }
                var bytes = Encoding.UTF8.GetBytes(respuesta);
                contexto.Response.StatusCode = estado;
                contexto.Response.ContentType = tipo;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private string Responder(HttpListenerRequest solicitud, string cuerpo, ref int estado, ref string tipo)
        {
            switch (solicitud.Url.AbsolutePath.TrimEnd('/'))
            {
                case "/guatefac": return Soap(cuerpo);
                case "/evrotra/token": return Token(XElement.Parse(cuerpo));
                case "/evrotra/verificar": return Autorizado(solicitud) ? Verificar(XElement.Parse(cuerpo)) : Rechazar(ref estado);
                case "/evrotra/firma": return Firmar(XElement.Parse(cuerpo), Autorizado(solicitud));
                case "/evrotra/registro": return Registrar(XElement.Parse(cuerpo), Autorizado(solicitud));
                case "/evrotra/anulacion":
                    tipo = "application/json; charset=utf-8";
                    return Anular(solicitud, cuerpo, ref estado);
                default:
                    estado = 404;
                    return "No existe " + solicitud.Url.AbsolutePath;
            }
        }

        private static string Rechazar(ref int estado)
        {
            estado = 401;
            return "Token no valido";
        }

        private static string Texto(XElement elemento, string nombre)
        {
            return elemento.Descendants().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value ?? string.Empty;
        }

        private static decimal Numero(XElement elemento, string nombre)
        {
            decimal.TryParse(Texto(elemento, nombre), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var valor);
            return valor;
        }

        /// <summary>
        /// Lo que va dentro de un CDATA llega como texto: se quita la envoltura y se lee el XML.
        /// </summary>
        private static XElement LeerDocumento(string texto)
        {
            texto = texto.Trim();
            if (texto.StartsWith("<![CDATA[") && texto.EndsWith("]]>"))
                texto = texto.Substring(9, texto.Length - 12);
            return XDocument.Parse(texto).Root;
        }
    }

    /// <summary>
    /// Un documento certificado.
    /// </summary>
    public class Documento
    {
        public string NitEmisor { get; set; }
        public string Serie { get; set; }
        public long Preimpreso { get; set; }
        public string Autorizacion { get; set; }
        public string Id { get; set; }
        public XElement Xml { get; set; }
        public bool Anulado { get; set; }
    }
}
