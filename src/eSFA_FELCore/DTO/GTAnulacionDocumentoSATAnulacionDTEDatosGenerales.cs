/*
 * Holds the general data of a cancellation request as seven string attributes in the 0.1.0
 * namespace. The caller fills it, and XmlSerializer turns it into a single XML element. No value
 * is parsed, validated or defaulted here, so dates, identifiers and reason text reach the output
 * exactly as assigned. Any property left null is simply left out.
 */
namespace eSFA_FELCore.EvroTra.DTO
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.1.0")]
    public class GTAnulacionDocumentoSATAnulacionDTEDatosGenerales
    {

        private string fechaEmisionDocumentoAnularField;

        private string fechaHoraAnulacionField;

        private string idField;

        private string iDReceptorField;

        private string motivoAnulacionField;

        private string nITEmisorField;

        private string numeroDocumentoAAnularField;

        /// <summary>
        /// Both date attributes are plain strings: the caller must format them, because the
        /// serializer copies the text as is.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string FechaEmisionDocumentoAnular
        {
            get
            {
                return this.fechaEmisionDocumentoAnularField;
            }
            set
            {
                this.fechaEmisionDocumentoAnularField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string FechaHoraAnulacion
        {
            get
            {
                return this.fechaHoraAnulacionField;
            }
            set
            {
                this.fechaHoraAnulacionField = value;
            }
        }

        /// <summary>
        /// Serialized as the attribute named ID; the backing field is lower-case, but only the
        /// property name decides the attribute name.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ID
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string IDReceptor
        {
            get
            {
                return this.iDReceptorField;
            }
            set
            {
                this.iDReceptorField = value;
            }
        }

        /// <summary>
        /// Free text; XmlSerializer escapes characters such as ampersands and quotes when writing
        /// it into the attribute, so callers pass the raw text.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MotivoAnulacion
        {
            get
            {
                return this.motivoAnulacionField;
            }
            set
            {
                this.motivoAnulacionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NITEmisor
        {
            get
            {
                return this.nITEmisorField;
            }
            set
            {
                this.nITEmisorField = value;
            }
        }

        /// <summary>
        /// Because every member here is an attribute, the order of declaration has no effect on the
        /// output, unlike child elements.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NumeroDocumentoAAnular
        {
            get
            {
                return this.numeroDocumentoAAnularField;
            }
            set
            {
                this.numeroDocumentoAAnularField = value;
            }
        }
    }
}
