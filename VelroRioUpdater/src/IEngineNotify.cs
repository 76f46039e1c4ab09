using EvreRio;

namespace VelroRio.Updater
{
    /// <summary>
    /// Receives the engine's notices; UpdateCore forwards each one to the handler set with
    /// SetHandleEngineNotify.
    /// </summary>
    public interface IEngineNotify
    {
        void HandlingEngineNotify(UpdateControlEventArgs e);
    }
}
