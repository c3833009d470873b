/*
 * Exposes a remote WCF service to COM clients through the single class KAcSemaf, which forwards
 * each call to one channel field and reshapes COM variants such as DBNull and object into the
 * object[] arguments the service contract takes. Set_Appserver must run first, because it creates
 * the channel and records host and port. ProgramLogin records its input, so the private
 * InicializaServer can rebuild the channel and log in again after a communication failure. The AS_
 * methods other than AS_Execute, and EjecutarSQL, reconnect on failure; the rest fail at once.
 * Caught exceptions become COMExceptions, except that ProgramLogin reports communication failures
 * through its return value.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;


namespace KAcSemafBD
{
    /// <summary>
    /// COM clients bind to this interface by its fixed Guid, so changing a signature or the member
    /// order breaks compiled clients. The AS_ record-access methods are not listed here; KAcSemaf
    /// takes them from Midas.IAppServer.
    /// </summary>
    [ComVisible(true)]
    [Guid("38DA51FF-5512-434E-AC5B-1E95564B8BF1")]
    public interface IKAcSemaf
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual exposes every public member of the class, including those from Midas.IAppServer, as
    /// a dual COM interface. The ProgId lets late-bound clients create it by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("57C7D9BB-70CD-433D-8E8E-E6752A83677B")]
    [ProgId("KAcSemafBD.KAcSemaf")]
    public class KAcSemaf : IKAcSemaf, Midas.IAppServer,IDisposable
    {
        /// <summary>
        /// This is the WCF channel to the service. Set_Appserver aborts and replaces it on every
        /// connect and reconnect, and Dispose closes or aborts it.
        /// </summary>
        private ServiceReference.IKAcSemafWCF com;
        /// <summary>
        /// ProgramLogin stores its input in g_data_in so InicializaServer can replay the same
        /// login; the replayed login writes its output and error text to g_data_out and g_Txterror.
        /// </summary>
        private object g_data_in, g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Set_Appserver stores these so InicializaServer can reconnect to the same endpoint.
        /// </summary>
        private string g_host, g_port;
        /// <summary>
        /// Appended to the exception's type name in the inactivity errors; some methods join the
        /// two with two spaces, others with none.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// After a dropped connection or a timeout, this reconnects and logs in again. It sends the
        /// same delta once more only when the channel was already faulted or never connected, so
        /// the server cannot have applied it; otherwise it raises the inactivity message. The retry
        /// is not guarded, and an exception from it leaves the method unwrapped, because sibling
        /// catch clauses do not handle exceptions thrown inside a catch.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                // A null result is mapped to DBNull.Value, which COM interop marshals as a VT_NULL
                // variant for the client.
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return DBNull.Value;
                else
                    return result;
            }

            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // ahead of the next one. A service-side fault then surfaces as its message alone
                // and triggers no reconnect.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                if (!(ex is CommunicationObjectFaultedException || ex is EndpointNotFoundException))
                    throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return DBNull.Value;
                else
                    return result;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel on the host and port stored by the last Set_Appserver, then replays
        /// the login stored by the last ProgramLogin. Because the login runs after the swap, it
        /// goes over the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            
            // Only a return of 1 raises an error. A 0 returned by ProgramLogin after it catches a
            // communication or timeout failure passes silently, leaving the message in g_Txterror.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }
        /// <summary>
        /// Stores host and port before building the channel, so a later InicializaServer reuses
        /// them even if this call throws.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // Aborting rather than closing ends the old channel at once, whatever its state,
            // before the field is overwritten.
            if (com != null)
                ((IClientChannel)com).Abort();
            // A new channel is built for host and port through ServiceWrapper and taken from its
            // Channel property.
            com = (new ValreviaDiscovery.ServiceWrapper<ServiceReference.IKAcSemafWCF>(host, port)).Channel;
            
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The service takes a non-null command text, so null becomes the empty string.
            if (CommandText == null)
                CommandText = "";
            // A DBNull Params becomes "", which the next step wraps as [""].
            if (Params is DBNull )
                Params = "";
            object[] _Params;
            // An object[] is passed as is; any other value is wrapped in a one-element array. For
            // example, Params = 5 gives [5], and DBNull gives [""].
            if (Params is object[])
                _Params = (object[])Params;
            else
            {
                _Params = new object[1];
                _Params[0] = Params;
            }
            

            try
            {
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _Params, ref OwnerData);
                // The caller's Params is reset to "" after every call, and the service's returned
                // _Params is not copied back.
                Params = "";
                return result;
            }

            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // A communication failure of any kind reconnects and resends once. The resend runs
                // outside the try, so an exception from InicializaServer or the second call
                // reaches the client unwrapped.
                InicializaServer();

                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _Params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates and EjecutarSQL, a timeout here also resends the read
                // after reconnecting.
                InicializaServer();
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _Params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. The cast runs before the try, so any other type
        /// raises InvalidCastException instead of a COMException. A null Data passes through as
        /// null.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] _Data;
            if( !(Data is DBNull ))
                _Data = (object[])Data;
            else
            {
                _Data = new object[1];
                // DBNull is sent as the one-element array [""].
                _Data[0] = "";
            }
            

            try
            {
                return com.AS_DataRequest(ProviderName, _Data);
            }

            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // A communication failure reconnects and resends once. A timeout does not
                // reconnect and raises the inactivity message.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, _Data);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {

            try
            {
                return com.AS_GetProviderNames();
            }

            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Same pattern as AS_DataRequest: one reconnect and resend on a communication
                // failure, and no retry on a timeout.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {

            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }

            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // OwnerData is passed by ref again, so the retry sends whatever value the failed
                // call left in it.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {

            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }

            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // One reconnect and resend on a communication failure; the timeout clause does not
                // reconnect.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Has no reconnect. A communication failure surfaces as its message alone without the type
        /// name, and the channel is left as it is.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }

            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName +  Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }
        /// <summary>
        /// Returns the service result. If the call throws a CommunicationException or a
        /// TimeoutException, it returns 0 with the exception message in p_txtError and the integer
        /// 0 in p_data_out, rather than throwing.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        { 
            try
            {
                // Stored before the cast and the call, so even a failed login leaves its input for
                // InicializaServer to replay.
                g_data_in = p_data_in;
                // The cast is inside the try, so a non-array input reaches the last clause and
                // becomes a COMException carrying only the cast error message.
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                var result = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // p_data_out must be assigned before returning; the integer 0 stands in for the
                // missing output array.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }


        /// <summary>
        /// Like AS_DataRequest, the cast runs before the try, so an input that is neither DBNull
        /// nor object[] raises InvalidCastException unwrapped.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] _pDataIN;
            if (pDataIN is DBNull)
            {
                _pDataIN = new object[1];
                _pDataIN[0] = "";
            }
            else
            {
                _pDataIN = (object[])pDataIN;
            }
            try
            {

                object[] _pDataOUT;
                var result = com.Generic(_pDataIN, out _pDataOUT);
                pDataOUT = _pDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No reconnect here. The next call still uses the same channel unless the caller
                // runs Set_Appserver or another method reconnects.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName +ex.Message);
            }
        }

        /// <summary>
        /// Has no reconnect. Communication and timeout failures raise the inactivity message, with
        /// two spaces after the type name.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The FaultException clause above catches service faults first, so only transport
                // failures reach this clause.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Fails without reconnecting, like BuscarFechaServidor.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array pArrPrograma becomes a COMException
                // through the last clause.
                object[] _pArrPrograma = (object[])pArrPrograma;
                object[] _pDataOut;
                com.BuscarPathProgramaArreglo(_pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out _pDataOut);
                // pDataOUT receives the service's array as an object, which COM sees as a variant
                // array.
                pDataOUT = _pDataOut;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  "+ ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Casting inside the try turns a wrong input type into a COMException rather than
                // an InvalidCastException.
                object[] _pDataIN = (object[])pDataIN;
                return com.GenerarRMT(_pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  "+ ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same cast and error handling as GenerarRMT. The method returns nothing, so
                // success shows only as the absence of an exception.
                object[] _pDataIN = (object[])pDataIN;
                com.AsignaEmpresa(_pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  "+ ex.Message);
            }
        }

        /// <summary>
        /// This reconnects after a dropped connection or a timeout, but resends the request only when
        /// the channel was already faulted or never connected, so the server cannot have run it;
        /// otherwise it raises the inactivity message. It recasts pDataIN in the retry because the
        /// variables from the try block are out of scope in the catch.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // The cast sits inside the try, so a non-array pDataIN is wrapped by the last
                // clause rather than escaping.
                object[] _pDataIN = (object[])pDataIN;
                object[] _pDataOUT;
                var result = com.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The reconnect runs before the check, so even when the query is not resent, the
                // next call uses a fresh, logged-in channel.
                InicializaServer();
                if (!(ex is CommunicationObjectFaultedException || ex is EndpointNotFoundException))
                    throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
                object[] _pDataIN = (object[])pDataIN;
                object[] _pDataOUT;
                var result = com.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return result;

            }
            catch (TimeoutException ex)
            {
                // A timeout reconnects but does not resend, because the server may already have
                // run the statement.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  "+ ex.Message);
            }
        }
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Close on a faulted channel throws, so a faulted channel is aborted instead. The field
        /// keeps its reference afterwards.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // The interface-typed channel is cast to IClientChannel to read its state; the
                // same cast is used for Abort in Set_Appserver.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }
}
