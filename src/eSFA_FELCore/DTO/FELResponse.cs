/*
 * Response bodies for the four certifier calls, read with XmlSerializer. Each response sits in its
 * own namespace, and all four repeat tipo_respuesta and a listado_errores array of ErrorFEL,
 * differing only in their payload: a token, a list of uuids, a signed xml_dte or a single uuid.
 * The root element must carry the class name exactly and no namespace, or Deserialize throws
 * InvalidOperationException.
 */
namespace eSFA_FELCore.EvroTra.DTO.FELResponse
{
    using System.Xml.Serialization;

    /// <summary>
    /// It has no XmlRoot; in these responses it appears as the error items of listado_errores, each
    /// read from a desc_error child.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ErrorFEL
    {

        private string desc_errorField;

        public string desc_error
        {
            get
            {
                return this.desc_errorField;
            }
            set
            {
                this.desc_errorField = value;
            }
        }
    }
}

namespace eSFA_FELCore.EvroTra.DTO.FELResponse.SolicitarToken
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class SolicitaTokenResponse
    {

        private string tipo_respuestaField;

        private string tokenField;

        private ErrorFEL[] listado_erroresField;

        public string tipo_respuesta
        {
            get
            {
                return this.tipo_respuestaField;
            }
            set
            {
                this.tipo_respuestaField = value;
            }
        }

        /// <summary>
        /// The token is kept as plain text; this class holds no expiry or other data about it.
        /// </summary>
        public string token
        {
            get
            {
                return this.tokenField;
            }
            set
            {
                this.tokenField = value;
            }
        }

        /// <summary>
        /// Read from a listado_errores element holding error elements; with no listado_errores
        /// element the array stays null, and with an empty one it is a zero-length array, so check
        /// for null before iterating.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("error", IsNullable = false)]
        public ErrorFEL[] listado_errores
        {
            get
            {
                return this.listado_erroresField;
            }
            set
            {
                this.listado_erroresField = value;
            }
        }
    }
}

namespace eSFA_FELCore.EvroTra.DTO.FELResponse.ValidarDocumento
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class VerificaDocumentoResponse
    {

        private string tipo_respuestaField;

        private string[] listado_documentosField;

        private ErrorFEL[] listado_erroresField;

        /// <summary>
        /// A missing tipo_respuesta element leaves the property null.
        /// </summary>
        public string tipo_respuesta
        {
            get
            {
                return this.tipo_respuestaField;
            }
            set
            {
                this.tipo_respuestaField = value;
            }
        }

        /// <summary>
        /// Each uuid child becomes one string, in document order; for example two uuid elements
        /// give a two-item array. Null and empty follow the same rules as listado_errores.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("uuid", IsNullable = false)]
        public string[] listado_documentos
        {
            get
            {
                return this.listado_documentosField;
            }
            set
            {
                this.listado_documentosField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("error", IsNullable = false)]
        public ErrorFEL[] listado_errores
        {
            get
            {
                return this.listado_erroresField;
            }
            set
            {
                this.listado_erroresField = value;
            }
        }
    }
}

namespace eSFA_FELCore.EvroTra.DTO.FELResponse.FirmaDocumento
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class FirmaDocumentoResponse
    {

        private string tipo_respuestaField;

        private string xml_dteField;

        private ErrorFEL[] listado_erroresField;

        public string tipo_respuesta
        {
            get
            {
                return this.tipo_respuestaField;
            }
            set
            {
                this.tipo_respuestaField = value;
            }
        }

        /// <summary>
        /// The signed document comes back as the element's text, already unescaped, so it is one
        /// string that has to be parsed as XML separately to reach its content.
        /// </summary>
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

        [System.Xml.Serialization.XmlArrayItemAttribute("error", IsNullable = false)]
        public ErrorFEL[] listado_errores
        {
            get
            {
                return this.listado_erroresField;
            }
            set
            {
                this.listado_erroresField = value;
            }
        }
    }
}

namespace eSFA_FELCore.EvroTra.DTO.FELResponse.RegistrarDocumento
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class RegistraDocumentoXMLResponse
    {

        /// <summary>
        /// Each response class keeps its own copy of tipo_respuesta and listado_errores with no
        /// common base type, so code handling all four must treat each type separately.
        /// </summary>
        private string tipo_respuestaField;

        private string uuidField;

        private ErrorFEL[] listado_erroresField;

        public string tipo_respuesta
        {
            get
            {
                return this.tipo_respuestaField;
            }
            set
            {
                this.tipo_respuestaField = value;
            }
        }

        /// <summary>
        /// A single uuid string here, where VerificaDocumentoResponse gives a list.
        /// </summary>
        public string uuid
        {
            get
            {
                return this.uuidField;
            }
            set
            {
                this.uuidField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("error", IsNullable = false)]
        public ErrorFEL[] listado_errores
        {
            get
            {
                return this.listado_erroresField;
            }
            set
            {
                this.listado_erroresField = value;
            }
        }
    }
}
