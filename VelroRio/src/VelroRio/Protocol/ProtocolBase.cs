/*
 * Gives every server transport a default for each call: initialising, downloading and status
 * reports return failure codes, existence checks return false, and CDN and key calls do nothing or
 * return OK and empty values. A subclass overrides only what its transport supports, and the
 * protected constructor means only subclasses can be created. The parameterless Initialize
 * forwards to Initialize(""), so a subclass overriding the string overload serves both.
 */
using Microsoft.Win32;

using VelroRio.Util;
using VelroRio.Packet;
using EvreRio;


namespace VelroRio.Protocol
{
    public class ProtocolBase
    {
        #region constructor & destructor
        protected ProtocolBase()
        {
        }
        #endregion constructor & destructor

        /// <summary>
        /// 준비과정에서 연결해야할 경로를 준비하도록 세팅(e.g. Server에 접속)
        /// </summary>
        /// <returns>UpdateServerResult.OK</returns>
        public virtual UpdateServerResult Initialize()
        {
            return Initialize("");
        }

        public virtual UpdateServerResult Initialize(string productName)
        {
            return UpdateServerResult.Error_Fail_Protocol_Initialize;
        }

        /// <summary>
        /// 서버에 있는 파일을 로컬로 복사
        /// </summary>
        /// <param name="filepath">서버에 있는 파일명</param>
        /// <param name="localPath"> </param>
        /// <returns>UpdateServerResult</returns>
        public virtual UpdateServerResult DownloadFile(string filepath, string localPath)
        {
            return UpdateServerResult.Error_Fail_Protocol_Initialize;
        }

        public virtual UpdateServerResult ReportPatchStatus(string uniqueID, string curPatch, bool status, int time)
        {
            return UpdateServerResult.Error_Unknown_Update_Server;
        }

        public virtual UpdateServerResult ReportDownloadStatus(string uniqueID, string curPatch, string newPatch, bool status, int time)
        {
            return UpdateServerResult.Error_Unknown_Update_Server;
        }

        public virtual UpdateServerResult ReportUpdateStatus(string uniqueID, string curPatch, string newPatch, bool status, int time)
        {
            return UpdateServerResult.Error_Unknown_Update_Server;
        }

        public virtual bool IsExist(string filepath)
        {
            return false;
        }

        /// <summary>
        /// The out length must be assigned before returning, so the default reports 0 along with
        /// false.
        /// </summary>
        public virtual bool IsExist(string filepath, out long length)
        {
            length = 0;
            return false;
        }

        public virtual void SetSubDirectory(string subDirectory)
        {
        }

        /// <summary>
        /// Returning OK without touching the ref values lets IsOccurUpdate continue with an empty
        /// CDN path and key and a delay of 0.
        /// </summary>
        public virtual UpdateServerResult GetCDN(string productName, ref string cdnPath, ref string encodingKey, ref int delayTime) // productInfo
        {
            return UpdateServerResult.OK;
        }

        public virtual void SetCDN(string cdnPath) // productInfo
        {
        }

        public virtual string GetKey()
        {
            return "";
        }


        public virtual void SetKey(string encodingKey) // productInfo
        {
        }

    }
}
