// Stand-in for the Guatefacturas SOAP 1.1 service (see Certificador.cs): generaDocumento and anulaDocumento.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Certificador
{
    public partial class Servidor
    {
        private static readonly XNamespace Sobre = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>
        /// Lee la operación del cuerpo SOAP y devuelve su texto dentro de {operación}Response/{operación}Result.
        /// </summary>
        private string Soap(string cuerpo)
        {
            var operacion = XDocument.Parse(cuerpo).Root.Element(Sobre + "Body").Elements().First();
            var ns = operacion.Name.Namespace;
            string P(string nombre) => operacion.Element(ns + nombre)?.Value ?? string.Empty;

            string resultado;
            if (P("pUsuario") != _usuario || P("pPassword") != _clave)
                resultado = operacion.Name.LocalName == "anulaDocumento" ? Anulacion("Usuario o clave incorrectos") : Generacion("Usuario o clave incorrectos");
            else if (operacion.Name.LocalName == "generaDocumento")
                resultado = GeneraDocumento(P("pNitEmisor"), P("pEstablecimiento"), P("pTipoDoc"), P("pXml"));
            else if (operacion.Name.LocalName == "anulaDocumento")
                resultado = AnulaDocumento(P("pNitEmisor"), P("pSerie"), P("pPreimpreso"));
            else
                throw new InvalidOperationException("Operación desconocida: " + operacion.Name.LocalName);

            return new XDocument(new XElement(Sobre + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Sobre),
                new XElement(Sobre + "Body", new XElement(ns + (operacion.Name.LocalName + "Response"),
                    new XElement(ns + (operacion.Name.LocalName + "Result"), resultado))))).ToString(SaveOptions.DisableFormatting);
        }

        private static string Generacion(string error) => new XElement("Resultado", error).ToString(SaveOptions.DisableFormatting);

        private static string Anulacion(params object[] contenido) => new XElement("RESULTADO", contenido).ToString(SaveOptions.DisableFormatting);

        /// <summary>
        /// Revisa el DocElectronico (receptor, productos, totales que suman; una nota de crédito, su documento asociado),
        /// le da el siguiente preimpreso de su serie y lo guarda.
        /// </summary>
        private string GeneraDocumento(string nitEmisor, string establecimiento, string tipoDoc, string xml)
        {
            var doc = LeerDocumento(xml);
            var receptor = doc.Element("Encabezado")?.Element("Receptor");
            var productos = doc.Element("Detalles")?.Elements("Productos").ToList();
            if (string.IsNullOrWhiteSpace(receptor?.Element("NITReceptor")?.Value))
                return Generacion("El documento no tiene NIT del receptor");
            if (productos == null || productos.Count == 0)
                return Generacion("El documento no tiene productos");
            var totales = doc.Element("Encabezado").Element("Totales");
            foreach (var total in new[] { ("Bruto", "ImpBruto"), ("Neto", "ImpNeto"), ("Iva", "ImpIva"), ("Total", "ImpTotal") })
                if (Numero(totales, total.Item1) != productos.Sum(p => Numero(p, total.Item2)))
                    return Generacion($"El total {total.Item1} no es la suma de los productos");
            if (tipoDoc == "10")
            {
                var asociado = doc.Element("Detalles").Element("DocAsociados");
                if (asociado == null || !Documentos.Any(d => d.NitEmisor == nitEmisor && d.Serie == asociado.Element("DASerie")?.Value && d.Preimpreso.ToString() == asociado.Element("DAPreimpreso")?.Value))
                    return Generacion("La nota de crédito no tiene un documento asociado certificado");
            }

            var serie = $"FEL{establecimiento}-{tipoDoc}";
            var documento = new Documento
            {
                NitEmisor = nitEmisor,
                Serie = serie,
                Preimpreso = Documentos.Where(d => d.Serie == serie).Select(d => d.Preimpreso).DefaultIfEmpty().Max() + 1,
                Xml = doc
            };
            documento.Autorizacion = Autorizacion(documento);
            Documentos.Add(documento);
            return new XElement("Resultado",
                new XElement("Serie", documento.Serie),
                new XElement("Preimpreso", documento.Preimpreso),
                new XElement("NumeroAutorizacion", documento.Autorizacion),
                new XElement("Nombre", receptor.Element("Nombre")?.Value),
                new XElement("Direccion", receptor.Element("Direccion")?.Value),
                new XElement("Referencia", Texto(doc, "Referencia"))).ToString(SaveOptions.DisableFormatting);
        }

        private string AnulaDocumento(string nitEmisor, string serie, string preimpreso)
        {
            var documento = Documentos.FirstOrDefault(d => d.NitEmisor == nitEmisor && d.Serie == serie && d.Preimpreso.ToString() == preimpreso);
            if (documento == null)
                return Anulacion($"No existe el documento {serie}-{preimpreso} del emisor {nitEmisor}");
            if (documento.Anulado)
                return Anulacion(new XElement("ESTADO", "RECHAZADO"),
                    new XElement("DESCRIPCION", $"El documento {serie}-{preimpreso} ya está anulado"));
            documento.Anulado = true;
            return Anulacion(new XElement("ESTADO", "ANULADO"));
        }

        /// <summary>
        /// Número de autorización derivado del emisor, la serie, el número y el contenido del documento.
        /// </summary>
        private static string Autorizacion(Documento documento)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{documento.NitEmisor}|{documento.Serie}|{documento.Preimpreso}|{documento.Xml}"));
                return new Guid(hash.Take(16).ToArray()).ToString().ToUpperInvariant();
            }
        }
    }
}
