namespace EvreRio
{
    public interface IUpdateInfo
    {
        string GetFrontNotice();
    }

    /// <summary>
    /// What the main config tells about the update as a whole: the front notice page.
    /// </summary>
    public class UpdateInfo : IUpdateInfo
    {
        private string m_frontNotice = string.Empty;

        public void SetFrontNotice(string url)
        {
            m_frontNotice = url;
        }

        public string GetFrontNotice()
        {
            return m_frontNotice;
        }
    }
}
