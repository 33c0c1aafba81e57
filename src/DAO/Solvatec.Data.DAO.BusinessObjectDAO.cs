/*
 * Turns the rows of a data reader into objects of type T, using a DynamicBuilder<T> created from
 * the reader before any row is read and then applied to each row. The command overloads execute
 * the command themselves, so it must already have its connection and any transaction set. The
 * reader overloads take an already open reader, such as one from IConnectionDAO.ExecuteReader, and
 * close it.
 */
using System.Collections.Generic;
using System.Data;

namespace Solvatec.Data.DAO
{
    public static class BusinessObjectDAO<T>
    {
        public static T GetBusinessObject(IDbCommand cmd)
        {
            // Stays default(T), which is null for reference types, when the query returns no rows;
            // rows after the first are ignored.
            T foundBo = default(T);

            using (IDataReader dr = cmd.ExecuteReader())
            {
                DynamicBuilder<T> builder = DynamicBuilder<T>.CreateBuilder(dr);
                if (dr.Read())
                {
                    foundBo = builder.Build(dr);
                }
            }

            return foundBo;
        }


        public static T GetBusinessObject(IDataReader dr)
        {
            T foundBo = default(T);

            DynamicBuilder<T> builder = DynamicBuilder<T>.CreateBuilder(dr);
            if (dr.Read())
            {
                foundBo = builder.Build(dr);
            }
            // The passed reader is closed and disposed here, so the caller cannot read from it
            // afterwards.
            dr.Close();
            dr.Dispose();

            return foundBo;
        }

        public static List<T> GetBusinessObjects(IDbCommand cmd)
        {
            List<T> foundBos = new List<T>();

            using (IDataReader dr = cmd.ExecuteReader())
            {
                DynamicBuilder<T> builder = DynamicBuilder<T>.CreateBuilder(dr);
                while (dr.Read())
                {
                    foundBos.Add(builder.Build(dr));
                }
                dr.Close(); //A using statement should do this for us, but this is beeing paranoid.
            }

            return foundBos;
        }


        public static List<T> GetBusinessObjects(IDataReader dr)
        {
            List<T> foundBos = new List<T>();

            DynamicBuilder<T> builder = DynamicBuilder<T>.CreateBuilder(dr);
            while (dr.Read())
            {
                foundBos.Add(builder.Build(dr));
            }
            dr.Close();

            return foundBos;
        }
    }
}
