/*
 * Holds a network connection bookmark stored as a settings file: a display name, a provider type,
 * and the address, port, serial-line or phone fields that type uses. The file-path constructor
 * parses the whole file through ConfigFile, and Parse reads every key whatever the type.
 * CreateFromTemplate writes only the keys for the current Type. Saves default to unencrypted
 * output, and bookmarks built in memory have no FilePath until saved to an explicit path.
 */
using System;
using System.IO;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
    public class ServerBookmark : ConfigFile
    {
        public ServerConnection connection;
        public string Name       { get; set; }
        public string Type       { get; set; }
        public string Address    { get; set; }
        public int PortNumber    { get; set; }
        public int BaudRate      { get; set; }
        public string Parity     { get; set; }
        public string StopBits   { get; set; }
        public string FlowControl { get; set; }
        public string PhoneNumber { get; set; }

        public ServerBookmark()
        {
            
        }
        /// <summary>
        /// Builds an in-memory WinSock bookmark; with no FilePath, the parameterless Save returns
        /// null.
        /// </summary>
        public ServerBookmark(string name, string address, int portNumber)
        {
            Name = name;
            Type = "WinSock";
            Address = address;
            PortNumber = portNumber;
        }
        public ServerBookmark(string filePath)
        {
            this.FilePath = filePath;
            // If reading fails, Settings becomes null and the first GetSettingValue in Parse
            // throws; Parse logs this and every property keeps its default.
            base.Settings = base.ParseSettings();
            Parse();
        }
        private void Parse()
        {
            try
            {
                // The file key Description holds the menu name; CreateFromTemplate writes it back
                // under the same key.
                Name = GetSettingValue("Description");
                Type = GetSettingValue("Type");
                Address = GetSettingValue("Address");
                // Serial bookmarks reuse PortNumber as the COM port number, as the template's
                // Serial branch shows.
                PortNumber = GetSettingValue("PortNumber").ToInt();
                BaudRate = GetSettingValue("BaudRate").ToInt();
                Parity = GetSettingValue("Parity");
                StopBits = GetSettingValue("StopBits");
                FlowControl = GetSettingValue("FlowControl");
                PhoneNumber = GetSettingValue("PhoneNumber");
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? "");
            }
        }
        public string Save()
        {
            // This check covers only the parameterless overload. A bookmark made by FromScratch or
            // the name/address/port constructor must first be saved with an explicit path, which
            // sets FilePath.
            if (FilePath == null)
                return null;

            return Save(this.FilePath);
        }
        public string Save(string outputPath, ConfigFile.OutputType outputType = ConfigFile.OutputType.Unencrypted)
        {
            string saveThis = this.CreateFromTemplate();
            base.SaveToFile(saveThis, outputPath, outputType);
            return saveThis;
        }
        public string SaveRaw()
        {
            return SaveRaw(this.FilePath);
        }
        public string SaveRaw(string outputPath, ConfigFile.OutputType outputType = ConfigFile.OutputType.Unencrypted)
        {
            string content = base.RawConfig;
            base.SaveToFile(content, outputPath, outputType);
            return content;
        }
        private string CreateFromTemplate()
        {
            string newConfig = "";
            newConfig += "//\tNetwork Provider Config File" + "\r\n";
            newConfig += "//\t(C) Copyright Digital Illusions CE AB 1998" + "\r\n";
            newConfig += "\r\n";
            newConfig += "Description\t\t" + this.Name + "\t// Name in menu < 31 chars" + "\r\n";
            newConfig += "Type\t\t\t" + this.Type + "\t// IPX/TCP/DialUp/Serial/WinSock - Provider type" + "\r\n";
            newConfig += "\r\n";
            // The case-sensitive switch emits only the fields belonging to the chosen Type. A Type
            // such as "winsock", or any unknown value, saves just the header, description and type
            // lines. Example: a TCP bookmark keeps Address but its PortNumber is not written.
            switch (this.Type)
            {
                case "WinSock":
                    newConfig += "Address\t\t\t" + this.Address + "\t// IP Address (ex. 127.0.0.1 or game.com)" + "\r\n";
                    newConfig += $"PortNumber\t\t{this.PortNumber}\t\t// Portnumber (ex. 16000)" + "\r\n";
                    break;
                case "TCP":
                    newConfig += "Address\t\t\t" + this.Address + "\t// IP Address (ex. 127.0.0.1 or game.com)" + "\r\n";
                    break;
                case "Serial":
                    newConfig += $"PortNumber\t\t{this.PortNumber}\t// 1/2/3/4 Com port number" + "\r\n";
                    newConfig += $"BaudRate\t\t{this.BaudRate}\t// 38400/56000/57600/115200/128000/256000 - Baud rate" + "\r\n";
                    newConfig += "Parity\t\t\t" + this.Parity + "\t// None/Odd/Even/Mask - parity check" + "\r\n";
                    newConfig += "StopBits\t\t" + this.StopBits + "\t// 1/2/1-5 - Stop bits" + "\r\n";
                    newConfig += "FlowControl\t\t" + this.FlowControl + "\t// NONE/DTR/RTSDTR/RTS/XONXOFF - Flow control" + "\r\n";
                    break;
                case "DialUp":
                    newConfig += "PhoneNumber\t\t" + this.PhoneNumber + "\t// Phone number (ex. 12345)" + "\r\n";
                    break;
                case "IPX":
                    //no data
                    break;
            }
            newConfig += "\r\n";
            return newConfig;
        }
        public static ServerBookmark FromScratch()
        {
            // 16000 matches the example port given in the WinSock template comment.
            return new ServerBookmark("New Bookmark", "localhost", 16000);
        }
    }
}
