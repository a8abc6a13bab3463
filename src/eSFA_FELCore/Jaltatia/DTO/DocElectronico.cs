/*
 * Maps the DocElectronico root element for XmlSerializer: it has no namespace, an anonymous type
 * and two child elements, Encabezado and Detalles, each backed by a private field with a plain
 * getter and setter. The Servidor certifier reads Receptor and Totales from Encabezado and
 * Productos from Detalles.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace eSFA_FELCore.Jaltatia.DTO
{
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class DocElectronico
    {

        private DocElectronicoEncabezado encabezadoField;

        private DocElectronicoDetalles detallesField;

        public DocElectronicoEncabezado Encabezado
        {
            get
            {
                return this.encabezadoField;
            }
            set
            {
                this.encabezadoField = value;
            }
        }

        public DocElectronicoDetalles Detalles
        {
            get
            {
                return this.detallesField;
            }
            set
            {
                this.detallesField = value;
            }
        }
    }
}
