/*
 * Opens the outbound TCP connection to Program.ConnectIP on the listener's connect port, then
 * relays everything read from it back to the owning HandleClient. Connect starts an asynchronous
 * connect, and Connected completes it and starts the receive loop. Send blocks on the connect's
 * wait handle, so client data can arrive before the connection is up. A zero-length read or a
 * disconnected client logs the disconnect and closes both sockets. Any exception only marks this
 * side disconnected and closes its own socket; the client notices on its next read through
 * IsConnected.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Manager_Fix.Networking
{
    class HandleServer
    {
        private String Name;
        private Int32 ConnectPort;

        private Socket ServerSocket;
        private Byte[] ServerBuffer;
        /// <summary>
        /// Kept so Send can wait until the asynchronous connect has finished.
        /// </summary>
        private IAsyncResult ConnectResult;

        private IPEndPoint ClientEndPoint;
        private HandleClient Client;

        public Boolean IsConnected = true;

        public HandleServer(String HandleName, Int32 HandleConnectPort, IPEndPoint HandleEndPoint, HandleClient HandleClient)
        {
            Name = HandleName;
            ConnectPort = HandleConnectPort;
            ClientEndPoint = HandleEndPoint;
            Client = HandleClient;
            Connect();
        }

        private void Connect()
        {
            try
            {
                // A malformed ConnectIP throws here; the catch marks this side disconnected, and
                // the client drops the connection on its next read.
                IPAddress ServerIP = IPAddress.Parse(Program.ConnectIP);
                IPEndPoint ServerEndPoint = new IPEndPoint(ServerIP, ConnectPort);
                // IPv4 TCP only, matching the listener.
                ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ConnectResult = ServerSocket.BeginConnect(ServerEndPoint, new AsyncCallback(Connected), ServerSocket);
            }
            catch (Exception ex)
            {
                DisconnectWithException(ex.Message);
            }
        }

        private void Connected(IAsyncResult Result)
        {
            try
            {
                // EndConnect throws if the connect failed. The catch then leaves IsConnected
                // false, and the receive loop never starts.
                ServerSocket.EndConnect(Result);
                Receive();
            }
            catch (Exception ex)
            {
                DisconnectWithException(ex.Message);
            }
        }

        private void Receive()
        {
            try
            {
                // A new buffer is allocated for each read, because the previous one was resized to
                // the last length.
                ServerBuffer = new Byte[Program.Byte_Size];
                ServerSocket.BeginReceive(ServerBuffer, 0, ServerBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveMessage), ServerSocket);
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
                Int32 Length = ServerSocket.EndReceive(Result);
                // The array now holds exactly the received bytes, and Client.Send sends it whole.
                Array.Resize(ref ServerBuffer, Length);

                if (Length != 0 && Client.IsConnected)
                {
                    Client.Send(ServerBuffer, Length);
                    Receive();
                }
                else
                {
                    IsConnected = false;
                    // This message lists Name first and the client address second, the reverse of
                    // HandleClient's messages.
                    Program.Writer.WriteBlank(true, "({0}) Has Disconnected -> {1}", Name, ClientEndPoint.Address);
                    // The client is closed first, so both directions of the relay end together.
                    Client.Close();
                    Close();
                }
                    
            }
            catch (Exception ex)
            {
                DisconnectWithException(ex.Message);
            }
        }

        private void Close()
        {
            try
            {
                // Disconnect throws on a socket whose connect failed, which would skip Close.
                if (ServerSocket.Connected)
                    ServerSocket.Disconnect(false);
                ServerSocket.Close();

                if (Client != null)
                    ServerSocket.Dispose();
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

        public void Send(byte[] Buffer, int Length)
        {
            try
            {
                // A client may send before the connect completes, so the send waits for it.
                ConnectResult.AsyncWaitHandle.WaitOne();
                // Sends the whole array, which the client side has already sized to the received
                // length.
                ServerSocket.Send(Buffer);
            }
            catch (Exception ex)
            {
                // A send failure is logged and ends this side like any other failure.
                Program.Writer.WriteLine(WriteType.Error, true, ex.Message);
                DisconnectWithException(ex.Message);
            }
        }
    }
}
