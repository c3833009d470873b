using System.ServiceModel;

namespace ValreviaDiscovery
{
    /// <summary>
    /// Opens a session channel of contract T to the KAcSemafWCF service at host:port.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string host, string port)
        {
            var address = new EndpointAddress("net.tcp://" + host + ":" + port + "/KAcSemafWCF");
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address).CreateChannel();
        }
    }
}
