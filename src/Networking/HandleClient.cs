/*
 * Relays one accepted client connection to the upstream server through a HandleServer that the
 * constructor creates. Each read from the client is forwarded with the server's Send, and the
 * server's reads come back through this class's Send. The first two reads from the client must
 * have fixed lengths, or the connection is closed as a crash. IsConnected is the flag the other
 * side checks before forwarding. A zero-length read, or a false flag on the other side, ends the
 * relay from this side.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Manager_Fix.Networking
{
    class HandleClient
    {
        private String Name;
        private Int32 ConnectPort;

        private IPEndPoint ClientEndPoint;
        private Socket ClientSocket;
        private Byte[] ClientBuffer;

        private HandleServer Server;

        public Boolean IsConnected = true;
        private Int32 PacketCount = 0;

        public HandleClient(String HandleName, Int32 HandleConnectPort, Socket HandleSocket)
        {
            Name = HandleName;
            ConnectPort = HandleConnectPort;
            ClientSocket = HandleSocket;
            ClientEndPoint = (IPEndPoint)HandleSocket.RemoteEndPoint;
            // The server side is created before the first receive, so Server exists when data
            // arrives. Its connect may still be pending, and that is why HandleServer.Send waits
            // for it.
            Server = new HandleServer(Name, ConnectPort, ClientEndPoint, this);
            Program.Writer.WriteBlank(true, "({0}) Has Connected -> {1}, Remote Port -> {2}", ClientEndPoint.Address, Name, ClientEndPoint.Port);
            Receive();
        }

        private void Receive()
        {
            try
            {
                // A fresh buffer is needed on every read, because the previous one was shrunk to
                // the last received length.
                ClientBuffer = new Byte[Program.Byte_Size];
                ClientSocket.BeginReceive(ClientBuffer, 0, ClientBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveMessage), ClientSocket);
            }
            catch (Exception ex)
            {
                DisconnectWithException(ex.Message);
            }
        }

        private void ReceiveMessage(IAsyncResult Result)
        {
            try
            {
                // The counter stops at 4, so it never grows without bound. Only the values 1 and 2
                // trigger the length checks below, and every later read goes straight to
                // forwarding.
                if (PacketCount < 4)
                   PacketCount++;

                Int32 Length = ClientSocket.EndReceive(Result);
                // Shrinking the array to the bytes received lets the Send calls, which send the
                // whole array, forward exactly what arrived.
                Array.Resize(ref ClientBuffer, Length);

                if (PacketCount == 1)
                {
                    // The first read must be exactly 85 bytes and the second exactly 3; any other
                    // length closes the client socket without forwarding.
                    if (Length != 85)
                    {
                        IsConnected = false;
                        Program.Writer.WriteBlank(true, "({0}) Has Disconnected -> {1}, World Manager Crash Detected!", ClientEndPoint.Address, Name);
                        Close();
                        return;
                    }
                }
                
                if (PacketCount == 2)
                {
                    if (Length != 3)
                    {
                        IsConnected = false;
                        Program.Writer.WriteBlank(true, "({0}) Has Disconnected -> {1}, World Manager Crash Detected!", ClientEndPoint.Address, Name);
                        Close();
                        return;
                    }
                }

                // A length of 0 means the client closed its side. The next receive is posted only
                // after forwarding, so reads are handled one at a time and in order.
                if (Length != 0 && Server.IsConnected)
                {
                    Server.Send(ClientBuffer, Length);
                    Receive();
                }
                else
                {
                    IsConnected = false;
                    Program.Writer.WriteBlank(true, "({0}) Has Disconnected -> {1}", ClientEndPoint.Address, Name);
                    Close();
                }
                    
            }
            catch (Exception ex)
            {
                DisconnectWithException(ex.Message);
            }
        }

        /// <summary>
        /// Any socket error while closing is swallowed, so Close can run more than once, from
        /// either side.
        /// </summary>
        public void Close()
        {
            try
            {
                ClientSocket.Disconnect(false);
                ClientSocket.Close();

                if (ClientSocket != null)
                    ClientSocket.Dispose();
            }
            catch
            {
            }
        }

        private void DisconnectWithException(String Message)
        {
            IsConnected = false;
            Close();
        }

        public void Send(Byte[] Buffer, Int32 Length)
        {
            try
            {
                   // The whole array is sent, so callers pass a buffer already sized to the data.
                   ClientSocket.Send(Buffer);
            }
            catch (Exception ex)
            {
                DisconnectWithException(ex.Message);
            }
        }
    }
}
