// Stand-in for Gemstone.Data and Gemstone.Data.Model (the Gemstone library is not served here),
// written from ICCPConfigLoader's calls alone: an ADO.NET connection loaded from a provider string,
// and table operations that map a model class onto the table of the same name.
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Gemstone.Expressions.Model;
using Gemstone.StringExtensions;

namespace Gemstone.Data
{
    public enum DatabaseType
    {
        SQLServer,
        Other
    }

    public class AdoDataConnection : IDisposable
    {
        /// <summary>
        /// Opens the connection type that the provider string names (AssemblyName, ConnectionType).
        /// </summary>
        public AdoDataConnection(string connectionString, string dataProviderString)
        {
            Dictionary<string, string> provider = dataProviderString.ParseKeyValuePairs();
            Type connectionType = Assembly.Load(provider["AssemblyName"]).GetType(provider["ConnectionType"], true)!;
            Connection = (DbConnection)Activator.CreateInstance(connectionType)!;
            Connection.ConnectionString = connectionString;
            Connection.Open();

            DatabaseType = connectionType.Name == "SqlConnection" ? DatabaseType.SQLServer : DatabaseType.Other;
        }

        public DatabaseType DatabaseType { get; }

        internal DbConnection Connection { get; }

        /// <summary>
        /// Gives the first column of the first row converted to T, or default(T) when no row or a null comes back.
        /// </summary>
        public T? ExecuteScalar<T>(string sqlFormat, params object?[] parameters)
        {
            using DbCommand command = CreateCommand(sqlFormat, parameters);
            object? value = command.ExecuteScalar();
            return value is null or DBNull ? default : (T)ConvertValue(value, typeof(T));
        }

        public int ExecuteNonQuery(string sqlFormat, params object?[] parameters)
        {
            using DbCommand command = CreateCommand(sqlFormat, parameters);
            return command.ExecuteNonQuery();
        }

        public void Dispose() => Connection.Dispose();

        /// <summary>
        /// Makes a command whose {0}-style placeholders are passed as parameters. Off SQL Server a Guid is passed as text.
        /// </summary>
        internal DbCommand CreateCommand(string sqlFormat, object?[] parameters)
        {
            DbCommand command = Connection.CreateCommand();
            command.CommandText = Regex.Replace(sqlFormat, @"\{(\d+)\}", "@p$1");

            for (int i = 0; i < parameters.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = $"@p{i}";
                parameter.Value = parameters[i] is Guid guid && DatabaseType != DatabaseType.SQLServer ? guid.ToString() : parameters[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        internal static object ConvertValue(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type.IsInstanceOfType(value))
                return value;

            return type == typeof(Guid) ? Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace Gemstone.Data.Model
{
    /// <summary>
    /// Marks the primary key of a model class; an identity key is assigned by the database.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute(bool isIdentity) : Attribute
    {
        public bool IsIdentity { get; } = isIdentity;
    }

    /// <summary>
    /// Reads and writes records of T in the table named like T, one column for each read-write property.
    /// </summary>
    public class TableOperations<T>(AdoDataConnection connection) where T : class, new()
    {
        private static readonly string s_tableName = typeof(T).Name;
        private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite).ToArray();
        private static readonly PropertyInfo s_primaryKey = s_properties.Single(property => property.IsDefined(typeof(PrimaryKeyAttribute)));
        private static readonly PropertyInfo[] s_insertColumns = s_properties.Where(property => property != s_primaryKey || !s_primaryKey.GetCustomAttribute<PrimaryKeyAttribute>()!.IsIdentity).ToArray();
        private static readonly PropertyInfo[] s_updateColumns = s_properties.Where(property => property != s_primaryKey).ToArray();
        private static readonly string s_insertSql = $"INSERT INTO [{s_tableName}] ({string.Join(", ", s_insertColumns.Select(property => $"[{property.Name}]"))}) VALUES ({string.Join(", ", s_insertColumns.Select((_, index) => $"{{{index}}}"))})";
        private static readonly string s_updateSql = $"UPDATE [{s_tableName}] SET {string.Join(", ", s_updateColumns.Select((property, index) => $"[{property.Name}] = {{{index}}}"))} WHERE [{s_primaryKey.Name}] = {{{s_updateColumns.Length}}}";

        public T? QueryRecordWhere(string filterExpression, params object?[] parameters) => QueryRecordsWhere(filterExpression, parameters).FirstOrDefault();

        public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object?[] parameters)
        {
            using DbCommand command = connection.CreateCommand($"SELECT * FROM [{s_tableName}] WHERE {filterExpression}", parameters);
            using DbDataReader reader = command.ExecuteReader();
            List<T> records = [];

            while (reader.Read())
            {
                T record = new();

                foreach (PropertyInfo property in s_properties)
                {
                    object value = reader[property.Name];
                    property.SetValue(record, value is DBNull ? null : AdoDataConnection.ConvertValue(value, property.PropertyType));
                }

                records.Add(record);
            }

            return records;
        }

        /// <summary>
        /// Makes a record whose properties take their default value expressions.
        /// </summary>
        public T NewRecord()
        {
            T record = new();

            foreach (PropertyInfo property in s_properties)
            {
                if (property.GetCustomAttribute<DefaultValueExpressionAttribute>() is { } attribute && ValueExpressionParser.DefaultTypeRegistry.Evaluate(attribute.Expression) is { } value)
                    property.SetValue(record, AdoDataConnection.ConvertValue(value, property.PropertyType));
            }

            return record;
        }

        public void AddNewRecord(T record) => connection.ExecuteNonQuery(s_insertSql, s_insertColumns.Select(property => property.GetValue(record)).ToArray());

        public void UpdateRecord(T record) => connection.ExecuteNonQuery(s_updateSql, [.. s_updateColumns.Select(property => property.GetValue(record)), s_primaryKey.GetValue(record)]);

        public void DeleteRecord(T record) => connection.ExecuteNonQuery($"DELETE FROM [{s_tableName}] WHERE [{s_primaryKey.Name}] = {{0}}", s_primaryKey.GetValue(record));
    }
}
