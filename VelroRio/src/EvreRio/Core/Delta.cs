/*
 * Applies a list of file changes to a destination tree. Each "dir,file,type" line of the list file
 * is parsed into an entry, and entries run in file order. Each entry's path is joined under the
 * from, destination and delta roots and must resolve inside each root. Delta entries are
 * binary-patched through PatchApi.ApplyPatchToFileW, New entries move the delivered file in, and
 * Empty entries become zero-length files. BeginPatchFile can bypass a file or abort the run, and
 * AfterPatchFile follows each handled entry.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using VelroRio;

namespace EvreRio.Core
{
    internal class Delta
    {

        /// <summary>
        /// Values start at 1 to match the integer third field of a list line. Any other integer
        /// casts to an undefined value, which the switch ignores.
        /// </summary>
        private enum _PathTypes
        {
            Delta = 1,
            New,
            Same,
            Empty,
        }

        /// <summary>
        /// One parsed list line: relative directory, file name and change type.
        /// </summary>
        private class _DeltaStruct
        {
            public _PathTypes dwType;
            public string wsDFile = string.Empty;
            public string wsDDir = string.Empty;
        }

        private ArrayList m_applyList = new ArrayList();
       
        private string m_fromDirectory = string.Empty;
        private string m_destDirectory = string.Empty;
        private string m_deltaDirectory = string.Empty;

        /// <summary>
        /// Returning false bypasses the file, which still counts as success. Setting skip aborts
        /// the whole run with Error_UserAbort, and skip is checked first.
        /// </summary>
        public delegate bool Event_BeginPatchFile(object sender, string file, string fullpath, ref bool skip);
        public delegate void Event_AfterPatchFile(object sender, string file, string fullpath);

        public event Event_BeginPatchFile BeginPatchFile = null;
        public event Event_AfterPatchFile AfterPatchFile = null;

        MSPatchADll m_patch = new MSPatchADll();
        /// <summary>
        /// In-place overload. Because from and destination are the same, LoopPatchDelta takes its
        /// temp-file route.
        /// </summary>
        public UpdateServerResult Patch(string patchDirectory, string deltaDirectory, string deltaListFile)
        {
            return Patch(patchDirectory, patchDirectory, deltaDirectory, deltaListFile);
        }

        public UpdateServerResult Patch(string fromDirectory, string destDirectory, string deltaDirectory, string deltaListFile)
        {
            // The from and destination roots are only checked for emptiness. The delta folder and
            // list file must already exist.
            if (fromDirectory.Length == 0)
                return UpdateServerResult.FALSE;
            if (destDirectory.Length == 0)
                return UpdateServerResult.FALSE;
            if (!Directory.Exists(deltaDirectory))
                return UpdateServerResult.FALSE;
            if (!File.Exists(deltaListFile))
                return UpdateServerResult.FALSE;

            m_fromDirectory = fromDirectory;
            m_destDirectory = destDirectory;
            m_deltaDirectory = deltaDirectory;

            // Parse errors in the list file are not caught here and propagate out of Patch.
            GetList(deltaListFile);


            return LoopPatch();
        }

        /// <summary>
        /// A line such as "bin,app.dll,1" gives wsDDir "bin", wsDFile "app.dll" and type Delta. A
        /// line with fewer than two commas makes Substring throw ArgumentOutOfRangeException, and a
        /// non-numeric type throws FormatException.
        /// </summary>
        private void GetList(string deltaListFile)
        {
            StreamReader sr = new StreamReader(deltaListFile);

            try
            {
                string sLine = string.Empty;
                while (!sr.EndOfStream)
                {
                    sLine = sr.ReadLine();

                    _DeltaStruct ds = new _DeltaStruct();
                    int start = 0, end = 0;
                    int iType = 1;

                    end = sLine.IndexOf(",", start);
                    // start is 0 here, so end serves as the length. ",a.txt,2" gives an empty
                    // directory, and PathAdd then returns the file name alone.
                    ds.wsDDir = sLine.Substring(start, end);
                    start = end + 1;
                    end = sLine.IndexOf(",", start);
                    ds.wsDFile = sLine.Substring(start, end - start);
                    start = end + 1;
                    iType = Int32.Parse(sLine.Substring(start));
                    ds.dwType = (_PathTypes)iType;

                    m_applyList.Add(ds);
                }
            }
            finally
            {
                // Also when a line fails to parse, so the list file is not left open.
                sr.Close();
            }
        }

        /// <summary>
        /// Stops at the first entry that does not return TRUE. Entries already applied stay
        /// applied, and progress is raised once per successful entry.
        /// </summary>
        private UpdateServerResult LoopPatch()
        {
            UpdateServerResult rtn;

            foreach (_DeltaStruct ds in m_applyList)
            {
                rtn = LoopPatch(ds);
                if (rtn != UpdateServerResult.TRUE)
                    return rtn;

                EventManager.RaiseNotifyProgress();
            }

            return UpdateServerResult.TRUE;
        }

        private UpdateServerResult LoopPatch(_DeltaStruct ds)
        {
            string fromFilePath, destFilePath, deltaFilePath;

            // For example, dir "bin", file "a.dll" and from root "C:\app" give "C:\app\bin\a.dll".
            string pathMid = PathAdd(ds.wsDDir, ds.wsDFile);
            fromFilePath = PathAdd(this.m_fromDirectory, pathMid) ;
            destFilePath = PathAdd(this.m_destDirectory, pathMid) ;
            deltaFilePath = PathAdd(this.m_deltaDirectory, pathMid) ;

            // Entries whose parts resolve outside a root, for example dir "..\x", are refused
            // before anything is touched. The third check also keeps the directory to be created
            // inside the destination root.
            if (!IsUnderDirectory(this.m_fromDirectory, fromFilePath)
                || !IsUnderDirectory(this.m_destDirectory, destFilePath)
                || !IsUnderDirectory(this.m_destDirectory, PathAdd(this.m_destDirectory, ds.wsDDir))
                || !IsUnderDirectory(this.m_deltaDirectory, deltaFilePath))
            {
                UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Invalid path  {0}", pathMid));
                return UpdateServerResult.FALSE;
            }

            string fileName;
            string fileDir;
            // The name and folder given to the events come from the from path, even for New and
            // Empty entries that never read it.
            FileInfo fl = new FileInfo(fromFilePath);
            fileName = fl.Name;
            fileDir = fl.Directory.FullName;
            if( BeginPatchFile != null)
            {
                bool bSkip = false;
                bool rtn = BeginPatchFile(this, fileName, fileDir, ref  bSkip);
                if(bSkip == true)
                {
                    return UpdateServerResult.Error_UserAbort;
                }
                if(rtn == false)
                {
                    return UpdateServerResult.TRUE;
                }
            }

            // make dir if not exist
            Directory.CreateDirectory(PathAdd(this.m_destDirectory , ds.wsDDir));

            UpdateServerResult result;
            // Same and undefined types change no file, but AfterPatchFile is still raised for
            // them.
            switch (ds.dwType)
            {
                case _PathTypes.Delta:  // self change
                    // Only Delta entries need the source file to exist.
                    if (!File.Exists(fromFilePath))
                    {
                        UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. No exist file  {0}", fromFilePath));
                        return UpdateServerResult.FALSE;
                    }

                    result = LoopPatchDelta(fromFilePath, destFilePath, deltaFilePath);
                    if (result != UpdateServerResult.TRUE)
                    {
                        return result;
                    }
                    break;

                case _PathTypes.New:
                    result = LoopPatchNew(destFilePath, deltaFilePath);
                    if (result != UpdateServerResult.TRUE)
                    {
                        return result;
                    }
                    break;
                case _PathTypes.Empty:
                    LoopPatchEmpty(destFilePath);
                    break;
            }

            if (AfterPatchFile != null)
                AfterPatchFile(this, fileName, fileDir);

            return UpdateServerResult.TRUE;
        }

        private UpdateServerResult LoopPatchDelta(string fromFile, string destFile, string deltaFile)
        {
            FileInfo fl = new FileInfo(fromFile);
            FileAttributes fa = fl.Attributes;
            fl.Attributes = FileAttributes.Normal;

            if (fromFile == destFile)
            {
                string tempDest = destFile + "._dtapatch";
                bool bRet = Patch(fromFile, tempDest, deltaFile, 1u);

                if (bRet == false)
                {
                    UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply Error  {0}", fromFile));
                    fl.Attributes = fa;
                    return UpdateServerResult.Error_Cannot_Apply_Delta;
                }

                try
                {
                    File.Delete(fromFile);
                }
                catch
                {
                    UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply After Delete Error  {0}", fromFile));
                    try
                    {
                        File.Delete(tempDest);
                    }
                    catch
                    {
                        UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply After Delete Error  {0}", fromFile));
                    }
                    fl.Attributes = fa;
                    return UpdateServerResult.Error_Cannot_Apply_Delta_After_Delete;
                }

                File.Move(tempDest, fromFile);
            }
            else if (Patch(fromFile, destFile, deltaFile, 0u) == false)
            {
                UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply Error  {0}", fromFile));
                fl.Attributes = fa;
                return UpdateServerResult.Error_Cannot_Apply_Delta;
            }

            // A fresh FileInfo is needed because the in-place path replaced the file. The original
            // attributes go back onto the file at fromFile, and a separate destination keeps
            // whatever the patch produced.
            fl = new FileInfo(fromFile);
            fl.Attributes = fa;

            return UpdateServerResult.TRUE;
        }

        /// <summary>
        /// The downloaded file is moved rather than copied, so it is consumed from the delta
        /// folder.
        /// </summary>
        private UpdateServerResult LoopPatchNew(string destFile, string deltaFile)
        {
            // File.Move throws when the target exists, so an existing file is made Normal and
            // deleted first.
            FileInfo fl = new FileInfo(destFile);
            if (fl.Exists == true)
            {
                fl.Attributes = FileAttributes.Normal;
                try
                {
                    fl.Delete();
                }
                catch
                {
                    UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Old File Delete Error  {0}", destFile));
                    return UpdateServerResult.Error_Cannot_Apply_Copy;
                }
            }
            try
            {
                File.Move(deltaFile, destFile);
            }
            catch
            {
                UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. New File Move Error  {0}", destFile));
                return UpdateServerResult.Error_Cannot_Apply_Copy;
            }
            return UpdateServerResult.TRUE;
        }

        /// <summary>
        /// Replaces the target with a zero-length file. An existing file's attributes are kept;
        /// otherwise the new file gets Normal. Delete errors are not caught here.
        /// </summary>
        private void LoopPatchEmpty(string destFile)
        {
            FileInfo fl = new FileInfo(destFile);
            FileAttributes fa = FileAttributes.Normal;
            if (fl.Exists == true)
            {
                fa = fl.Attributes;
                fl.Attributes = FileAttributes.Normal;
                fl.Delete();
            }

            FileStream strmFile = File.Create(destFile);
            strmFile.Close();

            fl = new FileInfo(destFile);
            fl.Attributes = fa;
        }

        /// <summary>
        /// Argument order for ApplyPatchToFileW is delta, source, target. Any exception is written
        /// to the console and reported as false.
        /// </summary>
        public bool Patch(string from, string dest, string delta, uint applyOptionFlags)
        {
            bool bRet = false;
            try
            {
                bRet = PatchApi.ApplyPatchToFileW(delta, from, dest, applyOptionFlags);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            return bRet;
        }

        /// <summary>
        /// Both paths are made absolute and trailing separators trimmed, then compared
        /// case-insensitively. Base "C:\app" accepts "C:\app\x" but not "C:\app2\x", because the
        /// prefix must end in a separator. Paths that GetFullPath rejects return false.
        /// </summary>
        private static bool IsUnderDirectory(string baseDirectory, string path)
        {
            try
            {
                string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar);
                string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
                    || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Joins with exactly one backslash: "a"+"b" gives "a\b", "a\"+"\b" gives "a\b", and a
        /// single backslash on either side is kept as is. Only backslashes are checked, and an
        /// empty side returns the other.
        /// </summary>
        private string PathAdd(string path1, string path2)
        {
            if (path1.Length == 0)
                return path2;
            if (path2.Length == 0)
                return path1;

            bool bLeft = (path1[path1.Length - 1] == '\\');
            bool bRight = (path2[0] == '\\');

            if (bLeft == false && bRight == false)
            {
                path1 = path1 + "\\";
            }
            else if (bLeft == true && bRight == true)
            {
                path1 = path1.Remove(path1.Length - 1);
                // left "\", but right "\"  >> path += one "\"
            }
            return path1 + path2;
        }
    }
}
