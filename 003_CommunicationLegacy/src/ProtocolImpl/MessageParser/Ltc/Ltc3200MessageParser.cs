using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Ltc
{
	/// <summary>
	/// Message parser for the LTC3200XX DLA Version 1.3x.
	/// </summary>
	internal sealed class Ltc3200MessageParser : AbstractMessageParser
	{
		/// <summary>
		/// Parser for the LTC3200 control. Most overrides only log when a message comes from
		/// firmware older than the version that introduced it, then parse it anyway in the base
		/// class.
		/// </summary>
		public Ltc3200MessageParser(IParsedMessageCallback callback)
			: base(callback)
		{ }

		#region IMessageParser implementation

		public override void SetFreeTextStringParameterIdsHint(IReadOnlyList<short> parameterIds)
		{
			// Not supported by Ltc3200 Core/-XT so ignore "hint set" call.
		}

		/// <summary>
		/// Returns (handled, success). Only Ping (0x1) is handled here; every other id is left to
		/// the base parser.
		/// </summary>
		protected override (bool, bool) ParseFramePayloadCustom(MessageParserDefs.MessageId msg, byte[] payload)
		{
			switch ((byte)msg)
			{
				case (byte)Ltc3200MessageParserDefs.Ltc3200MessageId.Ping:
					ParserUtil.SetLoggingInfo((byte)msg, "Ping");
					return (true, ParsePingPayload(payload));
				default:
					return (false, false);
			}
		}

		/// <summary>
		/// Validates the <paramref name="payload"/> length and calls further parsing methods.
		/// </summary>
		protected override bool ParseParameterEntryPayload(byte[] payload)
		{
			var index = 0;
			var msgData = new ParameterListEntryReply();

			if (IsShortListEntry(payload))
			{
				ParserUtil.Parse(payload, ref index, ref msgData.Next);
				MessageCallback.Callback(msgData, ErrorCode.EarlyEnd);
				return true;
			}
			else if (Ltc3200MessageParserDefs.PayloadLengths.PARAMETER_ENTRY != payload.Length)
			{
				LogError("Unexpected payload length.", $"Expected: {Ltc3200MessageParserDefs.PayloadLengths.PARAMETER_ENTRY}, Actual: {payload.Length}");
				MessageCallback.Callback(msgData, ErrorCode.FormatError);
				return false;
			}

			byte unit = 0;
			ParserUtil.Parse(payload, ref index, ref msgData.Next);
			ParserUtil.Parse(payload, ref index, ref msgData.Id);
			ParserUtil.Parse(payload, ref index, ref unit);
			ParserUtil.Parse(payload, ref index, ref msgData.DecimalPlaces);
			ParserUtil.Parse(payload, ref index, ref msgData.Scale);
			ParserUtil.Parse(payload, ref index, ref msgData.RawValue.Value);
			ParserUtil.Parse(payload, ref index, ref msgData.MinValue);
			ParserUtil.Parse(payload, ref index, ref msgData.MaxValue);
			ParserUtil.Parse(payload, ref index, ref msgData.DefaultValue);

			// The last 3 bytes are a limiter selector followed by one offset value, which goes to
			// either the min or the max limit. Note that 2 selects min and 1 selects max.
			byte limiter = 0;
			short limitValue = 0;
			ParserUtil.Parse(payload, ref index, ref limiter);
			ParserUtil.Parse(payload, ref index, ref limitValue);
			switch (limiter)
			{
				case Ltc3200MessageParserDefs.PayloadConstants.ParameterEntry.NO_OFFSET: // No limits
					msgData.LimitOffsetMax = 0;
					msgData.LimitOffsetMin = 0;
					break;
				case Ltc3200MessageParserDefs.PayloadConstants.ParameterEntry.OFFSET_MIN: // Min limit offset
					msgData.LimitOffsetMin = limitValue;
					msgData.LimitOffsetMax = 0;
					break;
				case Ltc3200MessageParserDefs.PayloadConstants.ParameterEntry.OFFSET_MAX: // Max limit offset
					msgData.LimitOffsetMin = 0;
					msgData.LimitOffsetMax = limitValue;
					break;
				// An unknown limiter value is logged but not rejected. Both offsets become 0 and
				// the entry is still reported as Success.
				default:
					LogError("Undefined value for parameter limiter byte.", $"Received parameter limiter byte={(global::Common.Util.StringUtils.ToHexString(limiter))}");
					msgData.LimitOffsetMax = 0;
					msgData.LimitOffsetMin = 0;
					break;
			}

			// Firmware without a units list sends the unit as a character. It is turned into text
			// here, while newer firmware keeps the raw byte as an index into its list.
			if (Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST > ConnectedBoilerVersion)
			{
				// With no units list, unit = 'U' => U/min and unit = 'u' => µs
				// everything else will be converted to the chars they are assumed for.
				char unitChar = (char)unit;
				string unitString;
				switch (unitChar)
				{
					case 'U':
						unitString = "U/min";
						break;

					case 'u':
						unitString = "µs";
						break;

					case 'P':
						unitString = "Pa";
						break;

					case 'm':
						// Unlike the current-value mapping, this uses Scale alone: 60 means min, a
						// multiple of 10 means mV, anything else means m. So a scale of 0 gives
						// mV.
						if (msgData.Scale == 60)
						{
							unitString = "min";
						}
						else if (msgData.Scale % 10 == 0)
						{
							unitString = "mV";
						}
						else
						{
							unitString = "m";
						}

						break;

					// The byte is cast directly to a char, so byte 0xB0 becomes '°'.
					case '°':
						unitString = "°C";
						break;

					default:
						unitString = unitChar.ToString();
						break;
				}

				msgData.Unit = new Variant<byte, string>(unitString);
			}
			else
			{
				msgData.Unit = new Variant<byte, string>(unit);
			}

			MessageCallback.Callback(msgData, ErrorCode.Success);
			return true;
		}

		protected override bool ParseParameterByIdPayload(byte[] payload)
		{
			var index = 0;
			var msgData = new ParameterListEntryReply();
			// Only Id (at offset 1) and the value (at offset 7) are read. Bytes 2 to 6 are skipped
			// and bytes past 8 are ignored.
			if (9 > payload.Length)
			{
				LogError("Unexpected payload length.", $"Expected minimum: 9, Actual: {payload.Length}");
				MessageCallback.Callback(msgData, ErrorCode.FormatError);
				return false;
			}

			index = Ltc3200MessageParserDefs.PayloadConstants.ParameterById.ID_START_INDEX;
			ParserUtil.Parse(payload, ref index, ref msgData.Id);
			index = Ltc3200MessageParserDefs.PayloadConstants.ParameterById.RAW_VALUE_START_INDEX;
			ParserUtil.Parse(payload, ref index, ref msgData.RawValue.Value);
			MessageCallback.Callback(msgData, ErrorCode.Success);
			return true;
		}

		protected override Unit ParseCurrentValueEntryPayloadInternal(char unitChar, short scale, short visualizationScale)
		{
			// 'P' always maps to Unknown on this control, unlike on the SPS control.
			if (unitChar == 'P')
			{
				return Unit.Unknown;
			}
			// Uses the same order of checks as the SPS mapping. A scale of 1 or less falls through
			// to Unknown.
			if (unitChar == 'm')
			{
				if (scale > 1 && 60 == visualizationScale)
				{
					return Unit.Minute;
				}
				if (scale > 1 && visualizationScale % 10 > 0)
				{
					return Unit.MeterPerSecond;
				}
				if (scale > 1)
				{
					return Unit.Millivolt;
				}
			}
			return Unit.Unknown;
		}

		protected override bool ParseBoilerConfigurationPayload(byte[] payload)
		{
			// ZeroVersion means the firmware version is not yet known. That case is logged as an
			// error, but parsing still goes on.
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse the message 'Boiler Configuration Codes' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CONFIGURATION_CODES)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CONFIGURATION_CODES}, Actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseBoilerConfigurationPayload(payload);
		}

		protected override bool ParseUnitTextEntryPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Unit-Text Entry' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST}, Actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseUnitTextEntryPayload(payload);
		}

		protected override bool ParseDigitalManualOperationPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Digital Manual Operation Values' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseDigitalManualOperationPayload(payload);
		}

		protected override bool ParseSetBoilerConfigurationPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Boiler Configuration Code' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_BOILER_CONFIGURATION_CODE)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_BOILER_CONFIGURATION_CODE}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetBoilerConfigurationPayload(payload);
		}

		protected override bool ParseResetToDefaultValuesPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Reset To Default Values' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_RESET_TO_DEFAULT_VALUES)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_RESET_TO_DEFAULT_VALUES}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseResetToDefaultValuesPayload(payload);
		}

		protected override ErrorCode ParseVersionReleaseDate(byte[] payload, out System.DateTime? releaseDate)
		{
			// Unlike the other checks, an unknown version is not logged here; only an older known
			// version gives a warning.
			if (ConnectedBoilerVersion != Version.ZeroVersion)
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SOFTWARE_RELEASE_DATE)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SOFTWARE_RELEASE_DATE}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseVersionReleaseDate(payload, out releaseDate);
		}

		protected override bool ParseTouchVersionPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Touch Version' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_TOUCH_VERSION)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_TOUCH_VERSION}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseTouchVersionPayload(payload);
		}

		protected override bool ParseVisualizationStatusFlagPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Visualization Status Flag' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_VISUALIZATION_STATUS_FLAG)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_VISUALIZATION_STATUS_FLAG}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseVisualizationStatusFlagPayload(payload);
		}

		protected override bool ParseCustomerAndBoilerDataPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Customer and Boiler Data' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CUSTOMER_AND_BOILER_DATA)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CUSTOMER_AND_BOILER_DATA}, actual: {ConnectedBoilerVersion}");
				}
				else
				{
					// A 12-byte payload carries the manufacturer id (SAP equipment) number. A
					// warning is given only if the version is new enough for this message but
					// older than the one that added that number.
					if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP
						&& MessageParserDefs.PayloadLengths.CUSTOMER_BOILER_DATA_INCLUSIVE_SAP == payload.Length)
					{
						LogWarning("Message payload with the manufacturer ID (SAP equipment) number was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP}, actual: {ConnectedBoilerVersion}");
					}
				}
			}

			return base.ParseCustomerAndBoilerDataPayload(payload);
		}

		protected override bool ParseSetTextsLanguagePayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Requested Texts Language' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetTextsLanguagePayload(payload);
		}

		protected override bool ParseGetAccessRightsPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Get Access Rights' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_GET_ACCESS_RIGHTS)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_GET_ACCESS_RIGHTS}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseGetAccessRightsPayload(payload);
		}

		protected override bool ParseHeatingCircuitStatePayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Heating Circuit State' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseHeatingCircuitStatePayload(payload);
		}

		protected override bool ParseWaterBoilerStatePayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Water Boiler State' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseWaterBoilerStatePayload(payload);
		}

		protected override bool ParseSetForcingPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Forcing' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_FORCING)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_FORCING}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetForcingPayload(payload);
		}

		protected override bool ParseSetDigitalOutputPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Digital Output (Forcing)' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_OUTPUT)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_OUTPUT}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetDigitalOutputPayload(payload);
		}

		protected override bool ParseSetDigitalInputPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Digital Input (Forcing)' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_INPUT)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_INPUT}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetDigitalInputPayload(payload);
		}

		protected override bool ParseSetAnalogOutputPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Analog Output (Forcing)' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_ANALOG_OUTPUT)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_ANALOG_OUTPUT}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetAnalogOutputPayload(payload);
		}

		protected override bool ParseSetManualOperationVariablePayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Manual Operation Variable (Forcing)' with unknown boiler software version.");
			}
			else
			{
				// Log warning, because maybe the user knows what they're doing and wants to parse the message anyway for some reason...
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE)
				{
					LogWarning("Message was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetManualOperationVariablePayload(payload);
		}

		protected override bool ParseCounterArrayPayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Get Counter Array' with unknown boiler software version.");
			}
			else
			{
				// The get and set counter messages share one minimum version.
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS)
				{
					LogWarning("Message 'Get Counter Array' was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseCounterArrayPayload(payload);
		}

		protected override bool ParseSetCounterValuePayload(byte[] payload)
		{
			if (ConnectedBoilerVersion == Version.ZeroVersion)
			{
				LogError("Tried to parse message 'Set Counter Value' with unknown boiler software version.");
			}
			else
			{
				if (ConnectedBoilerVersion < Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS)
				{
					LogWarning("Message 'Set Counter Value' was not expected for this software version.", $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS}, actual: {ConnectedBoilerVersion}");
				}
			}

			return base.ParseSetCounterValuePayload(payload);
		}

		#endregion IMessageParser implementation
	}
}
