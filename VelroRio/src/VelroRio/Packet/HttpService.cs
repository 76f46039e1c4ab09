using System;
using System.IO;
using System.Net;

using EvreRio;

namespace VelroRio.Packet
{
	/// <summary>
	/// Files of the CDN over HTTP. Nothing here throws: failures are result values.
	/// </summary>
	internal static class HttpService
	{
		/// <summary>
		/// GET url into localPath, creating its folder. Error_Invalid_Download_Path where the server
		/// has no such file (404 and the other 4xx), Error_Unknown_Update_Server where it can't be
		/// reached, answers with another error or the transfer breaks off, Error_Invalid_Local_Path
		/// where the file can't be written.
		/// </summary>
		public static UpdateServerResult Download( string url, string localPath )
		{
			HttpWebResponse response = null;
			try
			{
				HttpWebRequest request = CreateRequest( url, WebRequestMethods.Http.Get );
				if ( request == null )
					return UpdateServerResult.Error_Invalid_Download_Path;
				response = (HttpWebResponse)request.GetResponse();
			}
			catch ( WebException ex )
			{
				UpdateLog.WriteLog( "HttpService.Download " + url, ex.Message );
				HttpWebResponse answer = ex.Response as HttpWebResponse;
				if ( answer == null )
					return UpdateServerResult.Error_Unknown_Update_Server;

				int status = (int)answer.StatusCode;
				answer.Close();
				// 4xx: the server is there and has no such file
				return ( status >= 400 && status < 500 ) ? UpdateServerResult.Error_Invalid_Download_Path : UpdateServerResult.Error_Unknown_Update_Server;
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "HttpService.Download " + url, ex.Message );
				return UpdateServerResult.Error_Unknown_Update_Server;
			}

			using ( response )
			{
				return Save( response, localPath );
			}
		}

		/// <summary>
		/// HEAD url; true with its Content-Length (0 where the server gives none) where the file is there.
		/// </summary>
		public static bool IsExist( string url, out long length )
		{
			length = 0;
			try
			{
				HttpWebRequest request = CreateRequest( url, WebRequestMethods.Http.Head );
				if ( request == null )
					return false;
				using ( HttpWebResponse response = (HttpWebResponse)request.GetResponse() )
				{
					if ( response.StatusCode != HttpStatusCode.OK )
						return false;
					length = Math.Max( 0, response.ContentLength );
					return true;
				}
			}
			catch ( Exception ex )
			{
				if ( ex is WebException && ( (WebException)ex ).Response != null )
					( (WebException)ex ).Response.Close();
				UpdateLog.WriteLog( "HttpService.IsExist " + url, ex.Message );
				return false;
			}
		}

		/// <summary>
		/// An http(s) request, or null where url is no such address.
		/// </summary>
		static HttpWebRequest CreateRequest( string url, string method )
		{
			Uri uri;
			if ( !Uri.TryCreate( url, UriKind.Absolute, out uri ) || ( uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ) )
				return null;

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create( uri );
			request.Method = method;
			request.Timeout = TIMEOUT;
			request.ReadWriteTimeout = TIMEOUT;
			return request;
		}

		/// <summary>
		/// Copies the body of a download (HTTP or FTP) into localPath; a partial file (fewer bytes
		/// than Content-Length) is removed.
		/// </summary>
		internal static UpdateServerResult Save( WebResponse response, string localPath )
		{
			FileStream file;
			try
			{
				string folder = System.IO.Path.GetDirectoryName( localPath );
				if ( !String.IsNullOrEmpty( folder ) )
					Directory.CreateDirectory( folder );
				VelroRio.Util.Path.UncheckReadonly( localPath );
				file = new FileStream( localPath, FileMode.Create, FileAccess.Write );
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "HttpService.Download " + localPath, ex.Message );
				return UpdateServerResult.Error_Invalid_Local_Path;
			}

			long total = 0;
			try
			{
				using ( file )
				{
					Stream body = response.GetResponseStream();
					byte[] buffer = new byte[BUFFER_SIZE];
					int read;
					while ( ( read = body.Read( buffer, 0, buffer.Length ) ) > 0 )
					{
						file.Write( buffer, 0, read );
						total += read;
					}
				}
				if ( response.ContentLength < 0 || total == response.ContentLength )
					return UpdateServerResult.Success;

				UpdateLog.WriteLog( "HttpService.Download incomplete " + localPath, total );
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( "HttpService.Download " + localPath, ex.Message );
			}

			try
			{
				File.Delete( localPath );
			}
			catch ( Exception )
			{
			}
			return UpdateServerResult.Error_Unknown_Update_Server;
		}

		const int	TIMEOUT = 30000;
		const int	BUFFER_SIZE = 65536;
	}
}
