using Manager_Fix.Networking;

using System;
using System.Text;

namespace Manager_Fix
{
    class Program
    {
        public static FileSystem System;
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
            Writer = new ConsoleWriter();
            // FileSystem logs through Writer, so Writer must exist first.
            System = new FileSystem();

            // Every key read here must be in the config. A missing key or a non-numeric number
            // throws and ends startup.
            Database_Name = System.Settings["Database_Name"];
            Account_Database = System.Settings["Account_Database"];
            ConnectIP = System.Settings["Connect_IP"];
            BindIP = System.Settings["Bind_IP"];
            // Largest number of bytes taken by a single read on either side of a relay.
            Byte_Size = Convert.ToInt32(System.Settings["Byte_Size"]);
            IPLastTime = Convert.ToInt32(System.Settings["IP_Last_Time"]);

            Listener Handle = new Listener();
            Handle.Name = "Manager";
            Handle.BindPort = Convert.ToInt32(System.Settings["Manager_Bind_Port"]);
            Handle.ConnectPort = Convert.ToInt32(System.Settings["Manager_Connect_Port"]);
            Handle.Start();

            // All networking runs on thread-pool callbacks, so the process lives until Enter is
            // pressed.
            Console.ReadLine();
        }

        /// <summary>
        /// For example, {0x0A, 0xFF} gives "0A FF " with a trailing space.
        /// </summary>
        public static String BytesToHex(Byte[] Buffer)
        {
            String Data = String.Empty;
            StringBuilder Builder = new StringBuilder(Data);

            foreach (Byte Bit in Buffer)
                Builder.AppendFormat("{0:X2} ", Bit);

            return Convert.ToString(Builder);
        }
    }
}
