/*
 * Accepts TCP connections on BindIP:BindPort and passes each accepted socket to a new
 * HandleClient, which relays it to ConnectPort on the upstream address. Name, BindPort and
 * ConnectPort must be set before Start. Start binds, listens and posts the first asynchronous
 * accept, and NewClient posts the next accept for each connection it takes.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Manager_Fix.Networking
{
    class Listener
    {
        private Socket ListenSocket;

        public String Name;
        public Int32 ConnectPort;
        public Int32 BindPort;

        public void Start()
        {
            try
            {
                IPAddress BindIP = IPAddress.Parse(Program.BindIP);
                IPEndPoint EndPoint = new IPEndPoint(BindIP, BindPort);
                Program.Writer.WriteLine(WriteType.Information, false, "Starting Listener -> {0}:{1}, Name -> {2}", BindIP, BindPort, Name);
                ListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ListenSocket.Bind(EndPoint);
                // Up to 1000 pending connections can queue before they are accepted.
                ListenSocket.Listen(1000);
                Program.Writer.WriteLine(WriteType.Information, true, "Started Listener -> {0}:{1}, Name -> {2}", BindIP, BindPort, Name);
                // Start returns right away, and accepted sockets are handled on callback threads.
                ListenSocket.BeginAccept(new AsyncCallback(NewClient), ListenSocket);
                Program.Writer.WriteLine(WriteType.Information, true, "Accepting Clients -> {0}", Name);
            }
            catch (Exception ex)
            {
                // A bind or parse failure, such as a port already in use, is only logged; no
                // accept is posted and the listener stays idle.
                Program.Writer.WriteLine(WriteType.Error, true, ex.Message);
            }
        }

        private void NewClient(IAsyncResult Result)
        {
            try
            {
                // The next accept is posted before EndAccept, so the listener keeps accepting even
                // if this connection throws.
                ListenSocket.BeginAccept(new AsyncCallback(NewClient), ListenSocket);
                Socket ClientSocket = ListenSocket.EndAccept(Result);
                // The instance is not stored; its constructor starts the relay, and its own socket
                // callbacks carry it on.
                new HandleClient(Name, ConnectPort, ClientSocket);
            }
            catch (Exception ex)
            {
                Program.Writer.WriteLine(WriteType.Error, true, ex.Message);
            }
        }
    }
}
