/*
 * Starts the relay. It sets up the console, loads the key/value configuration and copies settings
 * into static fields read by the networking classes. It then starts one Listener named Manager and
 * blocks on Console.ReadLine while the transfers run on asynchronous callbacks. Entering a line
 * returns from Main.
 */
using Manager_Fix.Networking;

using System;
using System.Text;

namespace Manager_Fix
{
    class Program
    {
        public static FileSystem FileSystem;
        public static ConsoleWriter Writer;

        public static String Database_Name;
        public static String Account_Database;
        public static String BindIP;
        public static String ConnectIP;

        public static Int32 Byte_Size;
        public static Int32 IPLastTime;

        static void Main(string[] Arguments)
        {
            // Height 32766 is just under Int16.MaxValue, the limit SetBufferSize accepts, giving
            // the longest scrollback for the log. Mono's terminal driver does not implement it.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Console.SetBufferSize(Console.BufferWidth, 32766);
            Console.Title = Properties.Settings.Default.Name;
            // Must come before FileSystem, whose constructor logs through Writer.
            Writer = new ConsoleWriter();
            FileSystem = new FileSystem();

            // A missing key throws KeyNotFoundException, and because nothing catches it, startup
            // stops.
            Database_Name = FileSystem.Settings["Database_Name"];
            Account_Database = FileSystem.Settings["Account_Database"];
            ConnectIP = FileSystem.Settings["Connect_IP"];
            BindIP = FileSystem.Settings["Bind_IP"];
            // This is the buffer size for each receive on both sides of every relay. A non-numeric
            // value throws FormatException.
            Byte_Size = Convert.ToInt32(FileSystem.Settings["Byte_Size"]);
            IPLastTime = Convert.ToInt32(FileSystem.Settings["IP_Last_Time"]);

            Listener Handle = new Listener();
            Handle.Name = "Manager";
            Handle.BindPort = Convert.ToInt32(FileSystem.Settings["Manager_Bind_Port"]);
            Handle.ConnectPort = Convert.ToInt32(FileSystem.Settings["Manager_Connect_Port"]);
            Handle.Start();

            Console.ReadLine();
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits and a space, e.g. {0x0A, 0xFF} gives "0A FF "
        /// with a trailing space.
        /// </summary>
        public static String BytesToHex(Byte[] Buffer)
        {
            StringBuilder Builder = new StringBuilder();

            foreach (Byte Value in Buffer)
                Builder.AppendFormat("{0:X2} ", Value);

            return Builder.ToString();
        }
    }
}
