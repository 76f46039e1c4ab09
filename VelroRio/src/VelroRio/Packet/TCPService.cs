using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using EvreRio;

namespace VelroRio.Packet
{
	/// <summary>
	/// The update server's TCP lines: OpenServer connects, one request is sent on that connection and
	/// Close ends it. A request is a line of UTF-8 text, its fields separated by TAB and ended by '\n';
	/// the answer is one such line. Nothing here throws: every failure is Error_Unknown_Update_Server.
	/// </summary>
	internal static class TCPService
	{
		/// <summary>
		/// Connects to host:port; false when the host is unknown or no address of it takes the connection.
		/// </summary>
		public static bool OpenServer( string host, int port )
		{
			Close();
			if ( String.IsNullOrEmpty( host ) )
				return false;

			IPAddress[] addresses;
			try
			{
				addresses = Dns.GetHostAddresses( host );
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "TCPService.OpenServer", ex.Message );
				return false;
			}

			foreach ( IPAddress address in addresses )
			{
				TcpClient client = new TcpClient( address.AddressFamily );
				try
				{
					IAsyncResult connect = client.BeginConnect( address, port, null, null );
					if ( connect.AsyncWaitHandle.WaitOne( CONNECT_TIMEOUT * 1000 ) )
					{
						client.EndConnect( connect );
						m_client = client;
						return true;
					}
				}
				catch ( Exception ex )
				{
					UpdateLog.WriteLog( "TCPService.OpenServer", ex.Message );
				}
				client.Close();
			}
			return false;
		}

		/// <summary>
		/// URL request: "OK cdnUrl key delaySeconds" gives OK with the out values, "BUSY" gives OK_Delay.
		/// </summary>
		public static UpdateServerResult GetDownloadKeyAndURL( string uniqueID, string product, string pidKey, bool flag, out string cdnUrl, out string key, out int delaySeconds, int time )
		{
			cdnUrl = String.Empty;
			key = String.Empty;
			delaySeconds = 0;

			string[] answer = Request( time, "URL", uniqueID, product, pidKey, ToFlag( flag ) );
			if ( answer == null )
				return UpdateServerResult.Error_Unknown_Update_Server;

			if ( answer.Length == 1 && answer[0] == "BUSY" )
				return UpdateServerResult.OK_Delay;

			int delay;
			if ( answer.Length != 4 || answer[0] != "OK" || !Int32.TryParse( answer[3], out delay ) )
				return UpdateServerResult.Error_Unknown_Update_Server;

			cdnUrl = answer[1];
			key = answer[2];
			delaySeconds = delay;
			return UpdateServerResult.OK;
		}

		public static UpdateServerResult ReportPatchStatus( string uniqueID, string curPatch, bool status, int time )
		{
			return ToReportResult( Request( time, "PATCH", uniqueID, curPatch, ToFlag( status ) ) );
		}

		public static UpdateServerResult ReportDownloadStatus( string uniqueID, string curPatch, string newPatch, bool status, int time )
		{
			return ToReportResult( Request( time, "DOWNLOAD", uniqueID, curPatch, newPatch, ToFlag( status ) ) );
		}

		public static UpdateServerResult ReportUpdateStatus( string uniqueID, string curPatch, string newPatch, bool status, int time )
		{
			return ToReportResult( Request( time, "UPDATE", uniqueID, curPatch, newPatch, ToFlag( status ) ) );
		}

		public static void Close()
		{
			if ( m_client != null )
			{
				m_client.Close();
				m_client = null;
			}
		}

		static string ToFlag( bool value )
		{
			return value ? "1" : "0";
		}

		static UpdateServerResult ToReportResult( string[] answer )
		{
			if ( answer != null && answer.Length == 1 && answer[0] == "OK" )
				return UpdateServerResult.OK;
			return UpdateServerResult.Error_Unknown_Update_Server;
		}

		/// <summary>
		/// Sends one line on the open connection and reads the answer line, waiting at most time
		/// seconds for each; its fields, or null where there is no connection, no answer or a timeout.
		/// </summary>
		static string[] Request( int time, params string[] fields )
		{
			if ( m_client == null )
				return null;

			try
			{
				int timeout = ( time > 0 ? time : CONNECT_TIMEOUT ) * 1000;
				m_client.SendTimeout = timeout;
				m_client.ReceiveTimeout = timeout;

				StringBuilder line = new StringBuilder();
				for ( int i = 0; i < fields.Length; i++ )
				{
					if ( i > 0 )
						line.Append( '\t' );
					// a field may not break the line or its fields
					string field = fields[i] ?? String.Empty;
					line.Append( field.Replace( '\t', ' ' ).Replace( '\r', ' ' ).Replace( '\n', ' ' ) );
				}
				line.Append( '\n' );

				NetworkStream stream = m_client.GetStream();
				byte[] request = Encoding.UTF8.GetBytes( line.ToString() );
				stream.Write( request, 0, request.Length );
				stream.Flush();

				MemoryStream answer = new MemoryStream();
				int read;
				while ( ( read = stream.ReadByte() ) != -1 && read != '\n' )
				{
					answer.WriteByte( (byte)read );
				}
				if ( read == -1 && answer.Length == 0 )
					return null;

				return Encoding.UTF8.GetString( answer.ToArray() ).TrimEnd( '\r' ).Split( '\t' );
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "TCPService.Request", ex.Message );
				return null;
			}
		}

		/// <summary>
		/// Seconds to wait for a connection, and for an answer where the caller gives no time.
		/// </summary>
		const int			CONNECT_TIMEOUT = 10;

		static TcpClient	m_client;
	}
}
