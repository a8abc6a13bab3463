/*
 * Holds one configuration entry as three string properties: a company id, an item id and its
 * value.
 */
namespace eSFA_FELCore.Entidades
{
    public class ParametrosDeConfiguracion
    {
        public string SYSTEM_COMPANY_ID { get; set; }
        public string ITEM_ID { get; set; }
        public string VALUE { get; set; }

    }
}
