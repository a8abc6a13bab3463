using System;
using System.Data;

namespace eSFA_FELCore
{
    /// <summary>
    /// Interfaz que define los métodos y eventos que debe implementar el servicio de FEL para procesar documentos electrónicos.
    /// </summary>
    public interface IServicio
    {
        /// <summary>
        /// Envía documentos electrónicos al servicio de FEL.
        /// </summary>
        void EnviarDocumentos();

        /// <summary>
        /// Evento que se genera cuando un item es reportado durante el proceso.
        /// </summary>
        event EventHandler ReportarItem;

        /// <summary>
        /// Evento que se genera cuando se desea escribir un mensaje en el log.
        /// </summary>
        event EventHandler WriteLog;

        /// <summary>
        /// Evento que se genera para obtener documentos erróneos.
        /// </summary>
        event EventHandler GetDocumentosErroneos;

        /// <summary>
        /// Obtiene los documentos erróneos.
        /// </summary>
        void ObtenerDocumentosErroneos();

        /// <summary>
        /// Actualiza la información de los documentos procesados.
        /// </summary>
        /// <param name="data">La tabla de datos que contiene la información de los documentos a actualizar.</param>
        void ActualizarDocumentos(DataTable data);
    }
}
