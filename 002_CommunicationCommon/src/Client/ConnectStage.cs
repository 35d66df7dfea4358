/*
 * Connection steps numbered implicitly from Connecting at 0 to FinalChecks at 12, so the order of
 * the members fixes each value.
 */
namespace Communication.Common.Client
{
    public enum ConnectStage
    {
        Connecting,
        LoadInitialData,
        Authenticate,
        CheckingTime,
        SynchronizeTime,
        LoadMenu,
        LoadValueInformation,
        ProcessingData,
        LoadValues,
        LoadLanguageFile,
        LoadLogs,
        Pair,
        FinalChecks
    }
}
