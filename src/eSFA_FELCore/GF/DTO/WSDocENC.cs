#pragma warning disable 1591
using eSFA_FELCore.Jaltatia.DTO;

namespace eSFA_FELCore.GF.DTO
{
    /// <summary>
    /// Root of the header, which only groups the four sections as child elements. A section left
    /// null is not written to the XML at all, rather than being written as an empty element.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocElectronicoEncabezado {
        
        private DocElectronicoEncabezadoReceptor receptorField;
        
        private DocElectronicoEncabezadoInfoDoc infoDocField;
        
        private DocElectronicoEncabezadoTotales totalesField;
        
        private DocElectronicoEncabezadoDatosAdicionales datosAdicionalesField;
        
        public DocElectronicoEncabezadoReceptor Receptor {
            get {
                return this.receptorField;
            }
            set {
                this.receptorField = value;
            }
        }
        
        public DocElectronicoEncabezadoInfoDoc InfoDoc {
            get {
                return this.infoDocField;
            }
            set {
                this.infoDocField = value;
            }
        }
        
        public DocElectronicoEncabezadoTotales Totales {
            get {
                return this.totalesField;
            }
            set {
                this.totalesField = value;
            }
        }
        
        public DocElectronicoEncabezadoDatosAdicionales DatosAdicionales {
            get {
                return this.datosAdicionalesField;
            }
            set {
                this.datosAdicionalesField = value;
            }
        }
    }
    
    /// <summary>
    /// Buyer identification. All three members are strings, so any NIT or address text is carried
    /// unchanged, and a member left null drops its element from the output.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocElectronicoEncabezadoReceptor {
        
        private string nITReceptorField;
        
        private string nombreField;
        
        private string direccionField;
        
        public string NITReceptor {
            get {
                return this.nITReceptorField;
            }
            set {
                this.nITReceptorField = value;
            }
        }
        
        public string Nombre {
            get {
                return this.nombreField;
            }
            set {
                this.nombreField = value;
            }
        }
        
        public string Direccion {
            get {
                return this.direccionField;
            }
            set {
                this.direccionField = value;
            }
        }
    }
    
    /// <summary>
    /// Document-level data. String members that are null are left out of the XML. The byte and
    /// decimal members are value types, so they are still written when never set, with the value 0.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocElectronicoEncabezadoInfoDoc {
        
        private string tipoVentaField;
        
        /// <summary>
        /// Being a byte, only 0 to 255 fit here, and a larger integer can only be assigned through
        /// an explicit cast.
        /// </summary>
        private byte destinoVentaField;
        
        /// <summary>
        /// Fecha is plain text: no date parsing or format check happens in this class, so the
        /// string is serialized exactly as it was assigned.
        /// </summary>
        private string fechaField;
        
        /// <summary>
        /// Also a byte, so it has the same 0 to 255 range as DestinoVenta, and it is written as 0
        /// when unset.
        /// </summary>
        private byte monedaField;
        
        /// <summary>
        /// A decimal keeps exact decimal digits, so 7.8 stays 7.8 rather than becoming a binary
        /// approximation. XmlSerializer writes it with the invariant culture, using a dot
        /// separator.
        /// </summary>
        private decimal tasaField;
        
        private string referenciaField;
        
        private string numeroAccesoField;
        
        private string serieAdminField;
        
        private string numeroAdminField;
        
        public string TipoVenta {
            get {
                return this.tipoVentaField;
            }
            set {
                this.tipoVentaField = value;
            }
        }
        
        public byte DestinoVenta {
            get {
                return this.destinoVentaField;
            }
            set {
                this.destinoVentaField = value;
            }
        }
        
        public string Fecha {
            get {
                return this.fechaField;
            }
            set {
                this.fechaField = value;
            }
        }
        
        public byte Moneda {
            get {
                return this.monedaField;
            }
            set {
                this.monedaField = value;
            }
        }
        
        public decimal Tasa {
            get {
                return this.tasaField;
            }
            set {
                this.tasaField = value;
            }
        }
        
        /// <summary>
        /// XmlSerializer accepts the schema integer type only on a string member. The value
        /// therefore stays as text, and leading zeros or long digit runs survive without any
        /// numeric conversion.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string Referencia {
            get {
                return this.referenciaField;
            }
            set {
                this.referenciaField = value;
            }
        }
        
        public string NumeroAcceso {
            get {
                return this.numeroAccesoField;
            }
            set {
                this.numeroAccesoField = value;
            }
        }
        
        public string SerieAdmin {
            get {
                return this.serieAdminField;
            }
            set {
                this.serieAdminField = value;
            }
        }
        
        public string NumeroAdmin {
            get {
                return this.numeroAdminField;
            }
            set {
                this.numeroAdminField = value;
            }
        }
    }
    
    /// <summary>
    /// Document totals. Each amount is set on its own: nothing here derives Neto or Total from
    /// Bruto, Descuento or the tax amounts, and nothing sums the product lines. The caller must
    /// keep them consistent, and any amount left unset is written as 0.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocElectronicoEncabezadoTotales {
        
        private decimal brutoField;
        
        private decimal descuentoField;
        
        private decimal exentoField;
        
        private decimal otrosField;
        
        private decimal netoField;
        
        private decimal isrField;
        
        private decimal ivaField;
        
        private decimal totalField;
        
        public decimal Bruto {
            get {
                return this.brutoField;
            }
            set {
                this.brutoField = value;
            }
        }
        
        public decimal Descuento {
            get {
                return this.descuentoField;
            }
            set {
                this.descuentoField = value;
            }
        }
        
        public decimal Exento {
            get {
                return this.exentoField;
            }
            set {
                this.exentoField = value;
            }
        }
        
        public decimal Otros {
            get {
                return this.otrosField;
            }
            set {
                this.otrosField = value;
            }
        }
        
        public decimal Neto {
            get {
                return this.netoField;
            }
            set {
                this.netoField = value;
            }
        }
        
        public decimal Isr {
            get {
                return this.isrField;
            }
            set {
                this.isrField = value;
            }
        }
        
        public decimal Iva {
            get {
                return this.ivaField;
            }
            set {
                this.ivaField = value;
            }
        }
        
        public decimal Total {
            get {
                return this.totalField;
            }
            set {
                this.totalField = value;
            }
        }
    }
    
    /// <summary>
    /// Detail block holding product lines and associated documents. It holds no reference to the
    /// header class, nor the header to it, so the caller must build and pair the two.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocElectronicoDetalles {
        
        private DocElectronicoDetallesProductos[] productosField;
        
        private DocElectronicoDetallesDocAsociados docAsociadosField;
        
        /// <summary>
        /// With XmlElement on an array and no wrapper, each item is written as its own Productos
        /// element directly under the detail block. For example, three lines produce three sibling
        /// Productos elements, and a null array writes none.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Productos")]
        public DocElectronicoDetallesProductos[] Productos {
            get {
                return this.productosField;
            }
            set {
                this.productosField = value;
            }
        }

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
    /// One product line. Cantidad, Precio and PorcDesc are stored next to the Imp amounts with no
    /// arithmetic between them. For example, Cantidad 2 and Precio 10 do not fill ImpBruto with 20,
    /// so the caller must set every amount, and any amount left unset is written as 0.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DocElectronicoDetallesProductos {
        
        private string productoField;
        
        private string descripcionField;
        
        private string medidaField;
        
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
        
        /// <summary>
        /// Independent of InfoDoc.TipoVenta: no code here copies the header value down to the line
        /// or compares the two.
        /// </summary>
        private string tipoVentaDetField;
        
        public string Producto {
            get {
                return this.productoField;
            }
            set {
                this.productoField = value;
            }
        }
        
        public string Descripcion {
            get {
                return this.descripcionField;
            }
            set {
                this.descripcionField = value;
            }
        }
        
        public string Medida {
            get {
                return this.medidaField;
            }
            set {
                this.medidaField = value;
            }
        }
        
        public decimal Cantidad {
            get {
                return this.cantidadField;
            }
            set {
                this.cantidadField = value;
            }
        }
        
        public decimal Precio {
            get {
                return this.precioField;
            }
            set {
                this.precioField = value;
            }
        }
        
        public decimal PorcDesc {
            get {
                return this.porcDescField;
            }
            set {
                this.porcDescField = value;
            }
        }
        
        public decimal ImpBruto {
            get {
                return this.impBrutoField;
            }
            set {
                this.impBrutoField = value;
            }
        }
        
        public decimal ImpDescuento {
            get {
                return this.impDescuentoField;
            }
            set {
                this.impDescuentoField = value;
            }
        }
        
        public decimal ImpExento {
            get {
                return this.impExentoField;
            }
            set {
                this.impExentoField = value;
            }
        }
        
        public decimal ImpOtros {
            get {
                return this.impOtrosField;
            }
            set {
                this.impOtrosField = value;
            }
        }
        
        public decimal ImpNeto {
            get {
                return this.impNetoField;
            }
            set {
                this.impNetoField = value;
            }
        }
        
        public decimal ImpIsr {
            get {
                return this.impIsrField;
            }
            set {
                this.impIsrField = value;
            }
        }
        
        public decimal ImpIva {
            get {
                return this.impIvaField;
            }
            set {
                this.impIvaField = value;
            }
        }
        
        public decimal ImpTotal {
            get {
                return this.impTotalField;
            }
            set {
                this.impTotalField = value;
            }
        }
        
        public string TipoVentaDet {
            get {
                return this.tipoVentaDetField;
            }
            set {
                this.tipoVentaDetField = value;
            }
        }
    }
}
#pragma warning restore 1591
