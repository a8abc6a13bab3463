/*
 * Request bodies for the certifier calls, shaped for XmlSerializer: credentials for a token, an id
 * to verify, and an id with DTE XML to sign or register. Each root element is named after its
 * class and has no namespace, and each child element takes its property's lowercase name.
 */
namespace eSFA_FELCore.EvroTra.DTO.FELRequest
{
    using System.Xml.Serialization;

    /// <summary>
    /// Serializes with usuario and apikey as child elements in that order; a property left null is
    /// left out of the output rather than written empty.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class SolicitaTokenRequest
    {

        private string usuarioField;

        private string apikeyField;

        public string usuario
        {
            get
            {
                return this.usuarioField;
            }
            set
            {
                this.usuarioField = value;
            }
        }

        public string apikey
        {
            get
            {
                return this.apikeyField;
            }
            set
            {
                this.apikeyField = value;
            }
        }
    }

    /// <summary>
    /// Carries only the id, written as an id child of a VerificaDocumentoRequest root.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class VerificaDocumentoRequest
    {

        private string idField;

        public string id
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
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class FirmaDocumentoRequest
    {

        private string idField;

        /// <summary>
        /// Holds a whole XML document as a string, so XmlSerializer escapes its markup as text
        /// inside the xml_dte element instead of nesting it as elements.
        /// </summary>
        private string xml_dteField;

        public string id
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

        public string xml_dte
        {
            get
            {
                return this.xml_dteField;
            }
            set
            {
                this.xml_dteField = value;
            }
        }
    }

    /// <summary>
    /// Same members as FirmaDocumentoRequest; only the root element name tells the two serialized
    /// requests apart.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class RegistraDocumentoXMLRequest
    {

        private string idField;

        private string xml_dteField;

        public string id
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

        public string xml_dte
        {
            get
            {
                return this.xml_dteField;
            }
            set
            {
                this.xml_dteField = value;
            }
        }
    }
}
