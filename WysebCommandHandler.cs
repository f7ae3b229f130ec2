/*
 * Parses each incoming message as UTF-8 JSON and dispatches on its "command" field: list, icon or
 * video. It then sends one JSON answer back over the channel it was built with. Listing and video
 * both check paths against the shared WysebAccessList, and the icon indexes in list entries are
 * the ones the icon command turns into image data through IconHelper. Starting a video makes a
 * folder named by a new stream id under the web server path and renders the first 10-second
 * segment with ffmpeg. SeekVideoStream then renders later segments of that same video on request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using LitJson;

namespace PocketCloudAgent
{
    /// <summary>
    /// Answers the JSON requests of the remote file browser: list, icon and video.
    /// </summary>
    public class WysebCommandHandler : CommandHandlerIntf
    {
        private Channel channel;
        private IconHelper iconHelper;
        private WysebAccessList accessList;
        private String webServerPath;
        /// <summary>
        /// Set by StartVideo. SeekVideoStream builds its folder path from it, so seeking needs a
        /// started video.
        /// </summary>
        public String streamId = null;
        private String videoPath = null;

        public WysebCommandHandler(Channel channel, ref IconHelper iconhelper, ref WysebAccessList accesslist, String key,
            String webserverpath, int webserverport, CommandInfo.AppType apptype)
        {
            this.channel = channel;
            iconHelper = iconhelper;
            accessList = accesslist;
            webServerPath = webserverpath;
        }

        public int CommandHandler(String addr, byte[] data, int length)
        {
            JsonData response = new JsonData();
            try
            {
                JsonData request = JsonMapper.ToObject(Encoding.UTF8.GetString(data, 0, length));
                String command = (String)request["command"];
                response["command"] = command;
                // The result is set to failed before dispatch, so an unknown command, a refused
                // path or an exception leaves STATUS_FAILED in the answer. Only the handlers'
                // success paths overwrite it.
                response["result"] = (int)StatusCode.STATUS_FAILED;
                if (command == "list")
                {
                    ListFolder((String)request["path"], response);
                }
                else if (command == "icon")
                {
                    // The index is one that a list entry's "icon" field gave out earlier.
                    byte[] icon = iconHelper.GetIconData((int)request["index"], (int)request["width"], (int)request["height"]);
                    response["data"] = Convert.ToBase64String(icon);
                    response["result"] = (int)StatusCode.STATUS_SUCCESS;
                }
                else if (command == "video")
                {
                    StartVideo((String)request["path"], response);
                }
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("WysebCommandHandler: " + e.Message);
            }
            // An answer is built and sent even after an exception, holding whatever fields were
            // set before the failure.
            byte[] answer = Encoding.UTF8.GetBytes(response.ToJson());
            return channel.SendData(addr, answer, answer.Length);
        }

        private void ListFolder(String path, JsonData response)
        {
            JsonData entries = new JsonData();
            entries.SetJsonType(JsonType.Array);
            // An empty path lists the shared folders themselves as the top level. Any other path
            // must be inside a shared folder and exist.
            if (path.Length == 0)
            {
                foreach (String folder in accessList.GetFolders())
                {
                    entries.Add(MakeEntry(new DirectoryInfo(folder)));
                }
            }
            else
            {
                if (!accessList.IsAccessible(path) || !Directory.Exists(path))
                {
                    // Returning here leaves no "entries" field and keeps the failed result.
                    return;
                }
                foreach (FileSystemInfo item in new DirectoryInfo(path).GetFileSystemInfos())
                {
                    entries.Add(MakeEntry(item));
                }
            }
            response["entries"] = entries;
            response["result"] = (int)StatusCode.STATUS_SUCCESS;
        }

        private JsonData MakeEntry(FileSystemInfo item)
        {
            JsonData entry = new JsonData();
            entry["name"] = item.Name;
            entry["path"] = item.FullName;
            entry["folder"] = item is DirectoryInfo;
            // Folders always report size 0, and files report their length in bytes.
            entry["size"] = (item is FileInfo) ? ((FileInfo)item).Length : 0L;
            entry["icon"] = iconHelper.GetFileIconIndex(item.FullName);
            return entry;
        }

        private void StartVideo(String path, JsonData response)
        {
            // The file must be shared, exist and have a video file type, or the answer stays
            // failed.
            if (!accessList.IsAccessible(path) || !File.Exists(path) || !Utility.IsOfFileType(path, CommandInfo.FileType.VIDEOFILES))
            {
                return;
            }
            videoPath = path;
            // The "N" format gives 32 hex digits with no dashes, usable as both a folder name and
            // a URL path segment.
            streamId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(webServerPath, streamId));
            // This blocks until ffmpeg finishes the first segment, so the returned URL points at a
            // file that exists if ffmpeg succeeded.
            SeekVideoStream(0);
            response["url"] = "/" + streamId + "/file00.mp4";
            response["result"] = (int)StatusCode.STATUS_SUCCESS;
        }

        /// <summary>
        /// Makes the 10-second segment fileNN.mp4 of the current video unless it is there already.
        /// </summary>
        public void SeekVideoStream(int sequence)
        {
            // The sequence is padded to at least two digits: 3 gives file03.mp4 and 123 gives
            // file123.mp4. An existing segment is not rendered again.
            String segment = Path.Combine(Path.Combine(webServerPath, streamId), "file" + sequence.ToString("00") + ".mp4");
            if (File.Exists(segment))
            {
                return;
            }
            // Segment N starts at N*10 seconds and lasts 10; for example, sequence 3 gives -ss 30
            // -t 10. Size and bitrates fall back to 320x240, 256k and 64k when the config has no
            // value.
            String arguments = String.Format("-y -v error -ss {0} -t 10 -i \"{1}\" -vf scale={2}:{3} -b:v {4} -b:a {5} -f mp4 \"{6}\"",
                sequence * 10, videoPath,
                Utility.GetIntegerConfigValue("VideoWidth", 320), Utility.GetIntegerConfigValue("VideoHeight", 240),
                Utility.GetValueFromConfigFile("VideoBitrate") ?? "256k", Utility.GetValueFromConfigFile("AudioBitrate") ?? "64k",
                segment);
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("ffmpeg", arguments);
                start.UseShellExecute = false;
                // The call waits for ffmpeg to exit. If ffmpeg cannot start, the failure is only
                // logged and no segment appears.
                Process.Start(start).WaitForExit();
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("SeekVideoStream: " + e.Message);
            }
        }
    }
}
