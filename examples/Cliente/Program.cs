// Does the COM client's part: creates KAcSemaf as the Delphi MIDAS client does, connects, logs in,
// shows the server's date and the providers, and runs each SQL argument through EjecutarSQL.
// Usage: HOST PORT USER PASSWORD [SQL ...]
using System;
using System.Linq;
using KAcSemafBD;

namespace Cliente
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var semaf = new KAcSemaf();
            semaf.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            if (semaf.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) == 1)
            {
                Console.WriteLine(error);
                return 1;
            }
            Console.WriteLine("Fecha del servidor: " + semaf.BuscarFechaServidor());
            Console.WriteLine("Proveedores: " + semaf.AS_GetProviderNames());
            foreach (var sql in args.Skip(4))
            {
                int cuenta = semaf.EjecutarSQL(new object[] { sql }, out dataOut, out error);
                Console.WriteLine(sql + ": " + (cuenta == -1 ? error : cuenta.ToString()));
                foreach (object[] fila in (object[])dataOut)
                    Console.WriteLine("  " + string.Join(" | ", fila));
            }
            semaf.Dispose();
            return 0;
        }
    }
}
