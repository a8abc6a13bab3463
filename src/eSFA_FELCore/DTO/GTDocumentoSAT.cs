/*
 * Maps a nested document tree for XmlSerializer in the 0.2.0 namespace. A root holds DTE and
 * Adenda elements plus a ClaseDocumento attribute, and an emission block holds general data,
 * Emisor, Receptor, Frases and Items lists, and Totales, down to address and Frase leaves. Callers
 * build the tree by assigning nested objects and arrays, then serialize the root; deserializing
 * fills the same objects from XML. Strings marked with XmlAttribute become attributes, while
 * nested objects and the unmarked address strings become child elements. Nothing here validates or
 * computes values, so a null member is just omitted and every number or date must already be text.
 */
namespace eSFA_FELCore.EvroTra.DTO
{
    using System.Xml.Serialization;

    /// <summary>
    /// Root of the tree; its two object members are child elements and ClaseDocumento is an
    /// attribute on the same element.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSAT
    {

        private GTDocumentoSATDTE dTEField;

        private GTDocumentoSATAdenda adendaField;

        private string claseDocumentoField;

        /// <summary>
        /// XmlSerializer writes child elements in property declaration order, so DTE comes before
        /// Adenda; moving these properties changes the element order in the output.
        /// </summary>
        public GTDocumentoSATDTE DTE
        {
            get
            {
                return this.dTEField;
            }
            set
            {
                this.dTEField = value;
            }
        }

        /// <summary>
        /// Left null, the Adenda element is not written at all, and the DTE part is unaffected.
        /// </summary>
        public GTDocumentoSATAdenda Adenda
        {
            get
            {
                return this.adendaField;
            }
            set
            {
                this.adendaField = value;
            }
        }

        /// <summary>
        /// Attribute on the root element itself; assigning null omits it rather than writing an
        /// empty value.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ClaseDocumento
        {
            get
            {
                return this.claseDocumentoField;
            }
            set
            {
                this.claseDocumentoField = value;
            }
        }
    }

    /// <summary>
    /// Emission block: six child members plus an ID attribute. Each part is its own class, so the
    /// caller fills the parts separately and attaches them here before serializing.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmision
    {

        private GTDocumentoSATDTEDatosEmisionDatosGenerales datosGeneralesField;

        private GTDocumentoSATDTEDatosEmisionEmisor emisorField;

        private GTDocumentoSATDTEDatosEmisionReceptor receptorField;

        private GTDocumentoSATDTEDatosEmisionFrase[] frasesField;

        private GTDocumentoSATDTEDatosEmisionItem[] itemsField;

        private GTDocumentoSATDTEDatosEmisionTotales totalesField;

        private string idField;

        /// <summary>
        /// The order of these six properties is the element order in the XML: DatosGenerales,
        /// Emisor, Receptor, Frases, Items, Totales. Keep it when adding or moving members.
        /// </summary>
        public GTDocumentoSATDTEDatosEmisionDatosGenerales DatosGenerales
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

        public GTDocumentoSATDTEDatosEmisionEmisor Emisor
        {
            get
            {
                return this.emisorField;
            }
            set
            {
                this.emisorField = value;
            }
        }

        public GTDocumentoSATDTEDatosEmisionReceptor Receptor
        {
            get
            {
                return this.receptorField;
            }
            set
            {
                this.receptorField = value;
            }
        }

        /// <summary>
        /// Written as a Frases wrapper element with one Frase child per array entry. IsNullable =
        /// false means a null entry produces no element instead of a nil one. A null array drops
        /// the wrapper, while an empty array writes an empty Frases element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Frase", IsNullable = false)]
        public GTDocumentoSATDTEDatosEmisionFrase[] Frases
        {
            get
            {
                return this.frasesField;
            }
            set
            {
                this.frasesField = value;
            }
        }

        /// <summary>
        /// Same wrapper rule as Frases, with Item children: an array of three items yields one
        /// Items element holding three Item elements, and a null slot among them is skipped.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Item", IsNullable = false)]
        public GTDocumentoSATDTEDatosEmisionItem[] Items
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }

        public GTDocumentoSATDTEDatosEmisionTotales Totales
        {
            get
            {
                return this.totalesField;
            }
            set
            {
                this.totalesField = value;
            }
        }

        /// <summary>
        /// ID is an attribute of the emission element, not a child, so its place after the child
        /// members does not affect element order.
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
    }

    /// <summary>
    /// All five values are attributes of the general-data element. None is parsed, so codes and the
    /// emission timestamp must already be formatted strings.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionDatosGenerales
    {

        private string tipoField;

        /// <summary>
        /// Declared second as a field but exposed last as a property. Because it is an attribute,
        /// that position changes nothing in the XML, and a null value omits it.
        /// </summary>
        private string expField;
        
        private string fechaHoraEmisionField;

        private string codigoMonedaField;

        private string numeroAccesoField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Tipo
        {
            get
            {
                return this.tipoField;
            }
            set
            {
                this.tipoField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string FechaHoraEmision
        {
            get
            {
                return this.fechaHoraEmisionField;
            }
            set
            {
                this.fechaHoraEmisionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string CodigoMoneda
        {
            get
            {
                return this.codigoMonedaField;
            }
            set
            {
                this.codigoMonedaField = value;
            }
        }

        /// <summary>
        /// Like the other attributes here, leaving this null writes no attribute, so documents
        /// without it stay valid XML for the serializer.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NumeroAcceso
        {
            get
            {
                return this.numeroAccesoField;
            }
            set
            {
                this.numeroAccesoField = value;
            }
        }


        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Exp
        {
            get
            {
                return this.expField;
            }
            set
            {
                this.expField = value;
            }
        }
    }

    /// <summary>
    /// The DireccionEmisor object becomes a child element; the other six strings are attributes of
    /// the Emisor element, each written only when non-null.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionEmisor
    {

        private GTDocumentoSATDTEDatosEmisionEmisorDireccionEmisor direccionEmisorField;

        private string nITEmisorField;

        private string nombreEmisorField;

        private string codigoEstablecimientoField;

        private string nombreComercialField;

        private string correoEmisorField;

        private string afiliacionIVAField;

        /// <summary>
        /// This nested object has no XmlAttribute, so it serializes as a child element; null omits
        /// the whole address block.
        /// </summary>
        public GTDocumentoSATDTEDatosEmisionEmisorDireccionEmisor DireccionEmisor
        {
            get
            {
                return this.direccionEmisorField;
            }
            set
            {
                this.direccionEmisorField = value;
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

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NombreEmisor
        {
            get
            {
                return this.nombreEmisorField;
            }
            set
            {
                this.nombreEmisorField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string CodigoEstablecimiento
        {
            get
            {
                return this.codigoEstablecimientoField;
            }
            set
            {
                this.codigoEstablecimientoField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NombreComercial
        {
            get
            {
                return this.nombreComercialField;
            }
            set
            {
                this.nombreComercialField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string CorreoEmisor
        {
            get
            {
                return this.correoEmisorField;
            }
            set
            {
                this.correoEmisorField = value;
            }
        }

        /// <summary>
        /// Plain string copied as is; the class does not restrict it to any set of codes.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string AfiliacionIVA
        {
            get
            {
                return this.afiliacionIVAField;
            }
            set
            {
                this.afiliacionIVAField = value;
            }
        }
    }

    /// <summary>
    /// Address block whose five strings carry no XmlAttribute, so each becomes a child element
    /// rather than an attribute. They are written in declaration order: Direccion, CodigoPostal,
    /// Municipio, Departamento, Pais.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionEmisorDireccionEmisor
    {

        private string direccionField;

        private string codigoPostalField;

        private string municipioField;

        private string departamentoField;

        private string paisField;

        public string Direccion
        {
            get
            {
                return this.direccionField;
            }
            set
            {
                this.direccionField = value;
            }
        }

        /// <summary>
        /// Stored as text, so a value such as 01001 keeps its leading zero through serialization.
        /// </summary>
        public string CodigoPostal
        {
            get
            {
                return this.codigoPostalField;
            }
            set
            {
                this.codigoPostalField = value;
            }
        }

        public string Municipio
        {
            get
            {
                return this.municipioField;
            }
            set
            {
                this.municipioField = value;
            }
        }

        public string Departamento
        {
            get
            {
                return this.departamentoField;
            }
            set
            {
                this.departamentoField = value;
            }
        }

        public string Pais
        {
            get
            {
                return this.paisField;
            }
            set
            {
                this.paisField = value;
            }
        }
    }

    /// <summary>
    /// Same layout as the Emisor class: the address is a child element and the four remaining
    /// strings are attributes.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionReceptor
    {

        private GTDocumentoSATDTEDatosEmisionReceptorDireccionReceptor direccionReceptorField;

        private string iDReceptorField;

        private string tipoEspecialField;

        private string nombreReceptorField;

        private string correoReceptorField;

        public GTDocumentoSATDTEDatosEmisionReceptorDireccionReceptor DireccionReceptor
        {
            get
            {
                return this.direccionReceptorField;
            }
            set
            {
                this.direccionReceptorField = value;
            }
        }

        /// <summary>
        /// Holds whatever identifier text the caller sets; no format is enforced here.
        /// </summary>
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
        /// When null, this attribute is left out, so the element then carries only the remaining
        /// attributes that are set.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TipoEspecial
        {
            get
            {
                return this.tipoEspecialField;
            }
            set
            {
                this.tipoEspecialField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NombreReceptor
        {
            get
            {
                return this.nombreReceptorField;
            }
            set
            {
                this.nombreReceptorField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string CorreoReceptor
        {
            get
            {
                return this.correoReceptorField;
            }
            set
            {
                this.correoReceptorField = value;
            }
        }
    }

    /// <summary>
    /// Same five child elements in the same order as the Emisor address, but a separate class, so a
    /// change to one does not carry over to the other.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionReceptorDireccionReceptor
    {

        private string direccionField;

        private string codigoPostalField;

        private string municipioField;

        private string departamentoField;

        private string paisField;

        public string Direccion
        {
            get
            {
                return this.direccionField;
            }
            set
            {
                this.direccionField = value;
            }
        }

        public string CodigoPostal
        {
            get
            {
                return this.codigoPostalField;
            }
            set
            {
                this.codigoPostalField = value;
            }
        }

        public string Municipio
        {
            get
            {
                return this.municipioField;
            }
            set
            {
                this.municipioField = value;
            }
        }

        public string Departamento
        {
            get
            {
                return this.departamentoField;
            }
            set
            {
                this.departamentoField = value;
            }
        }

        public string Pais
        {
            get
            {
                return this.paisField;
            }
            set
            {
                this.paisField = value;
            }
        }
    }

    /// <summary>
    /// One entry of the Frases list: two string attributes on a Frase element, both copied as
    /// given. A Frase object with both values null still writes an empty Frase element.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionFrase
    {

        private string tipoFraseField;

        private string codigoEscenarioField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TipoFrase
        {
            get
            {
                return this.tipoFraseField;
            }
            set
            {
                this.tipoFraseField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string CodigoEscenario
        {
            get
            {
                return this.codigoEscenarioField;
            }
            set
            {
                this.codigoEscenarioField = value;
            }
        }
    }
}
