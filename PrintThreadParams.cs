namespace PocketCloudAgent
{
	// 인쇄 쓰레드 파라미터
	public class PrintThreadParams
	{
		// 요청 번호
		public int    seqNo;

		// 파일 명
		public string fileName     = null;

		// 프린터 명
		public string printerName  = null;

		// 요청 WAS 이름
		public Channel wysebChannel = null;
	}
}
