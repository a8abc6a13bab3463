// Stand-in for Entity Framework 6 (see DbContext.cs): change tracking and validation errors.
using System.Collections.Generic;
using System.Linq;

namespace System.Data.Entity.Infrastructure
{
    public class DbChangeTracker
    {
        private readonly DbContext _contexto;

        internal DbChangeTracker(DbContext contexto)
        {
            _contexto = contexto;
        }

        /// <summary>
        /// Unlike Entity Framework 6, where Entries() first runs change detection, this stub only
        /// copies the tracked list; modifications are worked out later in the State getter.
        /// </summary>
        public IEnumerable<DbEntityEntry> Entries()
        {
            return _contexto.Entradas.ToList();
        }
    }

    public class DbEntityEntry
    {
        private readonly DbContext _contexto;
        private EntityState _estado;
        internal Dictionary<string, object> Originales;

        internal DbEntityEntry(DbContext contexto, object entidad, EntityState estado)
        {
            _contexto = contexto;
            Entity = entidad;
            _estado = estado;
            Originales = DbContext.Valores(entidad);
        }

        public object Entity { get; }

        /// <summary>
        /// Una fila sin cambiar cuyos valores difieren de los leídos está modificada.
        /// </summary>
        public EntityState State
        {
            get
            {
                if (_estado == EntityState.Unchanged && DbContext.Valores(Entity).Any(v => !Equals(v.Value, Originales[v.Key])))
                    return EntityState.Modified;
                return _estado;
            }
            set
            {
                _estado = value;
                if (value == EntityState.Detached)
                    _contexto.Entradas.Remove(this);
            }
        }

        public DbPropertyValues CurrentValues => new DbPropertyValues(Entity, DbContext.Valores(Entity));

        public DbPropertyValues OriginalValues => new DbPropertyValues(null, Originales);
    }

    public class DbPropertyValues
    {
        private readonly object _entidad;
        private readonly Dictionary<string, object> _valores;

        internal DbPropertyValues(object entidad, Dictionary<string, object> valores)
        {
            _entidad = entidad;
            _valores = valores;
        }

        /// <summary>
        /// This only works on CurrentValues. OriginalValues carries a null entity, so calling it
        /// there fails, whereas Entity Framework 6 overwrites the stored original values.
        /// </summary>
        public void SetValues(DbPropertyValues values)
        {
            foreach (var c in DbContext.Columnas(_entidad.GetType()))
                c.SetValue(_entidad, values._valores[c.Name]);
        }
    }
}

namespace System.Data.Entity.Validation
{
    using System.Data.Entity.Infrastructure;

    public class DbEntityValidationException : DataException
    {
        public DbEntityValidationException(string message, IEnumerable<DbEntityValidationResult> entityValidationResults) : base(message)
        {
            EntityValidationErrors = entityValidationResults.ToList();
        }

        public IEnumerable<DbEntityValidationResult> EntityValidationErrors { get; }
    }

    public class DbEntityValidationResult
    {
        public DbEntityValidationResult(DbEntityEntry entry, IEnumerable<DbValidationError> validationErrors)
        {
            Entry = entry;
            ValidationErrors = validationErrors.ToList();
        }

        public DbEntityEntry Entry { get; }

        public ICollection<DbValidationError> ValidationErrors { get; }

        public bool IsValid => ValidationErrors.Count == 0;
    }

    public class DbValidationError
    {
        public DbValidationError(string propertyName, string errorMessage)
        {
            PropertyName = propertyName;
            ErrorMessage = errorMessage;
        }

        public string PropertyName { get; }

        public string ErrorMessage { get; }
    }
}
