using System;
using System.Collections.Generic;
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
        /// Sends one command and returns the reply; fails the test when the status is not Ok.
        /// </summary>
        public string Send(string command)
        {
            m_socket.Send(Encoding.UTF8.GetBytes(command));
            byte[] buffer = new byte[65536];
            string reply = Encoding.UTF8.GetString(buffer, 0, m_socket.Receive(buffer));
            Assert.StartsWith("Status: Ok", reply);
            return reply;
        }

        /// <summary>
        /// Polls the daemon's events until one holds every text given; fails after 20 seconds.
        /// </summary>
        public void WaitForEvent(params string[] texts)
        {
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                string reply = Send("pop-event");
                if (Array.TrueForAll(texts, reply.Contains)) return;
                Assert.True(DateTime.Now < deadline, "The phone did not report " + String.Join(", ", texts));
                if (reply.Contains("Size: 0")) Thread.Sleep(50);
            }
        }
    }
}
