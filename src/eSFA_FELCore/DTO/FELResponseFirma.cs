namespace Cytenor.Movil.Esfa.Modelo.Gardevo.DTO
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
