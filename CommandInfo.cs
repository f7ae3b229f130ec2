/*
 * Enums shared by the service and its application: app kind, file kind, command codes, result
 * codes and startup mode.
 */
namespace PocketCloudAgent
{
    public class CommandInfo
    {
        public enum AppType
        {
            APPTYPE_SERVICE,
            APPTYPE_APPLICATION
        }

        public enum FileType
        {
            FILE,
            FOLDER,
            VIDEOFILES,
            AUDIOFILES
        }

        // The commands exchanged between the application and the service
        public enum CMD
        {
            /// <summary>
            /// Each command takes its value from ServiceAppComm, so both sides use identical
            /// numbers.
            /// </summary>
            CMD_LOGIN = ServiceAppComm.CMD_LOGIN,
            CMD_DESTROY = ServiceAppComm.CMD_DESTROY,
            CMD_SERVICE_STATE = ServiceAppComm.CMD_GETSTATE,
            CMD_VIRTUAL_CHANNEL = ServiceAppComm.CMD_VIRTUALCHANNEL,
            CMD_SET_VNC_PORT = ServiceAppComm.CMD_SETVNCPORT,
            CMD_SETSTARTUPTYPE = ServiceAppComm.CMD_SAVESTARTUPSETTINGS,
            CMD_NOTIFY_PORT = ServiceAppComm.CMD_SETNOTIFYPORT,
            CMD_FOLDERSTATE = ServiceAppComm.CMD_SAVEFOLDERCONFIG,
            CMD_SAVEFBENABLESETTINGS = ServiceAppComm.CMD_SAVEFBENABLESETTINGS,
            CMD_DEBUG_ENABLE = ServiceAppComm.CMD_CHANGEDEBUGSETTINGS
        }
    }

    /// <summary>
    /// Result of a command; 0 is success.
    /// </summary>
    public enum StatusCode
    {
        /// <summary>
        /// Utility casts these values to int for its return codes.
        /// </summary>
        STATUS_SUCCESS = 0,
        STATUS_FAILED = 1,
        STATUS_CHECK_NETWORK = 2,
        STATUS_CHECK_SERVER = 3
    }

    public enum StartupType
    {
        Manual = 0,
        Auto = 1
    }
}
