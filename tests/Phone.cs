using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PELDEBEX.Library.SIP.Tests
{
    /// <summary>
    /// A far-end phone of stubs/stand-ins.sh (a linphone-daemon), driven through its command
    /// socket. The connection stays open: the daemon keeps its events only for a connected client.
    /// </summary>
    public class Phone
    {
        private readonly Socket m_socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        public Phone(string name)
        {
            m_socket.Connect(new UnixDomainSocketEndPoint("/tmp/peldebex-" + name));
            m_socket.ReceiveTimeout = 10000;
        }

        /// <summary>
        /// Sends one command and returns the reply.
        /// </summary>
        public string Ask(string command)
        {
            m_socket.Send(Encoding.UTF8.GetBytes(command));
            byte[] buffer = new byte[65536];
            return Encoding.UTF8.GetString(buffer, 0, m_socket.Receive(buffer));
        }

        /// <summary>
        /// Sends one command; fails the test when the status is not Ok.
        /// </summary>
        public void Send(string command)
        {
            Assert.StartsWith("Status: Ok", Ask(command));
        }

        /// <summary>
        /// Repeats a command (pop-event, call-status) until its reply holds every text given;
        /// fails after 20 seconds.
        /// </summary>
        public void WaitFor(string command, params string[] texts)
        {
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                string reply = Ask(command);
                if (Array.TrueForAll(texts, reply.Contains)) return;
                Assert.True(DateTime.Now < deadline, "The phone did not report " + String.Join(", ", texts));
                if (!reply.Contains("Event-type")) Thread.Sleep(50);
            }
        }
    }
}
