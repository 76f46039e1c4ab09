/*
 * Drives a client update session: it picks a server transport from the registry, asks the server
 * whether an update is due, builds the update list, checks that nothing being updated is running
 * and that there is disk space, then runs, rolls back or self-updates and reports the result.
 * Public operations bracket their work with SetRunStateProgress and SetRunStateEnd, log through
 * UpdateLog, and announce outcomes through EventManager, whose notifications this class relays to
 * its own Notify event. m_packageList is filled by Research and read by the pre-install checks,
 * RunUpdate, DoRollback and SelfUpdate, so Research must run before them. m_protocol is built once
 * by SetProtocol and reused until an error in IsOccurUpdate discards it, while HoldUpdate,
 * ContinueUpdate and Abort forward to the Interrupter singleton.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

using System.Security.Principal;

using System.Management;

using Microsoft.Win32;

using VelroRio.Util;

using EvreRio.Core;

using VelroRio.Filter;
using VelroRio.Filter.Delta;

using VelroRio.Protocol;
using EvreRio.Prepare;

using VelroRio.Core;


namespace EvreRio
{
    public class UpdateMain
	{
        /// <summary>
        /// Each instance raises Notify for every notification that EventManager delivers to
        /// UpdateServer_Notify, not only for those caused by this instance's own calls.
        /// </summary>
        public delegate void Event_Notify(UpdateControlEventArgs e);
        public event Event_Notify Notify;
        /// <summary>
        /// Name of the list file in the download temp folder; GetInstallList reads per-product XML
        /// attributes from it, so that file must already be present there.
        /// </summary>
        static readonly string DOWNLOAD_LISTCAB_FILENAME = "hupdate.cab";

        #region Member variable
        // Info
        private UpdateInfo m_info = new UpdateInfo();

        // Product List
        private ArrayList m_packageList;
        
        // Protocol
        private ProtocolBase m_protocol;
        /// <summary>
        /// Registry value that selects the transport, and the two spellings SetProtocol accepts;
        /// the comparison is exact and case-sensitive.
        /// </summary>
        private readonly string REG_KEY_PROTOCOL = "Protocol";
        private readonly string SERVERTYPE_FTP = "ftp";
        private readonly string SERVERTYPE_TCP = "tcp";

        // Rollback
        private Rollback m_rollback;

        // Run state
        private bool m_run;
        #endregion Member variable


        #region  Constructor & Destructor
        public UpdateMain()
        {
            // The subscription is made before any work starts, so notifications raised by later
            // calls reach this instance's Notify.
            EventManager.GetInstance().Notify += new EventManager.Event_Notify(UpdateServer_Notify);

            m_packageList = new ArrayList();
            // A single Rollback is rooted at the download temp folder and passed to every
            // CoreRunUpdate this instance creates, so RunUpdate and DoRollback share its state.
            m_rollback = new Rollback(Path.GetDownloadTempPath());
            // The action is reset only when the log does not record an aborted run, so a previous
            // abort stays visible to IsAbortUpdate.
            if (!UpdateLog.IsAbort())
            {
                UpdateLog.SetAction(UpdateLog.LogAction.None);
            }
        }

        private void UpdateServer_Notify(UpdateControlEventArgs e)
        {
            // Without a subscriber Notify is null, and the notification is dropped.
            if (null != Notify)
                Notify(e);
        }

		~UpdateMain()
		{
		}
		#endregion  Constructor & Destructor

		/// <summary>
        /// 관리자 그룹 판별
        /// </summary>
        /// <returns>관리자 그룹과의 판정, True는 ok false는 fail</returns>
        public bool IsAdmin()
        {
            // The result is passed into CoreRunUpdate.RunUpdate by RunUpdate below.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            return false;
        }

        /// <summary>
        /// 업데이트의 필요 유무를 체크
        /// </summary>
        /// <returns>필요 : 1 or 2, error : 1, 불필요 : -1</returns>
        public int IsOccurUpdate()
        {
            // Returns 1 when the protocol or the CDN request fails, the server's delay in
            // seconds-or-units when it is positive, delayTime (0 at that point) when CoreCheck
            // finds an update, and -1 when none is needed; for example a delay of 30 returns 30
            // without running CoreCheck.
            UpdateLog.SetAction(UpdateLog.LogAction.Off);

            // Protocol
            UpdateServerResult res = SetProtocol();
            if (UpdateServerResult.OK != res)
            {
                // Error : Too busy to occur error or Invalid server address
                EventManager.GetInstance().RaiseNotifyEvent(res, UpdateControlEventArgs.States.Error); m_protocol = null;
                return 1;
            }

            // Patch list get
            string cdnPath = string.Empty, encodingKey = string.Empty;
            int delayTime = 0;
            // An empty product name is passed; with the ProtocolBase implementation this returns
            // OK and leaves cdnPath, encodingKey and delayTime as initialised.
            res = m_protocol.GetCDN("", ref cdnPath, ref encodingKey, ref delayTime);
            if (UpdateServerResult.OK != res)
            {
                // Error : Too busy to occur error or Invalid server address
                EventManager.GetInstance().RaiseNotifyEvent(res, UpdateControlEventArgs.States.Error); m_protocol = null;
                return 1;
            }
                        
            // A positive delay is returned before the CDN and key are applied and before CoreCheck
            // runs, so no check happens on that call.
            if (0 < delayTime)
            {
                return delayTime;
            }

            CoreCheck check = new CoreCheck();
            // The CDN path and key must be set on the protocol before CoreCheck uses it.
            m_protocol.SetCDN(cdnPath);
            m_protocol.SetKey(encodingKey);
            if (check.IsOccurUpdate(m_protocol))
            {
                // Success
                EventManager.GetInstance().RaiseNotifyEvent(UpdateServerResult.OK, UpdateControlEventArgs.States.Success);
                return delayTime;
            }
            
            // Success, but no update
            EventManager.GetInstance().RaiseNotifyEvent(UpdateServerResult.Success_No_Update, UpdateControlEventArgs.States.Success);
            return -1;
        }
                       
        /// <summary>
        /// 중단 후 재시작 영역
        /// </summary>
        /// <returns></returns>
        public bool IsAbortUpdate()
        {
            return UpdateLog.IsAbort();
        }

        /// <summary>
        /// 업데이트가 필요한 리스트의 값을 가져오고, 필요한 Update파일들의 다운로드를 받는다.
        /// </summary>
        /// <returns>UpdateServerResult.OK</returns>
        public UpdateServerResult Research()
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdateMain.Research()", UpdateServerResult.OK);

            // Run state is marked busy here and cleared at the end on every path through the
            // switch, because no branch returns early.
            SetRunStateProgress();

            UpdateLog.SetAction(UpdateLog.LogAction.Check);

            CoreResearch coreResearch = new CoreResearch();

            UpdateServerResult ret = SetProtocol(); UpdateLog.WriteLog("SetProtocol", ret);
            switch (ret)
            {
                case UpdateServerResult.OK:
                case UpdateServerResult.OK_Delay:
                    // On OK_Delay the list is not requested and m_info is not refreshed, so the
                    // inner switch reports OK_Delay as success and m_packageList keeps whatever it
                    // held before.
                    if (UpdateServerResult.OK == ret)
                    {
                        ret = coreResearch.GetUpdateList(m_protocol, ref m_packageList);
                        coreResearch.GetUpdateInfo(ref m_info);
                    }

                    switch (ret)
                    {
                        case UpdateServerResult.OK:
                        case UpdateServerResult.OK_Delay:
                        case UpdateServerResult.Success_No_Update:
                            // Success
                            UpdateLog.WriteLog("Update check", ret);
                            EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.Success);
                            break;
                        default:
                            // The remaining results are split three ways: a self-update request, a
                            // user abort, and everything else reported as a list error.
                            if (UpdateServerResult.OK_SelfUpdate == ret)
                            {
                                UpdateLog.WriteLog("SelfUpdate", ret);
                                EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.SelfUpdate);
                            }
                            else if (UpdateServerResult.Error_UserAbort == ret)
                            {
                                UpdateLog.WriteLog("User Abort", ret);
                                EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.Abort);
                            }
                            else
                            {
                                UpdateLog.WriteLog("Update List error", ret);
                                EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.Error);                                
                            }
                            break;
                    }
                    break;
                // Reached for any other SetProtocol result, for example
                // Error_Fail_Protocol_Initialize when the registry names neither transport.
                default:
                    // Error : get list error
                    EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.Error);
                    break;
            }

            SetRunStateEnd();

            return ret;
        }

        /// <summary>
        /// 체크를 진행한 게 있다면, 넘어가도록 체크
        /// </summary>
        /// <returns></returns>
        public UpdateServerResult IsResumeDoUpdate()
        {
            // Only when CoreRunUpdate reports a preliminary research does this method validate,
            // refresh and then empty the list; otherwise it returns OK at once.
            SetRunStateProgress();

            CoreRunUpdate run = new CoreRunUpdate(m_rollback);

            if (run.IsPreliminaryResearch())
            {
                // Prepare install
                UpdateServerResult res = IsPrepareDoUpdate();
                if (UpdateServerResult.OK != res)
                {
                    return res;
                }

                // DownloadFile file from server
                res = Research();

                // clear list
                m_packageList.Clear();
                // The list is emptied after Research, so GetUpdateList returns an empty list after
                // a resume.
                UpdateLog.SetLastAction();

                // Error
                if (UpdateServerResult.OK != res)
                {
                    return res;
                }
            }

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Client Update시 Update할 모듈에 대한 List 가져오기
        /// </summary>
        /// <returns>Update Candidate List</returns>
        public ArrayList GetUpdateList()
        {
            return m_packageList;
        }

        /// <summary>
        /// Builds one InstallItem for each installed product whose update version is "9.0" and
        /// whose product registry key can be opened, each holding an info URI, a display name and
        /// one entry per application whose file exists.
        /// </summary>
        public ArrayList GetInstallList()
        {
            {
                string localPath = Path.GetDownloadTempPath();
                Path.AddBackslash(ref localPath);

                string downloadListPath = localPath + DOWNLOAD_LISTCAB_FILENAME;

                ArrayList productList = new ArrayList();

                foreach (UpdateItem item in GetInstalledInfo())
                {
                    // Only items whose GetUpdateVersion returns exactly the string "9.0" produce
                    // an entry; every other item is ignored.
                    if ("9.0" == item.GetUpdateVersion())
                    {
                        InstallItem prod = new InstallItem();

                        string updateInfoPath = "Main/UpdateInfoPath/" + item.GetProduct();
                        // Reads the URL attribute of Main/UpdateInfoPath/<product> from the
                        // downloaded list file.
                        string url = XmlManager.getAttribute(updateInfoPath, "URL", downloadListPath);

                        RegistryKey exeOption = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\ExecuteOption90");
                        Object obj = null;
                        if (null != exeOption)
                        {
                            obj = exeOption.GetValue("NorthAmerica");
                            exeOption.Close();
                        }

                        // When the option value exists, every "update" in the URL becomes
                        // "update_en", for example ".../update/x.xml" becomes
                        // ".../update_en/x.xml"; the Contains test keeps an already rewritten URL
                        // from turning into "update_en_en".
                        if (null != obj && !url.Contains("update_en"))
                        {
                            url = url.Replace("update", "update_en");
                        }

                        Uri uri;
                        // TryCreate leaves uri null for an invalid URL, so SetUpdateInfoUri is
                        // skipped and AddProduct later receives a null uri.
                        Uri.TryCreate(url, UriKind.Absolute, out uri);
                        if (null != uri)
                        {
                            prod.SetUpdateInfoUri(uri);
                        }

                        RegistryKey curProdSubKey = null;
                        RegistryConfig.OpenUpdateHKLM(ref curProdSubKey, item.GetProduct());
                        if (null != curProdSubKey)
                        {
                            // LCID
                            exeOption = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\ExecuteOption90");
                            string productName = string.Empty;
                            string displayName = string.Empty;
                            if (null != exeOption)
                            {
                                obj = exeOption.GetValue("NorthAmerica");
                                exeOption.Close();
                            }
                            // The option value forces English names; otherwise the user's LCID
                            // decides, where 1033 selects the "_Enu" names and anything else,
                            // including a missing value read as 0 or 1041, selects the plain
                            // names.
                            if (null != obj)
                            {
                                productName = "ProductName_Enu";
                                displayName = "Name_Enu";
                            }
     				        else
     				        {
                                RegistryKey langKey = Registry.CurrentUser.OpenSubKey(@"Software\TALRETEC\Global Settings\9.0\User Locales");
                                if (null != langKey)
                                {
                                    Object lcidObject = langKey.GetValue("LCID");
                                    int lcid = 0;
                                    if (null != lcidObject)
                                    {
                                        lcid = (int)lcidObject;
                                    }
                                    langKey.Close();
                                    switch (lcid)
                                    {
                                        case 1033://en-US
                                            productName = "ProductName_Enu";
                                            displayName = "Name_Enu";
                                            break;
                                        case 1042://ko-KR
                                        default :
                                            productName = "ProductName";
                                            displayName = "Name";
                                            break;
                                    }
                                }
                                else
                                {
                                    productName = "ProductName";
                                    displayName = "Name";
                                }
                            }
                            // The localized product name is used when present, otherwise the plain
                            // "ProductName" value.
                            obj = curProdSubKey.GetValue(productName);
                            if (null != obj)
                            {
                                prod.SetPackageName(obj.ToString());
                            }
                            else
                            {
                                prod.SetPackageName(curProdSubKey.GetValue("ProductName").ToString());
                            }

                            // Each subkey describes one application; applications whose FilePath
                            // does not exist on disk are left out, and the version comes from the
                            // file's FileVersion resource.
                            foreach (string subKeyName in curProdSubKey.GetSubKeyNames())
                            {
                                RegistryKey subKey = curProdSubKey.OpenSubKey(subKeyName);
                                if (null != subKey)
                                {
                                    string appPath = subKey.GetValue("FilePath").ToString();
                                    string appVersion = string.Empty;
                                    if (true == System.IO.File.Exists(appPath))
                                    {
                                        FileVersionInfo version = FileVersionInfo.GetVersionInfo(appPath);
                                        appVersion = version.FileVersion;
                                        obj = subKey.GetValue(displayName);
                                        string appName = string.Empty;
                                        if (null != obj)
                                        {
                                            appName = obj.ToString();
                                        }
                                        else
                                        {
                                            appName = subKey.GetValue("Name").ToString();
                                        }
                                        string appVisible = string.Empty;
                                        bool bVisible = true;
                                        // A missing Visible value makes ToString throw and is
                                        // treated as visible; only the exact text "True" gives
                                        // true, so "true" in lower case gives false.
                                        try
                                        {
                                            appVisible = subKey.GetValue("Visible").ToString();
                                            bVisible = appVisible == "True" ? true : false;
                                        }
                                        catch
                                        {
                                            bVisible = true;
                                        }
                                        prod.AddProduct(appName, appVersion, uri, bVisible);
                                    }
                                    subKey.Close();
                                }
                            }
                            curProdSubKey.Close();
                            // A product is added only when its registry key opened, even if none
                            // of its applications were found.
                            productList.Add(prod);
                        }
                    }
 
                }

                return productList;
            }
        }

		#region Time consuming process

        /// <summary>
        /// Checks run in a fixed order and the first failure is logged and returned: running target
        /// programs, Internet Explorer modules, disk space, and finally a filter for every listed
        /// item.
        /// </summary>
        public UpdateServerResult IsPrepareDoUpdate()
        {
            if (!CheckSolutionOff())
            {
                UpdateLog.WriteLog("Is prepare do update", UpdateServerResult.Error_No_Exit_Update_Target);
                return UpdateServerResult.Error_No_Exit_Update_Target;
            }
            if (!IECheck())
            {
                UpdateLog.WriteLog("Is prepare do update", UpdateServerResult.Error_Excute_IExplore);
                return UpdateServerResult.Error_Excute_IExplore;
            }
            else if (!CheckSpace())
            {
                UpdateLog.WriteLog("Is prepare do update", UpdateServerResult.Error_Not_Enough_Diskspace);
                return UpdateServerResult.Error_Not_Enough_Diskspace;
            }
            else
            {
                foreach (UpdateItem updateItem in m_packageList)
                {
                    // CheckSolutionOff only logs items without a filter, so this loop is where a
                    // missing filter fails the preparation.
                    if (null == updateItem.GetFilter())
                    {
                        UpdateLog.WriteLog("Is prepare do update", UpdateServerResult.Error_Cannot_Create_Update_Engnie);
                        return UpdateServerResult.Error_Cannot_Create_Update_Engnie;
                    }
                }

                return UpdateServerResult.OK;
            }
        }

        /// <summary>
        /// Returns false when any running executable, other than the two names excluded below,
        /// matches an item's install path or the installed path of one of its products.
        /// </summary>
        private bool CheckSolutionOff()
        {
            UpdateLog.WriteLog("Check solution", "Begin");

            // 해당 제품이 실행되는지 체크
            ArrayList curPath = new ArrayList();
            Process[] processList = Process.GetProcesses();
            string modulePath;
            string fileName;
            foreach (Process pr in processList)
            {
                // The values are reset for each process; a process whose path cannot be read is
                // skipped through the catch.
                modulePath = string.Empty;
                fileName = string.Empty;
                try
                {
                    modulePath = GetMainModuleFilepath(pr.Id);
                    // Takes the text after the last backslash, e.g. "C:\A\b.exe" gives "b.exe";
                    // with no backslash, LastIndexOf returns -1 and the whole string is kept.
                    fileName = modulePath.Substring(modulePath.LastIndexOf('\\') + 1);
                }
                catch
                {
                    continue;
                }

                // The lower-cased name is compared for equality with the two excluded names, and
                // each remaining path is stored once.
                if (0 != fileName.ToLower().CompareTo("velrorio.exe") && 0 != fileName.ToLower().CompareTo("hnccheck.exe"))
                {
                    if (curPath.IndexOf(modulePath) < 0)
                    {
                        curPath.Add(modulePath);
                    }
                }
            }

            foreach (UpdateItem updateItem in m_packageList)
            {
                // Items marked Except are not checked at all.
                if (false == updateItem.Except)
                {
                    FilterInterface filter = updateItem.GetFilter();
                    if (null == filter)
                    {
                        UpdateLog.WriteLog(false, string.Format("Engine null {0}", updateItem.GetProduct()), UpdateServerResult.Error_Cannot_Create_Update_Engnie);
                        continue;
                    }

                    //install path
                    string path = updateItem.GetPath();
                    
                    foreach (string target in curPath)
                    {
                        // Any running path for which Path.IsIncludedPath(path, target) is true
                        // stops the check at once.
                        if (Path.IsIncludedPath(path, target))
                        {
                            UpdateLog.WriteLog(false, string.Format("No exit {0}, {1}", path, target), UpdateServerResult.Not_Set);
                            return false;
                        }
                    }

                    // file sub directories
                    foreach (object productRaw in filter.GetProductList())
                    {
                        IProductItemBase productItem = productRaw as IProductItemBase;
                        // Only products that are not removal-marked, already installed and not a
                        // new release have their installed path compared with the running
                        // processes.
                        if (!productItem.IsRemoveMark())
                        {
                            if (productItem.IsInstalled())
                            {
                                if (false == productItem.IsNewRelease())
                                {
                                    path = productItem.GetInstalledPath();
                                    if (null != path)
                                    {
                                        foreach (string target in curPath)
                                        {
                                            if (Path.IsIncludedPath(path, target))
                                            {
                                                UpdateLog.WriteLog(false, string.Format("No exit {0}, {1}", path, target), UpdateServerResult.Not_Set);
                                                return false;
                                            }
                                        }
                                     }
                                }
                            }
                        }
                    }
                }
            }

            UpdateLog.WriteLog("Check solution", "Ok");

            return true;
        }

        /// <summary>
        /// Looks up one process through WMI and returns the ExecutablePath of the first match, or
        /// null when nothing matches; callers' catch blocks also cover the exceptions a null path
        /// or a failed query cause.
        /// </summary>
        private string GetMainModuleFilepath(int processId)
        {
            string wmiQueryString = "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQueryString))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    return mo["ExecutablePath"].ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Gathers the file names of every module loaded in each iexplore.exe process and fails
        /// when any of them matches a listed item's install path; product sub-paths are not checked
        /// here, and items without a filter are skipped.
        /// </summary>
        private bool IECheck()
        {
            List<string> curPath = new List<string>();
            Process[] processList = Process.GetProcesses();
            string fileName;
            foreach (Process pr in processList)
            {
                fileName = string.Empty;
                try
                {
                    string modulePath = GetMainModuleFilepath(pr.Id);
                    fileName = modulePath.Substring(modulePath.LastIndexOf('\\') + 1);
                }
                catch
                {
                    continue;
                }
                if (0 == fileName.ToLower().CompareTo("iexplore.exe"))
                {
                    int length = 0;
                    // Reading Modules can throw for processes this one cannot inspect; such a
                    // process is skipped.
                    try
                    {
                        length = pr.Modules.Count;
                    }
                    catch
                    {
                        continue;
                    }
                    for (int index = 0; index < length; index++)
                    {
                        curPath.Add(pr.Modules[index].FileName);
                    }
                }
            }

            foreach (UpdateItem updateItem in m_packageList)
            {
                if (false == updateItem.Except)
                {
                    FilterInterface filter = updateItem.GetFilter();
                    if (null != filter)
                    {
                        //install path
                        string path = updateItem.GetPath();

                        foreach (string target in curPath)
                        {
                            if (Path.IsIncludedPath(path, target))
                            {
                                UpdateLog.WriteLog(false, string.Format("IE No exit {0}, {1}", path, target), UpdateServerResult.Not_Set);
                                return false;

                            }
                        }
                    }
                }
            }

            UpdateLog.WriteLog("IE Check", "Ok");

            return true;
        }

        /// <summary>
        /// Every product of each non-excepted item with a filter becomes a target, and
        /// CheckDiskSpace.IsOK decides the result.
        /// </summary>
        private bool CheckSpace()
        {
            CheckDiskSpace checkDiskSpace = new CheckDiskSpace();

            foreach (UpdateItem updateItem in m_packageList)
            {
                if (false == updateItem.Except)
                {
                    FilterInterface filter = updateItem.GetFilter();
                    if (null == filter)
                    {
                        continue;
                    }

                    foreach (object productRaw in filter.GetProductList())
                    {
                        checkDiskSpace.AddTarget(productRaw);
                    }
                }
            }

            return checkDiskSpace.IsOK();
        }

        /// <summary>
        /// 업데이트를 수행한다.
        /// </summary>
        public UpdateServerResult RunUpdate()
        {
            SetRunStateProgress();

            // When a preliminary research was done, the list is rebuilt silently before running;
            // while events are disabled, SetRunStateProgress and SetRunStateEnd leave m_run
            // unchanged, so Research cannot end this run early.
            CoreRunUpdate run = new CoreRunUpdate(m_rollback);
            if (run.IsPreliminaryResearch())
            {
                EventManager.GetInstance().EnableEvent(false);
                Research();
                UpdateLog.RecoveryProductList();
                EventManager.GetInstance().EnableEvent(true);
            }

            // m_protocol and m_packageList come from the earlier Research, so that call must have
            // succeeded for the run to have a transport and a list.
            UpdateServerResult ret = run.RunUpdate(m_protocol, m_packageList, IsAdmin());
            // Every package is reported to the server, with the flag true for the four OK results
            // and false for any other, and 10 as the time argument.
            switch (ret)
            {
                case UpdateServerResult.OK:
                case UpdateServerResult.OK_Download:
                case UpdateServerResult.OK_SelfUpdate:
                case UpdateServerResult.OK_Terminate:

                    string uniqueID = SystemInfo.GetUniqueID();
                    string ip = SystemInfo.GetIP();
                    foreach (UpdateItem  temp in m_packageList)
                    {
                        m_protocol.ReportUpdateStatus(uniqueID + ";" + ip, temp.GetInstallVersion(), temp.GetUpdateVersion(), true, 10);
                    }
                    break;
                default:
                    string uniqueID2 = SystemInfo.GetUniqueID();
                    string ip2 = SystemInfo.GetIP();
                    foreach (UpdateItem temp in m_packageList)
                    {
                        m_protocol.ReportUpdateStatus(uniqueID2 + ";" + ip2, temp.GetInstallVersion(), temp.GetUpdateVersion(), false, 10);
                    }
                    break;
            }

            // OK, OK_Terminate and OK_Download are all notified with result OK and differ only in
            // state; a user abort gets the Abort state and all other results Error.
            switch (ret)
            {
                case UpdateServerResult.OK:
                    // 설치까지 성공
                    EventManager.GetInstance().RaiseNotifyEvent(UpdateServerResult.OK, UpdateControlEventArgs.States.Success);
                    break;
                case UpdateServerResult.OK_Terminate:
                    // Server에 업데이트 알람 성공
                    EventManager.GetInstance().RaiseNotifyEvent(UpdateServerResult.OK, UpdateControlEventArgs.States.Terminate);
                    break;
                case UpdateServerResult.OK_Download:
                    // 다운로드까지 성공
                    EventManager.GetInstance().RaiseNotifyEvent(UpdateServerResult.OK, UpdateControlEventArgs.States.Download);
                    break;
                case UpdateServerResult.Error_UserAbort:
                    // user canceled install
                    EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.Abort);
                    break;
                default:
                    // install failed
                    EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.Error);
                    break;
            }

            SetRunStateEnd();

            return ret;
        }

        /// <summary>
        /// rollback process
        /// </summary>
        /// <returns></returns>
        public UpdateServerResult DoRollback()
        {
            SetRunStateProgress();

            // The previous action is read before being overwritten, because only an interrupted
            // Apply or Finalize step leads to an actual rollback.
            UpdateLog.LogAction oldAction = UpdateLog.GetAction();
            UpdateLog.SetAction(UpdateLog.LogAction.Rollback);

            if ((oldAction == UpdateLog.LogAction.Apply) || (oldAction == UpdateLog.LogAction.Finalize))
            {
                // An empty list is rebuilt silently first, so the rollback works on the same items
                // the update used.
                if (0 == m_packageList.Count)
                {
                    EventManager.GetInstance().EnableEvent(false);
                    Research();
                    UpdateLog.RecoveryProductList();
                    EventManager.GetInstance().EnableEvent(true);
                }

                m_rollback.DoRollback();
            }

            // The list is cleared and success is notified and returned whether or not a rollback
            // was performed.
            m_packageList.Clear();
            System.GC.Collect();

            SetRunStateEnd();

            EventManager.GetInstance().RaiseNotifyEvent(UpdateServerResult.OK, UpdateControlEventArgs.States.Success);

            return UpdateServerResult.OK;
        }
        #endregion Time consuming process


        #region Common  Process
        /// <summary>
        /// Clear Log
        /// </summary>
        public void Clear()
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdateMain.Clear()", UpdateServerResult.OK);

            ClearTemp();
        }

        /// <summary>
        /// The download temp folder is deleted only when the action after UpdateLog.Clear is Done,
        /// so files from an unfinished update stay for resume or rollback.
        /// </summary>
        private void ClearTemp()
        {
            UpdateLog.Clear();

            // 종료시 값에 따라서 모조리 날려버림
            if (UpdateLog.LogAction.Done == UpdateLog.GetAction())
            {

                string localPath = Path.GetDownloadTempPath();
                try
                {
                    // Read-only flags are cleared before deletion; any failure is only logged, so
                    // Clear never throws from here.
                    Path.UncheckReadonly(localPath, true);
                    Path.RemoveDirectory(localPath, true );
                }
                catch (Exception ex)
                {
                    UpdateLog.WriteLog(true, string.Format("DEBUG: UpdateMain.ClearTemp(): Exception: {0}", ex.ToString()), UpdateServerResult.OK);
                }
            }
        }
                
        /// <summary>
        /// 설정된 Protocol을 가져오거나, Protocol 생성
        /// </summary>
        /// <returns></returns>
        private UpdateServerResult SetProtocol()
        {
            // An existing protocol is re-initialised rather than rebuilt, so the registry is read
            // only until a protocol exists.
            if (null != m_protocol)
            {
                return m_protocol.Initialize();
            }

            string serverType = string.Empty;           

            RegistryKey soft = null;
            RegistryConfig.OpenUpdateHKLM(ref soft);

            // A missing Protocol value defaults to "tcp", but a missing registry key leaves
            // serverType empty, and then no protocol is built.
            if (null != soft)
            {
                object obj = soft.GetValue(REG_KEY_PROTOCOL);
                if (null != obj)
                {
                    serverType = obj.ToString();
                }
                else
                {
                    serverType = SERVERTYPE_TCP;
                }

                soft.Close();
            }

            if (serverType == SERVERTYPE_FTP)
            {
                m_protocol = new ProtocolFTP();

                UpdateLog.WriteLog("SetProtocol", typeof(ProtocolFTP));
            }
            else if (serverType == SERVERTYPE_TCP)
            {
                m_protocol = new ProtocolTCP();

                UpdateLog.WriteLog("SetProtocol", typeof(ProtocolTCP));

            }

            // Reached for an unknown value such as "FTP" in upper case, which matches neither
            // constant.
            if (null == m_protocol)
            {
                return UpdateServerResult.Error_Fail_Protocol_Initialize;
            }

            return m_protocol.Initialize();
        }

        /// <summary>
        /// 솔루션 설치이미지 목록, 현재 설치된 버전을 가져오기
        /// </summary>
        /// <returns>솔루션 목록(nN)</returns>
        private ArrayList GetInstalledInfo()
        {
            // Each subkey name under the update key is treated as a product, kept only when
            // UpdateItem.Initialize accepts it.
            ArrayList solutionList = new ArrayList();

            UpdateItem solution;

            Microsoft.Win32.RegistryKey solutionKey = null;

            RegistryConfig.OpenUpdateHKLM(ref solutionKey);

            if (null != solutionKey)
            {
                foreach (string product in solutionKey.GetSubKeyNames())
                {
                    solution = new UpdateItem();
                    if (true == solution.Initialize(product))
                    {
                        solutionList.Add(solution);
                    }
                }
                solutionKey.Close();
            }

            return solutionList;
        }
        #endregion  Common Process


        #region  Interrupt Control

        public void HoldUpdate()
        {
            Interrupter.Hold();
        }

        public void ContinueUpdate()
        {
            Interrupter.Continue();
        }

        /// <summary>
        /// Interrupter.SetAbort releases any held wait before setting the abort flag, and
        /// afterwards Hold and Continue do nothing.
        /// </summary>
        public void Abort()
        {
            Interrupter.SetAbort();
        }

        public bool IsRun()
        {
            return m_run;
        }

        /// <summary>
        /// Blocks while the Interrupter is held; after an abort it ends the run state, logs it and
        /// returns true.
        /// </summary>
        private bool IsAbortedRun()
        {
            if (false == Interrupter.IsRunConditionOK())
            {
                SetRunStateEnd();
                UpdateLog.WriteLog("[Abort]", "Abort");
                return true;
            }
            return false;
        }

        /// <summary>
        /// m_run changes only while events are enabled, so the silent Research calls inside
        /// RunUpdate and DoRollback do not change the run state of the outer operation.
        /// </summary>
        private void SetRunStateProgress()
        {
            if (EventManager.GetInstance().IsEnableEvent())
            {
                m_run = true;
            }
        }

        private void SetRunStateEnd()
        {
            if (EventManager.GetInstance().IsEnableEvent())
            {
                m_run = false;
            }
        }
        #endregion  Interrupt Control

        /// <summary>
        /// Holds what Research last read through GetUpdateInfo; it is empty until Research has
        /// succeeded with an OK result.
        /// </summary>
        public IUpdateInfo GetInformation()
        {
            return m_info;
        }

        /// <summary>
        /// Uses the first listed package and its first product, which must be a DeltaProductItem;
        /// it extracts PrepareInstallTemp\&lt;name&gt;.cab in place and runs the entries listed
        /// under Main/Execute in PrepareTemp\&lt;name&gt;.cab.
        /// </summary>
        public void SelfUpdate()
        {
            UpdateItem package = (UpdateItem) m_packageList[0];
            DeltaProductItem product = (DeltaProductItem)package.GetProductList()[0];

            string localCabPath = Path.GetDownloadTempPath();
            Path.AddBackslash(ref localCabPath);
            localCabPath += "PrepareInstallTemp\\";
            string localCabFile = localCabPath +product.GetProductName() + ".cab";

            string localConfigPath = Path.GetDownloadTempPath();
            Path.AddBackslash(ref localConfigPath);
            localConfigPath = localConfigPath + "PrepareTemp\\" + product.GetProductName() + ".cab";           

            string version = package.GetUpdateVersion();
            // Keeps the text after the first ';', e.g. "a;1.2" gives "1.2"; with no ';', IndexOf
            // returns -1 and the whole string stays.
            version = version.Substring(version.IndexOf(';') + 1);

            string utilsCabFile = Path.GetDownloadTempPath();
            Path.AddBackslash(ref utilsCabFile);
            utilsCabFile += "TalretecUtils\\TalretecUtils.cab";
            string utilsPath = Path.GetDownloadTempPath();
            Path.AddBackslash(ref utilsPath);
            utilsPath += "TalretecUtils";

            // This product list is read only for the project and end delta index of its first
            // item, which are passed to the self-update executable.
            ProductListBase productList = new DeltaProductList(m_protocol, "TalretecUtils", false, utilsCabFile, utilsPath);

            string project = ((DeltaProductItem)productList[0]).GetProject();
            string endDeltaIndex = ((DeltaProductItem)productList[0]).GetEndDeltaIndex().ToString();

            UpdateLog.WriteLog(package.GetProduct(), "Extract SelfUpdate : " + product.GetProductName());

            CabLib.Extract targetCab = new CabLib.Extract();

            CabLib.Extract.kHeaderInfo localCabInfo;
            // A file that is not a valid cabinet stops the self-update before anything is
            // extracted or started.
            if (!targetCab.IsFileCabinet(localCabFile, out localCabInfo))
            {
                UpdateLog.WriteLog(string.Format("Error. Apply SelfUpdate cabinet fail ({0})", localCabFile), UpdateServerResult.Error_No_Cabinet_File);
                return;
            }

            try
            {
                targetCab.CleanUp();
                targetCab.ExtractFile(localCabFile, localCabPath);
            }
            catch (System.Exception ex)
            {
                UpdateLog.WriteLog(string.Format("Error Message 1. Cannot apply SelfUpdate cabinet file : {0}", localCabPath), UpdateServerResult.Error_Cannot_Apply_Cabinet);
                UpdateLog.WriteLog(string.Format("Error Message 2. Exeception : {0}", ex.Message), UpdateServerResult.Error_Cannot_Apply_Cabinet);
                return;
            }


            XmlNodeList productsInfo = XmlManager.getNodes("Main/Execute", localConfigPath);
                            
            // Each Execute node gives a relative Path, and its SelfUpdate attribute decides which
            // folder that path is resolved against.
            foreach (XmlNode productInfo in productsInfo)
            {
                string path = XmlManager.getAttribute(productInfo, "Path");

                string execPath = Path.AddBackslash(localCabPath) + product.GetProductName() + "\\" + path;

                string param = XmlManager.getAttribute(productInfo, "Para");

                string selfUpdate = XmlManager.getAttribute(productInfo, "SelfUpdate");
                if ("True" == selfUpdate)
                {
                    // The trailing backslash is removed from localCabPath for all later iterations
                    // as well; AddBackslash puts a single separator back when paths are built.
                    int localCabPathLen = localCabPath.Length;
                    if ('\\' == localCabPath[localCabPathLen - 1])
                    {
                        localCabPath = localCabPath.Substring(0, localCabPathLen - 1);
                    }

                    if (!IsInsideFolder(Path.AddBackslash(localCabPath) + product.GetProductName(), execPath))
                    {
                        UpdateLog.WriteLog(package.GetProduct(), "Skip execute outside of extract folder : " + path);
                        continue;
                    }

                    // The executable receives three quoted arguments, e.g.
                    // "C:\T\PrepareInstallTemp\Prod" "proj" "12": the product's extract folder,
                    // the project and the end delta index.
                    string arguments = string.Format(" \"{0}\" \"{1}\" \"{2}\" ", Path.AddBackslash(localCabPath)+product.GetProductName(), project, endDeltaIndex);
                    Process.Start(execPath, arguments);
                }
                else
                {
                    // Without SelfUpdate the path is resolved against the extract folder itself
                    // and started only if the file exists.
                    execPath = Path.AddBackslash(localCabPath) + path;
                    if (!IsInsideFolder(localCabPath, execPath))
                    {
                        UpdateLog.WriteLog(package.GetProduct(), "Skip execute outside of extract folder : " + path);
                        continue;
                    }
                    if (System.IO.File.Exists(execPath))
                    {
                        Process.Start(execPath);
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute so ".." segments are resolved, e.g. "C:\T\Prod\..\x.exe"
        /// becomes "C:\T\x.exe" and is outside "C:\T\Prod"; a single trailing separator stops
        /// "C:\T\Prod" from matching "C:\T\Product\x.exe", and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            string fullBase = System.IO.Path.GetFullPath(baseFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(filePath);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

    }
}
