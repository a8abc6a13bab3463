// Stand-in for Entity Framework 6 (System.Data.Entity), holding only the members eSFA FEL calls.
// EntityFramework 6.4.4 is served, but no EF6 provider for MariaDB or PostgreSQL is, and SQL Server
// does not run here: this assembly does the same work over MySqlConnector against MariaDB.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.Entity
{
    public enum EntityState { Detached = 1, Unchanged = 2, Added = 4, Deleted = 8, Modified = 16 }

    /// <summary>
    /// Contexto sobre MariaDB: llena los DbSet de la clase derivada, rastrea una instancia por llave y guarda los cambios.
    /// </summary>
    public class DbContext : IDisposable
    {
        private readonly MySqlConnection _conexion;
        private readonly Type[] _tablas;
        internal readonly List<DbEntityEntry> Entradas = new List<DbEntityEntry>();

        protected DbContext(string nameOrConnectionString)
        {
            var nombre = nameOrConnectionString.StartsWith("name=") ? nameOrConnectionString.Substring(5) : nameOrConnectionString;
            var cadena = ConfigurationManager.ConnectionStrings[nombre]?.ConnectionString ?? nameOrConnectionString;
            _conexion = new MySqlConnection(cadena);
            Database = new Database(this);
            ChangeTracker = new DbChangeTracker(this);

            var conjuntos = GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).ToList();
            _tablas = conjuntos.Select(p => p.PropertyType.GetGenericArguments()[0]).ToArray();
            foreach (var p in conjuntos)
                p.SetValue(this, Activator.CreateInstance(p.PropertyType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null));
        }

        public Database Database { get; }

        public DbChangeTracker ChangeTracker { get; }

        public int SaveChanges()
        {
            // Entries in the Deleted state are never written here, whereas EF6 SaveChanges deletes
            // their rows; the statements also run one by one on the open connection with no
            // transaction, unlike EF6, which wraps a save in one.
            var pendientes = Entradas.Where(e => e.State == EntityState.Modified || e.State == EntityState.Added).ToList();
            var errores = pendientes.Select(Validar).Where(r => !r.IsValid).ToList();
            if (errores.Any())
                throw new DbEntityValidationException("Validation failed for one or more entities. See 'EntityValidationErrors' property for more details.", errores);

            foreach (var entrada in pendientes)
            {
                // The table name is the entity's class name as is; a [Table] attribute, which EF6
                // honours, is not read.
                var tabla = entrada.Entity.GetType().Name;
                if (entrada.State == EntityState.Added)
                {
                    var columnas = Columnas(entrada.Entity.GetType());
                    Ejecutar($"INSERT INTO `{tabla}` ({string.Join(", ", columnas.Select(c => "`" + c.Name + "`"))}) VALUES ({string.Join(", ", columnas.Select((c, i) => "@p" + i))})",
                        columnas.Select(c => c.GetValue(entrada.Entity)).ToArray());
                }
                else
                {
                    var cambios = Columnas(entrada.Entity.GetType()).Where(c => !Equals(c.GetValue(entrada.Entity), entrada.Originales[c.Name])).ToList();
                    var llaves = Llaves(entrada.Entity.GetType());
                    Ejecutar($"UPDATE `{tabla}` SET {string.Join(", ", cambios.Select((c, i) => $"`{c.Name}` = @p{i}"))} WHERE {string.Join(" AND ", llaves.Select((c, i) => $"`{c.Name}` = @p{cambios.Count + i}"))}",
                        cambios.Concat(llaves).Select(c => c.GetValue(entrada.Entity)).ToArray());
                }
                entrada.Originales = Valores(entrada.Entity);
                entrada.State = EntityState.Unchanged;
            }
            return pendientes.Count;
        }

        public void Dispose()
        {
            _conexion.Dispose();
        }

        private static DbEntityValidationResult Validar(DbEntityEntry entrada)
        {
            var resultados = new List<ValidationResult>();
            Validator.TryValidateObject(entrada.Entity, new ValidationContext(entrada.Entity), resultados, true);
            return new DbEntityValidationResult(entrada, resultados.Select(r => new DbValidationError(r.MemberNames.FirstOrDefault(), r.ErrorMessage)).ToList());
        }

        internal static List<PropertyInfo> Columnas(Type tipo)
        {
            // Every writable value-type or string property counts as a column, including any
            // marked [NotMapped], which EF6 leaves out.
            return tipo.GetProperties().Where(p => p.CanWrite && (p.PropertyType.IsValueType || p.PropertyType == typeof(string))).ToList();
        }

        internal static List<PropertyInfo> Llaves(Type tipo)
        {
            return tipo.GetProperties().Where(p => p.IsDefined(typeof(KeyAttribute))).ToList();
        }

        internal static Dictionary<string, object> Valores(object entidad)
        {
            return Columnas(entidad.GetType()).ToDictionary(c => c.Name, c => c.GetValue(entidad));
        }

        internal int Ejecutar(string sql, object[] parametros)
        {
            using (var comando = Comando(sql, parametros))
                return comando.ExecuteNonQuery();
        }

        /// <summary>
        /// Lee todas las filas de la consulta antes de entregarlas: MariaDB admite un solo lector abierto por conexión.
        /// </summary>
        internal List<T> Leer<T>(string sql, object[] parametros, bool rastrear)
        {
            var tipo = typeof(T);
            var simple = tipo.IsValueType || tipo == typeof(string);
            var llaves = Llaves(tipo);
            var filas = new List<T>();
            var nuevas = new List<object>();
            using (var comando = Comando(sql, parametros))
            using (var lector = comando.ExecuteReader())
            {
                var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = lector.FieldCount - 1; i >= 0; i--)
                    indices[lector.GetName(i)] = i;
                var columnas = simple ? null : Columnas(tipo).Where(c => indices.ContainsKey(c.Name)).ToList();
                while (lector.Read())
                {
                    if (simple)
                    {
                        filas.Add((T)Convertir(lector.GetValue(0), tipo));
                        continue;
                    }
                    var entidad = Activator.CreateInstance(tipo);
                    foreach (var c in columnas)
                        c.SetValue(entidad, Convertir(lector.GetValue(indices[c.Name]), c.PropertyType));
                    var rastreada = rastrear ? Entradas.FirstOrDefault(e => e.Entity.GetType() == tipo && llaves.All(k => Equals(k.GetValue(e.Entity), k.GetValue(entidad)))) : null;
                    if (rastreada != null)
                    {
                        filas.Add((T)rastreada.Entity);
                        continue;
                    }
                    if (rastrear)
                        Entradas.Add(new DbEntityEntry(this, entidad, EntityState.Unchanged));
                    filas.Add((T)entidad);
                    nuevas.Add(entidad);
                }
            }
            foreach (var entidad in nuevas)
                LlenarColecciones(entidad);
            return filas;
        }

        /// <summary>
        /// Una colección cuyo tipo tiene DbSet en el contexto recibe las filas de esa tabla con los mismos valores de llave.
        /// </summary>
        private void LlenarColecciones(object entidad)
        {
            // Collections are loaded at once here, with one query per property that matches the
            // parent's key property names in the child table; EF6 loads them only through Include,
            // lazy loading or explicit loading, following the configured foreign keys.
            var llaves = Llaves(entidad.GetType());
            foreach (var p in entidad.GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>)))
            {
                var elemento = p.PropertyType.GetGenericArguments()[0];
                if (!_tablas.Contains(elemento) || llaves.Count == 0)
                    continue;
                var sql = $"SELECT * FROM `{elemento.Name}` WHERE {string.Join(" AND ", llaves.Select((k, i) => $"`{k.Name}` = @p{i}"))}";
                var filas = (IEnumerable)GetType().GetMethod(nameof(Leer), BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(elemento)
                    .Invoke(this, new object[] { sql, llaves.Select(k => k.GetValue(entidad)).ToArray(), true });
                var lista = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemento));
                foreach (var fila in filas)
                    lista.Add(fila);
                p.SetValue(entidad, lista);
            }
        }

        private static object Convertir(object valor, Type tipo)
        {
            if (valor == null || valor is DBNull)
                return null;
            var destino = Nullable.GetUnderlyingType(tipo) ?? tipo;
            return destino.IsInstanceOfType(valor) ? valor : Convert.ChangeType(valor, destino, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Los marcadores {0} pasan a ser parámetros @p0, como en EF6; un @p0 escrito en el texto se usa tal cual.
        /// </summary>
        private MySqlCommand Comando(string sql, object[] parametros)
        {
            if (_conexion.State != ConnectionState.Open)
                _conexion.Open();
            var comando = new MySqlCommand(Regex.Replace(sql, @"\{(\d+)\}", "@p$1"), _conexion);
            for (var i = 0; i < parametros.Length; i++)
                comando.Parameters.AddWithValue("@p" + i, parametros[i] ?? DBNull.Value);
            return comando;
        }
    }
}
