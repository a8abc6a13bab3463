/*
 * XmlSerializer mapping for the outer levels of a DTE cancellation: a GTAnulacionDocumento root
 * with a Version attribute, then SAT, then AnulacionDTE with an ID attribute and DatosGenerales.
 * Every type is anonymous in the root's XML namespace, so elements take their property names and
 * no xsi:type is written. That namespace differs from GTDocumento's, so neither set of types can
 * read the other document.
 */
namespace eSFA_FELCore.EvroTra.DTO
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.1.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.sat.gob.gt/dte/fel/0.1.0", IsNullable = false)]
    public class GTAnulacionDocumento
    {

        private GTAnulacionDocumentoSAT sATField;

        private decimal versionField;

        public GTAnulacionDocumentoSAT SAT
        {
            get
            {
                return this.sATField;
            }
            set
            {
                this.sATField = value;
            }
        }

        /// <summary>
        /// Read and written in invariant form, so Version="0.1" reads as 0.1m; a missing attribute
        /// leaves 0, which is then written back as Version="0".
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal Version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.1.0")]
    public class GTAnulacionDocumentoSAT
    {

        private GTAnulacionDocumentoSATAnulacionDTE anulacionDTEField;

        public GTAnulacionDocumentoSATAnulacionDTE AnulacionDTE
        {
            get
            {
                return this.anulacionDTEField;
            }
            set
            {
                this.anulacionDTEField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.1.0")]
    public class GTAnulacionDocumentoSATAnulacionDTE
    {

        private GTAnulacionDocumentoSATAnulacionDTEDatosGenerales datosGeneralesField;

        private string iDField;

        public GTAnulacionDocumentoSATAnulacionDTEDatosGenerales DatosGenerales
        {
            get
            {
                return this.datosGeneralesField;
            }
            set
            {
                this.datosGeneralesField = value;
            }
        }

        /// <summary>
        /// Written as an attribute of AnulacionDTE and left out when null.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ID
        {
            get
            {
                return this.iDField;
            }
            set
            {
                this.iDField = value;
            }
        }
    }
}
