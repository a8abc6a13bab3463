/*
 * XmlSerializer mapping for a DTE document, from the GTDocumento root through the DTE and its
 * emission data down to line items, their tax entry and the document totals. Every type is
 * anonymous in one shared XML namespace, so elements take their property names and carry no
 * xsi:type. Plain decimal and int members are written even when zero, while nullable decimals are
 * written as elements with xsi:nil when null. Elements are written in property declaration order,
 * so reordering properties changes the output sequence.
 */
namespace eSFA_FELCore.EvroTra.DTO
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0", IsNullable = false)]
    public class GTDocumento
    {

        private GTDocumentoSAT sATField;

        private decimal versionField;

        /// <summary>
        /// The root's only element; a null SAT writes an empty GTDocumento with just its Version
        /// attribute.
        /// </summary>
        public GTDocumentoSAT SAT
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
        /// Same Version handling as the cancellation root: an invariant decimal, and 0 when the
        /// attribute is missing.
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

    /// <summary>
    /// A null ID leaves the attribute out, and a null DatosEmision is simply not written.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTE
    {

        private GTDocumentoSATDTEDatosEmision datosEmisionField;

        private string iDField;

        public GTDocumentoSATDTEDatosEmision DatosEmision
        {
            get
            {
                return this.datosEmisionField;
            }
            set
            {
                this.datosEmisionField = value;
            }
        }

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

    /// <summary>
    /// No members, so an Adenda element carries no data: when reading, its content is skipped as
    /// unknown nodes, and a non-null instance writes an empty element.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATAdenda
    {
    }

    /// <summary>
    /// One line of the document. Cantidad, PrecioUnitario and Total can be left null, but Precio
    /// and Descuento always serialize, so a line with no discount still writes a Descuento element
    /// with 0.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionItem
    {

        /// <summary>
        /// Null is written as an element with xsi:nil="true" rather than left out; reading that
        /// form, or a missing element, gives null.
        /// </summary>
        private System.Nullable<decimal> cantidadField;

        private string unidadMedidaField;

        private string descripcionField;

        private System.Nullable<decimal> precioUnitarioField;

        /// <summary>
        /// Precio is a plain decimal kept apart from PrecioUnitario; nothing here ties it to
        /// Cantidad times PrecioUnitario, so each has to be set.
        /// </summary>
        private decimal precioField;

        private decimal descuentoField;

        private GTDocumentoSATDTEDatosEmisionItemImpuestos impuestosField;

        private System.Nullable<decimal> totalField;

        private string bienOServicioField;

        private int numeroLineaField;

        public System.Nullable<decimal> Cantidad
        {
            get
            {
                return this.cantidadField;
            }
            set
            {
                this.cantidadField = value;
            }
        }

        /// <summary>
        /// UnidadMedida and Descripcion are free strings written as elements and left out when
        /// null.
        /// </summary>
        public string UnidadMedida
        {
            get
            {
                return this.unidadMedidaField;
            }
            set
            {
                this.unidadMedidaField = value;
            }
        }

        public string Descripcion
        {
            get
            {
                return this.descripcionField;
            }
            set
            {
                this.descripcionField = value;
            }
        }

        /// <summary>
        /// Nullable like Cantidad, with the same xsi:nil rule.
        /// </summary>
        public System.Nullable<decimal> PrecioUnitario
        {
            get
            {
                return this.precioUnitarioField;
            }
            set
            {
                this.precioUnitarioField = value;
            }
        }

        public decimal Precio
        {
            get
            {
                return this.precioField;
            }
            set
            {
                this.precioField = value;
            }
        }

        public decimal Descuento
        {
            get
            {
                return this.descuentoField;
            }
            set
            {
                this.descuentoField = value;
            }
        }

        /// <summary>
        /// Holds a single Impuesto, so each line can carry only one tax entry in this model.
        /// </summary>
        public GTDocumentoSATDTEDatosEmisionItemImpuestos Impuestos
        {
            get
            {
                return this.impuestosField;
            }
            set
            {
                this.impuestosField = value;
            }
        }

        /// <summary>
        /// Total is not derived from Precio and Descuento here; it holds whatever value is
        /// assigned.
        /// </summary>
        public System.Nullable<decimal> Total
        {
            get
            {
                return this.totalField;
            }
            set
            {
                this.totalField = value;
            }
        }

        /// <summary>
        /// A string attribute, left out when null; its values are not checked here.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string BienOServicio
        {
            get
            {
                return this.bienOServicioField;
            }
            set
            {
                this.bienOServicioField = value;
            }
        }

        /// <summary>
        /// An int attribute that is always written, so a line left unset gets NumeroLinea="0".
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int NumeroLinea
        {
            get
            {
                return this.numeroLineaField;
            }
            set
            {
                this.numeroLineaField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionItemImpuestos
    {

        private GTDocumentoSATDTEDatosEmisionItemImpuestosImpuesto impuestoField;

        public GTDocumentoSATDTEDatosEmisionItemImpuestosImpuesto Impuesto
        {
            get
            {
                return this.impuestoField;
            }
            set
            {
                this.impuestoField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionItemImpuestosImpuesto
    {

        private string nombreCortoField;

        private string codigoUnidadGravableField;

        private decimal montoGravableField;

        private System.Nullable<decimal> montoImpuestoField;

        public string NombreCorto
        {
            get
            {
                return this.nombreCortoField;
            }
            set
            {
                this.nombreCortoField = value;
            }
        }

        /// <summary>
        /// A string rather than a number, so the text is kept as is, leading zeros included,
        /// through a round trip.
        /// </summary>
        public string CodigoUnidadGravable
        {
            get
            {
                return this.codigoUnidadGravableField;
            }
            set
            {
                this.codigoUnidadGravableField = value;
            }
        }

        /// <summary>
        /// MontoGravable is a plain decimal and always written, while MontoImpuesto may be null and
        /// is then written with xsi:nil.
        /// </summary>
        public decimal MontoGravable
        {
            get
            {
                return this.montoGravableField;
            }
            set
            {
                this.montoGravableField = value;
            }
        }

        public System.Nullable<decimal> MontoImpuesto
        {
            get
            {
                return this.montoImpuestoField;
            }
            set
            {
                this.montoImpuestoField = value;
            }
        }
    }

    /// <summary>
    /// Totals for the whole document: one TotalImpuesto under TotalImpuestos, plus GranTotal.
    /// Nothing here sums the items, so whoever fills these values must keep them in step with the
    /// lines.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionTotales
    {

        private GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestos totalImpuestosField;

        private decimal granTotalField;

        public GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestos TotalImpuestos
        {
            get
            {
                return this.totalImpuestosField;
            }
            set
            {
                this.totalImpuestosField = value;
            }
        }

        /// <summary>
        /// Serialized with the scale the decimal holds: 12.5m writes "12.5" and 12.50m writes
        /// "12.50".
        /// </summary>
        public decimal GranTotal
        {
            get
            {
                return this.granTotalField;
            }
            set
            {
                this.granTotalField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestos
    {

        /// <summary>
        /// A single TotalImpuesto, so the totals can report only one tax name.
        /// </summary>
        private GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestosTotalImpuesto totalImpuestoField;

        public GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestosTotalImpuesto TotalImpuesto
        {
            get
            {
                return this.totalImpuestoField;
            }
            set
            {
                this.totalImpuestoField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.sat.gob.gt/dte/fel/0.2.0")]
    public class GTDocumentoSATDTEDatosEmisionTotalesTotalImpuestosTotalImpuesto
    {

        private string nombreCortoField;

        private decimal totalMontoImpuestoField;

        /// <summary>
        /// An attribute here, while the item's Impuesto writes its NombreCorto as a child element,
        /// so the two members with the same name serialize differently.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NombreCorto
        {
            get
            {
                return this.nombreCortoField;
            }
            set
            {
                this.nombreCortoField = value;
            }
        }

        /// <summary>
        /// Always written, as TotalMontoImpuesto="0" when unset, since this decimal attribute has
        /// no null form.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal TotalMontoImpuesto
        {
            get
            {
                return this.totalMontoImpuestoField;
            }
            set
            {
                this.totalMontoImpuestoField = value;
            }
        }
    }
}
