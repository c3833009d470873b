// Stand-in for the KAcSemafWCF back end: the service's operations, over one in-memory SQLite database
// per process that all sessions share. A provider is a table of that database. Servidor makes one
// Servicio per connection, which keeps the session's user and company.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using KAcSemafBD.ServiceReference;

namespace KAcSemafWCF
{
    public class Servicio : IKAcSemafWCF
    {
        private static readonly SqliteConnection BaseDatos = Abrir();

        public string Usuario { get; private set; }
        public object Empresa { get; private set; }

        private static SqliteConnection Abrir()
        {
            var conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            return conexion;
        }

        /// <summary>
        /// Runs sql with valores bound to ?1, ?2, ...; a database NULL comes back as null. cambiadas is
        /// -1 for a query, else the rows that the statement changed.
        /// </summary>
        private static List<object> Ejecutar(string sql, IEnumerable<object> valores, out int cambiadas)
        {
            lock (BaseDatos)
            {
                using (var comando = BaseDatos.CreateCommand())
                {
                    comando.CommandText = sql;
                    int antes = SQLitePCL.raw.sqlite3_total_changes(BaseDatos.Handle);
                    int posicion = 1;
                    foreach (var valor in valores)
                        comando.Parameters.AddWithValue("?" + posicion++, valor ?? DBNull.Value);
                    using (var lector = comando.ExecuteReader())
                    {
                        var filas = new List<object>();
                        while (lector.Read())
                        {
                            var fila = new object[lector.FieldCount];
                            for (int columna = 0; columna < fila.Length; columna++)
                                fila[columna] = lector.IsDBNull(columna) ? null : lector.GetValue(columna);
                            filas.Add(fila);
                        }
                        cambiadas = lector.FieldCount > 0 ? -1 : SQLitePCL.raw.sqlite3_total_changes(BaseDatos.Handle) - antes;
                        return filas;
                    }
                }
            }
        }

        private static List<object> Ejecutar(string sql, params object[] valores)
        {
            return Ejecutar(sql, valores, out _);
        }

        private static string Nombre(string identificador)
        {
            return "\"" + identificador.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The provider's table, quoted for SQL; a provider that is no table throws.
        /// </summary>
        private static string Tabla(string proveedor)
        {
            if (Ejecutar("SELECT name FROM sqlite_master WHERE type = 'table' AND name = ?1", proveedor).Count == 0)
                throw new ArgumentException("El proveedor " + proveedor + " no existe");
            return Nombre(proveedor);
        }

        private static List<object> Columnas(string proveedor)
        {
            Tabla(proveedor);
            return Ejecutar("SELECT name FROM pragma_table_info(?1)", proveedor).Select(c => ((object[])c)[0]).ToList();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var tabla = Tabla(ProviderName);
            var errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                if (MaxErrors >= 0 && errores.Count > MaxErrors)
                    break;
                try
                {
                    Ejecutar("INSERT INTO " + tabla + " VALUES (" + string.Join(", ", fila.Select((v, i) => "?" + (i + 1))) + ")", fila);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var tabla = Tabla(ProviderName);
            var filas = CommandText == "" ? Ejecutar("SELECT * FROM " + tabla) : Ejecutar(CommandText, Params ?? new object[0]);
            var devueltas = (Count == -1 ? filas : filas.Take(Count)).ToArray();
            RecsOut = devueltas.Length;
            return devueltas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Tabla(ProviderName);
            return Data;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", Ejecutar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(t => ((object[])t)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columnas(ProviderName).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            var clave = Nombre((string)Columnas(ProviderName)[0]);
            return Ejecutar("SELECT * FROM " + Nombre(ProviderName) + " WHERE " + clave + " = ?1", Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Tabla(ProviderName);
            Ejecutar(CommandText, Params as object[] ?? new[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            if (pDataIN == null || pDataIN.Length < 2 || string.IsNullOrEmpty(Convert.ToString(pDataIN[0])) || string.IsNullOrEmpty(Convert.ToString(pDataIN[1])))
            {
                pStError = "Falta el usuario o la contraseña";
                return 1;
            }
            Usuario = Convert.ToString(pDataIN[0]);
            pDataOUT = new object[] { Usuario };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = (object[])pDataIN.Clone();
            return pDataOUT.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// The exit is recorded by the line that Servidor prints for the call.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[0];
            pStError = "";
            try
            {
                int cambiadas;
                var filas = Ejecutar((string)pDataIN[0], pDataIN.Skip(1), out cambiadas);
                if (cambiadas >= 0)
                    return cambiadas;
                pDataOUT = filas.ToArray();
                return filas.Count;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return -1;
            }
        }
    }
}
