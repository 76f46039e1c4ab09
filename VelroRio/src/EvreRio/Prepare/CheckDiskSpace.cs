using System.Collections.Generic;
using System.IO;

using VelroRio.Filter;

namespace EvreRio.Prepare
{
	/// <summary>
	/// Sums the download size of the products to update by the drive of their install path and
	/// compares each sum with that drive's free space.
	/// </summary>
	internal class CheckDiskSpace
	{
		/// <summary>
		/// Adds a product item (IProductItemBase) unless it is marked as removed; a product with no
		/// install path counts against the temp folder's drive, where the downloads land.
		/// </summary>
		public void AddTarget( object product )
		{
			IProductItemBase item = product as IProductItemBase;
			if ( true == item.IsRemoveMark() )
				return;

			string path = item.GetInstalledPath();
			if ( string.IsNullOrEmpty( path ) )
			{
				path = System.IO.Path.GetTempPath();
			}
			string drive = System.IO.Path.GetPathRoot( System.IO.Path.GetFullPath( path ) );

			long size = 0;
			m_required.TryGetValue( drive, out size );
			m_required[drive] = size + item.GetDownloadSize();
		}

		/// <summary>
		/// True when every drive has room for its sum.
		/// </summary>
		public bool IsOK()
		{
			foreach ( KeyValuePair<string, long> required in m_required )
			{
				long free = new DriveInfo( required.Key ).AvailableFreeSpace;
				UpdateLog.WriteLog( string.Format( "Check disk space {0} free {1}", required.Key, free ), required.Value );
				if ( free < required.Value )
					return false;
			}
			return true;
		}

		private Dictionary<string, long> m_required = new Dictionary<string, long>();
	}
}
