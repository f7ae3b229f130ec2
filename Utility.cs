/*
 * Static helpers used across the service: logging, registry reads and writes that fall back to
 * defaults, an XML config file next to the assembly, machine-scoped DPAPI encryption, loopback
 * port probes, OS and RDP queries, a folder list file, JSON mapping and file-type checks. Config
 * values are read and written through reflection by field name, serialized by a single lock. Most
 * helpers catch exceptions, log them and return a default, -1, null or an empty string instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using LitJson;
using Microsoft.Win32;

namespace PocketCloudAgent
{
    public class Utility
    {
        /// <summary>
        /// Resolved against the assembly's folder, not the working directory.
        /// </summary>
        private const String CONFIG_FILE = "PocketCloudConfig.xml";
        private const String FOLDER_CONFIG_FILE = "FolderConfig.txt";
        /// <summary>
        /// Serializes config loads and saves within this process, so a read never sees a file that
        /// is only partly written.
        /// </summary>
        private static Object configLock = new Object();

        public static void LogMessage(String message)
        {
            TalnerelDebug.LogMessage(message);
        }

        public static int GetDWORDFromRegistry(RegistryKey root, String path, String name, int def)
        {
            // The stored value goes through Convert.ToInt32, so a string value made of digits also
            // converts.
            return Convert.ToInt32(GetRegistryValue(root, path, name, def));
        }

        public static String GetStringFromRegistry(RegistryKey root, String path, String name, String def)
        {
            return Convert.ToString(GetRegistryValue(root, path, name, def));
        }

        /// <summary>
        /// Returns def when the key or value is missing, or when opening the key fails.
        /// </summary>
        private static Object GetRegistryValue(RegistryKey root, String path, String name, Object def)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key != null)
                    {
                        return key.GetValue(name, def);
                    }
                }
            }
            catch (System.Exception e)
            {
                LogMessage("GetRegistryValue: " + e.Message);
            }
            return def;
        }

        public static int WriteStringValueToRegistry(RegistryKey root, String path, String name, String value)
        {
            return SetRegistryValue(root, path, name, value, RegistryValueKind.String);
        }

        public static int SetDWORDToRegistry(RegistryKey root, String path, String name, int value)
        {
            return SetRegistryValue(root, path, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// CreateSubKey creates the path if it is missing and opens it writable; returns 0 on
        /// success and -1 on failure.
        /// </summary>
        private static int SetRegistryValue(RegistryKey root, String path, String name, Object value, RegistryValueKind kind)
        {
            try
            {
                using (RegistryKey key = root.CreateSubKey(path))
                {
                    key.SetValue(name, value, kind);
                }
                return 0;
            }
            catch (System.Exception e)
            {
                LogMessage("SetRegistryValue: " + e.Message);
            }
            return -1;
        }

        public static int DeleteEntryFromRegistry(RegistryKey root, String path, String name)
        {
            try
            {
                // Opened writable; a missing key or missing value still counts as success.
                using (RegistryKey key = root.OpenSubKey(path, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(name, false);
                    }
                }
                return 0;
            }
            catch (System.Exception e)
            {
                LogMessage("DeleteEntryFromRegistry: " + e.Message);
            }
            return -1;
        }

        public static String GetApplicationPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static String GetConfigFilePath()
        {
            return Path.Combine(GetApplicationPath(), CONFIG_FILE);
        }

        /// <summary>
        /// Returns null when the file is missing; deserialization errors go to the callers, which
        /// catch them.
        /// </summary>
        private static ConfigClass LoadConfig()
        {
            String path = GetConfigFilePath();
            if (!File.Exists(path))
            {
                return null;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (ConfigClass)new XmlSerializer(typeof(ConfigClass)).Deserialize(stream);
            }
        }

        /// <summary>
        /// name must match a public string field of ConfigClass exactly. An unknown name makes
        /// GetField return null, and the exception that follows is logged and gives null. The file
        /// is read again on every call.
        /// </summary>
        public static String GetValueFromConfigFile(String name)
        {
            try
            {
                ConfigClass config;
                lock (configLock)
                {
                    config = LoadConfig();
                }
                if (config != null)
                {
                    return (String)typeof(ConfigClass).GetField(name).GetValue(config);
                }
            }
            catch (System.Exception e)
            {
                LogMessage("GetValueFromConfigFile(" + name + "): " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads, changes and rewrites the whole file under the lock, starting from a new
        /// ConfigClass when no file exists; File.Create truncates the old contents.
        /// </summary>
        public static void SetValueToConfigurationFile(String name, String value)
        {
            try
            {
                lock (configLock)
                {
                    ConfigClass config = LoadConfig() ?? new ConfigClass();
                    typeof(ConfigClass).GetField(name).SetValue(config, value);
                    using (FileStream stream = File.Create(GetConfigFilePath()))
                    {
                        new XmlSerializer(typeof(ConfigClass)).Serialize(stream, config);
                    }
                }
            }
            catch (System.Exception e)
            {
                LogMessage("SetValueToConfigurationFile(" + name + "): " + e.Message);
            }
        }

        /// <summary>
        /// A missing, null or non-numeric value gives def.
        /// </summary>
        public static int GetIntegerConfigValue(String name, int def)
        {
            int value;
            if (Int32.TryParse(GetValueFromConfigFile(name), out value))
            {
                return value;
            }
            return def;
        }

        /// <summary>
        /// LocalMachine scope lets any account on this machine decrypt the result, but not another
        /// machine; the output is Base64.
        /// </summary>
        public static String Encrypt(String text)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Returns "" when the text is not valid Base64 or cannot be unprotected here.
        /// </summary>
        public static String Decrypt(String text)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(data);
            }
            catch (System.Exception e)
            {
                LogMessage("Decrypt: " + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Binds loopback ports upward from start and returns the first that binds, or -1 if none
        /// below 65535 does. The port is released before returning, so it is known to be free only
        /// at the moment of the probe.
        /// </summary>
        public static int GetFreePortNumber(int start)
        {
            for (int port = start; port < IPEndPoint.MaxPort; port++)
            {
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
            return -1;
        }

        /// <summary>
        /// True if a loopback connection succeeds; a refused connection is logged and gives false.
        /// </summary>
        public static bool TestPortIsListening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                }
                return true;
            }
            catch (System.Exception e)
            {
                LogMessage("TestPortIsListening(" + port + "): " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Appends the product name to the caller's builder, then reports no support when it
        /// contains "Home" or "Starter", matched case-sensitively; an empty name gives true.
        /// </summary>
        public static bool IsRdpSupportedinCurrentOS(StringBuilder productName)
        {
            String product = GetStringFromRegistry(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "");
            productName.Append(product);
            return !(product.Contains("Home") || product.Contains("Starter"));
        }

        public static int GetRDPListeningPort()
        {
            // Falls back to 3389 when the registry value is missing.
            return GetDWORDFromRegistry(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp", "PortNumber", 3389);
        }

        public static String GetWebServerRootPath(CommandInfo.AppType appType)
        {
            // The enum name becomes part of the folder name, for example
            // "PocketCloudWebAPPTYPE_SERVICE"; CreateDirectory does nothing if the folder already
            // exists.
            String path = Path.Combine(Path.GetTempPath(), "PocketCloudWeb" + appType);
            Directory.CreateDirectory(path);
            return path;
        }

        public static int WriteFolderConfigFile(String folders)
        {
            try
            {
                // Replaces the whole file; returns StatusCode values as int.
                File.WriteAllText(Path.Combine(GetApplicationPath(), FOLDER_CONFIG_FILE), folders);
                return (int)StatusCode.STATUS_SUCCESS;
            }
            catch (System.Exception e)
            {
                LogMessage("WriteFolderConfigFile: " + e.Message);
            }
            return (int)StatusCode.STATUS_FAILED;
        }

        /// <summary>
        /// Returns "" when the file is missing or cannot be read.
        /// </summary>
        public static String ReadFolderConfigFile()
        {
            try
            {
                String path = Path.Combine(GetApplicationPath(), FOLDER_CONFIG_FILE);
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
            catch (System.Exception e)
            {
                LogMessage("ReadFolderConfigFile: " + e.Message);
            }
            return "";
        }

        public static void KillThread(Thread thread)
        {
            try
            {
                // Any exception from Abort is ignored.
                thread.Abort();
            }
            catch { }
        }

        public static void GetObjectFromJson(String json, ref Object obj)
        {
            // The target type is taken from obj's runtime type, so the caller passes an instance
            // of it; obj is then replaced by the new object.
            obj = JsonMapper.ToObject(json, obj.GetType());
        }

        public static CommandInfo.FileType IsFileOrDirectory(String path)
        {
            // A path that does not exist is reported as FILE.
            return Directory.Exists(path) ? CommandInfo.FileType.FOLDER : CommandInfo.FileType.FILE;
        }

        public static bool IsOfFileType(String path, CommandInfo.FileType type)
        {
            String extensions;
            if (type == CommandInfo.FileType.VIDEOFILES)
            {
                extensions = ".mp4 .avi .wmv .mov .mkv .mpg .mpeg .m4v .3gp ";
            }
            else if (type == CommandInfo.FileType.AUDIOFILES)
            {
                extensions = ".mp3 .wma .wav .m4a .aac .ogg .flac ";
            }
            else
            {
                return false;
            }
            String extension = Path.GetExtension(path).ToLowerInvariant();
            // Every extension in the list ends with a space, and the check appends one, so ".mp"
            // does not match ".mp4"; for example, "a.MP4" gives ".mp4 ", which is found. FILE and
            // FOLDER always give false.
            return extension.Length > 0 && extensions.Contains(extension + " ");
        }
    }
}
