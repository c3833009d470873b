/*
 * Starts a Servidor in-process through the Fondo fixture and drives a KAcSemaf client against it,
 * one test per operation plus tests for a lost connection, a lost reply and a call after Dispose.
 * Intermediario sits between client and Servidor for the lost-reply test, relaying bytes until it
 * is told to drop a reply. Every Servicio shares one static SQLite database, so each test makes
 * its own table with a numbered name. Fondo points Console at Salida, so tests can look for the
 * line Servidor prints for each call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using KAcSemafWCF;
using Xunit;

namespace KAcSemafBD.Tests
{
    /// <summary>
    /// The stand-in back end, started on a free port for the tests and stopped at the end; what it
    /// prints, one line per call, is kept in Salida.
    /// </summary>
    public class Fondo : IDisposable
    {
        /// <summary>
        /// Port 0 takes a free port, which tests read back through Puerto. The field is not
        /// readonly because the restart test puts a new Servidor on the same port here, and Dispose
        /// then stops that one.
        /// </summary>
        public Servidor Servidor = new Servidor(0);
        public readonly StringWriter Salida = new StringWriter();

        public Fondo()
        {
            // Console.SetOut is process-wide. Servidor writes from several session tasks at once,
            // hence the synchronized writer. Salida is never cleared, so tests search it with
            // Contains or read only what follows a saved length.
            Console.SetOut(TextWriter.Synchronized(Salida));
        }

        public void Dispose()
        {
            Servidor.Detener();
        }
    }

    /// <summary>
    /// Passes each session's bytes on to the stand-in. Once Cortar is set, the stand-in's next reply
    /// is dropped with both connections, after the stand-in has run the request.
    /// </summary>
    public class Intermediario
    {
        private readonly TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Volatile because the test thread sets it and the relay tasks read and reset it.
        /// </summary>
        public volatile bool Cortar;

        public Intermediario(int puerto)
        {
            escucha.Start();
            // Each accepted client gets its own connection to Servidor and two relay tasks, one
            // per direction; only the Servidor-to-client task, flagged true, can drop data.
            Task.Run(async () =>
            {
                while (true)
                {
                    var cliente = await escucha.AcceptTcpClientAsync();
                    var servidor = new TcpClient("127.0.0.1", puerto);
                    _ = Pasar(cliente, servidor, false);
                    _ = Pasar(servidor, cliente, true);
                }
            });
        }

        public string Puerto
        {
            get { return ((IPEndPoint)escucha.LocalEndpoint).Port.ToString(); }
        }

        private async Task Pasar(TcpClient desde, TcpClient hacia, bool respuestas)
        {
            var bytes = new byte[65536];
            try
            {
                int leidos;
                // The read completes before Cortar is checked, so the chunk that Servidor sent is
                // read and then discarded. The loop ends, and both connections close without
                // forwarding it.
                while ((leidos = await desde.GetStream().ReadAsync(bytes)) > 0 && !(respuestas && Cortar))
                    await hacia.GetStream().WriteAsync(bytes.AsMemory(0, leidos));
            }
            catch (Exception)
            {
                // The other direction closed both connections.
            }
            // Cleared once a reply has been dropped, so one setting of Cortar costs one reply; the
            // lost-reply test sets it again before each cut.
            if (respuestas)
                Cortar = false;
            desde.Close();
            hacia.Close();
        }
    }

    public class KAcSemafTests : IClassFixture<Fondo>
    {
        private static int tablas;
        private readonly Fondo fondo;
        /// <summary>
        /// Passed by ref as OwnerData; no test checks what comes back in it.
        /// </summary>
        private object owner = null;

        public KAcSemafTests(Fondo fondo)
        {
            this.fondo = fondo;
        }

        /// <summary>
        /// The optional port lets a test connect through Intermediario instead of straight to the
        /// fixture's Servidor; login must return 0 either way.
        /// </summary>
        private KAcSemaf Conectar(string puerto = null)
        {
            var semaf = new KAcSemaf();
            semaf.Set_Appserver("localhost", puerto ?? fondo.Servidor.Puerto.ToString());
            Assert.Equal(0, semaf.ProgramLogin(new object[] { "ana", "clave" }, out _, out _));
            return semaf;
        }

        /// <summary>
        /// A new table made with EjecutarSQL, holding the rows {1, "uno"} and {2, "dos"}.
        /// </summary>
        private static string Tabla(KAcSemaf semaf)
        {
            // Static and incremented atomically because xUnit builds a new test class instance per
            // test and may run tests in parallel; names come out t1, t2 and so on, never reused
            // within a run.
            var tabla = "t" + Interlocked.Increment(ref tablas);
            // A CREATE changes no rows, so Servicio reports 0 changes; the two-row INSERT that
            // follows reports 2.
            Assert.Equal(0, semaf.EjecutarSQL(new object[] { "CREATE TABLE " + tabla + " (id INTEGER, nombre TEXT)" }, out _, out _));
            Assert.Equal(2, semaf.EjecutarSQL(new object[] { "INSERT INTO " + tabla + " VALUES (1, 'uno'), (2, 'dos')" }, out _, out _));
            return tabla;
        }

        [Fact]
        public void ProgramLogin_DevuelveElUsuario_YRechazaUnUsuarioVacio()
        {
            using var semaf = new KAcSemaf();
            semaf.Set_Appserver("localhost", fondo.Servidor.Puerto.ToString());
            // An empty user gives 1 and Servicio's message; the same client can then log in, and
            // gets back the user alone.
            Assert.Equal(1, semaf.ProgramLogin(new object[] { "", "clave" }, out _, out var error));
            Assert.Equal("Falta el usuario o la contraseña", error);
            Assert.Equal(0, semaf.ProgramLogin(new object[] { "ana", "clave" }, out var datos, out _));
            Assert.Equal(new object[] { "ana" }, datos);
        }

        [Fact]
        public void AS_ApplyUpdates_InsertaLasFilas()
        {
            using var semaf = Conectar();
            var tabla = Tabla(semaf);
            var delta = new object[] { new object[] { 3, "tres" }, new object[] { 4, "cuatro" } };
            // Servicio returns null when every row went in; the test expects the client to hand
            // that back as DBNull.Value, with ErrorCount 0.
            Assert.Equal(DBNull.Value, semaf.AS_ApplyUpdates(tabla, delta, 0, out var errores, ref owner));
            Assert.Equal(0, errores);
            // 4 is the two rows from Tabla plus the two from the delta; a SELECT through
            // EjecutarSQL returns its row count.
            Assert.Equal(4, semaf.EjecutarSQL(new object[] { "SELECT * FROM " + tabla }, out _, out _));
        }

        [Fact]
        public void AS_GetRecords_DevuelveTodasLasFilas_OCount()
        {
            using var semaf = Conectar();
            var tabla = Tabla(semaf);
            object parametros = DBNull.Value;
            // Count -1 asks for every row. The test expects a null CommandText and an empty one
            // both to read the whole table.
            var filas = (object[])semaf.AS_GetRecords(tabla, -1, out var recibidas, 0, null, ref parametros, ref owner);
            Assert.Equal(2, recibidas);
            // SQLite INTEGER columns read back as Int64, hence 2L and not 2.
            Assert.Equal(new object[] { 2L, "dos" }, filas[1]);
            // Count 1 keeps only the first row returned, here {1, "uno"}.
            filas = (object[])semaf.AS_GetRecords(tabla, 1, out recibidas, 0, "", ref parametros, ref owner);
            Assert.Equal(1, recibidas);
            Assert.Equal(new object[] { 1L, "uno" }, Assert.Single(filas));
        }

        [Fact]
        public void AS_GetProviderNames_NombraLaTabla()
        {
            using var semaf = Conectar();
            var tabla = Tabla(semaf);
            Assert.Contains(tabla, ((string)semaf.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_GetParams_DevuelveLasColumnas()
        {
            using var semaf = Conectar();
            // Columns come back in declaration order, as SQLite's table_info lists them.
            Assert.Equal(new object[] { "id", "nombre" }, semaf.AS_GetParams(Tabla(semaf), ref owner));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLaFilaDeLaClave()
        {
            using var semaf = Conectar();
            // Servicio looks rows up by the table's first column, id, so the key 2 finds the
            // second row.
            Assert.Equal(new object[] { 2L, "dos" }, semaf.AS_RowRequest(Tabla(semaf), 2, 0, ref owner));
        }

        [Fact]
        public void AS_Execute_BorraLaFilaDelParametro()
        {
            using var semaf = Conectar();
            var tabla = Tabla(semaf);
            // A single value, not an array, binds ?1 in the DELETE; DBNull.Value is put back
            // before the read that follows.
            object parametros = 1;
            semaf.AS_Execute(tabla, "DELETE FROM " + tabla + " WHERE id = ?1", ref parametros, ref owner);
            parametros = DBNull.Value;
            var filas = (object[])semaf.AS_GetRecords(tabla, -1, out _, 0, null, ref parametros, ref owner);
            Assert.Equal(new object[] { 2L, "dos" }, Assert.Single(filas));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLosDatos()
        {
            using var semaf = Conectar();
            // The nested array checks that object[] inside object[] survives the round trip both
            // ways.
            var datos = new object[] { 1, "uno", new object[] { 2 } };
            Assert.Equal(datos, semaf.AS_DataRequest(Tabla(semaf), datos));
        }

        [Fact]
        public void Generic_DevuelveLosDatosYSuCuenta()
        {
            using var semaf = Conectar();
            Assert.Equal(2, semaf.Generic(new object[] { 7, "x" }, out var datos));
            Assert.Equal(new object[] { 7, "x" }, datos);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaFechaDelServidor()
        {
            using var semaf = Conectar();
            // A window of one minute either side allows for the time the call takes, since both
            // ends read the same clock.
            Assert.InRange(semaf.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_LlegaAlServidor()
        {
            using var semaf = Conectar();
            semaf.ActualizarSalidas("PROG17");
            // Servidor prints "user@company Operation(args)"; no company has been assigned on this
            // session, so nothing follows the @.
            Assert.Contains("ana@ ActualizarSalidas(PROG17)", fondo.Salida.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveLosProgramas()
        {
            using var semaf = Conectar();
            semaf.BuscarPathProgramaArreglo(new object[] { "ventas", "caja" }, "", "A", "ana", out var datos);
            Assert.Equal(new object[] { "ventas.exe", "caja.exe" }, datos);
        }

        [Fact]
        public void GenerarRMT_CuentaLosDatos()
        {
            using var semaf = Conectar();
            Assert.Equal(3, semaf.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void AsignaEmpresa_QuedaEnLaSesion()
        {
            using var semaf = Conectar();
            // The company stays with the session's Servicio, so a later call's line shows it;
            // array arguments print inside braces, giving {1}.
            semaf.AsignaEmpresa(new object[] { "E42" });
            semaf.GenerarRMT(new object[] { 1 });
            Assert.Contains("ana@E42 GenerarRMT({1})", fondo.Salida.ToString());
        }

        [Fact]
        public void EjecutarSQL_DevuelveLasFilasYSuCuenta()
        {
            using var semaf = Conectar();
            var tabla = Tabla(semaf);
            // Elements after the SQL bind ?1 onward; a query returns its row count and the rows,
            // so only id 2 matches here.
            Assert.Equal(1, semaf.EjecutarSQL(new object[] { "SELECT * FROM " + tabla + " WHERE id > ?1", 1 }, out var datos, out _));
            Assert.Equal(new object[] { new object[] { 2L, "dos" } }, datos);
        }

        [Fact]
        public void UnaFallaDelServidor_LlegaComoCOMException()
        {
            using var semaf = Conectar();
            // Servicio throws ArgumentException for an unknown provider. Servidor sends the
            // exception's message as a fault, and the test expects a COMException carrying the
            // same text.
            var ex = Assert.Throws<COMException>(() => semaf.AS_GetParams("nada", ref owner));
            Assert.Equal("El proveedor nada no existe", ex.Message);
        }

        [Fact]
        public void EjecutarSQL_ConSQLRechazado_DevuelveMenosUnoYElMensaje()
        {
            using var semaf = Conectar();
            // SQLite rejects the statement, so EjecutarSQL returns -1 and the SqliteException's
            // message, which contains "syntax error".
            Assert.Equal(-1, semaf.EjecutarSQL(new object[] { "SELEC 1" }, out _, out var error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void AS_GetRecords_EnviaParamsComoArreglo_YLoDejaVacio()
        {
            using var semaf = Conectar();
            var tabla = Tabla(semaf);
            // A scalar Params still binds ?1. The test expects the client to leave Params set to
            // "" after the call.
            object parametros = 2;
            var filas = (object[])semaf.AS_GetRecords(tabla, -1, out _, 0, "SELECT * FROM " + tabla + " WHERE id = ?1", ref parametros, ref owner);
            Assert.Equal(new object[] { 2L, "dos" }, Assert.Single(filas));
            Assert.Equal("", parametros);
            parametros = DBNull.Value;
            // With Params DBNull.Value, ?1 still gets a value, and the test expects it to read
            // back as "".
            filas = (object[])semaf.AS_GetRecords(tabla, -1, out _, 0, "SELECT ?1", ref parametros, ref owner);
            Assert.Equal(new object[] { "" }, Assert.Single(filas));
        }

        [Fact]
        public void TrasReiniciarElServidor_AS_GetRecordsReconecta_YGenericFalla()
        {
            using var semaf = Conectar();
            var tabla = Tabla(semaf);
            var puerto = fondo.Servidor.Puerto;
            // Detener closes the client's session socket. The new Servidor has fresh sessions but
            // the same static database, so the table made above still exists after the restart.
            fondo.Servidor.Detener();
            fondo.Servidor = new Servidor(puerto);
            // Only output printed after this length is searched, so the earlier login line cannot
            // satisfy the check at the end.
            var antes = fondo.Salida.ToString().Length;
            // Generic is expected to fail with the inactivity message rather than reconnect, while
            // AS_GetRecords below is expected to log in again with the saved user and password.
            var ex = Assert.Throws<COMException>(() => semaf.Generic(new object[] { 1 }, out _));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);
            object parametros = DBNull.Value;
            var filas = (object[])semaf.AS_GetRecords(tabla, -1, out var recibidas, 0, null, ref parametros, ref owner);
            Assert.Equal(2, recibidas);
            Assert.Contains("ProgramLogin({ana, clave})", fondo.Salida.ToString().Substring(antes));
        }

        [Fact]
        public void SiSePierdeLaRespuesta_AS_ApplyUpdatesYEjecutarSQL_NoSeReenvian()
        {
            var intermediario = new Intermediario(fondo.Servidor.Puerto);
            using var semaf = Conectar(intermediario.Puerto);
            var tabla = Tabla(semaf);
            intermediario.Cortar = true;
            // Servidor runs the INSERT but its reply is dropped; the client must throw without
            // sending the request again.
            Assert.Throws<COMException>(() => semaf.AS_ApplyUpdates(tabla, new object[] { new object[] { 3, "tres" } }, 0, out _, ref owner));
            intermediario.Cortar = true;
            Assert.Throws<COMException>(() => semaf.EjecutarSQL(new object[] { "INSERT INTO " + tabla + " VALUES (4, 'cuatro')" }, out _, out _));
            // 4 is the two rows from Tabla plus one per dropped call, which shows each insert ran
            // exactly once; a resend would give more.
            Assert.Equal(4, semaf.EjecutarSQL(new object[] { "SELECT * FROM " + tabla }, out _, out _));
        }

        [Fact]
        public void ProgramLogin_SinServidor_DevuelveCeroYElError_YEjecutarSQLReconectaAlVolver()
        {
            // Takes a free port and releases it at once, so nothing listens there when the client
            // logs in.
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port.ToString();
            escucha.Stop();
            var semaf = new KAcSemaf();
            semaf.Set_Appserver("localhost", puerto);
            // With no server, login still returns 0, and the error text names the port it tried.
            Assert.Equal(0, semaf.ProgramLogin(new object[] { "ana", "clave" }, out _, out var error));
            Assert.Contains(puerto, error);
            // Servidor now listens on that port. "SELECT 1 WHERE 0" yields no rows, so a count of
            // 0 shows the call reconnected and ran.
            var servidor = new Servidor(int.Parse(puerto));
            Assert.Equal(0, semaf.EjecutarSQL(new object[] { "SELECT 1 WHERE 0" }, out _, out _));
            // This Servidor is not the fixture's, so the test stops it itself.
            servidor.Detener();
        }

        [Fact]
        public void UnaLlamadaTrasDispose_LanzaCOMException()
        {
            var semaf = Conectar();
            semaf.Dispose();
            // After Dispose the client must fail each call with a COMException.
            Assert.Throws<COMException>(() => semaf.GenerarRMT(new object[] { 1 }));
        }
    }
}
