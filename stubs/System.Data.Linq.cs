// Stand-in for the phone's local database (LINQ to SQL, System.Data.Linq): a data context whose tables are kept in
// memory and saved as JSON to the file that the connection string names ("isostore:/X.sdf" is X.sdf in the local
// folder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Data.Linq.Mapping;

namespace System.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        /// <summary>
        /// This stub ignores Name, and each table is stored under the name of its DataContext
        /// field, whereas LINQ to SQL uses Name as the database table name.
        /// </summary>
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public bool IsPrimaryKey { get; set; }

        public bool CanBeNull { get; set; }
    }
}

namespace System.Data.Linq
{
    internal interface ITable
    {
        void Clear();

        void Submit();

        JsonArray Save();

        void Load(JsonArray rows);
    }

    /// <summary>A table: its stored rows and the rows waiting for SubmitChanges.</summary>
    public sealed class Table<TEntity> : IQueryable<TEntity>, ITable where TEntity : class
    {
        /// <summary>
        /// Only properties with a Column attribute are mapped here, although LINQ to SQL also maps
        /// fields that carry the attribute.
        /// </summary>
        private static readonly PropertyInfo[] Columns = typeof(TEntity).GetProperties()
            .Where(p => p.GetCustomAttribute<ColumnAttribute>() != null).ToArray();

        private readonly List<TEntity> rows = new List<TEntity>();
        private readonly List<TEntity> pending = new List<TEntity>();

        public void InsertOnSubmit(TEntity entity)
        {
            pending.Add(entity);
        }

        public Type ElementType
        {
            get { return typeof(TEntity); }
        }

        public Expression Expression
        {
            get { return rows.AsQueryable().Expression; }
        }

        public IQueryProvider Provider
        {
            get { return rows.AsQueryable().Provider; }
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void ITable.Clear()
        {
            rows.Clear();
            pending.Clear();
        }

        /// <summary>Adds the pending rows; a primary key that is stored already fails the submit.</summary>
        void ITable.Submit()
        {
            PropertyInfo key = Columns.FirstOrDefault(c => c.GetCustomAttribute<ColumnAttribute>().IsPrimaryKey);
            foreach (TEntity entity in pending)
            {
                if (key != null && rows.Any(r => Equals(key.GetValue(r), key.GetValue(entity))))
                {
                    // When a duplicate is found, the entities added before it stay in the stored
                    // rows and the rest are dropped, whereas LINQ to SQL rolls back a failed
                    // submit.
                    pending.Clear();
                    throw new InvalidOperationException("Duplicate key " + key.GetValue(entity));
                }
                rows.Add(entity);
            }
            pending.Clear();
        }

        JsonArray ITable.Save()
        {
            var array = new JsonArray();
            foreach (TEntity row in rows)
            {
                var node = new JsonObject();
                foreach (PropertyInfo column in Columns)
                {
                    node[column.Name] = JsonSerializer.SerializeToNode(column.GetValue(row), column.PropertyType);
                }
                array.Add(node);
            }
            return array;
        }

        void ITable.Load(JsonArray array)
        {
            rows.Clear();
            foreach (JsonObject node in array)
            {
                TEntity row = Activator.CreateInstance<TEntity>();
                foreach (PropertyInfo column in Columns)
                {
                    JsonNode value = node[column.Name];
                    column.SetValue(row, value == null ? null : value.Deserialize(column.PropertyType));
                }
                rows.Add(row);
            }
        }
    }

    /// <summary>A database of the public Table fields of the derived class.</summary>
    public class DataContext : IDisposable
    {
        private readonly string path;
        private readonly Dictionary<string, ITable> tables = new Dictionary<string, ITable>();

        public DataContext(string fileOrConnection)
        {
            string source = fileOrConnection;
            int index = source.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                source = source.Substring(index + "Data Source=".Length).Split(';')[0];
            }
            if (source.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase))
            {
                source = Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, source.Substring("isostore:".Length).TrimStart('/'));
            }
            path = source;

            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Table<>)))
            {
                var table = (ITable)Activator.CreateInstance(field.FieldType);
                field.SetValue(this, table);
                tables.Add(field.Name, table);
            }

            if (DatabaseExists())
            {
                JsonObject stored = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                foreach (KeyValuePair<string, ITable> table in tables)
                {
                    if (stored != null && stored[table.Key] is JsonArray)
                    {
                        table.Value.Load((JsonArray)stored[table.Key]);
                    }
                }
            }
        }

        public bool DatabaseExists()
        {
            return File.Exists(path);
        }

        /// <summary>
        /// This stub overwrites any existing file with the current tables, whereas LINQ to SQL's
        /// CreateDatabase fails when the database already exists.
        /// </summary>
        public void CreateDatabase()
        {
            Save();
        }

        public void DeleteDatabase()
        {
            foreach (ITable table in tables.Values)
            {
                table.Clear();
            }
            File.Delete(path);
        }

        public void SubmitChanges()
        {
            foreach (ITable table in tables.Values)
            {
                table.Submit();
            }
            Save();
        }

        /// <summary>
        /// This stub has nothing to release, whereas the real DataContext disposes its connection
        /// here.
        /// </summary>
        public void Dispose()
        {
        }

        private void Save()
        {
            var stored = new JsonObject();
            foreach (KeyValuePair<string, ITable> table in tables)
            {
                stored[table.Key] = table.Value.Save();
            }
            File.WriteAllText(path, stored.ToJsonString());
        }
    }
}
