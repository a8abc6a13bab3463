/*
 * Defines the line-item section of an XML document for XmlSerializer: a holder with a repeated
 * list of product lines and one associated-document reference. Each type is a plain set of backing
 * fields behind get/set properties, with no checks or computed values. Whatever a caller assigns
 * is written out unchanged, and reading XML fills the same fields. The holder owns a Productos
 * array and a DocAsociados object. Each product line carries text codes plus decimal quantities,
 * prices and amounts.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace eSFA_FELCore.Jaltatia.DTO
{
    /// <summary>
    /// AnonymousType = true keeps this type out of generated schemas as a named type, so it appears
    /// only as the inline content of the element that holds it. Element names come from the
    /// property names, so renaming a property changes the XML.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoDetalles
    {

        /// <summary>
        /// Null until assigned. A null or empty array produces no Productos elements on output.
        /// </summary>
        private DocElectronicoDetallesProductos[] productosField;

        private DocElectronicoDetallesDocAsociados docAsociadosField;

        /// <summary>
        /// XmlElement makes each array item its own sibling Productos element directly under this
        /// element, with no wrapping element. Without it, the items would be nested inside one
        /// Productos element, each named after the item type. For example, two lines give two
        /// consecutive Productos elements.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Productos")]
        public DocElectronicoDetallesProductos[] Productos
        {
            get
            {
                return this.productosField;
            }
            set
            {
                this.productosField = value;
            }
        }

        /// <summary>
        /// Written as a single DocAsociados element, which is left out when the property is null.
        /// </summary>
        public DocElectronicoDetallesDocAsociados DocAsociados
        {
            get
            {
                return this.docAsociadosField;
            }
            set
            {
                this.docAsociadosField = value;
            }
        }
    }

    /// <summary>
    /// Holds one product line. Producto, Descripcion, Medida and TipoVentaDet are strings passed
    /// through unchanged. The eleven amounts are decimal, so they keep exact base-10 values and
    /// their assigned scale; for example, 12.50 is written as 12.50.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoDetallesProductos
    {

        /// <summary>
        /// A string member left null is omitted from the output, while an empty string is written
        /// as an empty element.
        /// </summary>
        private string productoField;

        private string descripcionField;

        private string medidaField;

        /// <summary>
        /// This class declares no Specified or ShouldSerialize members, so this and every other
        /// decimal here is still written, as 0, when never assigned.
        /// </summary>
        private decimal cantidadField;

        private decimal precioField;

        private decimal porcDescField;

        private decimal impBrutoField;

        private decimal impDescuentoField;

        private decimal impExentoField;

        private decimal impOtrosField;

        private decimal impNetoField;

        private decimal impIsrField;

        private decimal impIvaField;

        private decimal impTotalField;

        private string tipoVentaDetField;

        public string Producto
        {
            get
            {
                return this.productoField;
            }
            set
            {
                this.productoField = value;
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

        public string Medida
        {
            get
            {
                return this.medidaField;
            }
            set
            {
                this.medidaField = value;
            }
        }

        public decimal Cantidad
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

        public decimal PorcDesc
        {
            get
            {
                return this.porcDescField;
            }
            set
            {
                this.porcDescField = value;
            }
        }

        public decimal ImpBruto
        {
            get
            {
                return this.impBrutoField;
            }
            set
            {
                this.impBrutoField = value;
            }
        }

        public decimal ImpDescuento
        {
            get
            {
                return this.impDescuentoField;
            }
            set
            {
                this.impDescuentoField = value;
            }
        }

        public decimal ImpExento
        {
            get
            {
                return this.impExentoField;
            }
            set
            {
                this.impExentoField = value;
            }
        }

        public decimal ImpOtros
        {
            get
            {
                return this.impOtrosField;
            }
            set
            {
                this.impOtrosField = value;
            }
        }

        public decimal ImpNeto
        {
            get
            {
                return this.impNetoField;
            }
            set
            {
                this.impNetoField = value;
            }
        }

        public decimal ImpIsr
        {
            get
            {
                return this.impIsrField;
            }
            set
            {
                this.impIsrField = value;
            }
        }

        public decimal ImpIva
        {
            get
            {
                return this.impIvaField;
            }
            set
            {
                this.impIvaField = value;
            }
        }

        public decimal ImpTotal
        {
            get
            {
                return this.impTotalField;
            }
            set
            {
                this.impTotalField = value;
            }
        }

        public string TipoVentaDet
        {
            get
            {
                return this.tipoVentaDetField;
            }
            set
            {
                this.tipoVentaDetField = value;
            }
        }
    }

    /// <summary>
    /// Holds the two text values of the associated-document reference. They are written as DASerie
    /// and DAPreimpreso elements, and either is omitted when null.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoDetallesDocAsociados
    {

        private string dASerieField;

        private string dAPreimpresoField;

        public string DASerie
        {
            get
            {
                return this.dASerieField;
            }
            set
            {
                this.dASerieField = value;
            }
        }

        public string DAPreimpreso
        {
            get
            {
                return this.dAPreimpresoField;
            }
            set
            {
                this.dAPreimpresoField = value;
            }
        }
    }
}
