namespace EvreRio
{
    /// <summary>
    /// Result of every engine call. Success and TRUE are the names that the window, the filters and
    /// Delta use for OK.
    /// </summary>
    public enum UpdateServerResult
    {
        OK = 0,
        Success = OK,
        TRUE = OK,
        OK_Delay,
        OK_SelfUpdate,
        OK_Download,
        OK_Terminate,
        Success_No_Update,
        FALSE,
        Not_Set,
        Error_Unknown_Update_Server,
        Error_Dissconnect_Network,
        Error_Fail_Protocol_Initialize,
        Error_Invalid_Download_Path,
        Error_Invalid_Local_Path,
        Error_Invalid_Xml_Config,
        Error_No_Cabinet_File,
        Error_Cannot_Apply_Cabinet,
        Error_Cannot_Apply_Copy,
        Error_Cannot_Apply_Delta,
        Error_Cannot_Apply_Delta_After_Delete,
        Error_Cannot_Create_Update_Engnie,
        Error_No_Exit_Update_Target,
        Error_Excute_IExplore,
        Error_Not_Enough_Diskspace,
        Error_UserAbort,
        FunctionBadMethod,
        FunctionBadMirror,
        FunctionBadServer,
        ResumeLoginFail,
    }

    /// <summary>
    /// The steps of a run, raised as the Value of a Step event.
    /// </summary>
    public enum DoUpdateStep
    {
        Download,
        Apply,
        Finalize,
        Done,
    }
}
