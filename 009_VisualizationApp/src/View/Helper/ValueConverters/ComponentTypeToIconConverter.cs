/*
 * Resolves an icon resource for a Component from application resources in three steps: first the
 * mapped type key plus the two-digit TypeCounter, then the mapped key alone, then MODE_Fire. Only
 * when that last key is also missing does the binding get DoNothing. MapComponentType sends
 * several types to one shared key and every unlisted type to SYS_ToggleSingle.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Communication.Common.Api.Requests.Components;

namespace Visualization.App.View.Helper.ValueConverters {
    public class ComponentTypeToIconConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Null or any non-Component value goes straight to the last step.
            if (value is not Component component) {
                return GetFallbackValue();
            }

            ComponentType componentType = component.Type;
            int typeCounter = component.TypeCounter;
            string resourceKey = MapComponentType(in componentType);
            // D2 pads to two digits: Kessel with TypeCounter 3 looks up 'SYS_Kessel03', and
            // counter 12 gives 'SYS_Kessel12'.
            string fullResourceKey = $"{resourceKey}{typeCounter:D2}";

            // TryFindResource returns null for a missing key instead of throwing, which lets each
            // step fall through to the next.
            if (Application.Current.TryFindResource(fullResourceKey) is {} exactMatch) {
                return exactMatch;
            }

            // This step is reached when no numbered variant exists, so one class icon covers every
            // instance number of that type.
            if (Application.Current.TryFindResource(resourceKey ?? "") is {} classMatch) {
                return classMatch;
            }

            return GetFallbackValue();
        }

        private static object GetFallbackValue() {
            if (Application.Current.TryFindResource("MODE_Fire") is {} result) {
                return result;
            }

            return Binding.DoNothing;
        }

        /// <summary>
        /// Several types share a key; for example, Burner and Kessel both map to SYS_Kessel, so one
        /// icon serves them all.
        /// </summary>
        private static string MapComponentType(in ComponentType componentType) => componentType switch {
            ComponentType.Buffer => "SYS_Buffer",
            ComponentType.ErdTemp => "SYS_Heat",
            ComponentType.HotWaterTank => "SYS_Water",
            ComponentType.Boiler => "SYS_Kessel",
            ComponentType.Solar => "SYS_Solar",
            ComponentType.SolarCircuit => "SYS_Solar",
            ComponentType.LoopValve => "SYS_ToggleSingle",
            ComponentType.AirValve => "SYS_ToggleSingle",
            ComponentType.DifferentialRegulator => "SYS_DiffRegulator",
            ComponentType.RelayOutput => "SYS_ToggleSingle",
            ComponentType.CirculationPump => "SYS_CircPump",
            ComponentType.PumpCtrl => "SYS_PumpCtrl",
            ComponentType.MultipleUsage => "SYS_ToggleMultiple",
            ComponentType.Ignition => "SYS_SparkPlug",
            ComponentType.Burner => "SYS_Kessel",
            ComponentType.Discharge => "SYS_Austragung",
            ComponentType.Module => "SYS_Module",
            ComponentType.EcoPump => "SYS_Module",
            ComponentType.AnalogModule => "SYS_Module",
            ComponentType.FlowValve => "SYS_Module",
            ComponentType.ReturnFlowMixingValveModule => "SYS_Module",
            ComponentType.DoorContact => "SYS_Module",
            ComponentType.RoomControlModule => "SYS_Module",
            ComponentType.RemoteExternal => "SYS_Module",
            ComponentType.ThermostatController => "SYS_Thermostat",
            ComponentType.CoreModule => "SYS_SPS",
            _ => "SYS_ToggleSingle" // fallback
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return Binding.DoNothing;
        }
    }
}
