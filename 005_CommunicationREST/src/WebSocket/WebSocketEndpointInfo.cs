using System;
using System.Globalization;

namespace Communication.REST.WebSocket
{
	/// <summary>
	/// Immutable endpoint description; TryParse is the only place that derives the port and secure
	/// flag from a url.
	/// </summary>
	internal readonly struct WebSocketEndpointInfo
	{
		/// <summary>
		/// Port number of the web socket endpoint
		/// </summary>
		public int Port { get; }

		/// <summary>
		/// Some web sockets have both secure and non-secure mode so we need this
		/// </summary>
		public bool IsSecureWebSocket { get; }

		/// <summary>
		/// The full web socket url
		/// </summary>
		public string Url { get; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="port">Port of the endpoint.</param>
		/// <param name="isSecureWebSocket">Does the target support secure web sockets?</param>
		/// <param name="rawUrl">The full web socket url.</param>
		public WebSocketEndpointInfo(int port, bool isSecureWebSocket, string rawUrl)
		{
			// save port
			Port = port;

			// save secure socket mode
			IsSecureWebSocket = isSecureWebSocket;

			// url as is
			Url = rawUrl;
		}

		/// <summary>
		/// Tries to create web socket endpoint info from url string.
		/// </summary>
		/// <param name="webSocketUrl">Url string that contains port as the end value after last ':'.</param>
		/// <param name="result">Parsed endpoint info, default on failure.</param>
		/// <returns>True if parsing succeeded, false otherwise.</returns>
		public static bool TryParse(string webSocketUrl, out WebSocketEndpointInfo result)
		{
			if (string.IsNullOrWhiteSpace(webSocketUrl))
			{
				result = default;
				return false;
			}

			try
			{

				int port = int.Parse(webSocketUrl.Contains(':')
					? webSocketUrl.Substring(webSocketUrl.LastIndexOf(':') + 1, webSocketUrl.Length - (webSocketUrl.LastIndexOf(':') + 1))
					: webSocketUrl, NumberStyles.Integer, CultureInfo.InvariantCulture);

				// secure socket determined by url
				bool isSecureWebSocket = webSocketUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);

				result = new WebSocketEndpointInfo(port, isSecureWebSocket, webSocketUrl);
				return true;
			}
			catch
			{
				// Any exception, including an empty or overflowing port, yields default and false
				// instead of throwing.
				result = default;
				return false;
			}
		}
	}
}
