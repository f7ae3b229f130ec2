using System;

namespace PocketCloudAgent
{
	// 쓰레드 풀 파라미터
	public class WPCThreadPoolParams
	{
		// 요청 WAS 명
		public Channel wysebChannel = null;

		// 요청 번호
		public int    seqNo;

		// 쓰레드풀에 넘겨줄 JSON 요청
        public String jsonRequest = null;
	}
}
