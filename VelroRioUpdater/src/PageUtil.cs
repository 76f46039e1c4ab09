/*
 * Turns an UpdateServerResult from the engine into the resource text the updater shows, grouping
 * codes by where things failed (server, download, applying files) or by a single cause.
 */
using EvreRio;
using VelroRio.Updater.Properties;

namespace VelroRio.Updater
{
    static class PageUtil
    {
        /// <summary>
        /// The message for an engine result: one text for each group of errors.
        /// </summary>
        public static string ErrorCodeToMessage(UpdateServerResult result)
        {
            switch (result)
            {
                // Connection, protocol, method, mirror and server problems, and a failed resume
                // login, all share the server message.
                case UpdateServerResult.Error_Unknown_Update_Server:
                case UpdateServerResult.Error_Dissconnect_Network:
                case UpdateServerResult.Error_Fail_Protocol_Initialize:
                case UpdateServerResult.FunctionBadMethod:
                case UpdateServerResult.FunctionBadMirror:
                case UpdateServerResult.FunctionBadServer:
                case UpdateServerResult.ResumeLoginFail:
                    return Resources.Str_Error_Server;

                // Bad download or local paths, an invalid XML config and a missing cabinet are all
                // reported as download errors.
                case UpdateServerResult.Error_Invalid_Download_Path:
                case UpdateServerResult.Error_Invalid_Local_Path:
                case UpdateServerResult.Error_Invalid_Xml_Config:
                case UpdateServerResult.Error_No_Cabinet_File:
                    return Resources.Str_Error_Download;

                // Failing to apply a cabinet, copy or delta, or to create the update engine,
                // shares the apply message.
                case UpdateServerResult.Error_Cannot_Apply_Cabinet:
                case UpdateServerResult.Error_Cannot_Apply_Copy:
                case UpdateServerResult.Error_Cannot_Apply_Delta:
                case UpdateServerResult.Error_Cannot_Apply_Delta_After_Delete:
                case UpdateServerResult.Error_Cannot_Create_Update_Engnie:
                    return Resources.Str_Error_Apply;

                case UpdateServerResult.Error_No_Exit_Update_Target:
                    return Resources.Str_Error_ProgramRunning;

                case UpdateServerResult.Error_Excute_IExplore:
                    return Resources.Str_Error_IExplore;

                case UpdateServerResult.Error_Not_Enough_Diskspace:
                    return Resources.Str_Error_Diskspace;

                case UpdateServerResult.Error_UserAbort:
                    return Resources.Str_Error_UserAbort;

                // Every code not listed above falls here, OK and Success_No_Update among them;
                // string.Format writes the enum value into the unknown-error text as its name, or
                // as its number if it is not a named member.
                default:
                    return string.Format(Resources.Str_Error_Unknown, result);
            }
        }
    }
}
