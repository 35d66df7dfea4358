/*
 * Event names as a plain enum without explicit values, so its 32 members are numbered by position
 * from NotifyUpdate = 0 to PairRequest = 31.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum EventCode
    {
        /// <summary>
        /// Adding a member anywhere but the end shifts every later event's number; for example,
        /// inserting one before DoorOpened moves DoorOpened from 18 to 19.
        /// </summary>
        NotifyUpdate,
        UpdateProgress,
        NotifyTerminalUpdate,
        ChangeUser,
        ReportUpdate,
        CurrentDisplayVersion,
        ReportTerminal,
        LambdaProbeCalibrationError,
        ConfigChanged,
        TrustedSafeStateRequested,
        UnTrustedSafeStateRequested,
        CancelSafeStateRequested,
        ChangeToSafeStateFailed,
        AchievedTrustedSafeState,
        AchievedUnTrustedSafeState,
        LeaveSafeState,
        ConnectSetActive,
        ConnectStatusUpdate,
        DoorOpened,
        DoorClosed,
        StartLambdaProbeCalibration,
        AbortLambdaProbeCalibration,
        LambdaProbeCalibrationStatusAndError,
        ChimneySweepReadyForMeasurement,
        StartChimneySweep,
        AbortChimneySweep,
        ChimneySweepStatusAndError,
        ErrorsChanged,
        UsbInfosChanged,
        UiStructureAvailable,
        UserRoleChanged,
        PairRequest
    }
}
