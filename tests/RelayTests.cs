/*
 * Drives the program's real entry point and plays both the client and the world manager over
 * loopback sockets, so that config parsing, byte relaying, the crash filter and disconnect logging
 * are checked end to end. Start sets up a fresh working folder, an optional config file and a
 * captured console, then runs Main. Connect builds on Start: it listens as the manager on a free
 * port and points the relay at it. Read, Bytes and WaitForLog are shared helpers for sending,
 * checking and waiting. Relays from earlier tests keep running and write to whichever Log is
 * current, so log checks look for substrings only.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests change the working folder, Program's static fields and Console.Out.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Manager_Fix.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Replaced on every Start or console test. Console.SetOut is process-wide, so relays left
        /// running by earlier tests also write into the newest Log.
        /// </summary>
        private StringWriter Log;

        /// <summary>
        /// Runs Program.Main in a new working folder. Config is written as the config file first,
        /// unless it is null. Main returns at once on an empty input; the listener goes on running.
        /// </summary>
        private void Start(String Config)
        {
            // A random empty folder ensures no config file is already there, which
            // StartWritesDefaultConfigAndReadsIt relies on.
            String Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
            // The ConfigFile setting is a relative path, so it resolves against this folder.
            Environment.CurrentDirectory = Folder;

            if (Config != null)
                File.WriteAllText(Properties.Settings.Default.ConfigFile, Config);

            Log = new StringWriter();
            Console.SetOut(Log);
            Console.SetIn(new StringReader(""));
            // Main is called with an empty argument array, the same way the runtime would call it.
            typeof(Program).Assembly.EntryPoint.Invoke(null, new Object[] { new String[0] });
        }

        private static String Config(Int32 BindPort, Int32 ConnectPort)
        {
            // The first four lines cover three comment styles and a blank line, so the parser must
            // skip all of them before reaching the key-value pairs.
            return String.Format("// Test config\n# Comment\n; Comment\n\nDatabase_Name: TestDatabase\nAccount_Database: TestAccount\nConnect_IP: 127.0.0.1\nBind_IP: 127.0.0.1\nByte_Size: 1024\nIP_Last_Time: 5\nManager_Bind_Port: {0}\nManager_Connect_Port: {1}\n", BindPort, ConnectPort);
        }

        private static Int32 FreePort()
        {
            // Port 0 lets the OS choose a free port. The probe is stopped right away so the relay
            // can bind that port itself.
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            Int32 Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            return Port;
        }

        /// <summary>
        /// Starts the program in front of a test manager, connects a client and waits until the
        /// manager has accepted the relay's connection.
        /// </summary>
        private void Connect(out TcpClient Client, out TcpClient Manager)
        {
            TcpListener ManagerListener = new TcpListener(IPAddress.Loopback, 0);
            ManagerListener.Start();
            Int32 BindPort = FreePort();
            // The relay's connect port is the port of this test's manager listener, so the relay's
            // outgoing connection lands here.
            Start(Config(BindPort, ((IPEndPoint)ManagerListener.LocalEndpoint).Port));

            // The accept is started before the client connects because the relay only dials the
            // manager once a client arrives.
            Task<TcpClient> Accept = ManagerListener.AcceptTcpClientAsync();
            Client = new TcpClient("127.0.0.1", BindPort);
            Assert.True(Accept.Wait(5000));
            Manager = Accept.Result;
            // Stopping the listener does not close Manager, which has already been accepted.
            ManagerListener.Stop();
            // These timeouts make Read fail with a SocketException instead of hanging if the relay
            // forwards too little data.
            Client.Client.ReceiveTimeout = 5000;
            Manager.Client.ReceiveTimeout = 5000;
        }

        private static Byte[] Read(TcpClient Peer, Int32 Count)
        {
            Byte[] Buffer = new Byte[Count];
            Int32 Offset = 0;

            while (Offset < Count)
            {
                Int32 Length = Peer.Client.Receive(Buffer, Offset, Count - Offset, SocketFlags.None);
                // A Receive result of 0 means the peer closed the connection before Count bytes
                // arrived.
                Assert.NotEqual(0, Length);
                Offset += Length;
            }

            return Buffer;
        }

        private static Byte[] Bytes(Int32 Count, Byte First)
        {
            Byte[] Buffer = new Byte[Count];

            for (Int32 Index = 0; Index < Count; Index++)
                Buffer[Index] = (Byte)(First + Index);

            return Buffer;
        }

        private void WaitForLog(String Text)
        {
            // Checks up to 50 times, 100 ms apart, which is about five seconds before the final
            // assert reports the failure.
            for (Int32 Tries = 0; Tries < 50 && !Log.ToString().Contains(Text); Tries++)
                Thread.Sleep(100);

            Assert.Contains(Text, Log.ToString());
        }

        [Fact]
        public void StartWritesDefaultConfigAndReadsIt()
        {
            Start(null);

            // When no config file is present, Main writes the embedded resource out byte for byte
            // and then reads it back.
            Assert.Equal(Properties.Resources.Config, File.ReadAllBytes(Properties.Settings.Default.ConfigFile));
            Assert.Equal("127.0.0.1", Program.ConnectIP);
            Assert.Equal("Manager", Program.Database_Name);
            Assert.Contains("(Info) Attempting To Initialize FileSystem!", Log.ToString());
            Assert.Contains("(Info) FileSystem Initialized!", Log.ToString());
            Assert.Contains("(Info) Starting Listener -> 127.0.0.1:", Log.ToString());
        }

        [Fact]
        public void StartSkipsCommentsAndLogsBindFailure()
        {
            // Holding this port makes the relay's bind fail, while the config values are still
            // parsed first.
            TcpListener Taken = new TcpListener(IPAddress.Loopback, 0);
            Taken.Start();

            try
            {
                Start(Config(((IPEndPoint)Taken.LocalEndpoint).Port, FreePort()));
            }
            finally
            {
                Taken.Stop();
            }

            Assert.Equal("TestDatabase", Program.Database_Name);
            Assert.Equal(5, Program.IPLastTime);
            Assert.Contains("(Error) ", Log.ToString());
            Assert.DoesNotContain("Started Listener", Log.ToString());
        }

        [Fact]
        public void RelayForwardsBothWays()
        {
            TcpClient Client, Manager;
            Connect(out Client, out Manager);

            using (Client)
            using (Manager)
            {
                WaitForLog(String.Format("(127.0.0.1) Has Connected -> Manager, Remote Port -> {0}", ((IPEndPoint)Client.Client.LocalEndPoint).Port));

                // Each chunk is read in full before the next one is sent, so the manager can check
                // chunk boundaries one by one.
                foreach (Byte[] Data in new Byte[][] { Bytes(85, 1), Bytes(3, 100), Bytes(200, 7) })
                {
                    Client.Client.Send(Data);
                    Assert.Equal(Data, Read(Manager, Data.Length));
                }

                Byte[] Reply = Bytes(50, 30);
                Manager.Client.Send(Reply);
                Assert.Equal(Reply, Read(Client, Reply.Length));
            }
        }

        /// <summary>
        /// With 84 bytes, the client is dropped on its first packet and nothing is forwarded. With
        /// 85 bytes, that packet is forwarded, and a following 4-byte packet causes the drop.
        /// </summary>
        [Theory]
        [InlineData(84, 0)]
        [InlineData(85, 4)]
        public void CrashFilterDropsClient(Int32 FirstSize, Int32 SecondSize)
        {
            TcpClient Client, Manager;
            Connect(out Client, out Manager);

            using (Client)
            using (Manager)
            {
                Client.Client.Send(Bytes(FirstSize, 1));

                // A second size of 0 drops the client on its first read.
                if (SecondSize != 0)
                {
                    Read(Manager, FirstSize);
                    Client.Client.Send(Bytes(SecondSize, 1));
                }

                // A Receive result of 0 shows that the relay closed the client side.
                Assert.Equal(0, Client.Client.Receive(new Byte[16]));
                WaitForLog("(127.0.0.1) Has Disconnected -> Manager, World Manager Crash Detected!");
                // The pause gives any wrongly forwarded bytes time to arrive before Available is
                // checked.
                Thread.Sleep(200);
                Assert.Equal(0, Manager.Available);
            }
        }

        [Fact]
        public void ClientCloseIsLogged()
        {
            TcpClient Client, Manager;
            Connect(out Client, out Manager);

            // Client is closed explicitly inside the block, so only Manager is disposed here.
            using (Manager)
            {
                Client.Client.Send(Bytes(85, 1));
                Read(Manager, 85);
                Client.Client.Send(Bytes(3, 1));
                Read(Manager, 3);
                Client.Close();

                // Ending the match with NewLine keeps it from matching the longer "Crash Detected"
                // line.
                WaitForLog("(127.0.0.1) Has Disconnected -> Manager" + Environment.NewLine);
            }
        }

        [Fact]
        public void ManagerCloseClosesClient()
        {
            TcpClient Client, Manager;
            Connect(out Client, out Manager);

            using (Client)
            {
                Manager.Close();

                Assert.Equal(0, Client.Client.Receive(new Byte[16]));
                WaitForLog("(Manager) Has Disconnected -> 127.0.0.1");
            }
        }

        [Fact]
        public void ConsoleWriterFormatsLines()
        {
            Log = new StringWriter();
            Console.SetOut(Log);
            String Stamp = DateTime.Now.ToString("dd:MM || HH:mm");
            ConsoleWriter Writer = new ConsoleWriter();

            Writer.WriteLine(WriteType.Information, false, "Value {0}", 1);
            // A value cast outside the named WriteType members is logged as "(Unknown)". True adds
            // an extra line break after the text.
            Writer.WriteLine((WriteType)7, true, "Other");
            Writer.WriteBlank(false, "Blank");

            // Relays of earlier tests may still log, so each line is looked for on its own.
            Assert.Contains(String.Format("[{0}] (Info) Value 1{1}", Stamp, Environment.NewLine), Log.ToString());
            Assert.Contains(String.Format("[{0}] (Unknown) Other{1}{1}", Stamp, Environment.NewLine), Log.ToString());
            Assert.Contains(String.Format("[{0}] Blank{1}", Stamp, Environment.NewLine), Log.ToString());
        }

        [Fact]
        public void BytesToHexGivesSpacedPairs()
        {
            // Each byte becomes two uppercase hex digits followed by a space, so the result ends
            // with a trailing space.
            Assert.Equal("0A FF ", Program.BytesToHex(new Byte[] { 0x0A, 0xFF }));
        }
    }
}
