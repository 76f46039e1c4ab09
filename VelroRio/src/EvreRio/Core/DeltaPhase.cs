using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;

using VelroRio.Core;
using VelroRio.Filter;
using VelroRio.Protocol;
using VelroRio.Util;

namespace EvreRio.Core
{
	/// <summary>
	/// One section (Main or DeltaN) of one product: downloads the section config and the files it
	/// lists into localPath\Section\Product\, writes the "dir,file,type" list that Delta reads,
	/// applies it to the installed folder and removes the downloads afterwards.
	/// </summary>
	internal class DeltaPhase
	{
		private const string NODE_DOWNLOAD = @"Main/DownLoad";
		private const string ATTR_NAME = "Name";
		private const string ATTR_TYPE = "Type";
		// The types of a DownLoad node, as Delta numbers them; only Delta and New are downloaded.
		private const string TYPE_DELTA = "1";
		private const string TYPE_NEW = "2";

		public void SetDirectory( string package, string section, string downloadRoot, string installedPath )
		{
			m_package = package;
			m_section = section;
			m_installedPath = installedPath;
		}

		/// <summary>
		/// Fetches &lt;cdn&gt;/Section/Product.cab and every file its DownLoad nodes list, raising
		/// progress once per listed entry (the item's download count counts every entry), and writes
		/// the list file. Returns OK, the download's error, or Error_UserAbort.
		/// </summary>
		public UpdateServerResult Download( ProtocolBase protocol, string section, string project, int endDelta, IProductItemBase item, string localPath )
		{
			m_section = section;
			m_product = item.GetProductName();
			m_downloadCount = 0;
			m_applyCount = 0;

			string sectionPath = VelroRio.Util.Path.AddBackslash( localPath ) + section + "\\";
			m_configFile = sectionPath + m_product + ".cab";
			m_listFile = sectionPath + m_product + ".lst";
			m_phaseFolder = sectionPath + m_product;

			UpdateLog.WriteLog( "(Begin) Download Phase", String.Format( "{0}\\{1} {2} end {3}", section, m_product, project, endDelta ) );

			DeleteFile( m_configFile );
			DeleteFile( m_listFile );

			protocol.SetSubDirectory( section );
			UpdateServerResult result = protocol.DownloadFile( m_product + ".cab", m_configFile );
			if ( UpdateServerResult.OK != result )
			{
				UpdateLog.WriteLog( String.Format( "(Error) Download config {0}", m_configFile ), result );
				return result;
			}

			XmlNodeList downloadList;
			try
			{
				XmlManager.addXml( m_configFile, protocol.GetKey() );
				downloadList = XmlManager.getNodes( NODE_DOWNLOAD, m_configFile );
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( String.Format( "(Error) Read config {0}", m_configFile ), ex.Message );
				return UpdateServerResult.Error_Invalid_Xml_Config;
			}

			// Delta needs the folder even when no entry is downloaded (types 3 and 4).
			Directory.CreateDirectory( m_phaseFolder );

			StringBuilder list = new StringBuilder();
			foreach ( XmlNode node in downloadList )
			{
				if ( false == Interrupter.IsRunConditionOK() )
				{
					UpdateLog.WriteLog( "[Abort]", "Download Phase" );
					return UpdateServerResult.Error_UserAbort;
				}

				string name = XmlManager.getAttribute( node, ATTR_NAME );
				string relative = name.Replace( '/', '\\' );
				string type = XmlManager.getAttribute( node, ATTR_TYPE );

				if ( TYPE_DELTA == type || TYPE_NEW == type )
				{
					string localFile = VelroRio.Util.Path.AddBackslash( m_phaseFolder ) + relative;
					DeleteFile( localFile );

					result = protocol.DownloadFile( m_product + "/" + relative.Replace( '\\', '/' ), localFile );
					if ( UpdateServerResult.OK != result )
					{
						UpdateLog.WriteLog( String.Format( "(Error) Download {0}\\{1}\\{2}", section, m_product, name ), result );
						return result;
					}
				}

				int split = relative.LastIndexOf( '\\' );
				string dir = ( split < 0 ) ? string.Empty : relative.Substring( 0, split );
				list.AppendFormat( "{0},{1},{2}", dir, relative.Substring( split + 1 ), type );
				list.AppendLine();

				m_downloadCount++;
				EventManager.RaiseNotifyProgress();
			}

			File.WriteAllText( m_listFile, list.ToString() );
			m_applyCount = m_downloadCount;

			UpdateLog.WriteLog( "(End) Download Phase", String.Format( "{0}\\{1} {2} files", section, m_product, m_downloadCount ) );
			return UpdateServerResult.OK;
		}

		/// <summary>
		/// The entries of the section config (downloaded or not); 0 leaves the phase out of the run.
		/// </summary>
		public int GetDownloadCount()
		{
			return m_downloadCount;
		}

		public string GetPackage()
		{
			return m_package;
		}

		/// <summary>
		/// Delta raises progress once per entry of the list file.
		/// </summary>
		public int GetApplyCount()
		{
			return m_applyCount;
		}

		/// <summary>
		/// FinalizePhase raises progress once, for the removal of the phase's downloads.
		/// </summary>
		public int GetFinalizeCount()
		{
			return 1;
		}

		/// <summary>
		/// Records in the rollback what this product's finalize step will write to the registry, then
		/// patches the installed folder in place, each file recorded before it changes. Delta's TRUE
		/// is OK. newRelease (the package was not installed) needs nothing of its own: a registry key
		/// that is missing now is recorded as missing whatever the flag says, and Rollback.Add records
		/// files that did not exist.
		/// </summary>
		public UpdateServerResult Apply( bool newRelease, Rollback rollback )
		{
			UpdateLog.WriteLog( "(Begin) Apply Phase", String.Format( "{0}\\{1} newRelease {2} into {3}", m_section, m_product, newRelease, m_installedPath ) );

			m_rollback = rollback;
			UpdateServerResult result;
			try
			{
				if ( null != m_rollback )
				{
					RecordRegistry( string.Empty, m_package, _RegistryPackage.Key.Project.ToString(), _RegistryPackage.Key.Delta.ToString() );
					RecordRegistry( m_package, m_product, _RegistryProduct.Key.Project.ToString(), _RegistryProduct.Key.Delta.ToString() );
				}

				Delta delta = new Delta();
				delta.BeginPatchFile += new Delta.Event_BeginPatchFile( OnBeginPatchFile );
				result = delta.Patch( m_installedPath, m_phaseFolder, m_listFile );
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( String.Format( "(Error) Apply Phase {0}\\{1}", m_section, m_product ), ex.Message );
				result = UpdateServerResult.FALSE;
			}

			UpdateLog.WriteLog( String.Format( "(End) Apply Phase {0}\\{1}", m_section, m_product ), result );
			return result;
		}

		/// <summary>
		/// Removes the phase's downloads (config, list file, files folder, and the section folder
		/// once it is empty). Runs once; a failure is only logged.
		/// </summary>
		public void FinalizePhase()
		{
			if ( true == m_finalized )
				return;
			m_finalized = true;

			try
			{
				VelroRio.Util.Path.UncheckReadonly( m_phaseFolder, true );
				VelroRio.Util.Path.RemoveDirectory( m_phaseFolder, true );
				DeleteFile( m_configFile );
				DeleteFile( m_listFile );

				string sectionFolder = m_configFile.Substring( 0, m_configFile.LastIndexOf( '\\' ) );
				if ( Directory.Exists( sectionFolder ) && 0 == Directory.GetFileSystemEntries( sectionFolder ).Length )
				{
					Directory.Delete( sectionFolder );
				}
			}
			catch ( Exception ex )
			{
				UpdateLog.WriteLog( String.Format( "(Error) Finialize Phase {0}\\{1}", m_section, m_product ), ex.Message );
			}

			for ( int i = 0; i < GetFinalizeCount(); i++ )
			{
				EventManager.RaiseNotifyProgress();
			}
		}

		/// <summary>
		/// Keeps a copy of the installed file under the temp folder before Delta changes it (a file
		/// that does not exist yet is recorded as such by Rollback.Add).
		/// </summary>
		private bool OnBeginPatchFile( object sender, string file, string fullpath, ref bool skip )
		{
			if ( null == m_rollback )
				return true;

			string original = VelroRio.Util.Path.AddBackslash( fullpath ) + file;
			m_rollback.Add( original, GetBackupPath( original ), true );
			return true;
		}

		/// <summary>
		/// &lt;temp&gt;\Rollback\ + the original's full path without its drive colon, e.g.
		/// C:\App\bin\a.dll gives &lt;temp&gt;\Rollback\C\App\bin\a.dll.
		/// </summary>
		private static string GetBackupPath( string original )
		{
			string relative = original.Replace( '/', '\\' ).Replace( ":", string.Empty ).TrimStart( '\\' );
			return VelroRio.Util.Path.AddBackslash( VelroRio.Util.Path.GetDownloadTempPath() ) + "Rollback\\" + relative;
		}

		/// <summary>
		/// Records the values of update key\parent\name; where that key is missing, the key itself,
		/// so that rollback deletes what the finalize step creates. Opened read-only, so that
		/// recording creates nothing.
		/// </summary>
		private void RecordRegistry( string parent, string name, params string[] values )
		{
			RegistryKey parentKey = null;
			RegistryConfig.OpenUpdateHKLM( ref parentKey, parent );
			if ( null == parentKey )
				return;

			RegistryKey key = parentKey.OpenSubKey( name );
			if ( null == key )
			{
				m_rollback.AddRegistrySubKey( parentKey, name );
			}
			else
			{
				foreach ( string value in values )
				{
					m_rollback.AddRegistryValue( key, value );
				}
				key.Close();
			}
			parentKey.Close();
		}

		private static void DeleteFile( string path )
		{
			if ( File.Exists( path ) )
			{
				VelroRio.Util.Path.UncheckReadonly( path );
				File.Delete( path );
			}
		}

		private string		m_package = string.Empty;
		private string		m_section = string.Empty;
		private string		m_installedPath = string.Empty;
		private string		m_product = string.Empty;
		private string		m_configFile = string.Empty;
		private string		m_listFile = string.Empty;
		private string		m_phaseFolder = string.Empty;
		private int			m_downloadCount = 0;
		private int			m_applyCount = 0;
		private bool		m_finalized = false;
		private Rollback	m_rollback = null;
	}
}
