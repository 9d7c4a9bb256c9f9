using System.Net.Sockets;

namespace ZalraVex.Mt30S
{
    /// <summary>
    /// Keeps the stream of the request in progress so that a cancel can close it.
    /// </summary>
    public class CancellablePaxTcpCommunication : PaxTcpCommunication
    {
        private NetworkStream _stream;

        protected override NetworkStream GetTcpStream(string ip, string tcpPort)
        {
            return _stream = base.GetTcpStream(ip, tcpPort);
        }

        public void Cancel()
        {
            _stream?.Close();
        }
    }
}
