namespace PocketCloudAgent
{
	// 웹 쓰레드 파라미터
	public class WPCWebThreadParams 
	{
		// 요청 번호
		public int    seqNo;

		// 요청 식별자
		public string transId = null;
	}
}
