/*
 * Builds the list of packages to update from the main XML config fetched through the protocol.
 * Each Precedence node is matched by name against the installed items, and each match gets an
 * update-info URL and a filter. Its filter is prepared against the shared protocol, and the
 * package is kept only if the filter reports products. A self-update package replaces the whole
 * list and ends the scan. Otherwise NewRelease entries not already listed are appended.
 * m_installed is consumed as items match, and m_network_fail turns an empty result into OK_Delay
 * instead of Success_No_Update.
 */
using System;
using System.Collections;
using System.Xml;
using VelroRio.Filter;
using VelroRio.Protocol;
using Microsoft.Win32;
using VelroRio.Util;
using Talretec.Win32;

namespace EvreRio.Core
{
    internal class CoreResearch : CoreCommon
    {
        /// <summary>
        /// Installed items, reloaded at the start of every GetUpdateList call. MakeUpdateList
        /// removes each item it matches, so a later Precedence node with the same name finds
        /// nothing.
        /// </summary>
        private ArrayList m_installed = null;
        /// <summary>
        /// Protocol stored by GetUpdateList and reused by GetUpdateInfo and MakeUpdateList. Its
        /// CDN, key and subdirectory are overwritten for each package before a filter is created or
        /// prepared.
        /// </summary>
        private ProtocolBase m_protocol = null;
        /// <summary>
        /// Set when a filter cannot be created or Prepare returns OK_Delay. It only matters when no
        /// package was collected: it then picks OK_Delay over Success_No_Update.
        /// </summary>
        private bool m_network_fail = false;

        /// <summary>
        /// PackageList is appended to, not cleared first, except on self-update. The result is
        /// Error_UserAbort, a config-download error, OK_SelfUpdate, OK, OK_Delay or
        /// Success_No_Update.
        /// </summary>
        public UpdateServerResult GetUpdateList(ProtocolBase protocol, ref ArrayList PackageList)
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering CoreResearch.GetUpdateList()", UpdateServerResult.OK);
            m_protocol = protocol;
            // Abort is checked before the config download, so a cancelled run does no network
            // work.
            if (IsAbortedRun())
            {
                return UpdateServerResult.Error_UserAbort;
            }
            UpdateServerResult nReturn;
            String updateXmlPath = string.Empty;
            // On OK, updateXmlPath holds the local path of the downloaded main config, which every
            // later XML read here uses.
            nReturn = this.GetDownloadMainConfig(m_protocol, ref updateXmlPath);
            if (nReturn != UpdateServerResult.OK)
            {
                return nReturn;
            }
            m_installed = this.GetInstalledInfo();

            {
                XmlNodeList xnList = XmlManager.getNodes("Main/Precedence", updateXmlPath);
                // With no Precedence nodes the method returns here, so MakeNewList never runs and
                // no NewRelease entries are added.
                if (xnList.Count == 0)
                {
                    UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). xnList.Count == 0. Returning UpdateServerResult.Success_No_Update", UpdateServerResult.OK);
                    return UpdateServerResult.Success_No_Update;
                }
                m_network_fail = false;

                foreach (XmlNode xn in xnList)
                {
                    UpdateItem package = null;
                    // package stays null when no installed item matches this node's Name. The node
                    // is then skipped whatever nReturn holds. If several installed items match,
                    // package is the last one.
                    nReturn = this.MakeUpdateList(updateXmlPath, xn, ref package);

                    if (package != null)
                    {
                        if (nReturn != UpdateServerResult.OK)
                        {
                            UpdateLog.WriteLog("MakeUpdateList Fail", nReturn);
                            EventManager.GetInstance().RaiseNotifyEvent(nReturn, UpdateControlEventArgs.States.Error);
                            return nReturn;
                        }
                        UpdateLog.WriteLog("MakePackage Success", package.GetName());

                        if (IsAbortedRun())
                        {
                            return UpdateServerResult.Error_UserAbort;
                        }
                        // A filter already attached to the package is reused. Otherwise the
                        // package's CDN is taken from the protocol and a filter for its engine
                        // type is created here.
                        FilterInterface AttachedFilter = package.GetFilter();
                        if (AttachedFilter == null)
                        {
                            package.SetCDN(m_protocol);

                            AttachedFilter = this.CreateFilter(m_protocol, package);  // 엔진 타입에 맞는 필터 생성
                            if (AttachedFilter == null)
                            {
                                // A failed filter counts as a network failure. Only this package
                                // is skipped, and the loop goes on.
                                this.m_network_fail = true;
                                UpdateLog.WriteLog("DEBUG: in CoreResearch.GetUpdateList(). Can not create engine", package.GetProduct());
                                continue;
                            }
                        }
                        // Prepare receives the shared protocol, so it is pointed at this package's
                        // CDN and key first.
                        m_protocol.SetCDN(package.GetCDN());
                        m_protocol.SetKey(package.GetKey());

                        nReturn = AttachedFilter.Prepare(m_protocol);  // 프로토콜 정보로 Filter 준비
                        if (nReturn != UpdateServerResult.OK)
                        {
                            // Any non-OK result drops the package with a log line. Only OK_Delay
                            // also marks a network failure.
                            if (nReturn == UpdateServerResult.OK_Delay)
                            {
                                this.m_network_fail = true;
                            }
                            UpdateLog.WriteLog(string.Format("Invalid update product ({0})", package.GetProduct()), nReturn);
                        }
                        else if (AttachedFilter.GetProductList().Count == 0)
                        {
                            // Prepare succeeded but found no products, so the package is logged
                            // and not added.
                            UpdateLog.WriteLog(string.Format("No update product ({0})", package.GetProduct()), AttachedFilter.GetProductList().Count);
                        }
                        else
                        {
                            PackageList.Add(package);
                            UpdateLog.WriteLog("Add update list", package.GetProduct());
                            // A self-update discards everything gathered so far, including entries
                            // the caller passed in. For example, with A and B added, self-update C
                            // leaves [C]. Later Precedence nodes are not examined.
                            if (AttachedFilter.GetSelfUpdate())
                            {
                                nReturn = UpdateServerResult.OK_SelfUpdate;
                                PackageList.Clear();
                                UpdateLog.WriteLog("Clear update list", nReturn);

                                PackageList.Add(package);
                                UpdateLog.WriteLog(string.Format("Add SelfUpdate product ({0})", package.GetProduct()), AttachedFilter.GetProductList().Count);
                                break;
                            }
                        }
                    }
                }
            }

            // Outcome for the non-self-update case. Any collected package gives OK even if others
            // failed with OK_Delay; an empty list gives OK_Delay after a failure, otherwise
            // Success_No_Update.
            if (nReturn != UpdateServerResult.OK_SelfUpdate)
            {
                if (PackageList.Count > 0)
                {
                    nReturn = UpdateServerResult.OK;
                }
                else if (this.m_network_fail == true)
                {
                    UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). this.m_network_fail == true. Returning UpdateServerResult.OK_Delay", UpdateServerResult.OK);
                    nReturn = UpdateServerResult.OK_Delay;
                }
                else
                {
                    UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). m_network_fail == false. Returning UpdateServerResult.Success_No_Update", UpdateServerResult.OK);
                    nReturn = UpdateServerResult.Success_No_Update;
                }
                if (nReturn == UpdateServerResult.Success_No_Update)
                {
                    UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). PackageList.Count == 0", UpdateServerResult.OK);
                }
            }
            // A self-update stays alone in the list; every other outcome gets the new releases too.
            if (nReturn != UpdateServerResult.OK_SelfUpdate)
            {
                this.MakeNewList(updateXmlPath, ref PackageList);
            }
            // Abort is checked last, so a cancel during the scan overrides the computed result.
            if (this.IsAbortedRun())
            {
                return UpdateServerResult.Error_UserAbort;
            }
            return nReturn;
        }

        /// <summary>
        /// Downloads the main config again through the protocol stored by the last GetUpdateList
        /// call. It sets the front-notice URL from Main/UpdateInfoPath/FrontNotice. info is left
        /// unchanged when it is null or the download fails.
        /// </summary>
        public void GetUpdateInfo(ref UpdateInfo info)
        {
            if (info == null)
            {
                return;
            }

            String updateXmlPath = string.Empty;
            UpdateServerResult result = this.GetDownloadMainConfig(m_protocol, ref updateXmlPath);
            if (result != UpdateServerResult.OK)
            {
                return;
            }

            String url = XmlManager.getAttribute("Main/UpdateInfoPath/FrontNotice", "URL", updateXmlPath);
            info.SetFrontNotice(url);
        }
        // private
        private UpdateServerResult MakeUpdateList(String updateXmlPath, XmlNode node, ref UpdateItem package)
        {
            // Each node must carry a Name attribute, because this log line reads it directly. The
            // node is compared with every remaining installed item. For each match the item gets
            // its info URI and filter, loads details from its own XML and becomes package.
            UpdateLog.WriteLog(true, string.Format("DEBUG: Entering CoreResearch.MakeUpdateList(). updateXmlPath={0}, node={1}, node.Name={2}",
                updateXmlPath, node.Name, node.Attributes["Name"].Value), UpdateServerResult.OK);
            // An empty config path returns Not_Set with package still null.
            if (updateXmlPath == string.Empty)
            {
                return UpdateServerResult.Not_Set;
            }

            // Matches are collected here and removed after the loop, because removing from
            // m_installed while iterating it would invalidate the ArrayList enumerator.
            ArrayList PackageList = new ArrayList();

            foreach (UpdateItem old_item in m_installed)
            {
                string prd = XmlManager.getAttribute(node, "Name");
                if (prd == old_item.GetProduct())
                {
                    Uri updateInfoUri = null;
                    String infoUriStr = "Main/UpdateInfoPath/" + old_item.GetProduct();
                    // Per-product info URL from the URL attribute of
                    // Main/UpdateInfoPath/<product>.
                    string path = XmlManager.getAttribute(infoUriStr, "URL", updateXmlPath);
                    // Get UpdateInfoPath from registry : NorthAmerica
                    RegistryKey hkey = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\ExecuteOption90");
                    Object regValue = null;
                    // Without the registry key, regValue stays null and the URL is used unchanged.
                    if (hkey != null)
                    {
                        regValue = hkey.GetValue("NorthAmerica");
                        hkey.Close();
                    }
                    // Any stored value triggers the switch. Replace changes every "update" in the
                    // path, for example ".../update/info.xml" becomes ".../update_en/info.xml".
                    // The Contains check keeps an already regional path from becoming
                    // update_en_en.
                    if (regValue != null && !path.Contains("update_en"))
                    {
                        path = path.Replace("update", "update_en");
                    }
                    // TryCreate leaves updateInfoUri null for a relative or malformed path, and
                    // the item then keeps its previous URI.
                    Uri.TryCreate(path, UriKind.Absolute, out updateInfoUri);
                    if (updateInfoUri != null)
                    {
                        old_item.SetUpdateInfoUri(updateInfoUri);
                    }
                    string updateXmlPathTmp = string.Empty;
                    old_item.SetCDN(m_protocol);
                    // Clears any subdirectory left on the shared protocol by an earlier item
                    // before this item's filter is created.
                    this.m_protocol.SetSubDirectory(string.Empty);
                    // The out argument receives the path of the item's own XML, which
                    // SetInfoFromXml reads below.
                    FilterInterface AttachedFilter = this.CreateFilter(m_protocol, old_item, out updateXmlPathTmp);
                    // On failure the item is neither returned nor removed from m_installed, so a
                    // later node with the same name can try it again.
                    if (AttachedFilter == null)
                    {
                        this.m_network_fail = true;
                        UpdateLog.WriteLog("DEBUG: in CoreResearch.MakeUpdateList(). Can not create engine", old_item.GetProduct());
                        continue;
                    }
                    // The protocol is switched to this item's CDN and key before returning to the
                    // caller.
                    m_protocol.SetCDN(old_item.GetCDN());
                    m_protocol.SetKey(old_item.GetKey());
                    old_item.SetInfoFromXml(updateXmlPathTmp);
                    package = old_item;
                    PackageList.Add(old_item);
                }
            }
            foreach (Object item in PackageList)
            {
                m_installed.Remove(item);
            }
            PackageList.Clear();
            // Returns OK after the path check whether or not anything matched. The caller tells
            // the two apart by package being null.
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Appends one item for each NewRelease node whose Name is non-empty and not already
        /// listed. The duplicate check also covers nodes added in this loop, so two NewRelease
        /// nodes named X add X once.
        /// </summary>
        private void MakeNewList(String updateXmlPath, ref ArrayList packageList)
        {
            XmlNodeList xnList = XmlManager.getNodes("Main/NewRelease", updateXmlPath);
            foreach (XmlNode xn in xnList)
            {
                String product = XmlManager.getAttribute(xn, "Name");
                if (product == string.Empty) continue;

                bool find_same = false;
                foreach (UpdateItem package in packageList)
                {
                    if (package.GetProduct() == product)
                    {
                        find_same = true;
                        break;
                    }
                }
                if (find_same == true) continue;
                UpdateItem new_package = new UpdateItem();
                new_package.InitializeNewPackage(product, updateXmlPath);
                Uri updateInfoUri = null;
                String infoUri = XmlManager.getAttribute("Main/UpdateInfoPath/" + product, "URL", updateXmlPath);
                Uri.TryCreate(infoUri, UriKind.Absolute, out updateInfoUri);
                // Unlike MakeUpdateList, the URI is set even when TryCreate fails, so a
                // non-absolute URL gives the new item a null URI.
                new_package.SetUpdateInfoUri(updateInfoUri);
                packageList.Add(new_package);


            }
        }

        /// <summary>
        /// INI-based variant. It reads OldPackageCount product names from the precedence section
        /// and builds a package for each. The package is kept only when it ends up with a filter;
        /// the installed items it claimed are then removed from m_installed.
        /// </summary>
        private void MakeUpdateList_Old(String updateIniPath, String precedenceSection, ref ArrayList packageList)
        {
            // With a missing count the default 0 means nothing is read.
            int Count = INIManager.GetInt(precedenceSection, _IniMain.Key.OldPackageCount, 0, updateIniPath);
            for (int i = 0; i < Count; i++)
            {
                // The key is the enum member name plus the index, for example index 2 gives
                // "OldPackage2". Empty entries are skipped.
                String prd = INIManager.GetString(precedenceSection, _IniMain.Key.OldPackage.ToString() + i.ToString(), string.Empty, updateIniPath);
                if (prd == string.Empty) continue;
                ArrayList PackageList = new ArrayList();
                UpdateItem package = new UpdateItem();
                package.Initialize(prd, updateIniPath);
                foreach (UpdateItem old_item in m_installed)
                {
                    // An installed item belongs to this package when the package's section has a
                    // non-empty key named after the item's product.
                    String product = INIManager.GetString(prd, old_item.GetProduct(), string.Empty, updateIniPath);
                    if (product != string.Empty)
                    {
                        // Creation is skipped when the package already reports a filter.
                        FilterInterface AttachedFilter = package.GetFilter();
                        if (AttachedFilter == null)
                        {
                            String updateXmlPathTmp = string.Empty;
                            package.SetCDN(m_protocol);
                            AttachedFilter = this.CreateFilter(m_protocol, package, out updateXmlPathTmp);
                            if (AttachedFilter == null)
                            {
                                UpdateLog.WriteLog("Can not create engine", package.GetProduct());
                                // A failed creation leaves this installed item uncollected. The
                                // next matching item retries creation.
                                continue;
                            }
                            package.SetInfoFromXml(updateXmlPathTmp);
                        }
                        PackageList.Add(old_item);
                    }
                }
                {
                    {
                        String infoUri;
                        Uri updateInfoUri;
                        // Without a filter the package is dropped and its matched installed items
                        // stay in m_installed for later sections.
                        if (package.GetFilter() != null)
                        {
                            updateInfoUri = null;
                            // The info URL is read from the UpdateInfoPath section under the
                            // product name, and set only if it is absolute.
                            infoUri = INIManager.GetString(_IniMain.Section.UpdateInfoPath, prd, string.Empty, updateIniPath);
                            Uri.TryCreate(infoUri, UriKind.Absolute, out updateInfoUri);
                            if (updateInfoUri != null)
                            {
                                package.SetUpdateInfoUri(updateInfoUri);
                            }
                            packageList.Add(package);
                            foreach (Object item in PackageList)
                            {
                                m_installed.Remove(item);
                            }
                            PackageList.Clear();
                        }
                    }
                }
            }
        }
    }
}
