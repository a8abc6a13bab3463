using System;
using System.ComponentModel;
using System.Reflection;

namespace eSFA_FELCore.Tipos.Tipos
{
    /// <summary>
    /// Resultado de una operación con el certificador.
    /// </summary>
    public enum ResultadoOperacionTipo
    {
        Exito,
        Error,
        Parcial,
        YaExistente
    }

    /// <summary>
    /// Estados de un documento en T_FEL.FEL_ESTADO.
    /// </summary>
    public enum FelTipos
    {
        [Description("C")]
        Contingencia,
        [Description("S")]
        Enviado,
        [Description("E")]
        Error,
        [Description("A")]
        Anulado,
        [Description("I")]
        IntentoAnular
    }

    public static class Enums
    {
        /// <summary>
        /// Obtiene la letra con que se guarda el valor en la base de datos.
        /// </summary>
        public static string GetStringValue(Enum valor)
        {
            var atributo = valor.GetType().GetField(valor.ToString()).GetCustomAttribute<DescriptionAttribute>();
            return atributo?.Description;
        }
    }
}
