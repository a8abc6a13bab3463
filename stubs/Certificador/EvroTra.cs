// Stand-in for the EvroTra certifier (see Certificador.cs): token, verify, sign, register and annul.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Certificador
{
    public partial class Servidor
    {
        private static readonly XNamespace Firma = "http://www.w3.org/2000/09/xmldsig#";
        private readonly HashSet<string> _tokens = new HashSet<string>();

        private static string Respuesta(string raiz, params object[] contenido)
        {
            return new XElement(raiz, new XElement("tipo_respuesta", "0"), contenido).ToString(SaveOptions.DisableFormatting);
        }

        private static string Error(string raiz, string descripcion)
        {
            return new XElement(raiz, new XElement("tipo_respuesta", "1"),
                new XElement("listado_errores", new XElement("error", new XElement("desc_error", descripcion)))).ToString(SaveOptions.DisableFormatting);
        }

        private bool Autorizado(HttpListenerRequest solicitud)
        {
            var autorizacion = solicitud.Headers["Authorization"] ?? string.Empty;
            return autorizacion.StartsWith("Bearer ") && _tokens.Contains(autorizacion.Substring(7));
        }

        private string Token(XElement solicitud)
        {
            if (Texto(solicitud, "usuario") != _usuario || Texto(solicitud, "apikey") != _clave)
                return Error("SolicitaTokenResponse", "Usuario o apikey incorrectos");
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return Respuesta("SolicitaTokenResponse", new XElement("token", token));
        }

        /// <summary>
        /// Dice si el identificador ya fue registrado: listado_documentos lleva entonces su uuid.
        /// </summary>
        private string Verificar(XElement solicitud)
        {
            var documento = Documentos.FirstOrDefault(d => d.Id != null && d.Id == Texto(solicitud, "id"));
            return documento == null
                ? Respuesta("VerificaDocumentoResponse")
                : Respuesta("VerificaDocumentoResponse", new XElement("listado_documentos", new XElement("uuid", documento.Autorizacion)));
        }

        private string Firmar(XElement solicitud, bool autorizado)
        {
            if (!autorizado)
                return Error("FirmaDocumentoResponse", "Token no valido");
            var dte = LeerDocumento(Texto(solicitud, "xml_dte"));
            dte.Add(new XElement(Firma + "Signature", new XAttribute(XNamespace.Xmlns + "ds", Firma), new XElement(Firma + "SignatureValue", Sello(dte))));
            return Respuesta("FirmaDocumentoResponse", new XElement("xml_dte", dte.ToString(SaveOptions.DisableFormatting)));
        }

        /// <summary>
        /// Sello del contenido del DTE (sin su firma) con la clave del certificador.
        /// </summary>
        private string Sello(XElement dte)
        {
            var contenido = new XElement(dte);
            contenido.Elements(Firma + "Signature").Remove();
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_clave)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(contenido.ToString(SaveOptions.DisableFormatting))));
        }

        /// <summary>
        /// Revisa la firma, el emisor, el receptor, los ítems y que el gran total sea la suma de los ítems; registra el DTE con un uuid nuevo.
        /// </summary>
        private string Registrar(XElement solicitud, bool autorizado)
        {
            const string raiz = "RegistraDocumentoXMLResponse";
            if (!autorizado)
                return Error(raiz, "Token no valido");
            var id = Texto(solicitud, "id");
            var dte = LeerDocumento(Texto(solicitud, "xml_dte"));
            var firma = dte.Element(Firma + "Signature")?.Element(Firma + "SignatureValue")?.Value;
            var items = dte.Descendants().Where(e => e.Name.LocalName == "Item").ToList();
            string Atributo(string elemento, string atributo) => (string)dte.Descendants().FirstOrDefault(e => e.Name.LocalName == elemento)?.Attribute(atributo) ?? string.Empty;

            if (firma == null || firma != Sello(dte))
                return Error(raiz, "La firma del DTE no es valida");
            if (Atributo("Emisor", "NITEmisor") == string.Empty)
                return Error(raiz, "El DTE no tiene NIT del emisor");
            if (Atributo("Receptor", "IDReceptor") == string.Empty)
                return Error(raiz, "El DTE no tiene receptor");
            if (items.Count == 0)
                return Error(raiz, "El DTE no tiene items");
            if (Numero(dte, "GranTotal") != items.Sum(i => Numero(i, "Total")))
                return Error(raiz, "El GranTotal no es la suma de los items");
            if (Documentos.Any(d => d.Id == id))
                return Error(raiz, $"El documento {id} ya fue registrado");

            var documento = new Documento { Id = id, NitEmisor = Atributo("Emisor", "NITEmisor"), Autorizacion = Guid.NewGuid().ToString().ToUpperInvariant(), Xml = dte };
            Documentos.Add(documento);
            return Respuesta(raiz, new XElement("uuid", documento.Autorizacion));
        }

        /// <summary>
        /// Anula el uuid de NumeroDocumentoAAnular del emisor; uno desconocido no responde 200.
        /// </summary>
        private string Anular(HttpListenerRequest solicitud, string cuerpo, ref int estado)
        {
            if (solicitud.Headers["usuario"] != _usuario || solicitud.Headers["llave"] != _clave)
            {
                estado = 401;
                return new JObject { ["resultado"] = false, ["descripcion"] = "Usuario o llave incorrectos" }.ToString();
            }
            var json = JObject.Parse(cuerpo);
            var datos = LeerDocumento((string)json["xml"]).Descendants().First(e => e.Name.LocalName == "DatosGenerales");
            var uuid = (string)datos.Attribute("NumeroDocumentoAAnular");
            var documento = Documentos.FirstOrDefault(d => d.Id != null && d.Autorizacion == uuid && d.NitEmisor == (string)json["nitEmisor"]);
            if (documento == null || documento.Anulado)
            {
                estado = 404;
                return new JObject { ["resultado"] = false, ["descripcion"] = $"No existe un documento vigente {uuid}" }.ToString();
            }
            documento.Anulado = true;
            return new JObject { ["resultado"] = true, ["descripcion"] = "Documento anulado", ["uuid"] = uuid }.ToString();
        }
    }
}
