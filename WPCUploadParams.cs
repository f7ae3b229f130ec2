using System.Net.Sockets;

namespace PocketCloudAgent
{
    // 업로드 요청 파라미터
    public class WPCUploadParams
    {
        // 요청 WAS 명
        public Channel wysebChannel = null;

        // 요청 번호
        public int seqNo;

        // 요청 스트림
        public byte[] request = null;
    }
}
