/*
 * Describes one certification element of a cancellation document in the 0.1.0 namespace.
 * XmlSerializer writes its three string values as attributes of that element. The class only
 * stores values and performs no checks.
 */
namespace eSFA_FELCore.EvroTra.DTO
{
    using System.Xml.Serialization;

    /// <summary>
    /// AnonymousType means the serializer emits no named schema type for this class; the element
    /// name comes from the member that holds it in the enclosing type.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.1.0")]
    public class GTAnulacionDocumentoSATAnulacionDTECertificacion
    {

        private string FechaHoraCertificacionField;

        private string NITCertificadorField;

        private string NombreCertificadorField;

        /// <summary>
        /// Kept as a string, so whatever date text is assigned is written unchanged; a null value
        /// leaves the attribute out entirely.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string FechaHoraCertificacion
        {
            get
            {
                return this.FechaHoraCertificacionField;
            }
            set
            {
                this.FechaHoraCertificacionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NITCertificador
        {
            get
            {
                return this.NITCertificadorField;
            }
            set
            {
                this.NITCertificadorField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NombreCertificador
        {
            get
            {
                return this.NombreCertificadorField;
            }
            set
            {
                this.NombreCertificadorField = value;
            }
        }
    }
}
