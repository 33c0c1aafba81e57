using System;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace Solvatec.Data.DAO
{
    /// <summary>
    /// Makes a T from each row: the column names are matched once, without regard to case, to
    /// T's public writable properties, and every row then sets those properties.
    /// </summary>
    public class DynamicBuilder<T>
    {
        private PropertyInfo[] properties;

        private DynamicBuilder()
        {
        }

        public static DynamicBuilder<T> CreateBuilder(IDataRecord record)
        {
            DynamicBuilder<T> builder = new DynamicBuilder<T>();
            builder.properties = new PropertyInfo[record.FieldCount];
            for (int i = 0; i < record.FieldCount; i++)
            {
                PropertyInfo property = typeof(T).GetProperty(record.GetName(i),
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.CanWrite)
                {
                    builder.properties[i] = property;
                }
            }
            return builder;
        }

        /// <summary>
        /// A DBNull column leaves its property at its default; other values are converted to the
        /// property's type, e.g. SQLite's Int64 to an int property.
        /// </summary>
        public T Build(IDataRecord record)
        {
            object result = Activator.CreateInstance<T>();
            for (int i = 0; i < properties.Length; i++)
            {
                if (properties[i] == null || record.IsDBNull(i))
                {
                    continue;
                }
                Type type = Nullable.GetUnderlyingType(properties[i].PropertyType) ?? properties[i].PropertyType;
                object value = record.GetValue(i);
                if (!type.IsInstanceOfType(value))
                {
                    value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                properties[i].SetValue(result, value, null);
            }
            return (T)result;
        }
    }
}
