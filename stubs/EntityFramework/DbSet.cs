// Stand-in for Entity Framework 6 (see DbContext.cs): DbSet, Database and the AddOrUpdate migration extension.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace System.Data.Entity
{
    /// <summary>
    /// Las filas de la tabla con el nombre de T; LINQ se resuelve en memoria sobre las filas rastreadas.
    /// </summary>
    public class DbSet<TEntity> : IQueryable<TEntity> where TEntity : class
    {
        internal readonly DbContext Contexto;

        private readonly IQueryable<TEntity> _consulta;

        internal DbSet(DbContext contexto)
        {
            Contexto = contexto;
            _consulta = Filas().AsQueryable();
        }

        public IEnumerable<TEntity> SqlQuery(string sql, params object[] parameters)
        {
            foreach (var fila in Contexto.Leer<TEntity>(sql, parameters, true))
                yield return fila;
        }

        private IEnumerable<TEntity> Filas()
        {
            foreach (var fila in Contexto.Leer<TEntity>($"SELECT * FROM `{typeof(TEntity).Name}`", new object[0], true))
                yield return fila;
        }

        public IEnumerator<TEntity> GetEnumerator() => Filas().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Type ElementType => typeof(TEntity);

        public Expression Expression => _consulta.Expression;

        public IQueryProvider Provider => _consulta.Provider;
    }

    public class Database
    {
        private readonly DbContext _contexto;

        internal Database(DbContext contexto)
        {
            _contexto = contexto;
        }

        /// <summary>
        /// Filas nunca rastreadas, leídas de nuevo en cada enumeración.
        /// </summary>
        public IEnumerable<TElement> SqlQuery<TElement>(string sql, params object[] parameters)
        {
            foreach (var fila in _contexto.Leer<TElement>(sql, parameters, false))
                yield return fila;
        }

        public int ExecuteSqlCommand(string sql, params object[] parameters)
        {
            return _contexto.Ejecutar(sql, parameters);
        }
    }
}

namespace System.Data.Entity.Migrations
{
    using System.Data.Entity.Infrastructure;

    public static class DbSetMigrationsExtensions
    {
        /// <summary>
        /// Copia los valores sobre la fila con la misma llave; si no existe, la agrega.
        /// </summary>
        public static void AddOrUpdate<TEntity>(this DbSet<TEntity> set, params TEntity[] entities) where TEntity : class
        {
            var llaves = DbContext.Llaves(typeof(TEntity));
            foreach (var entidad in entities)
            {
                var existente = set.AsEnumerable().FirstOrDefault(e => llaves.All(k => Equals(k.GetValue(e), k.GetValue(entidad))));
                if (existente == null)
                    set.Contexto.Entradas.Add(new DbEntityEntry(set.Contexto, entidad, EntityState.Added));
                else if (!ReferenceEquals(existente, entidad))
                    foreach (var c in DbContext.Columnas(typeof(TEntity)))
                        c.SetValue(existente, c.GetValue(entidad));
            }
        }
    }
}
