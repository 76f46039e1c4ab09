/*
 * Drives one update run over a list of packages in three stages: download, apply and finalize.
 * Status reports go to the server through the protocol, and progress and step events are raised
 * through EventManager. Before downloading, the package list is either recorded in UpdateLog or,
 * when a previous run is to be continued, trimmed to what UpdateLog recorded. The download stage
 * keeps DeltaPhase objects that fetched files in m_processPhase, and the apply and finalize stages
 * and their progress totals read only that list, so download must run first in the same instance.
 * Non-admin runs stop after download, and finalize writes version data and a last-update date to
 * the registry.
 */
using System;
using System.Collections;
using System.IO;

using Talretec.Win32;

using VelroRio.Filter;
using EvreRio;
using VelroRio.Protocol;
using VelroRio.Util;
using VelroRio.Core;


namespace EvreRio.Core
{
	internal class CoreRunUpdate : CoreCommon
	{
		/// <summary>
		/// The rollback object is kept and handed to each DeltaPhase.Apply call in the apply stage.
		/// </summary>
		public	CoreRunUpdate( Rollback rollback )
		{
			m_rollback = rollback;
		}

		/// <summary>
		/// Returns false only when UpdateLog reports progress OK and no abort; any other logged
		/// state counts as a run to continue.
		/// </summary>
		private bool IsContinueUpdate()
		{
			if ( true == UpdateLog.IsProgressOK() && false == UpdateLog.IsAbort() )
				return false;

			return true;
		}

		/// <summary>
		/// Exposes the same check so callers can tell whether RunUpdate will take the recovery
		/// path.
		/// </summary>
		public bool IsPreliminaryResearch()
		{	
			return IsContinueUpdate();
		}

		/// <summary>
		/// Returns OK_Download after download for non-admin callers and OK after all stages. It
		/// returns the first non-OK download or apply result, or Error_UserAbort when IsAbortedRun
		/// reports an abort at a check point. It returns OK_Terminate as soon as an apply gives it,
		/// leaving later packages unapplied and finalize unrun.
		/// </summary>
		public UpdateServerResult RunUpdate( ProtocolBase protocol, ArrayList packageList, bool admin )
		{
			// Stored before target selection because RecoveryUpdateTarget and WriteUpdateTarget
			// both walk m_packageList; as ArrayList is a reference type, recovery removals also
			// change the caller's list.
			m_packageList = packageList;
			m_protocol = protocol;

			// release_version.ini, update report to server.
			string szUniqueID = SystemInfo.GetUniqueID();
			// The id and address are joined with a semicolon to form the identity string in every
			// server report below.
			string szIP = SystemInfo.GetIP();

			// A continued run narrows packages and products to those logged earlier; a fresh run
			// logs the current selection, so a later continuation can recover it.
			if ( true == IsContinueUpdate() )
			{
				RecoveryUpdateTarget();
			}
			else
			{
				WriteUpdateTarget();
			}

			

			UpdateServerResult result;
			int maxProgress = 0;
			// Reports each package's installed version before any download starts.
			foreach(UpdateItem updateItem in m_packageList)
			{
				protocol.ReportPatchStatus( szUniqueID + ";" + szIP, updateItem.GetInstallVersion(), true, 10 );
			}

			UpdateLog.SetAction( UpdateLog.LogAction.Download );
			EventManager.RaiseNotifyNextStep( DoUpdateStep.Download );
			if ( true == IsAbortedRun() )
				return UpdateServerResult.Error_UserAbort;


			// The download total is the sum of GetDownloadCount over products not marked for
			// removal; SetMaxProgress also resets the current progress to zero.
			maxProgress = GetMaxProgress( DoUpdateStep.Download );
			EventManager.SetMaxProgress( maxProgress );
			UpdateLog.WriteLog( "Download file count" , maxProgress );

			foreach(UpdateItem updateItem in m_packageList)
			{
				if ( true == IsAbortedRun() )
				{
					return UpdateServerResult.Error_UserAbort;
				}

				// On failure the package is reported with status false and the run stops; earlier
				// packages keep their success reports and their phases stay in m_processPhase.
				result = RunUpdateDownload( updateItem );
				if ( UpdateServerResult.OK != result )
				{
					protocol.ReportDownloadStatus( szUniqueID + ";" + szIP, updateItem.GetInstallVersion(), updateItem.GetUpdateVersion(), false, 10 );
					return result;
				}
				else
				{
					protocol.ReportDownloadStatus( szUniqueID + ";" + szIP, updateItem.GetInstallVersion(), updateItem.GetUpdateVersion(), true, 10 );
				}
			}

			// Non-admin runs end here with nothing applied or finalized.
			if ( false == admin )
				return UpdateServerResult.OK_Download;


			UpdateLog.SetAction( UpdateLog.LogAction.Apply );
			EventManager.RaiseNotifyNextStep( DoUpdateStep.Apply );
			// The apply total can only be computed now, because it sums counts from phases that
			// the download loop added.
			maxProgress = GetMaxProgress( DoUpdateStep.Apply );
			EventManager.SetMaxProgress( maxProgress );

			if ( true == IsAbortedRun() )
				return UpdateServerResult.Error_UserAbort;

			foreach(UpdateItem updateItem in m_packageList)
			{
				if ( true == IsAbortedRun() )
					return UpdateServerResult.Error_UserAbort;

				result = RunUpdateApply( updateItem );
				// OK_Terminate marks the run Done at once, with no finalize for this or any other
				// package.
				if ( result == UpdateServerResult.OK_Terminate )
				{
					EventManager.RaiseNotifyNextStep( DoUpdateStep.Done );
					UpdateLog.SetAction( UpdateLog.LogAction.Done );

					return result;
				}
				else if ( result != UpdateServerResult.OK )
					return result;
			}

			UpdateLog.SetAction( UpdateLog.LogAction.Finalize );
			EventManager.RaiseNotifyNextStep( DoUpdateStep.Finalize );
			if ( true == IsAbortedRun() )
				return UpdateServerResult.Error_UserAbort;
			maxProgress = GetMaxProgress( DoUpdateStep.Finalize );
			// The extra unit covers the RaiseNotifyProgress call after the broadcasts, so the bar
			// reaches its maximum at the end; RaiseNotifyProgress clamps at the maximum in any
			// case.
			EventManager.SetMaxProgress( maxProgress + 1 );

			// This loop has no abort check and RunUpdateFinalize returns nothing, so once it
			// starts, every remaining package is finalized.
			foreach(UpdateItem updateItem in m_packageList)
			{
				RunUpdateFinalize( updateItem );
			}

			//FontChange
			LoadDllBase.PostMessage ( LoadDllBase.HWND_BROADCAST, LoadDllBase.WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);

			LoadDllBase.SHChangeNotify( 0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero);

			Microsoft.Win32.RegistryKey bitInfo = null;
			VelroRio.Util.RegistryConfig.OpenWriteUpdateHKLM( ref bitInfo );
			if ( null != bitInfo )
			{
				DateTime dateTime = DateTime.Now;
				// Packs the local date as a decimal YYYYMMDD number stored as a DWORD; for month 3
				// and day 7, the last four digits are 0307.
				int nDate = dateTime.Year * 10000 + dateTime.Month * 100 + dateTime.Day;

				bitInfo.SetValue( _RegistryUpdateMain.Key.LastUpdate.ToString(), nDate, 
					Microsoft.Win32.RegistryValueKind.DWord );

				bitInfo.Close();
			}

			EventManager.RaiseNotifyProgress();
			EventManager.RaiseNotifyNextStep( DoUpdateStep.Done );
			UpdateLog.SetAction( UpdateLog.LogAction.Done );

			return UpdateServerResult.OK;		
		}

		/// <summary>
		/// Logs each product not marked for removal for every package that has a filter, then
		/// writes the whole list once after the loop.
		/// </summary>
		private void WriteUpdateTarget()
		{
			foreach(UpdateItem updateItem in m_packageList)
			{
				FilterInterface qFilter = updateItem.GetFilter();
				if ( null == qFilter )
					continue;
				foreach( Object os in qFilter.GetProductList() )
				{
					IProductItemBase item = os as IProductItemBase;
					if ( false == item.IsRemoveMark() )
					{
						UpdateLog.SetUpdateProductList( updateItem.GetProduct(), item.GetProductName() );
					}
				}
			}

			UpdateLog.WriteUpdateProductList();
		}
		
		/// <summary>
		/// Removes packages and products that UpdateLog did not record. Each removal invalidates
		/// the ArrayList enumerator, so the code breaks out and rescans from the start until a full
		/// pass removes nothing. Packages without a filter are left in place.
		/// </summary>
		private void RecoveryUpdateTarget()
		{
			bool noneRemoved = false;
			while( false == noneRemoved )
			{
				noneRemoved = true;
				foreach(UpdateItem updateItem in m_packageList)
				{
					FilterInterface qFilter = updateItem.GetFilter();
					if ( null == qFilter )
						continue;

					if ( false == UpdateLog.IsUpdateProductList( updateItem.GetProduct() ) )
					{
						m_packageList.Remove( updateItem );
						noneRemoved = false;
						break;
					}

					bool noProductRemoved = false;
					// Applies the same restart-after-removal scheme to one package's product list,
					// fetching GetProductList again on each pass.
					while( false == noProductRemoved )
					{
						noProductRemoved = true;
						ArrayList productList = qFilter.GetProductList();
						foreach( Object os in  productList )
						{
							IProductItemBase item = os as IProductItemBase;

							if ( false == UpdateLog.IsUpdateProductList( updateItem.GetProduct(), item.GetProductName() ) )
							{
								productList.Remove( os );
								noProductRemoved = false;
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Sums the unit count for one stage. Download counts come from the filters' products, and
		/// apply and finalize counts come from the DeltaPhases in m_processPhase whose package
		/// matches each item's product. Any other step adds nothing and yields 0.
		/// </summary>
		private int GetMaxProgress( DoUpdateStep step )
		{
			int nMax = 0;

			foreach(UpdateItem updateItem in m_packageList)
			{

				switch( step )
				{
					case DoUpdateStep.Download:
						// A package without a filter counts nothing; the download step returns its error.
						if ( null == updateItem.GetFilter() )
							break;
						foreach( IProductItemBase item in updateItem.GetFilter().GetProductList() )
						{
							if ( false == item.IsRemoveMark() )
								nMax += item.GetDownloadCount();
						}
						break;
					case DoUpdateStep.Apply:
						foreach( DeltaPhase dPhase in m_processPhase )
						{
							if ( updateItem.GetProduct() != dPhase.GetPackage() )
								continue;
							nMax += dPhase.GetApplyCount();
						}
						break;
					case DoUpdateStep.Finalize:
						foreach( DeltaPhase dPhase in m_processPhase )
						{
							if ( updateItem.GetProduct() != dPhase.GetPackage() )
								continue;
							nMax += dPhase.GetFinalizeCount();
						}
						break;
				}
			}

			return nMax;
		}

		/// <summary>
		/// Points the shared protocol at this package's CDN and key before downloading, so every
		/// request in DownloadFile uses them.
		/// </summary>
		private UpdateServerResult RunUpdateDownload( UpdateItem item )
		{
			m_protocol.SetCDN( item.GetCDN() );
			m_protocol.SetKey( item.GetKey() );

			FilterInterface qFilter;
			UpdateServerResult	result;

			qFilter = item.GetFilter();
			if ( null == qFilter )
				return UpdateServerResult.Error_Cannot_Create_Update_Engnie;

			result = DownloadFile( m_protocol, qFilter.GetProductList() );
			if ( UpdateServerResult.OK != result )
				return result;

			return UpdateServerResult.OK;
		}

		/// <summary>
		/// Main files are fetched before deltas. A main failure skips the delta download, and the
		/// error is logged with the package name and returned.
		/// </summary>
		private UpdateServerResult DownloadFile( ProtocolBase protocol, ProductListBase productList )
		{
			UpdateLog.WriteLog( "(Begin) Download Solution", productList.PackageName );
			UpdateServerResult result;

			result = DownloadMain( protocol, productList );
			if ( result == UpdateServerResult.OK )
			{
				result = DownloadDelta( protocol, productList );
			}

			if ( result != UpdateServerResult.OK )
			{
				UpdateLog.WriteLog( String.Format("(End) Download Solution. Error ({0})", productList.PackageName ), result );
				return result;
			}

			UpdateLog.WriteLog( "(End) Download Solution", productList.PackageName );
			return UpdateServerResult.OK;
		}

		/// <summary>
		/// Creates one DeltaPhase per eligible product under the main section, downloaded with
		/// delta index 0; phases that fetched nothing are dropped, so apply and finalize never see
		/// them.
		/// </summary>
		private UpdateServerResult DownloadMain( ProtocolBase protocol, ProductListBase productList )
		{
			UpdateServerResult result;


			// download
			string mainRoot = _IniPackage.Section.Main.ToString();
			string localPath = VelroRio.Util.Path.AddBackslash( productList.DownloadRoot ) + productList.ReleaseProject;
			foreach(IProductItemBase item in productList)
			{
				if ( false == item.IsRemoveMark() && true == item.IsPossibleMain() )
				{
					DeltaPhase deltaPhase = new DeltaPhase();
					deltaPhase.SetDirectory(productList.PackageName, mainRoot, productList.DownloadRoot, item.GetInstalledPath() );

					result = deltaPhase.Download( protocol, mainRoot, productList.ReleaseProject, 0, item, localPath );
					if ( result != UpdateServerResult.OK )
						return result;

					if ( 0 != deltaPhase.GetDownloadCount() )
						m_processPhase.Add( deltaPhase );
				}
			}

			return UpdateServerResult.OK;
		}

		private UpdateServerResult DownloadDelta( ProtocolBase protocol, ProductListBase productList )
		{
			string localPath = VelroRio.Util.Path.AddBackslash( productList.DownloadRoot ) + productList.ReleaseProject;
			// Delta sections are numbered from 1 up to the package's highest end index, and a
			// product takes part in section i when its begin index is below i and its end index is
			// at least i. For example, begin 2 and end 4 fetch sections 3 and 4. The outer loop
			// runs by section, so phases are added main first, then deltas in rising order, which
			// is the order apply and finalize follow.
			int maxDelta = productList.GetPossibleEndDelta();
			for( int i = 1 ; i <= maxDelta ; i++ )
			{
				foreach(IProductItemBase item in productList)
				{
					// delta option
					string deltaRoot = String.Empty;
					if ( false == item.IsRemoveMark() && item.GetBeginDeltaIndex() < i && item.GetEndDeltaIndex() >= i )
					{
						deltaRoot += String.Format( "{0}{1}", _IniPackage.Key.Delta, i );

						DeltaPhase deltaPhase = new DeltaPhase();
						deltaPhase.SetDirectory(productList.PackageName, deltaRoot, productList.DownloadRoot, item.GetInstalledPath() );

						// Every delta download receives the product's end index, not the section
						// number i.
						UpdateServerResult result = deltaPhase.Download( protocol, deltaRoot, productList.ReleaseProject, item.GetEndDeltaIndex(), item, localPath );
						if ( result != UpdateServerResult.OK )
							return result;

						if ( 0 != deltaPhase.GetDownloadCount() )
							m_processPhase.Add( deltaPhase );
					}
				}
			}

			return UpdateServerResult.OK;
		}

		/// <summary>
		/// Applies this package's phases in download order and stops at the first non-OK result,
		/// which is logged and returned; phases applied before it are not undone here.
		/// </summary>
		private UpdateServerResult RunUpdateApply( UpdateItem item )
		{		
			ProductListBase productList = item.GetFilter().GetProductList();
			
			UpdateLog.WriteLog( "(Begin) Apply Solution", productList.PackageName );

			foreach(DeltaPhase dPhase in m_processPhase)
			{
				if ( item.GetProduct() != dPhase.GetPackage() )
					continue;

				UpdateServerResult result;

				result = dPhase.Apply( item.IsNewRelease(), m_rollback );

				if ( result != UpdateServerResult.OK )
				{
					UpdateLog.WriteLog( String.Format("(Error) Apply Solution ({0})", productList.PackageName ), result );
					return result;
				}
			}

			UpdateLog.WriteLog( "(End) Apply Solution", productList.PackageName );

			return UpdateServerResult.OK;		
		}

		/// <summary>
		/// Finalizes the package's phases, then records the release version through the product
		/// list and in the package's registry key, with the project as a string and the delta as a
		/// DWORD. If the key cannot be opened, the registry write is skipped.
		/// </summary>
		private void RunUpdateFinalize( UpdateItem item )
		{
			ProductListBase productList = item.GetFilter().GetProductList();

			UpdateLog.WriteLog( "(Begin) Finialize Solution", productList.PackageName  );

			foreach(DeltaPhase dPhase in m_processPhase)
			{
				if ( item.GetProduct() != dPhase.GetPackage() )
					continue;

				dPhase.FinalizePhase();
			}

			productList.WriteUpdateVersion();
			Microsoft.Win32.RegistryKey registryKey = null;
			VelroRio.Util.RegistryConfig.OpenWriteUpdateHKLM( ref registryKey, productList.PackageName );
			if ( null != registryKey )
			{
				registryKey.SetValue( _RegistryPackage.Key.Project.ToString(), 
					productList.ReleaseProject, Microsoft.Win32.RegistryValueKind.String );
				registryKey.SetValue( _RegistryPackage.Key.Delta.ToString(), 
					productList.ReleaseDelta, Microsoft.Win32.RegistryValueKind.DWord );

				registryKey.Close();
			}	
			UpdateLog.WriteLog( "(End) Finialize Solution", productList.PackageName  );
		}	

		/// <summary>
		/// Set by RunUpdate and possibly trimmed by RecoveryUpdateTarget.
		/// </summary>
		private ArrayList		m_packageList;
		private ProtocolBase	m_protocol;
		private Rollback		m_rollback;
		/// <summary>
		/// Filled by DownloadMain and DownloadDelta; GetMaxProgress, RunUpdateApply and
		/// RunUpdateFinalize pick phases from it by package.
		/// </summary>
		private ArrayList		m_processPhase = new ArrayList();
	}
}
