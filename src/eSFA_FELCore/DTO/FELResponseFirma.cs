/*
 * Plain result holder with a boolean outcome, descriptive text and a file string.
 */
namespace eSFA_FELCore.EvroTra.DTO
{
    public class FELResponseFirma
    {
        #region Atributos
        public bool resultado { get; set; }
        public string descripcion { get; set; }
        public string archivo { get; set; }
        #endregion
    }
}
