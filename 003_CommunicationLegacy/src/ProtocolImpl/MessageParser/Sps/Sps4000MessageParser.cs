/*
 * Turns controller frame payloads into reply objects, hands each to the callback given at
 * construction and returns whether parsing succeeded. It adds its own message ids for boiler
 * configuration list entries and replaces the parameter list, parameter-by-id, parameter-changed
 * and unit mappings. For parameter-by-id and parameter-changed messages, whether the value is a
 * string depends on the parameter id. That id is checked against a list that
 * SetFreeTextStringParameterIdsHint replaces, and which is read and written only under a lock.
 * Until the hint is set, the list is empty and every parameter value is parsed as numeric.
 */
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using System;
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Sps
{
	/// <summary>
	/// Message parser implementation for the Rexroth sps 4000 control.
	/// </summary>
	internal sealed class Sps4000MessageParser : AbstractMessageParser
	{
		public Sps4000MessageParser(IParsedMessageCallback callback)
			: base(callback)
		{ }

		/// <summary>
		/// The ids are copied into a new list, so later changes to the caller's list do not affect
		/// parsing. Only the reference is swapped under the lock, so a parse running at the same
		/// time sees either the old list or the new one.
		/// </summary>
		public override void SetFreeTextStringParameterIdsHint(IReadOnlyList<short> freeTextParameterIds)
		{
			lock (_FreeTextStringParameterIdsLock)
			{
				_FreeTextStringParameterIds = new List<short>(freeTextParameterIds);
			}
		}

		#region IMessageParser implementation

		/// <summary>
		/// The first tuple item tells whether the id belongs to this parser, and the second is the
		/// parse result. Ids that do not belong here return (false, false).
		/// </summary>
		protected override (bool, bool) ParseFramePayloadCustom(MessageParserDefs.MessageId msg, byte[] payload)
		{
			switch ((byte)msg)
			{
				// The first entry and all further entries of the boiler configuration list share
				// one layout, so both ids use the same parser.
				case Sps4000MessageParserDefs.CustomIds.BOILER_CONFIGURATION_ENTRY_LIST_FIRST: // Config Boiler List Entry
				case Sps4000MessageParserDefs.CustomIds.BOILER_CONFIGURATION_ENTRY_LIST_FURTHER: // Boiler Code List
					ParserUtil.SetLoggingInfo((byte)msg, "BoilerConfigurationListEntry");
					return (true, ParseBoilerConfigurationListEntry(payload));

				default:
					return (false, false);
			}
		}

		/// <remarks>
		/// Although the SPS documentation for <see cref="MessageParserDefs.MessageId.ParameterListEntry"/> says that if limitIndicators equals 100 (%) then there
		/// is no Unit byte, that means the parameter is the free text string parameter.
		/// Note: Currently (as of Aug/2023) the free text string parameter is fixed to parameter 21 (LFB Fernbedienung), but there are plans to make the
		///       parameter 37 configurable. So using the limit indicators byte, which is a '%' in _ASCII_, is not sufficient, because parameter 37 could
		///       have a '%' unit and therefore wrongly considered as a string parameter.
		/// </remarks>
		protected override bool ParseParameterEntryPayload(byte[] payload)
		{
			var index = 0;
			var msgData = new ParameterListEntryReply();

			// A short entry carries only the next index. It is reported with EarlyEnd and still
			// counts as a successful parse.
			if (IsShortListEntry(payload))
			{
				ParserUtil.Parse(payload, ref index, ref msgData.Next);
				MessageCallback.Callback(msgData, ErrorCode.EarlyEnd);
				return true;
			}
			else if (Sps4000MessageParserDefs.PayloadLengths.PARAMETER_ENTRY_MIN > payload.Length)
			{
				LogError("Unexpected payload length.", $"Expected min: {Sps4000MessageParserDefs.PayloadLengths.PARAMETER_ENTRY_MIN}, Actual: {payload.Length}");
				MessageCallback.Callback(msgData, ErrorCode.FormatError);
				return false;
			}

			byte unit = 0;
			ParserUtil.Parse(payload, ref index, ref msgData.Next);
			ParserUtil.Parse(payload, ref index, ref msgData.Id);

			// The unit byte also marks a string parameter. A string entry has no numeric fields,
			// so it is not held to the fixed entry length checked further down.
			ParserUtil.Parse(payload, ref index, ref unit);
			var isStringParameter = (Sps4000MessageParserDefs.PayloadConstants.ParameterEntry.UNIT_STRING_PARAMETER == unit); // String param
			msgData.IsStringParameter = isStringParameter;

			if (isStringParameter)
			{
				index = Sps4000MessageParserDefs.PayloadConstants.ParameterEntry.STRING_PARAMETER_VALUE_START_INDEX;
				// When the payload ends before the string start, the entry is reported as Success
				// with unit 0 and an empty string rather than FormatError. This keeps the
				// parameter list loading.
				if (index - 1 >= payload.Length)
				{
					LogError("Unexpected payload length.", $"Expected min: {index}, Actual: {payload.Length}");
					LogWarning("Setting parameter value to empty string value, so the loading of the parameter list will not fail (see log above)", null);
					msgData.Unit = new Variant<byte, string>(0);
					msgData.RawValue.StringValue = string.Empty;
					MessageCallback.Callback(msgData, ErrorCode.Success);
					return true;
				}

				ParserUtil.Parse(payload, ref index, ref msgData.RawValue.StringValue);
				MessageCallback.Callback(msgData, ErrorCode.Success);
				return true;
			}
			else if (Sps4000MessageParserDefs.PayloadLengths.PARAMETER_ENTRY != payload.Length)
			{
				LogError("Unexpected payload length.", $"Expected: {Sps4000MessageParserDefs.PayloadLengths.PARAMETER_ENTRY}, Actual: {payload.Length}");
				MessageCallback.Callback(msgData, ErrorCode.FormatError);
				return false;
			}

			// Unlike the limiter byte used elsewhere, both limit offsets come straight from the
			// payload, min first and then max.
			msgData.Unit = new Variant<byte, string>(unit);
			ParserUtil.Parse(payload, ref index, ref msgData.DecimalPlaces);
			ParserUtil.Parse(payload, ref index, ref msgData.Scale);
			ParserUtil.Parse(payload, ref index, ref msgData.RawValue.Value);
			ParserUtil.Parse(payload, ref index, ref msgData.MinValue);
			ParserUtil.Parse(payload, ref index, ref msgData.MaxValue);
			ParserUtil.Parse(payload, ref index, ref msgData.DefaultValue);
			ParserUtil.Parse(payload, ref index, ref msgData.LimitOffsetMin);
			ParserUtil.Parse(payload, ref index, ref msgData.LimitOffsetMax);

			MessageCallback.Callback(msgData, ErrorCode.Success);
			return true;
		}

		protected override bool ParseParameterByIdPayload(byte[] payload)
		{
			var msgData = new ParameterListEntryReply();

			if (payload.Length < 1)
			{
				MessageCallback.Callback(msgData, ErrorCode.FormatError);
				return false;
			}

			// As specified in the SPS docs: Response = [Default Cycetime], Parameter id, Parameter value [D0-D1]
			var id = payload[0];
			int offset;
			// The first byte decides the layout. When it is 0 or 1, offset 0 is used. Any other
			// value gives offset 1, which shifts every later index by one; for example, a payload
			// starting with 5 reads the id from ID_START_INDEX + 1.
			if (0 == id || 1 == id)
			{
				// Default cycletime response is missing
				offset = 0;
			}
			else
			{
				offset = 1;
			}

			// This is a coarse first guard before the id is read. The stricter minimum for numeric
			// values is checked below, once the id is known.
			if (payload.Length < 3 + offset)
			{
				LogError(
					"Unexpected payload length.",
					$"Expected minimum: {11 + offset}, Actual: {payload.Length}");
				MessageCallback.Callback(msgData, ErrorCode.FormatError);
				return false;
			}

			var index = Sps4000MessageParserDefs.PayloadConstants.ParameterById.ID_START_INDEX + offset;
			ParserUtil.Parse(payload, ref index, ref msgData.Id);
			bool isStringParameter;
			// The id lookup takes the same lock as SetFreeTextStringParameterIdsHint.
			lock (_FreeTextStringParameterIdsLock)
			{
				isStringParameter = _FreeTextStringParameterIds.Contains(msgData.Id);
			}

			if (isStringParameter)
			{
				index = Sps4000MessageParserDefs.PayloadConstants.ParameterById.STRING_VALUE_START_INDEX + offset;
				// When no bytes follow the id, the value is taken as an empty string and reported
				// as Success.
				if (payload.Length <= index)
				{
					// The boiler will send empty string parameter bytes if this is the initial value, so no bytes will actually be transmitted.
					// This we treat as empty string value.
					msgData.RawValue.StringValue = string.Empty;
				}
				else
				{
					ParserUtil.Parse(payload, ref index, ref msgData.RawValue.StringValue);
				}

				MessageCallback.Callback(msgData, ErrorCode.Success);
				return true;
			}
			else
			{
				// A numeric value needs at least PARAMETER_BY_ID_MIN bytes plus the cycle-time
				// offset.
				if (Sps4000MessageParserDefs.PayloadLengths.PARAMETER_BY_ID_MIN + offset > payload.Length)
				{
					LogError(
						"Unexpected payload length.",
						$"Expected minimum: {Sps4000MessageParserDefs.PayloadLengths.PARAMETER_BY_ID_MIN + offset}, Actual: {payload.Length}");
					MessageCallback.Callback(msgData, ErrorCode.FormatError);
					return false;
				}

				index = Sps4000MessageParserDefs.PayloadConstants.ParameterById.RAW_VALUE_START_INDEX + offset;
				ParserUtil.Parse(payload, ref index, ref msgData.RawValue.Value);
			}

			MessageCallback.Callback(msgData, ErrorCode.Success);
			return true;
		}

		protected override bool ParseParameterChangedPayload(byte[] payload)
		{
			var index = 0;
			var msgData = new ParameterChangedReply();

			// As specified in the SPS docs: Paramater-Change = Parameter-Id, Parameter-Data
			if (Sps4000MessageParserDefs.PayloadLengths.PARAMETER_CHANGED_MIN > payload.Length)
			{
				LogError("Unexpected payload length.", $"Expected minimum: {Sps4000MessageParserDefs.PayloadLengths.PARAMETER_CHANGED_MIN}, Actual: {payload.Length}");
				MessageCallback.Callback(msgData, ErrorCode.FormatError);
				return false;
			}

			// The parameter id comes first. The free-text list then decides whether the rest is
			// parsed as a string or as a numeric value.
			ParserUtil.Parse(payload, ref index, ref msgData.ParamId);
			bool isStringParameter;
			lock (_FreeTextStringParameterIdsLock)
			{
				isStringParameter = _FreeTextStringParameterIds.Contains(msgData.ParamId);
			}

			if (isStringParameter)
			{
				ParserUtil.Parse(payload, ref index, ref msgData.RawValue.StringValue);
			}
			else
			{
				// The PARAMETER_CHANGED_MIN check above may not cover the full numeric value, so
				// numeric changes are checked again against their own length.
				if (Sps4000MessageParserDefs.PayloadLengths.PARAMETER_CHANGED_NON_STRING > payload.Length)
				{
					LogError("Unexpected payload length.", $"Expected: {Sps4000MessageParserDefs.PayloadLengths.PARAMETER_CHANGED_NON_STRING}, Actual: {payload.Length}");
					MessageCallback.Callback(msgData, ErrorCode.FormatError);
					return false;
				}

				ParserUtil.Parse(payload, ref index, ref msgData.RawValue.Value);
			}

			MessageCallback.Callback(msgData, ErrorCode.Success);
			return true;
		}

		/// <summary>
		/// Picks a unit from the unit character and both scales. For 'P', a visualization scale of
		/// 100 gives Millibar and any other scale gives Pascal. For 'm', scale 10 gives Minute when
		/// the visualization scale is 60, MeterPerSecond when it is 15 (15 % 10 = 5), and Millivolt
		/// when it is 20. Any 'm' with a scale of 1 or less gives Unknown.
		/// </summary>
		protected override Unit ParseCurrentValueEntryPayloadInternal(char unitChar, short scale, short visualizationScale)
		{
			switch (unitChar)
			{
				case 'P':
					if (100 == visualizationScale)
					{
						return Unit.Millibar;
					}

					return Unit.Pascal;

				case 'm':
					if (1 < scale && 60 == visualizationScale)
					{
						// 1/min
						return Unit.Minute;
					}
					else if (1 < scale && 0 < visualizationScale % 10)
					{
						// m/s
						return Unit.MeterPerSecond;
					}
					else if (1 < scale)
					{
						// mV
						return Unit.Millivolt;
					}
					else
					{
						return Unit.Unknown;
					}

				default:
					return Unit.Unknown;
			}
		}

		#endregion IMessageParser implementation

		#region Private

		/// <summary>
		/// Accepts only payloads of exactly the configuration entry length. It reads NextEntry,
		/// Group, Code and Options in that order, and the callback is invoked only when one is set.
		/// </summary>
		private bool ParseBoilerConfigurationListEntry(byte[] payload)
		{
			var index = 0;
			var msg = new BoilerConfigurationEntry();

			if (payload.Length != Sps4000MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION_CODES_ENTRY)
			{
				LogError("Unexpected payload length.", $"Actual: {payload.Length}, Expected: {Sps4000MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION_CODES_ENTRY}");
				MessageCallback?.Callback(msg, ErrorCode.FormatError);
				return false;
			}

			ParserUtil.Parse(payload, ref index, ref msg.NextEntry);
			ParserUtil.Parse(payload, ref index, ref msg.Group);
			ParserUtil.Parse(payload, ref index, ref msg.Code);
			ParserUtil.Parse(payload, ref index, ref msg.Options);

			MessageCallback?.Callback(msg, ErrorCode.Success);
			return true;
		}

		#endregion Private

		/// <summary>
		/// Starts empty and is only ever replaced whole by the hint method, never changed in place.
		/// </summary>
		List<short> _FreeTextStringParameterIds = new List<short>();
		readonly object _FreeTextStringParameterIdsLock = new object();
	}
}
