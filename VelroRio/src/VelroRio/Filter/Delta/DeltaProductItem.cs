using System;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;

using VelroRio.Util;
using EvreRio;
using VelroRio.Protocol;

namespace VelroRio.Filter.Delta
{
	/// <summary>
	/// 프로덕트 다운로드 정보
	/// </summary>
	class DeltaProductItem : IProductItemBase
    {
		/// <summary>
		/// Settings are read in a fixed order: SetRegistryInfo must run first because SetUpdateType
		/// reads m_installed, and SetNewFileVersion runs after it so the XML NewVersion always wins
		/// over any value set while probing the file.
		/// </summary>
		public DeltaProductItem( string productName, int beginDeltaIdx, string path )
		{
			m_productName = productName;
			SetRegistryInfo( path );
			SetName( path );
			SetNewFileVersion( path );
			SetSelfUpdate( path );
			SetProject( path );
			SetUpdateType( path );
			SetShow( path );
			SetDeltaIndex(path);
			SetEnableUserSelect( path );
			SetUpdateInfoUrl(path);

			// 신규 릴리즈는 선택되어서 보여짐(ECO : 사용자선택으로 설정되어 있으면 면.)
			if (this.m_newRelease == true && this.m_installed == false)
			{
				// A new release that is not installed is offered as selected; the later checks can
				// still clear or force this.
				this.m_userSelect = true; 
			}

            // 항상업데이트인 경우 체크되면 선택되지 되지 않도록 수정 한다.
            if (this.m_alwaysUpdate == true)
            {
                // Always-update items are never user-selectable, even when the new-release rule
                // above set the flag.
                this.m_userSelect = false;
            }

			// 사용자선이면 보여준다.
			if (this.m_userSelect == true)
			{
				this.m_show = true; 
			}

			// 추가 업데이트 // 사용자가 선택 하게
			if (this.m_addition == true)
			{
				// Addition items override every earlier rule: they are always selectable and
				// always shown.
				this.m_userSelect = true;
				this.m_show = true;
			}

			// 설치된 경로 정보를 레지스트리에서 못찾으면 상위 키에서 찾는다.
			if (this.m_installedPath == string.Empty && this.m_newRelease == false && this.m_installed == false)
			{
				// Fallback for items with no per-product Path value: read Path from the package
				// key itself.
				RegistryKey key = null;
				string versionKey =  GetConfigPackage(path);
				RegistryConfig.OpenUpdateHKLM(ref key, versionKey);

				if ( key != null )
				{
					Object objPath = key.GetValue(_RegistryProduct.Key.Path.ToString());
					if ( objPath != null )
					{
						this.m_installedPath = objPath.ToString();
					}
					key.Close();
				}
			}
		}

		/// <summary>
		/// The product's value of the package config (an attribute of Main/Product/&lt;product&gt;);
		/// the constructor's settings are read through it, so an old-engine item can read its INI instead.
		/// </summary>
		protected virtual string GetConfigValue( string key, string path )
		{
			return XmlManager.getAttribute( @"Main/Product/" + m_productName, key, path );
		}

		/// <summary>
		/// The package that the package config names (Main/VersionInfo Package).
		/// </summary>
		protected virtual string GetConfigPackage( string path )
		{
			return XmlManager.getAttribute( @"Main/VersionInfo", "Package", path );
		}

		/// <summary>
		/// 현재 프로덕트 이름을 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual string GetProductName()
		{
			return this.m_productName;
		}

		/// <summary>
		/// 사용자가 설치 여부를 선택할 수 있는지 여부를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsEnableUserSelect()
		{
			return this.m_userSelect;
		}

		/// <summary>
		/// 설치되어 있지 않은 프로덕트는 셋업 부터 받도록 하기위해서 인덱스를 -1한다.
		/// </summary>
		/// <returns></returns>
		public virtual int GetBeginDeltaIndex()
		{
			// 설치되어 있지 않다면 셋업부터 받아야 되기 때문에 인덱스를 줄인다.
            // 설치되어 있더라도, 강제로 FULL PACKAGE의 설치를 지시하는 경우도 처리해 준다.
            // 설치된 버전이 너무 오래 되었다는 것을 발견했을 때는 Setup부터 받는다.
            int iResult = this.m_beginDeltaIndex - 1;
            // Stepping back one index makes the download start one section earlier; clamping at
            // zero keeps a begin index of 0 from becoming -1. Example: begin 3 gives 2, begin 0
            // gives 0.
            if (iResult < 0)
                iResult = 0;

            return iResult;

		}

		/// <summary>
		/// 현재 프로덕트의 마지막 인덱스를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual int GetEndDeltaIndex()
		{
			// The stored end index is one past the last delta number, so this returns the last
			// delta number itself. Example: End "Delta7" stores 8 and this returns 7.
			return this.m_endDeltaIndex - 1;
		}
		public virtual int GetBeginDeltaOrgIndex()
		{
			return this.m_beginDeltaIndex;
		}
		public virtual int GetEndDeltaOrgIndex()
		{
			return this.m_endDeltaIndex;
		}

		/// <summary>
		/// 현재 프로덕트의 프로젝트 버전 명을 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual string GetProject()
		{
			return this.m_project;
		}

		/// <summary>
		/// 메인으로 분류될 수 있는지 여부를 가져온다.
		/// </summary>
		/// <returns>Main 세션으로 분류 되지 할 수 없다면 false</returns>
		public virtual bool IsPossibleMain()
		{
			// Only an item whose range starts at index 0 (a service pack or an unset Begin) has
			// its Main section checked.
			if (this.m_beginDeltaIndex == 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// 설치여부를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsInstalled()
		{
			return this.m_installed;
		}

		/// <summary>
		/// 이번 업데이트로 새로 추가된 프로덕트인지 여부를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsNewRelease()
		{
			return this.m_newRelease;
		}

		/// <summary>
		/// 현재 프로덕트 이름을 반환한다.
		/// </summary>
		/// <returns></returns>
		public virtual string GetName()
		{
			return this.m_name;
		}

		/// <summary>
		///  기본으로 저 장되어 있는 UI에서 카운트에 포함하는 것을 설정합니다.
		///  아래 Get함수에서 이 값이 true면 계산하지 않습니다.
		/// </summary>
		/// <returns></returns>
		public virtual void EnableRemoveMark( bool enable )
		{
			this.m_enableRemoveMark = enable;
		}

		/// <summary>
		///  기본으로 저 장되어 있는 UI에서 카운트에 포함하는 것입니다.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsRemoveMark()
		{
			return this.m_enableRemoveMark;
		}

		/// <summary>
		/// 현재 프로덕트 설치 경로를 반환한다.
		/// </summary>
		/// <returns></returns>
		public virtual string GetInstalledPath()
		{
			return this.m_installedPath;
		}

		/// <summary>
		/// 다운로드 파일 갯수를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual int GetDownloadCount()
		{
			return this.m_downloadCount;
		}

		/// <summary>
		/// 다운로드 해강 프로덕트 크기를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual long GetDownloadSize()
		{
			return this.m_downloadSize;
		}

		/// <summary>
		/// 항상업데이트 여부를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsAlwaysUpdate()
		{
			return this.m_alwaysUpdate;
		}

		/// <summary>
		/// 사용자에게 보여줄지 여부를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsShowItem()
		{
			return this.m_show;
		}

		/// <summary>
		/// 추가 업데이트 여부를 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsAddition()
		{
			return this.m_addition;
		}

		/// <summary>
		/// UpdateInfo 링크를 반환한다.
		/// </summary>
		/// <returns></returns>
		public virtual Uri GetUpdateInfoUri()
		{
			return this.m_updateInfoUri;
		}

		/// <summary>
		/// 기존 파일 버전을 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual string GetOldVersion()
		{
			return this.m_oldVersion;
		}

		/// <summary>
		/// 새로운 파일 버전을 가져온다.
		/// </summary>
		/// <returns></returns>
		public virtual string GetNewVersion()
		{
			return this.m_newVersion;
		}

		/// <summary>
		/// 셀프 업데이트 여부를 반환한다.
		/// </summary>
		/// <returns></returns>
		public virtual bool GetSelfUpdate()
		{
			return this.m_SelfUpdate;
		}

		/// <summary>
		/// 델타 백터 설정
		/// </summary>
		private void SetDeltaIndex( string path )
		{
			
			string deltaValue = string.Empty;
			string deltaPrefix = string.Empty;

			//servicepack 
			string project;
			// The Project attribute doubles as a marker: a Begin or End attribute equal to it
			// means the service pack, index 0.
			project = GetConfigValue("Project", path);


			// The key name is used only for its length, as the prefix to strip from "Begin"/"End"
			// values before parsing the number.
			deltaPrefix = _IniPackage.Key.Delta.ToString();

            this.m_beginDeltaIndex = 0;

            // EndDelta는 얼마나 최신까지 Init되어 있는지 알려줌.
            deltaValue = GetConfigValue("End", path);
            // Throws if End is empty or shorter than the prefix; the value is assumed to be the
            // prefix followed by an integer. Example: "Delta7" gives 8.
            this.m_endDeltaIndex = int.Parse(deltaValue.Substring( deltaPrefix.Length )) + 1;

            // 별다른 RollbackFlag가 없을때의 BeginDelta 설정.
            deltaValue = GetConfigValue("Begin", path);
			if( deltaValue == project )
			{
				m_beginDeltaIndex = 0; // service pack
			}
			else if ( deltaPrefix.Length < deltaValue.Length )
			{
				// Example: Begin "Delta3" gives index 4. A Begin no longer than the prefix leaves
				// the index at 0.
				m_beginDeltaIndex = int.Parse( deltaValue.Substring(deltaPrefix.Length) ) + 1;
			}
            // BeginDelta는 Setup으로 Rollback 했을 때만 조정되어 있음.
            // 그런데 어떤 이유로 Setup부터 다운로드 받는 것 이후로 Delta 다운로드가 되지 않았을 때는
            // BeginDelta의 정상화가 이루어지지 않는 문제가 있었음.
            // 다른 Path에 설치된 경우는 Rollback이 되지 않는 경우가 대부분인데, 다음 처리가 필요함.
            String pack = GetConfigPackage(path);
            if (pack != String.Empty)
            {
               //
               // 1) 설치된 제품이 우리 것이면
               //    Registry에 기적어 놓은 Project Version이 원하는 것인가 확인
               // 2) 최근 패키지 다운로드 상황이 보고되어 있는가 확인
               //
            	RegistryKey key = null;
				// The registry can move the begin index forward, never back, and only when the
				// recorded Project matches this package's Project.
				RegistryConfig.OpenUpdateHKLM(ref key, pack + @"\" + m_productName);

				if ( key != null )
				{
					Object regValue = key.GetValue(_RegistryProduct.Key.Project.ToString());
					if ( regValue != null && regValue.ToString() == project )
					{
						regValue = key.GetValue(_RegistryProduct.Key.Delta.ToString());
						if (regValue != null)
                        {
                            // Throws if the registry Delta value is not an integer.
                            int recordedDelta = int.Parse(regValue.ToString());
                            if (this.m_beginDeltaIndex <= recordedDelta)
                            {
                                // Resume right after the last delta recorded as applied; for
                                // example a recorded 5 makes the begin index 6.
                                this.m_beginDeltaIndex = recordedDelta + 1;
                            }
                        }
					}
					key.Close();
                }

            }

            // 별다른 RollbackFlag가 없을때의 EndDelta 설정.
            deltaValue = GetConfigValue("End", path);
			// End is parsed a second time so the service-pack case can set the end index to 0;
			// otherwise the result matches the earlier parse.
			if( deltaValue == project )
			{
				m_endDeltaIndex = 0; // service pack
			}
			else if ( deltaPrefix.Length < deltaValue.Length )
			{
				m_endDeltaIndex = int.Parse( deltaValue.Substring(deltaPrefix.Length) ) + 1;
			}			
		}

		/// <summary>
		/// 사용자 설치여부 설정
		/// </summary>
		private void SetEnableUserSelect( string path )
		{
			// Any value other than the Disable token, including a missing attribute, enables user
			// selection.
			m_userSelect = GetConfigValue("UserSelect", path) == _IniPackage.Value.Disable.ToString() ? false : true;
		}
		
		/// <summary>
		/// 레지스트리 정보 설정
		/// </summary>
		private void SetRegistryInfo( string path )
		{
			string versionKey = GetConfigPackage(path);

            RegistryKey key = null;
            RegistryConfig.OpenUpdateHKLM(ref key, versionKey + "\\" + m_productName);

            if (key != null)
            {
                // The product counts as installed only if both its FilePath registry value exists
                // and SetFileVersionInfo finds the file.
                Object obj = key.GetValue(_RegistryProduct.Key.FilePath.ToString());
                if (obj != null)
                {
                    if (SetFileVersionInfo(path, obj.ToString()))
                    {
                        m_installed = true;
                    }
                    else
                    {
                        m_installed = false;
                        // Returns early, so m_installedPath stays empty and the constructor tries
                        // its package-key fallback later.
                        key.Close();
                        return;
                    }
                }
                else
                {
                    m_installed = false;
                    key.Close();
                    return;
                }

                Object objPath = key.GetValue(_RegistryProduct.Key.Path.ToString());
                if (objPath != null)
                {
                    m_installedPath = objPath.ToString();
                }
                else
                {
                    RegistryKey hklmKey = null;
                    RegistryConfig.OpenUpdateHKLM(ref hklmKey, versionKey);

                    if (hklmKey != null)
                    {
                        objPath = hklmKey.GetValue(_RegistryProduct.Key.Path.ToString());
                        if (objPath != null)
                        {
                            m_installedPath = objPath.ToString();
                        }
                        hklmKey.Close();
                    }
                }               
                key.Close();
            }
            else
            {
                m_installed = false;
            }
        }
        
        
        /// <summary>
        /// 정확한 파일 버전을 가져온다.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool SetFileVersionInfo( string path, string filePath )
		{		

			FileInfo info = new FileInfo(filePath);
			if (info.Exists == true)
			{
				FileVersionInfo fileversion = FileVersionInfo.GetVersionInfo(info.FullName);
                // A file with no version resource still counts as installed, with old version "0".
                if (fileversion.FileVersion == null)
                {
                    m_oldVersion = "0";
                    m_newVersion = GetConfigValue("NewVersion", path);
                    return true;
                }
                
                m_oldVersion = fileversion.FileVersion;
				m_oldVersion = m_oldVersion.Replace(",", ".");
				m_oldVersion = m_oldVersion.Replace(" ", "");

				m_newVersion = GetConfigValue("NewVersion", path);

                } else {
                   return false;
                }
            return true;

		}
		
		/// <summary>
		/// 프로젝트 명을 설정한다.
		/// </summary>
		/// <param name="path"></param>
		private void SetProject( string path )
		{
			m_project = GetConfigValue("Project", path);
		}

		/// <summary>
		/// 현재 이동되는 프로덕트 네임을 설정한다.
		/// </summary>
		private void SetName( string path )
		{
			RegistryKey key = null;

			string name = string.Empty;

			string packageKey = GetConfigPackage(path);

			RegistryConfig.OpenUpdateHKLM(ref key, packageKey + "\\" + m_productName);
			if (key != null)
			{
                // Korean에서는 한글만 표시, Z에서는 영문만 표시하기 위해서는 이중으로 체크해야 한다.
                // 그래서 2개의 배포판에 대한 Config를 읽고, 그 의미로는 User Locale까지 확인.
                object objNorthAmerica = null;
                // A NorthAmerica value under this shared key forces English names regardless of
                // the user locale.
                RegistryKey NorthAmerica = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\ExecuteOption90");
                if (NorthAmerica != null)
                {
                    // 현재 어댑터가 Z버전!
                    objNorthAmerica = NorthAmerica.GetValue("NorthAmerica");
                    NorthAmerica.Close();
                }

                if (objNorthAmerica != null)
                {
                    name = "Name_Enu";
                }
                else
                {
                    RegistryKey LangKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TALRETEC\Global Settings\9.0\User Locales");
                    if ( LangKey != null )
                    {
                        Object objLCID = LangKey.GetValue("LCID");
                        int iLCID = 0;
                        if (null != objLCID)
                        {
                            // The cast throws if LCID is stored as anything other than a DWORD.
                            iLCID = (int)objLCID;
                        }
                        LangKey.Close();

                        switch (iLCID)
                        {
                            // 1033 is the en-US locale identifier; every other locale uses the
                            // plain Name value.
                            case 1033:
                                name = "Name_Enu";
                                break;
                            default:
                                name = "Name";
                                break;
                        }
                    }
                    else
                    {
                        name = "Name";
                    }
                }
                Object obj = key.GetValue(name);
				if (obj != null)
				{
					m_name = obj.ToString();
				}
				else
				{
					// Fall back to the plain Name value when the localised value is missing.
					obj = key.GetValue("Name");
					if (obj != null)
					{
						m_name = obj.ToString();
					}
				}

				key.Close();
			}

			// 레지스트리 정보가 없다면?? 
			if (m_name.Length == 0 )
			{
				// With no name in the registry, the internal product name is displayed instead.
				m_name = m_productName;
			}
		}

		/// <summary>
		/// 새로운 파일 버전을 설정
		/// </summary>
		/// <param name="path"></param>
		private void SetNewFileVersion( string path )
		{
			m_newVersion = GetConfigValue("NewVersion", path);
		}

		/// <summary>
		/// 셀프업데이트 설정
		/// </summary>
		private void SetSelfUpdate( string path )
		{
			// Only the exact True token enables self update; the comparison is case-sensitive,
			// unlike the check in SetShow.
			m_SelfUpdate = (GetConfigValue("SelfUpdate", path) == _IniPackage.Value.True.ToString()) ? true : false;
		}

		/// <summary>
		/// 업데이트 타입 정보 저장
		/// </summary>
		/// <param name="path"></param>
		private void SetUpdateType( string path )
		{
			this.m_alwaysUpdate = false;

			string value = GetConfigValue("Update", path);
			if ( value.Length > 0 )
			{
				if ( value == _IniPackage.Value.Always.ToString() )
				{
					this.m_alwaysUpdate = true;
				}
				else if ( value == _IniPackage.Value.New.ToString())
				{
					this.m_alwaysUpdate = false;
					if (this.m_installed == false)
					{
						// Only uninstalled items become new releases, which is why m_installed
						// must already be set.
						this.m_newRelease = true; // 설치되지 않았으면 보여지지 않도록한다.
					}
				}
				else if ( value == _IniPackage.Value.Addition.ToString())
				{
					this.m_addition = true;
				}
			}
		}

		/// <summary>
		/// 사용자에게 UI에 나타나도록 설정
		/// </summary>
		private void SetShow( string path )
		{
			this.m_show = true;
			string value = GetConfigValue("Show", path);
			if ( value.Length > 0 )
			{
				// Case-insensitive, so "false" and "FALSE" both hide the item.
				if (_IniPackage.Value.False.ToString().ToLower() == value.ToLower())
				{
					this.m_show = false;
				}
			}
		}

		/// <summary>
        /// 제품 Detail News URI 설정
		/// </summary>
		private void SetUpdateInfoUrl(string path)
		{
            string url = GetConfigValue("Information", path);
            if (url != String.Empty)
            {
                // An invalid or relative URL leaves m_updateInfoUri null.
                Uri.TryCreate(url, UriKind.Absolute, out this.m_updateInfoUri);
            }
        }

		/// <summary>
		/// 설정을 검증한다.
		/// 이 함수 안에서 Skipflag 계산이 이루어진다.
		/// </summary>
		/// <param name="protocol"></param>
		/// <returns></returns>
		public bool VerifyConfig(ProtocolBase protocol)
		{
            // m_network_fail is set only when the protocol is missing or the Main check fails; a
            // failed delta check is not marked as a network failure.
            this.m_network_fail = false;
			if ( protocol == null )
            {
                this.m_network_fail = true;
                return false;
            }

			int beginDeltaIndex = this.GetBeginDeltaIndex();
			// The original end index minus one, matching GetEndDeltaIndex, so the loop stops at
			// the last delta number.
			int endDeltaIndex = this.m_endDeltaIndex -1;

            if ( this.IsPossibleMain() )
            {
                if (!this.VerifyUpdateFile(protocol, _IniPackage.Section.Main.ToString()))
                {
                    this.m_network_fail = true;
                    return false;
                }
				if ( endDeltaIndex <= beginDeltaIndex )
				{
					return true;
                }
            }

            bool retValidOnceMore = false;

            // Checks sections begin+1 through end. Each section that passes moves m_endDeltaIndex
            // to just after it, so the range ends at the last valid delta, and gaps are skipped
            // rather than fatal.
            while (beginDeltaIndex < endDeltaIndex)
			{
                beginDeltaIndex = beginDeltaIndex + 1;
                
                string sectionName = string.Empty;
				sectionName += string.Format( "{0}{1}", _IniPackage.Key.Delta, beginDeltaIndex);

                if (this.VerifyUpdateFile(protocol, sectionName))
                {
                    // Checked sections also add their counts and sizes, so calling VerifyConfig
                    // twice counts them twice.
                    this.m_endDeltaIndex = beginDeltaIndex + 1;     // iEndDeltaIndex Setting
					retValidOnceMore = true;
                }
			}

			if ( retValidOnceMore == true )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// 업데이트 설정 파일을 검증한다.
		/// </summary>
		/// <param name="protocol"></param>
		/// <param name="phase"></param>
		/// <returns></returns>
		private bool VerifyUpdateFile(ProtocolBase protocol, string phase)
		{
			// 업데이트 파일 다운로드
			string sMyFile = Util.Path.GetDownloadTempPath();
			Util.Path.AddBackslash( ref sMyFile );
			// The product cab is deleted and downloaded again for each section, and its settings
			// are re-registered under the same key.
			sMyFile = sMyFile + "PrepareTemp\\" + m_productName + ".cab";

			if ( File.Exists( sMyFile ) == true )
			{
				File.Delete( sMyFile );
			}

			// protocol에 subdirectory 넘기기
			protocol.SetSubDirectory( phase );
			UpdateServerResult result = protocol.DownloadFile( m_productName + ".cab", sMyFile );
			if ( result != UpdateServerResult.Success )
			{
				return false;
			}
			string key = protocol.GetKey();
			// addXml replaces any cached document for this path, so later lookups see only the
			// most recently verified section.
			XmlManager.addXml( sMyFile, key );


			long downloadSize = 0;

            // 다운로드 목록을 읽어온다.
			XmlNodeList downloadList = XmlManager.getNodes(@"Main/DownLoad", sMyFile);
            // 노드 수 만큼 실행한다.
            // Product/Channel8 Win2k/Win/hncrtc.dll.enu/v8.5.2.40
            // Product/Channel8 Win2k/Win/hncrtc.dll/v8.5.2.40
            // Product/Channel8 Win2k/Win/install.exe.enu/v8.5.2.40
            // DownloadList == 설정 파일에 지정된 경로 리스트.
            foreach (XmlNode node in downloadList)
			{
				long fileSize = 0;
				string dirpath = string.Empty;
				string downloadPath = XmlManager.getAttribute(node, "Name");
				dirpath = string.Format( "{0}/{1}", this.GetProductName(), downloadPath );
				// 존재하는지 확인
				if ( !protocol.IsExist( dirpath, out fileSize) )
                {
                    // A single missing file fails the whole section, and none of that section's
                    // counts or sizes are added.
                    return false;
				}
				downloadSize += fileSize;

				// setup 이거나 선택설치
				if ( this.m_SelfUpdate )
				{
					#region 설치파일 확인
					//  임시 파일로 설치 파일 저장
					sMyFile = Util.Path.GetDownloadTempPath();
					Util.Path.AddBackslash( ref sMyFile );
					// The file is downloaded only to check that it can be fetched; each later file
					// overwrites the same temp path.
					sMyFile = sMyFile + "PrepareInstallTemp\\" + m_productName + ".cab";

					// 업데이트 서버 다운로드
					result = protocol.DownloadFile(dirpath, sMyFile) ;
					if ( result != UpdateServerResult.Success )
					{
						return false;
					}
					#endregion
				}
			}
			m_downloadCount += downloadList.Count;
			m_downloadSize += downloadSize;

			return true;
		}


		/// <summary>
		///  현재 프로덕트 네임
		/// </summary>
		string							m_productName = string.Empty;

		/// <summary>
		/// 사용자 선택 여부를 가진다.
		/// </summary>
		bool							m_userSelect = false;

		/// <summary>
		/// 인스톨 여부를 가진다.
		/// </summary>
		bool							m_installed = false;
		
		string							m_name = string.Empty;
		string							m_installedPath = string.Empty;
		
		/// <summary>
		/// Self Update 여부를 가진다.
		/// </summary>
		bool							m_SelfUpdate = false;
		
		/// <summary>
		/// Newrelease 여부를 가진다.
		/// </summary>
		bool							m_newRelease = false;
		
		/// <summary>
		/// 항상 Update 여부를 가지다.
		/// </summary>
		bool							m_alwaysUpdate = false;

		/// <summary>
		/// 기존 버전을 가진다.
		/// </summary>
		string							m_oldVersion = string.Empty;

		/// <summary>
		/// 새로운 버전을 가진다.
		/// </summary>
		string							m_newVersion = string.Empty;

		/// <summary>
		/// 보여줄지 여부
		/// </summary>
		bool							m_show = true;
		
		/// <summary>
		/// 추가 업데이트 여부
		/// </summary>
		bool							m_addition = false;

		/// <summary>
		/// 프로젝트 명을 가진다.
		/// </summary>
		string							m_project = string.Empty;

		/// <summary>
        /// 업데이트 정보를 가지는 URI
		/// </summary>
		Uri								m_updateInfoUri = null;
		
		int m_beginDeltaIndex = 0;
		int m_endDeltaIndex = 0;

		/// <summary>
		/// 다운로드 갯수 
		/// </summary>
		int								m_downloadCount = 0;

		/// <summary>
		/// 다운로드 크기
		/// </summary>
		long							m_downloadSize = 0;

		/// <summary>
		///  다운로드 목록에서 제거 했는지 여부를 가지는 플래그 
		/// </summary>
		bool							m_enableRemoveMark = false;
        public bool						m_network_fail = false;
	}
}
