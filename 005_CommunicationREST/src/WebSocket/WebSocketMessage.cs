using System.Text;

namespace Communication.REST.WebSocket
{
	/// <summary>
	/// Holds one complete received message already decoded, so the source byte buffer can be reused
	/// afterwards.
	/// </summary>
	internal readonly struct WebSocketMessage
	{
		private static readonly Encoding ENCODING = new UTF8Encoding();

		public WebSocketMessage(in byte[] bytes, in int length)
		{
			// Only the first length bytes are decoded, because the passed array may be a larger
			// reused stream buffer.
			JsonString = ENCODING.GetString(bytes, 0, length);
		}

		/// <summary>
		/// Raw message bytes decoded into Json string.
		/// </summary>
		public string JsonString { get; }
	}
}
