/*
 * Carries an operation result (outcome, message, code) plus a write-only payload that
 * ObtenerDato<T> casts back, throwing when the requested type does not match.
 */
using eSFA_FELCore.Tipos;
namespace eSFA_FELCore.Entidades
{
    public class Operacion
    {
        private object _dato;
        public Tipos.Tipos.ResultadoOperacionTipo Resultado { get; set; }
        public string Mensaje { get; set; }
        public object Dato { set { _dato = value; } }

        public T ObtenerDato<T>()
        {
            return (T)_dato;
        }

        public int Codigo { get; set; }

    }
}
