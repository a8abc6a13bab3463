namespace eSFA_FELCore.Tipos
{
    /// <summary>
    /// Mensaje que el servicio publica en los eventos ReportarItem y WriteLog.
    /// </summary>
    public class EventParameters
    {
        public EventParameters(string mensaje, bool publicarEnLog = true)
        {
            Mensaje = mensaje;
            PublicarEnLog = publicarEnLog;
        }

        public string Mensaje { get; }

        public bool PublicarEnLog { get; }
    }
}
