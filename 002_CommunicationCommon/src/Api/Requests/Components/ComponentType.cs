/*
 * The kinds of boiler component, numbered from None = 0 in declaration order.
 */
namespace Communication.Common.Api.Requests.Components
{
    public enum ComponentType
    {
        None,
        SystemInfo,
        HeatingCircuit,
        HotWaterTank,
        Solar,
        SolarCircuit,
        Buffer,
        Boiler,
        SecondaryBoiler,
        Ignition,
        DifferentialRegulator,
        CirculationPump,
        ElectricHydraulicPump,
        Cascade,
        Discharge,
        FeedSystem,
        AnalogModule,
        CoreModule,
        DigitalModule,
        HeatingCircuitModule,
        HydraulicModule,
        PelletModule,
        ReturnFlowMixingValveModule,
        RoomControlModule,
        ThermostatController,

        // Menus of the legacy controllers that are shown as components
        Ecos,
        ChimneySweeper,
        DeviceConfiguration,
        MaintenanceControl,
        BusModules,
        BoilerMenu,
        HydraulicOverviews,
        DisplayBrightness,
        HeatingCircuitErrorHistory,
        MixedConfiguration,

        // Kinds the app's component icons distinguish
        ErdTemp,
        LoopValve,
        AirValve,
        RelayOutput,
        PumpCtrl,
        MultipleUsage,
        Burner,
        Module,
        EcoPump,
        FlowValve,
        DoorContact,
        RemoteExternal,

        /// <summary>
        /// Undefined is fixed at int.MaxValue, so adding new kinds before it never changes its
        /// value. Inserting before other members does shift theirs.
        /// </summary>
        Undefined = int.MaxValue
    }
}
