using System;
using System.Collections.Generic;
using System.IO;

using VelroRio.Filter;

namespace EvreRio.Prepare
{
	/// <summary>
	/// Sums the download size of the products to update by the drive of their install path and
	/// compares each sum with that drive's free space. A drive is the mounted volume whose root is
	/// the longest prefix of the full path (C:\ on Windows, a mount point under Mono); a product
	/// with no install path, or one on no known drive, counts against the temp folder's drive,
	/// where the downloads land too.
	/// </summary>
	internal class CheckDiskSpace
	{
		/// <summary>
		/// Adds a product item (IPrdocutItemBase) unless it is marked as removed.
		/// </summary>
		public void AddTarget( object product )
		{
			IPrdocutItemBase item = product as IPrdocutItemBase;
			if ( null == item || true == item.IsRemoveMark() )
				return;

			string root = GetDriveRoot( item.GetInstalledPath() );
			if ( null == root )
			{
				root = GetDriveRoot( System.IO.Path.GetTempPath() );
			}
			if ( null == root )
			{
				UpdateLog.WriteLog( "Check disk space, no drive", item.GetProductName() );
				return;
			}

			long size = 0;
			m_required.TryGetValue( root, out size );
			m_required[root] = size + item.GetDownloadSize();
		}

		/// <summary>
		/// True when every drive has room for its sum; a drive whose free space can't be read is
		/// not held against the update.
		/// </summary>
		public bool IsOK()
		{
			foreach ( KeyValuePair<string, long> required in m_required )
			{
				long free;
				try
				{
					free = new DriveInfo( required.Key ).AvailableFreeSpace;
				}
				catch ( Exception ex )
				{
					UpdateLog.WriteLog( String.Format( "Check disk space {0}", required.Key ), ex.Message );
					continue;
				}

				UpdateLog.WriteLog( String.Format( "Check disk space {0} free {1}", required.Key, free ), required.Value );
				if ( free < required.Value )
					return false;
			}
			return true;
		}

		/// <summary>
		/// The root of the drive that holds path, or null where the path is empty or on no known drive.
		/// </summary>
		private static string GetDriveRoot( string path )
		{
			if ( string.IsNullOrEmpty( path ) )
				return null;

			char separator = System.IO.Path.DirectorySeparatorChar;
			bool windows = ( '\\' == separator );
			string fullPath;
			try
			{
				// The engine builds paths with backslashes; elsewhere the separator is '/'.
				fullPath = System.IO.Path.GetFullPath( windows ? path : path.Replace( '\\', separator ) );
			}
			catch ( Exception )
			{
				return null;
			}
			StringComparison comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

			string best = null;
			DriveInfo[] drives;
			try
			{
				drives = DriveInfo.GetDrives();
			}
			catch ( Exception )
			{
				return null;
			}
			foreach ( DriveInfo drive in drives )
			{
				string root = drive.RootDirectory.FullName;
				if ( false == fullPath.StartsWith( root, comparison ) )
					continue;
				// "/mnt/a" is not the root of "/mnt/ab".
				if ( root.Length < fullPath.Length && separator != root[root.Length - 1] && separator != fullPath[root.Length] )
					continue;
				if ( null == best || best.Length < root.Length )
				{
					best = root;
				}
			}
			return best;
		}

		private Dictionary<string, long> m_required = new Dictionary<string, long>();
	}
}
