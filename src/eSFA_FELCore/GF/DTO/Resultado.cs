#pragma warning disable 1591

namespace Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoGenerar
{
    /// <summary>
    /// Respuesta de Guatefacturas a generaDocumento.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class Resultado
    {
        public string Serie { get; set; }

        /// <summary>
        /// A long, so an empty or non-numeric Preimpreso makes deserialization throw rather than
        /// give 0.
        /// </summary>
        public long Preimpreso { get; set; }

        public string NumeroAutorizacion { get; set; }

        public string Nombre { get; set; }

        public string Direccion { get; set; }

        public string Referencia { get; set; }
    }
}

namespace Cytenor.Movil.Esfa.Modelo.Cerveceria.DTO.Xml.Resultado.ResultadoAnular
{
    /// <summary>
    /// Respuesta de Guatefacturas a anulaDocumento.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class RESULTADO
    {
        /// <summary>
        /// Element names are matched case-sensitively, so this class reads only a RESULTADO root
        /// with an ESTADO child.
        /// </summary>
        public string ESTADO { get; set; }
    }
}
