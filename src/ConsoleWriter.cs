/*
 * Writes timestamped, coloured log lines to the console. WriteLine tags each line with a level
 * name and colour chosen from WriteType, while WriteBlank writes untagged text in dark cyan. Both
 * build the full string before taking the shared lock, so only the colour change and the writes
 * are serialized between threads.
 */
using System;

namespace Manager_Fix
{
    /// <summary>
    /// Log level; WriteName turns it into the bracketed tag and WriteColor into the text colour.
    /// </summary>
    enum WriteType
    {
        Information,
        Error,
        Debug
    }
    class ConsoleWriter
    {
        // Relays log from several threads, so a colour and its line are written together.
        private Object Lock = new Object();

        /// <summary>
        /// Message is a composite format string filled from Arguments, so literal braces in it must
        /// be doubled. For example, Information at 14:07 on 5 March prints "[05:03 || 14:07] (Info)
        /// text" in green, and NewLine adds an empty line after it.
        /// </summary>
        public void WriteLine(WriteType Type, Boolean NewLine, String Message, params object[] Arguments)
        {
            String Output = String.Format(Message, Arguments);
            String Name = WriteName(Type);
            String Final = String.Format("[{0}] ({1}) {2}", DateTime.Now.ToString("dd:MM || HH:mm"), Name, Output);
            ConsoleColor Color = WriteColor(Type);
            lock (Lock)
            {
                Console.ForegroundColor = Color;
                Console.WriteLine(Final);

                if (NewLine)
                    Console.WriteLine();
            }
        }

        public void WriteBlank(bool NewLine, string Message, params object[] Arguments)
        {
            String Output = String.Format(Message, Arguments);
            // Same timestamp as WriteLine but with no level tag, e.g. "[05:03 || 14:07] text".
            String Final = String.Format("[{0}] {1}", DateTime.Now.ToString("dd:MM || HH:mm"), Output);
            lock (Lock)
            {
                Console.ForegroundColor = ConsoleColor.DarkCyan;
                Console.WriteLine(Final);

                if (NewLine)
                    Console.WriteLine();
            }
        }

        private ConsoleColor WriteColor(WriteType Type)
        {
            switch (Type)
            {
                case WriteType.Information:
                    return ConsoleColor.Green;

                case WriteType.Debug:
                    return ConsoleColor.Magenta;

                case WriteType.Error:
                    return ConsoleColor.Red;

                // Reached only for values outside the three named members, such as a cast integer;
                // these print in white.
                default:
                    return ConsoleColor.White;
            }
        }

        private String WriteName(WriteType Type)
        {
            switch (Type)
            {
                case WriteType.Information:
                    return "Info";

                case WriteType.Debug:
                    return "Debug";

                case WriteType.Error:
                    return "Error";

                // Pairs with the white colour above, so an unknown level shows as "(Unknown)".
                default:
                    return "Unknown";
            }
        }
    }
}
