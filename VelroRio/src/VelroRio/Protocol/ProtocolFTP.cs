using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using EvreRio;
using VelroRio.Util;
using VelroRio.Packet;

namespace VelroRio.Protocol
{
	/// <summary>
	/// The CDN on an FTP server (anonymous login, passive mode). The folder comes from the registry
	/// (_protocol\ftp Path = ftp://host:port/folder) and is the CDN itself; FTP hands out no key.
	/// </summary>
	internal class ProtocolFTP : ProtocolBase
	{
		/// <summary>
		/// Error_Unknown_Update_Server where no ftp:// folder is set, Error_Dissconnect_Network where
		/// listing that folder fails; the CDN is then the folder and the key empty.
		/// </summary>
		public override UpdateServerResult Initialize( string productName )
		{
			m_subDirectory = String.Empty;
			m_ftpPath = GetRegServerPath();

			Uri uri;
			if ( !Uri.TryCreate( m_ftpPath, UriKind.Absolute, out uri ) || uri.Scheme != Uri.UriSchemeFtp )
			{
				UpdateLog.WriteLog( "ProtocolFTP.Initialize: no ftp folder", m_ftpPath );
				m_ftpPath = String.Empty;
				return UpdateServerResult.Error_Unknown_Update_Server;
			}

			try
			{
				FtpWebRequest request = CreateRequest( m_ftpPath.TrimEnd( '/' ) + "/", WebRequestMethods.Ftp.ListDirectory );
				using ( FtpWebResponse response = (FtpWebResponse)request.GetResponse() )
				using ( StreamReader reader = new StreamReader( response.GetResponseStream() ) )
				{
					reader.ReadToEnd();
				}
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "ProtocolFTP.Initialize " + m_ftpPath, ex.Message );
				return UpdateServerResult.Error_Dissconnect_Network;
			}

			m_cdnPath = m_ftpPath;
			m_encodingKey = String.Empty;
			return UpdateServerResult.OK;
		}

		/// <summary>
		/// Error_Invalid_Download_Path where the server has no such file, Error_Unknown_Update_Server
		/// where it can't be reached or the transfer breaks off, Error_Invalid_Local_Path where the
		/// file can't be written; a partial file is removed.
		/// </summary>
		public override UpdateServerResult DownloadFile( string filepath, string localPath )
		{
			if ( m_cdnPath.Length == 0 )
				return UpdateServerResult.Error_Invalid_Download_Path;
			if ( filepath.Length == 0 || localPath.Length == 0 )
				return UpdateServerResult.Error_Invalid_Local_Path;

			string url = GetFileUrl( filepath );
			FtpWebResponse response;
			try
			{
				response = (FtpWebResponse)CreateRequest( url, WebRequestMethods.Ftp.DownloadFile ).GetResponse();
			}
			catch ( WebException ex )
			{
				UpdateLog.WriteLog( "ProtocolFTP.DownloadFile " + url, ex.Message );
				FtpWebResponse answer = ex.Response as FtpWebResponse;
				if ( answer == null )
					return UpdateServerResult.Error_Unknown_Update_Server;

				FtpStatusCode status = answer.StatusCode;
				answer.Close();
				return status == FtpStatusCode.ActionNotTakenFileUnavailable ? UpdateServerResult.Error_Invalid_Download_Path : UpdateServerResult.Error_Unknown_Update_Server;
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "ProtocolFTP.DownloadFile " + url, ex.Message );
				return UpdateServerResult.Error_Unknown_Update_Server;
			}

			using ( response )
			{
				return HttpService.Save( response, localPath );
			}
		}

		/// <summary>
		/// FTP SIZE of the file; false where the server has no such file or can't be reached.
		/// </summary>
		public override bool IsExist( string filepath, out long length )
		{
			length = 0;
			if ( m_cdnPath.Length == 0 )
				return false;
			if ( filepath.Length == 0 )
				return false;

			string url = GetFileUrl( filepath );
			try
			{
				// SIZE is asked on a control connection of its own: FtpWebRequest (Mono's) sends it
				// without TYPE I, and servers refuse SIZE in ASCII mode.
				Uri uri = new Uri( url );
				using ( TcpClient client = new TcpClient() )
				{
					IAsyncResult connect = client.BeginConnect( uri.Host, uri.Port, null, null );
					if ( !connect.AsyncWaitHandle.WaitOne( TIMEOUT ) )
						return false;
					client.EndConnect( connect );
					client.ReceiveTimeout = TIMEOUT;
					client.SendTimeout = TIMEOUT;

					StreamReader reader = new StreamReader( client.GetStream(), Encoding.UTF8 );
					StreamWriter writer = new StreamWriter( client.GetStream(), new UTF8Encoding( false ) );
					writer.NewLine = "\r\n";
					writer.AutoFlush = true;

					string reply = ReadReply( reader );
					if ( reply.StartsWith( "220" ) )
						reply = Command( reader, writer, "USER anonymous" );
					if ( reply.StartsWith( "331" ) )
						reply = Command( reader, writer, "PASS anonymous@" );
					if ( reply.StartsWith( "230" ) )
						reply = Command( reader, writer, "TYPE I" );
					if ( reply.StartsWith( "200" ) )
						reply = Command( reader, writer, "SIZE " + Uri.UnescapeDataString( uri.AbsolutePath ).TrimStart( '/' ) );
					Command( reader, writer, "QUIT" );

					if ( reply.StartsWith( "213 " ) && Int64.TryParse( reply.Substring( 4 ).Trim(), out length ) )
						return true;

					UpdateLog.WriteLog( "ProtocolFTP.IsExist " + url, reply );
					return false;
				}
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "ProtocolFTP.IsExist " + url, ex.Message );
				return false;
			}
		}

		static string Command( StreamReader reader, StreamWriter writer, string command )
		{
			writer.WriteLine( command );
			return ReadReply( reader );
		}

		/// <summary>
		/// The last line of an FTP reply ("213 12345"); a multi-line reply ends with its code and a space.
		/// </summary>
		static string ReadReply( StreamReader reader )
		{
			string line = reader.ReadLine() ?? String.Empty;
			if ( line.Length > 3 && line[3] == '-' )
			{
				string end = line.Substring( 0, 3 ) + " ";
				while ( line != null && !line.StartsWith( end ) )
					line = reader.ReadLine();
			}
			return line ?? String.Empty;
		}

		public override void SetSubDirectory( string subDirectory )
		{
			m_subDirectory = subDirectory;
		}

		/// <summary>
		/// The FTP folder, the key it holds (FTP hands out none) and no delay.
		/// </summary>
		public override UpdateServerResult GetCDN( string productName, ref string cdnPath, ref string encodingKey, ref int delayTime )
		{
			if ( m_ftpPath.Length == 0 )
				return UpdateServerResult.Error_Unknown_Update_Server;

			cdnPath = m_ftpPath;
			encodingKey = m_encodingKey;
			delayTime = 0;
			return UpdateServerResult.OK;
		}

		public override void SetCDN( string cdnPath )
		{
			m_cdnPath = cdnPath;
		}

		public override string GetKey()
		{
			return m_encodingKey;
		}

		public override void SetKey( string encodingKey )
		{
			m_encodingKey = encodingKey;
		}

		/// <summary>
		/// CDN path, then the optional subdirectory, then the filename, with slashes between them.
		/// </summary>
		string GetFileUrl( string filename )
		{
			string url = m_cdnPath;
			if ( m_subDirectory.Length != 0 )
			{
				Util.Path.AddSlash( ref url );
				url += m_subDirectory;
			}
			Util.Path.AddSlash( ref url );
			url += filename;

			return url;
		}

		static FtpWebRequest CreateRequest( string url, string method )
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create( url );
			request.Method = method;
			request.Credentials = new NetworkCredential( "anonymous", "anonymous@" );
			request.UsePassive = true;
			request.UseBinary = true;
			request.KeepAlive = false;
			request.Timeout = TIMEOUT;
			request.ReadWriteTimeout = TIMEOUT;
			return request;
		}

		/// <summary>
		/// The Path value of _protocol\ftp; empty where the key or value is absent.
		/// </summary>
		string GetRegServerPath()
		{
			string ftpPath = String.Empty;
			Microsoft.Win32.RegistryKey ftpInfo = null;
			RegistryConfig.OpenUpdateHKLM( ref ftpInfo, REGISTRY_SUBKEY );
			if ( null != ftpInfo )
			{
				Object regValue = ftpInfo.GetValue( _RegistryProtocol.Key.Path.ToString() );
				if ( regValue != null ) ftpPath = regValue.ToString();

				ftpInfo.Close();
			}
			return ftpPath;
		}

		readonly string		REGISTRY_SUBKEY = "_protocol\\ftp";
		const int			TIMEOUT = 30000;

		string				m_ftpPath = String.Empty;
		string				m_cdnPath = String.Empty;
		string				m_encodingKey = String.Empty;
		string				m_subDirectory = String.Empty;
	}
}
