/*
 * Defines the header section of an XML document for XmlSerializer: a holder with four single child
 * sections for recipient, document information, totals and additional data. Every type is a plain
 * get/set container with no validation or computed values. Any consistency between these values
 * and other data is up to the code that fills them. Null child sections and null strings are left
 * out when written. Decimal and byte members are always written, as 0 when unassigned. Element
 * names come straight from the property names.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace eSFA_FELCore.Jaltatia.DTO
{
    /// <summary>
    /// Has no named schema type because of AnonymousType. Each of its four properties maps to one
    /// child element, and any section left null is dropped from the output.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoEncabezado
    {

        private DocElectronicoEncabezadoReceptor receptorField;

        private DocElectronicoEncabezadoInfoDoc infoDocField;

        private DocElectronicoEncabezadoTotales totalesField;

        private DocElectronicoEncabezadoDatosAdicionales datosAdicionalesField;

        public DocElectronicoEncabezadoReceptor Receptor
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

        public DocElectronicoEncabezadoInfoDoc InfoDoc
        {
            get
            {
                return this.infoDocField;
            }
            set
            {
                this.infoDocField = value;
            }
        }

        public DocElectronicoEncabezadoTotales Totales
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

        public DocElectronicoEncabezadoDatosAdicionales DatosAdicionales
        {
            get
            {
                return this.datosAdicionalesField;
            }
            set
            {
                this.datosAdicionalesField = value;
            }
        }
    }

    /// <summary>
    /// Three free-text recipient values held as strings with no format check. NITReceptor is
    /// therefore written exactly as assigned, including leading zeros or hyphens.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoEncabezadoReceptor
    {

        private string nITReceptorField;

        private string nombreField;

        private string direccionField;

        public string NITReceptor
        {
            get
            {
                return this.nITReceptorField;
            }
            set
            {
                this.nITReceptorField = value;
            }
        }

        public string Nombre
        {
            get
            {
                return this.nombreField;
            }
            set
            {
                this.nombreField = value;
            }
        }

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
    }

    /// <summary>
    /// Mixes string, byte and decimal members. Each member's type decides both what XML text is
    /// accepted on read and how the value is written.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoEncabezadoInfoDoc
    {

        private string tipoVentaField;

        /// <summary>
        /// Held as a byte, so only 0 to 255 can be stored. Reading an element whose text is out of
        /// that range or not a number makes deserialization fail. An unset value is written as 0.
        /// </summary>
        private byte destinoVentaField;

        /// <summary>
        /// Kept as a string, not a DateTime, so no date parsing or formatting happens here. The
        /// text is written exactly as assigned, and its format is set by whoever fills it.
        /// </summary>
        private string fechaField;

        /// <summary>
        /// Same 0 to 255 range and always-written behaviour as DestinoVenta.
        /// </summary>
        private byte monedaField;

        /// <summary>
        /// Decimal keeps the assigned scale, so 7.80 is written as 7.80 rather than 7.8.
        /// </summary>
        private decimal tasaField;

        private string referenciaField;

        /// <summary>
        /// NumeroAcceso, SerieAdmin and NumeroAdmin are plain strings with no format check, omitted
        /// when null.
        /// </summary>
        private string numeroAccesoField;

        private string serieAdminField;

        private string numeroAdminField;

        public string TipoVenta
        {
            get
            {
                return this.tipoVentaField;
            }
            set
            {
                this.tipoVentaField = value;
            }
        }

        public byte DestinoVenta
        {
            get
            {
                return this.destinoVentaField;
            }
            set
            {
                this.destinoVentaField = value;
            }
        }

        public string Fecha
        {
            get
            {
                return this.fechaField;
            }
            set
            {
                this.fechaField = value;
            }
        }

        public byte Moneda
        {
            get
            {
                return this.monedaField;
            }
            set
            {
                this.monedaField = value;
            }
        }

        public decimal Tasa
        {
            get
            {
                return this.tasaField;
            }
            set
            {
                this.tasaField = value;
            }
        }

        /// <summary>
        /// DataType = "integer" declares the element as xs:integer in a generated schema while the
        /// value stays a string. It is therefore not bounded by the range of int or long. This
        /// class does no numeric conversion, so the assigned text itself must hold the digits.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "integer")]
        public string Referencia
        {
            get
            {
                return this.referenciaField;
            }
            set
            {
                this.referenciaField = value;
            }
        }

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

        public string SerieAdmin
        {
            get
            {
                return this.serieAdminField;
            }
            set
            {
                this.serieAdminField = value;
            }
        }

        public string NumeroAdmin
        {
            get
            {
                return this.numeroAdminField;
            }
            set
            {
                this.numeroAdminField = value;
            }
        }
    }

    /// <summary>
    /// Holds eight document-level decimal amounts, each set independently. Nothing here sums
    /// product lines or checks that Total relates to Neto, Isr or Iva, so any such relation must
    /// come from the code that assigns them.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoEncabezadoTotales
    {

        /// <summary>
        /// Each amount starts at 0 and is written even when never assigned. A skipped assignment
        /// therefore shows up as 0 in the output, not as a missing element.
        /// </summary>
        private decimal brutoField;

        private decimal descuentoField;

        private decimal exentoField;

        private decimal otrosField;

        private decimal netoField;

        private decimal isrField;

        private decimal ivaField;

        private decimal totalField;

        public decimal Bruto
        {
            get
            {
                return this.brutoField;
            }
            set
            {
                this.brutoField = value;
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

        public decimal Exento
        {
            get
            {
                return this.exentoField;
            }
            set
            {
                this.exentoField = value;
            }
        }

        public decimal Otros
        {
            get
            {
                return this.otrosField;
            }
            set
            {
                this.otrosField = value;
            }
        }

        public decimal Neto
        {
            get
            {
                return this.netoField;
            }
            set
            {
                this.netoField = value;
            }
        }

        public decimal Isr
        {
            get
            {
                return this.isrField;
            }
            set
            {
                this.isrField = value;
            }
        }

        public decimal Iva
        {
            get
            {
                return this.ivaField;
            }
            set
            {
                this.ivaField = value;
            }
        }

        public decimal Total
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
    }

    /// <summary>
    /// Contains only strings, each omitted when null. Enviar is text rather than a bool, so
    /// whatever the caller assigns is written verbatim, and no true/false conversion applies on
    /// read.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class DocElectronicoEncabezadoDatosAdicionales
    {

        private string codigoClienteField;

        private string enviarField;

        private string emailField;

        /// <summary>
        /// Each Adicional member maps one-to-one to an element with the same name. Adding or
        /// renaming one changes which elements are written and which are recognised on read.
        /// </summary>
        private string adicional01Field;

        private string adicional02Field;

        private string adicional03Field;

        private string adicional04Field;

        private string adicional06Field;

        public string CodigoCliente
        {
            get
            {
                return this.codigoClienteField;
            }
            set
            {
                this.codigoClienteField = value;
            }
        }

        public string Enviar
        {
            get
            {
                return this.enviarField;
            }
            set
            {
                this.enviarField = value;
            }
        }

        public string Email
        {
            get
            {
                return this.emailField;
            }
            set
            {
                this.emailField = value;
            }
        }

        public string Adicional01
        {
            get
            {
                return this.adicional01Field;
            }
            set
            {
                this.adicional01Field = value;
            }
        }

        public string Adicional02
        {
            get
            {
                return this.adicional02Field;
            }
            set
            {
                this.adicional02Field = value;
            }
        }

        public string Adicional03
        {
            get
            {
                return this.adicional03Field;
            }
            set
            {
                this.adicional03Field = value;
            }
        }

        public string Adicional04
        {
            get
            {
                return this.adicional04Field;
            }
            set
            {
                this.adicional04Field = value;
            }
        }

        public string Adicional06
        {
            get
            {
                return this.adicional06Field;
            }
            set
            {
                this.adicional06Field = value;
            }
        }
    }
}
