/*
 * Makes sure the configuration file exists, writing the embedded default if it is absent, and then
 * reads it line by line into the Settings dictionary. Program.Writer must already exist, since the
 * constructor logs through it.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Manager_Fix
{
    class FileSystem
    {
        public Dictionary<String, String> Settings = new Dictionary<String, String>();

        public FileSystem()
        {
            Program.Writer.WriteLine(WriteType.Information, false, "Attempting To Initialize FileSystem!");

            if (!File.Exists(Properties.Settings.Default.ConfigFile))
                File.WriteAllBytes(Properties.Settings.Default.ConfigFile, Properties.Resources.Config);

            LoadSettings();

            Program.Writer.WriteLine(WriteType.Information, true, "FileSystem Initialized!");
        }

        private void LoadSettings()
        {
            using (StreamReader Reader = new StreamReader(Properties.Settings.Default.ConfigFile))
            {
                String Data;

                while ((Data = Reader.ReadLine()) != null)
                {
                    // Skips comment lines and empty lines; a line holding only spaces is not empty
                    // and gets parsed.
                    if (!Data.StartsWith("//") && !Data.StartsWith("#") && !Data.StartsWith(";") && Data != "")
                    {
                        // "Byte_Size: 4096" gives key "Byte_Size" and value "4096". A line without
                        // ": " throws on Values[1], and a repeated key makes Add throw.
                        String[] Values = Data.Split(new string[] { ": " }, StringSplitOptions.None);
                        Settings.Add(Values[0], Values[1]);
                    }
                }
            }            
        }
    }
}
