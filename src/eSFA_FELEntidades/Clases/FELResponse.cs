namespace eSFA_FELEntidades.Clases
{
    /// <summary>
    /// Respuesta (JSON) del certificador a una anulación.
    /// </summary>
    public class FELResponse
    {
        #region Atributos
        public bool resultado { get; set; }
        public string descripcion { get; set; }
        public string uuid { get; set; }
        #endregion
    }
}
