// Stand-in for the KAcSemafWCF back end: a TCP listener on 127.0.0.1 that speaks the .NET Message
// Framing of NetTcpBinding (SecurityMode.None), reads and writes each envelope with the WCF client
// package's binary session encoder, and dispatches it by its Action to a Servicio of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KAcSemafBD.ServiceReference;

namespace KAcSemafWCF
{
    public class Servidor
    {
        private const string Espacio = "http://valrevia";
        private static readonly Dictionary<string, MethodInfo> Operaciones = typeof(IKAcSemafWCF).GetMethods()
            .ToDictionary(m => m.GetCustomAttribute<OperationContractAttribute>().Action);
        private static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly TcpListener escucha;
        private readonly List<Socket> sesiones = new List<Socket>();

        public static void Main(string[] args)
        {
            var servidor = new Servidor(int.Parse(args[0]));
            Console.WriteLine("KAcSemafWCF en net.tcp://127.0.0.1:" + servidor.Puerto + "/KAcSemafWCF; Enter o Ctrl+C termina");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            servidor.Detener();
        }

        /// <summary>
        /// Listens on 127.0.0.1:puerto; 0 takes a free port, which Puerto then gives.
        /// </summary>
        public Servidor(int puerto)
        {
            escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            Task.Run(Aceptar);
        }

        public int Puerto
        {
            get { return ((IPEndPoint)escucha.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Stops listening and closes every open session's socket.
        /// </summary>
        public void Detener()
        {
            escucha.Stop();
            lock (sesiones)
            {
                foreach (var socket in sesiones)
                    socket.Close();
            }
        }

        private async Task Aceptar()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await escucha.AcceptSocketAsync();
                }
                catch (SocketException)
                {
                    return;
                }
                lock (sesiones)
                    sesiones.Add(socket);
                _ = Task.Run(() => Atender(socket));
            }
        }

        /// <summary>
        /// One session: its own Servicio and its own session encoder, which keeps the session's dictionary.
        /// </summary>
        private void Atender(Socket socket)
        {
            var servicio = new Servicio();
            var codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            using (var red = new NetworkStream(socket, true))
            {
                try
                {
                    // Version (0x00), Mode (0x01), Via (0x02) and KnownEncoding (0x03), up to PreambleEnd (0x0C).
                    int tipo;
                    while ((tipo = red.ReadByte()) != 0x0C)
                    {
                        if (tipo == 0x00)
                            LeerBytes(red, 2);
                        else if (tipo == 0x01 || tipo == 0x03)
                            LeerBytes(red, 1);
                        else if (tipo == 0x02)
                            LeerBytes(red, LeerTamano(red));
                        else
                            return;
                    }
                    red.WriteByte(0x0B);
                    // Each SizedEnvelope (0x06) is a request and gets its reply the same way.
                    while ((tipo = red.ReadByte()) == 0x06)
                    {
                        var peticion = codificador.ReadMessage(new ArraySegment<byte>(LeerBytes(red, LeerTamano(red))), Buffers);
                        var respuesta = codificador.WriteMessage(Responder(servicio, peticion), int.MaxValue, Buffers);
                        red.WriteByte(0x06);
                        EscribirTamano(red, respuesta.Count);
                        red.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                    }
                    if (tipo == 0x07)
                        red.WriteByte(0x07);
                }
                catch (IOException)
                {
                    // The session's socket was closed.
                }
                finally
                {
                    lock (sesiones)
                        sesiones.Remove(socket);
                }
            }
        }

        private static Message Responder(Servicio servicio, Message peticion)
        {
            var operacion = Operaciones[peticion.Headers.Action];
            var parametros = operacion.GetParameters();
            var argumentos = new object[parametros.Length];
            var lector = peticion.GetReaderAtBodyContents();
            lector.ReadStartElement();
            foreach (var parametro in parametros.Where(p => !p.IsOut))
                argumentos[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(lector);
            Console.WriteLine(servicio.Usuario + "@" + servicio.Empresa + " " + operacion.Name + "("
                + string.Join(", ", parametros.Where(p => !p.IsOut).Select(p => Texto(argumentos[p.Position]))) + ")");
            Message respuesta;
            try
            {
                var resultado = operacion.Invoke(servicio, BindingFlags.DoNotWrapExceptions, null, argumentos, null);
                respuesta = Message.CreateMessage(peticion.Version, operacion.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Cuerpo(escritor =>
                {
                    escritor.WriteStartElement(operacion.Name + "Response", Espacio);
                    if (operacion.ReturnType != typeof(void))
                        Serializador(operacion.ReturnType, operacion.Name + "Result").WriteObject(escritor, resultado);
                    foreach (var parametro in parametros.Where(p => p.ParameterType.IsByRef))
                        Serializador(parametro.ParameterType, parametro.Name).WriteObject(escritor, argumentos[parametro.Position]);
                    escritor.WriteEndElement();
                }));
            }
            catch (Exception ex)
            {
                respuesta = Message.CreateMessage(peticion.Version, FaultCode.CreateSenderFaultCode(null), ex.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = peticion.Headers.MessageId;
            return respuesta;
        }

        private static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Espacio, new[] { typeof(object[]) });
        }

        private static string Texto(object valor)
        {
            return valor is object[] lista ? "{" + string.Join(", ", lista.Select(Texto)) + "}" : Convert.ToString(valor);
        }

        private static byte[] LeerBytes(Stream red, int cuantos)
        {
            var bytes = new byte[cuantos];
            red.ReadExactly(bytes);
            return bytes;
        }

        /// <summary>
        /// A size: 7 bits a byte, low bits first, the high bit set while more follow.
        /// </summary>
        private static int LeerTamano(Stream red)
        {
            int tamano = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int b = red.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                tamano |= (b & 0x7F) << desplazamiento;
                if (b < 0x80)
                    return tamano;
            }
        }

        private static void EscribirTamano(Stream red, int tamano)
        {
            for (; tamano >= 0x80; tamano >>= 7)
                red.WriteByte((byte)(tamano | 0x80));
            red.WriteByte((byte)tamano);
        }

        private class Cuerpo : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> escribir;

            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
            {
                this.escribir = escribir;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                escribir(writer);
            }
        }
    }
}
