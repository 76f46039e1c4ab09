using System;

namespace VelroRio.Filter
{
    /// <summary>
    /// A product of a package's product list, as the engine and the window read it.
    /// </summary>
    public interface IProductItemBase
    {
        string GetProductName();
        string GetName();
        string GetProject();
        string GetOldVersion();
        string GetNewVersion();
        string GetInstalledPath();
        Uri GetUpdateInfoUri();
        int GetBeginDeltaIndex();
        int GetEndDeltaIndex();
        int GetDownloadCount();
        long GetDownloadSize();
        bool IsPossibleMain();
        bool IsInstalled();
        bool IsNewRelease();
        bool IsEnableUserSelect();
        bool IsShowItem();
        bool IsRemoveMark();
    }
}
