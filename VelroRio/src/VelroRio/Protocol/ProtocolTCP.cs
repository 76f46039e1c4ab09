/*
 * Talks to an update server whose host name is read from the registry. Status reports and the
 * request for a CDN path, encoding key and delay go over TCP connections on a fixed port, opened
 * and closed within each call. File checks and downloads go over HTTP to URLs built from the CDN
 * path plus an optional sub-directory. Initialize or SetCDN must supply a non-empty CDN path
 * before DownloadFile or IsExist, which otherwise return an error or false.
 */
using System;

using EvreRio;
using VelroRio.Util;
using VelroRio.Packet;

namespace VelroRio.Protocol
{
	internal class ProtocolTCP : ProtocolBase
	{
		/// <summary>
		/// Fails with Error_Dissconnect_Network when no network is available or resolving the
		/// configured server name throws. Otherwise it stores the CDN path, key and delay in the
		/// fields and clears any sub-directory.
		/// </summary>
		public override UpdateServerResult Initialize(string productName )
		{
			// Check Network
			if ( System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() == false )
				return UpdateServerResult.Error_Dissconnect_Network;

			try
			{
				string updateServer = GetRegServerPath();
				System.Net.Dns.GetHostEntry( updateServer );
			}
			catch(Exception)
			{
				return UpdateServerResult.Error_Dissconnect_Network;
			}


			m_subDirectory = String.Empty;
			UpdateServerResult result = MakeCDNPath( ref m_cdnPath, ref m_encodingKey, productName, ref m_delayTime );

			m_subDirectory = String.Empty;
			return result;
		}

		public override UpdateServerResult DownloadFile( string filepath, string localPath )
		{

			// The CDN path is checked first, so an uninitialized protocol reports a download-path
			// error even when the arguments are also empty.
			if ( m_cdnPath.Length == 0 )
				return UpdateServerResult.Error_Invalid_Download_Path;
			if ( filepath.Length == 0 || localPath.Length == 0 )
				return UpdateServerResult.Error_Invalid_Local_Path;

			// 서버에서 지정한 주소와 key를 이용해 파일을 다운로드 한다.
			string url = GetFileUrl( filepath );

			return HttpService.Download( url, localPath );
		}

		/// <summary>
		/// Each report opens and closes its own connection to the configured server on PORT. The
		/// time argument is not passed on; the call always sends 10.
		/// </summary>
		public override UpdateServerResult ReportPatchStatus(string uniqueID, string curPatch, bool status, int time)
		{
			// 서버 연결
			string updateServer = GetRegServerPath();
			if ( false == TCPService.OpenServer( updateServer, PORT ) )
				return UpdateServerResult.Error_Unknown_Update_Server;

			UpdateServerResult result = TCPService.ReportPatchStatus( uniqueID, curPatch, status, 10 );

			TCPService.Close();
			return result;
		}

		/// <summary>
		/// Follows the same open, send and close sequence as ReportPatchStatus, and likewise sends
		/// 10 rather than the time argument.
		/// </summary>
		public override UpdateServerResult ReportDownloadStatus(string uniqueID, string curPatch, string newPatch, bool status, int time)
		{
			// 서버 연결
			string updateServer = GetRegServerPath();
			if ( false == TCPService.OpenServer( updateServer, PORT ) )
				return UpdateServerResult.Error_Unknown_Update_Server;

			UpdateServerResult result = TCPService.ReportDownloadStatus( uniqueID, curPatch, newPatch,  status, 10 );
			TCPService.Close();

			return result;
		}

		public override UpdateServerResult ReportUpdateStatus(string uniqueID, string curPatch, string newPatch, bool status, int time)
		{
			string updateServer = GetRegServerPath();
			if ( false == TCPService.OpenServer( updateServer, PORT ) )
				return UpdateServerResult.Error_Unknown_Update_Server;

			UpdateServerResult result = TCPService.ReportUpdateStatus( uniqueID, curPatch, newPatch, status, 10 );
			TCPService.Close();

			return result;
		}

		public override bool IsExist( string filepath )
		{
			long length = 0;
			return IsExist( filepath, out length );
		}
		/// <summary>
		/// Returns false with length 0, without any request, when the CDN path or the file path is
		/// empty.
		/// </summary>
		public override bool IsExist( string filepath, out long length )
		{
			length = 0;
			if ( m_cdnPath.Length == 0 )
				return false;
			if ( filepath.Length == 0 )
				return false;

			string url = GetFileUrl( filepath );

			return HttpService.IsExist( url, out length );
		}

		/// <summary>
		/// Joins the CDN path, the sub-directory if set, and the file name through Path.AddSlash;
		/// an empty file name yields an empty string rather than the bare CDN path.
		/// </summary>
		string GetFileUrl(string filename)
		{
			//  filename is include path without http://
			if ( filename.Length == 0 )
				return "";

			string url = m_cdnPath;
			if ( m_subDirectory.Length != 0 )
			{
				Path.AddSlash( ref url );
				url += m_subDirectory;
			}
			Path.AddSlash( ref url );
			url += filename;

			return url;
		}

		public override UpdateServerResult GetCDN( string productName, ref string cdnPath, ref string encodingKey, ref int delayTime )
		{
			return MakeCDNPath( ref cdnPath, ref encodingKey, productName, ref delayTime );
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
		/// Passes OK_Delay through and turns every other non-OK result into
		/// Error_Unknown_Update_Server, so callers do not see the specific TCP error.
		/// </summary>
		UpdateServerResult MakeCDNPath( ref string cdnPath, ref string encodingKey, string productName, ref int delayTime )
		{
			UpdateLog.WriteLog( "DEBUG: in ProtocolTCP.MakeCDNPath(). Make tcp path", productName );
			string urlServer = GetRegServerPath();

			UpdateServerResult result = GetUrlDownload( urlServer, productName, ref cdnPath, ref encodingKey, ref delayTime );
			if ( result == UpdateServerResult.OK_Delay )
			{
				return UpdateServerResult.OK_Delay;
			}
			else if ( result != UpdateServerResult.OK )
			{
				return UpdateServerResult.Error_Unknown_Update_Server;
			}
			
			return UpdateServerResult.OK;
		}

		/// <summary>
		/// An empty server name fails before any registry read or connection, and an empty product
		/// falls back to DEFAULT_SERVER_PARAM_PRODUCT. The request sends the id;ip string, the
		/// product and the stored pid key, and the out values come straight from TCPService.
		/// </summary>
		UpdateServerResult GetUrlDownload( string urlServer, string product, ref string cdnPath, ref string encodingKey, ref int delayTime )
		{
			if ( urlServer.Length == 0 )
				return UpdateServerResult.Error_Unknown_Update_Server;

			if ( product.Length == 0 )
				product = DEFAULT_SERVER_PARAM_PRODUCT;

			string lastUpdate;
			string productVersion;
			string pidKey;
			GetServerParameter( ref product, out lastUpdate, out productVersion, out pidKey );

			// 서버 연결
			if ( false == TCPService.OpenServer( urlServer, PORT ) )
				return UpdateServerResult.Error_Unknown_Update_Server;

			// release_version.ini
			// get unique id and my IP
			string szUniqueID = SystemInfo.GetUniqueID();
			string szIP = SystemInfo.GetIP();

			UpdateServerResult result = TCPService.GetDownloadKeyAndURL( szUniqueID + ";" + szIP, product, pidKey, false, out cdnPath, out encodingKey, out delayTime, 10 );

			TCPService.Close();
			return result;
		}

		/// <summary>
		/// Reads from the general update key and then from the per-product key; each value stays
		/// null when its key or value is missing.
		/// </summary>
		void GetServerParameter( ref string product, out string lastUpdate, out string productVersion, out string pidKey )
		{
			Microsoft.Win32.RegistryKey bitInfo = null;
			lastUpdate = null;
			productVersion = null;
			pidKey = null;
			
			VelroRio.Util.RegistryConfig.OpenUpdateHKLM( ref bitInfo );
			if ( null != bitInfo )
			{
				Object regValue = bitInfo.GetValue( REG_KEY_LASTUPDATE );
				if ( regValue != null )	lastUpdate = regValue.ToString();
				
				bitInfo.Close();
			}

			VelroRio.Util.RegistryConfig.OpenUpdateHKLM( ref bitInfo, product );
			if ( null != bitInfo )
			{
				Object regValue = bitInfo.GetValue( REG_KEY_PRODUCTVERSION );
				if ( regValue != null ) productVersion = regValue.ToString();

				regValue = bitInfo.GetValue( REG_KEY_PIDKEY );
				if ( regValue != null ) pidKey = regValue.ToString();
				
				bitInfo.Close();
			}
		}

		/// <summary>
		/// Returns an empty string when the protocol subkey or its path value is absent, which
		/// GetUrlDownload then rejects.
		/// </summary>
		string GetRegServerPath()
		{
			string updateServer = "";
			Microsoft.Win32.RegistryKey bitInfo = null;
			VelroRio.Util.RegistryConfig.OpenUpdateHKLM( ref bitInfo, REGISTRY_SUBKEY );
			if ( null != bitInfo )
			{
				Object regValue = bitInfo.GetValue( _RegistryProtocol.Key.Path.ToString() );
				if ( regValue != null )		updateServer = regValue.ToString();

				bitInfo.Close();
			}
			return updateServer;
		}

		public override void SetSubDirectory( string subDirectory )
		{
			m_subDirectory = subDirectory;
		}

		public ProtocolTCP()
		{
		}
		/// <summary>
		/// Subkey name passed to OpenUpdateHKLM to locate the server path value.
		/// </summary>
		readonly string		REGISTRY_SUBKEY				= "_protocol\\tcp";
		readonly string		DEFAULT_SERVER_PARAM_PRODUCT = "Torrolix";
		readonly string		REG_KEY_LASTUPDATE = @"LastUpdate";
		readonly string		REG_KEY_PRODUCTVERSION = @"ProductVersion";
		readonly string		REG_KEY_PIDKEY = @"Pidkey";
		/// <summary>
		/// Port used by every TCP connection opened in this class.
		/// </summary>
		readonly int		PORT = 49478 ;


		string				m_cdnPath = String.Empty;
		string				m_encodingKey = String.Empty;

		string				m_subDirectory = String.Empty;
		/// <summary>
		/// Receives the delay from Initialize through MakeCDNPath.
		/// </summary>
		int					m_delayTime;
	}
}
