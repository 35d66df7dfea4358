using Common;
using Communication.Common.Api.Requests;
using Permission = Communication.Common.Api.Requests.Permission;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using AnalogOutputValue = Communication.Common.Values.Concrete.AnalogOutputValue;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Caching;
using Communication.Legacy.Ibn.Data;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Util;
using Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Communication.Legacy.Ibn
{
	/// <summary>
	/// Responsible for building an in-file existing IBN configuration.
	/// </summary>
	internal sealed class IbnConfigurationBuilder
	{
		/// <summary>
		/// Passed through to the finished configuration as its source controller type; it also
		/// picks the fixed group-name list in GetConfigGroupName.
		/// </summary>
		private readonly BoilerControllerType _Type;
		private readonly CultureInfo _ProcessingCulture;

		private readonly Func<string, IValue> _GetValueFunction;
		private IReadOnlyList<BoilerConfigurationEntry> _ConfigurationCodes;

		private IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> _RootNode;
		private Permission _Permission;
		private IReadOnlyDictionary<TextId, string> _LanguageFile;

		private IReadOnlyList<HeatingTimeListEntryReply> _HeatingTimes;

		/// <summary>
		/// Constructs a new IBN configuration builder.
		/// </summary>
		/// <param name="type">The controller (environment) type.</param>
		/// <param name="requestValueFunction">The function that retrieves a value for the value path.</param>
		public IbnConfigurationBuilder(BoilerControllerType type, Func<string, IValue> requestValueFunction)
		{
			_Type = type;
			_GetValueFunction = requestValueFunction ?? throw new ArgumentNullException(nameof(requestValueFunction));

			// Fixed German culture, so the export does not depend on the machine's culture.
			// Numbers use a decimal comma (1.5 becomes "1,5"), and day names come out in German.
			_ProcessingCulture = new CultureInfo("de-DE");
		}

		#region Adding Steps

		/// <summary>
		/// Adds the necessary menus to the configuration (only considers values with permissions).
		/// </summary>
		/// <param name="rootMenuNode">The tree of menus (normally job 0).</param>
		/// <param name="forPermission">The permission level whose menus shall be considered.</param>
		/// <param name="languageFile">The language file.</param>
		public IbnConfigurationBuilder AddMenus(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> rootMenuNode, Permission forPermission, IReadOnlyDictionary<TextId, string> languageFile)
		{
			// Not checked here. Build rejects a null tree or language file, so calls may come in
			// any order as long as all Add steps run before Build.
			_RootNode = rootMenuNode;
			_Permission = forPermission;
			_LanguageFile = languageFile;
			return this;
		}

		/// <summary>
		/// Adds the given configuration codes.
		/// </summary>
		/// <param name="configCodes">A sequence of configuration codes.</param>
		/// <returns>The same instance, for chaining calls.</returns>
		public IbnConfigurationBuilder AddConfigurationCodes(IReadOnlyList<BoilerConfigurationEntry> configCodes)
		{
			_ConfigurationCodes = configCodes;
			return this;
		}

		/// <summary>
		/// Adds a complete list of heating times.
		/// </summary>
		/// <param name="heatingTimes">The heating times (the directly acquired reply from the boiler).</param>
		/// <returns>The same instance, for chaining calls.</returns>
		public IbnConfigurationBuilder AddHeatingTimes(IReadOnlyList<HeatingTimeListEntryReply> heatingTimes)
		{
			_HeatingTimes = heatingTimes;
			return this;
		}

		#endregion

		/// <summary>
		/// Builds an instance of an IBN configuration with the configured parameters.
		/// </summary>
		public IbnConfiguration Build()
		{
			// All four inputs are required. The permission is not checked and keeps its default
			// value if AddMenus was never called.
			if (_RootNode == null)
			{
				throw new InvalidOperationException("Did not provide the menu tree for generating the IBN configuration!");
			}

			if (_LanguageFile == null)
			{
				throw new InvalidOperationException("Did not provide the language file for generating the IBN configuration!");
			}

			if (_ConfigurationCodes == null)
			{
				throw new InvalidOperationException("Did not provide the configuration codes for generating the IBN configuration!");
			}

			if (_HeatingTimes == null)
			{
				throw new InvalidOperationException("Did not provide the heating times for generating the IBN configuration!");
			}

			// The configuration consists of the following sections:
			// • A leading section with the captions and options of the configuration groups
			// • The visible menu entries with their values
			// • The configuration codes ('[CONFIG]' marker)
			// • The heating times ('[TIMES]' marker)

			List<IbnFileMenuEntry> entries = new List<IbnFileMenuEntry>();

			// Generate a new menu tree with only the needed values.
			IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> visibleTree = GetVisibleMenuTree();

			// Construct some required typed info.
			IReadOnlyDictionary<int, ConfigCodeInfo> configCodeInfosByGroup = BuildConfigurationCodeInfos(visibleTree);

			// First, come up with the leading list of code group designations.
			BuildEnvironmentConfigurationInfoSection(entries, configCodeInfosByGroup);

			// Then, add the tree menu entries.
			BuildMenuSection(entries, visibleTree);

			// Then, add codes and heating times.
			BuildConfigCodesSection(entries, configCodeInfosByGroup);
			// Sections are appended in file order. Reordering these calls reorders the output
			// file.
			BuildHeatingTimesSection(entries);

			// The list is handed over as read-only and never grows after this.
			entries.TrimExcess();

			return new IbnConfiguration(entries, _Type);
		}


		/// <summary>
		/// Takes the list of menu entries (IBN) that was set in the Add step and creates a static shallow copy
		/// where only the necessary entries are kept.
		/// </summary>
		private IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> GetVisibleMenuTree()
		{
			// Visibility depends on both the permission level and the current configuration codes,
			// so the codes must be set before building.
			VisibilityCheckParams checkParams = new VisibilityCheckParams(_Permission, _ConfigurationCodes);
			return MenuTreeUtil.GetVisibleTree(_RootNode, checkParams);
		}


		/// <summary>
		/// Goes through the given menu tree and collects the configuration code infos
		/// (configuration codes and their options as well as their type/group).
		/// The infos are then indexed/stored by the code group to retrieve them when the respective configuration
		/// codes are written into the IBN file.
		/// </summary>
		private IReadOnlyDictionary<int, ConfigCodeInfo> BuildConfigurationCodeInfos(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> visibleTree)
		{
			// This map stores the caption and options per configuration group.
			Dictionary<int, ConfigCodeInfo> result = new Dictionary<int, ConfigCodeInfo>();

			visibleTree.Traverse((nodeVal, c) =>
			{
				MenuEntryDisplayType displayType = nodeVal.MenuEntry.DisplayType;
				byte configurationGroup = nodeVal.MenuEntry.ConfigurationGroup;
				if (displayType == MenuEntryDisplayType.ConfigurationMenu)
				{
					// The entry represents a configuration code.
					GetGroupCodeInfo(configurationGroup).Caption = nodeVal.MenuEntry.Caption ?? string.Empty;
				}
				else if (displayType == MenuEntryDisplayType.SelectionMenuOptions)
				{
					// Links to the options menu, capture information about the configuration group itself (caption only).
					byte configurationGroupForCurrent;
					// The level numbers on the left are mapped to fixed groups. Any other level
					// gets the 255 sentinel and contributes no caption.
					switch (nodeVal.MenuEntry.NextLevel)
					{
						case ConfigurationMenuDefinitions.BoilerOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.BoilerOptions.CONFIG_CODES_INDEX;
							break;
						case ConfigurationMenuDefinitions.HeatingCircuitOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.HeatingCircuitOptions.CONFIG_CODES_INDEX;
							break;
						case ConfigurationMenuDefinitions.BufferOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.BufferOptions.CONFIG_CODES_INDEX;
							break;
						case ConfigurationMenuDefinitions.SolarOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.SolarOptions.CONFIG_CODES_INDEX;
							break;
						default:
							configurationGroupForCurrent = 255;
							break;
					}
					if (configurationGroupForCurrent != 255)
					{
						GetGroupCodeInfo(configurationGroupForCurrent).Caption = nodeVal.MenuEntry.Caption ?? string.Empty;
					}
				}
				else if (displayType == MenuEntryDisplayType.OptionsMenu || displayType == MenuEntryDisplayType.OptionsMenuIfNoConfiguration)
				{
					// Add an option entry to the corresponding configuration group.
					byte configurationGroupForCurrent;
					// Unlike the selection branch above, an unknown level falls back to the
					// entry's own ConfigurationGroup, so the option is never dropped.
					switch (nodeVal.MenuEntry.CurrentLevel)
					{
						case ConfigurationMenuDefinitions.BoilerOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.BoilerOptions.CONFIG_CODES_INDEX;
							break;
						case ConfigurationMenuDefinitions.HeatingCircuitOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.HeatingCircuitOptions.CONFIG_CODES_INDEX;
							break;
						case ConfigurationMenuDefinitions.BufferOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.BufferOptions.CONFIG_CODES_INDEX;
							break;
						case ConfigurationMenuDefinitions.SolarOptions.NEXT_LEVEL:
							configurationGroupForCurrent = ConfigurationMenuDefinitions.SolarOptions.CONFIG_CODES_INDEX;
							break;
						default:
							configurationGroupForCurrent = configurationGroup;
							break;
					}
					GetGroupCodeInfo(configurationGroupForCurrent).Options.Add(nodeVal.MenuEntry.Caption ?? string.Empty);
				}
			});

			result.TrimExcess();
			return result;

			// Retrieves the respective group code info. If not present, it is created and added (and also returned).
			ConfigCodeInfo GetGroupCodeInfo(byte configurationGroup)
			{
				if (!result.TryGetValue(configurationGroup, out ConfigCodeInfo groupCodeInfo))
				{
					groupCodeInfo = new ConfigCodeInfo();
					result.Add(configurationGroup, groupCodeInfo);
				}
				return groupCodeInfo;
			}
		}

		private void BuildEnvironmentConfigurationInfoSection(ICollection<IbnFileMenuEntry> entries, IReadOnlyDictionary<int, ConfigCodeInfo> configurationInfos)
		{
			// Groups follow the order of _ConfigurationCodes, not of the tree. A group listed
			// twice is written twice.
			foreach (BoilerConfigurationEntry configEntry in _ConfigurationCodes)
			{
				byte groupId = configEntry.Group;
				if (configurationInfos.TryGetValue(groupId, out ConfigCodeInfo configInfo))
				{
					string caption = configInfo.Caption ?? string.Empty;
					// A group with a blank or whitespace-only caption is skipped entirely,
					// together with its options.
					if (caption.Trim().Length == 0)
					{
						// Not present.
						continue;
					}

					entries.Add(new IbnFileMenuEntry
					{
						Caption = caption,
					});

					// Keeps every emitted group followed by at least one value row.
					if (configInfo.Options.Count == 0)
					{
						// No options known, add a placeholder entry.
						IbnFileValueEntry optionEntry = new IbnFileValueEntry
						{
							Caption = string.Empty,
							ValueCaption = "-----",
						};
						entries.Add(optionEntry);
					}
					else
					{
						foreach (string codeOption in configInfo.Options)
						{
							// One entry per option caption.
							IbnFileValueEntry optionEntry = new IbnFileValueEntry
							{
								Caption = string.Empty,
								ValueCaption = codeOption ?? string.Empty,
							};
							entries.Add(optionEntry);
						}
					}
				}
			}
		}

		private void BuildMenuSection(ICollection<IbnFileMenuEntry> entries, IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> visibleMenuTree)
		{
			// The root itself is not written; each job child is traversed separately.
			foreach (TreeNode<ValueDescriptorLegacyWrapper> jobNode in visibleMenuTree.Children)
			{
				jobNode.Traverse((node, level) =>
				{
					IValueDescriptor valueDescriptor = node.Value.ValueDescriptor;
					MenuListEntryReply rawMenuEntry = node.Value.MenuEntry;

					string childCaption = string.Empty;
					if (!string.IsNullOrEmpty(rawMenuEntry.Caption))
					{
						childCaption = rawMenuEntry.Caption;
					}

					// Branch nodes become heading rows. The number of dashes is level + 1, so
					// level 0 gives "- Caption" and level 1 gives "-- Caption".
					if (node.Children.Count > 0)
					{
						string prefix = new string('-', level + 1);

						entries.Add(new IbnFileMenuEntry
						{
							Caption = prefix + " " + childCaption,
						});
						return true;
					}

					short paramId = rawMenuEntry.ParamId;
					// Value types that cannot be exported (Boolean, Digital, ManualOperation and
					// unknown ones) are written as a heading-style row with no value.
					if (!TryGetMenuEntryWithoutValue(valueDescriptor, childCaption, paramId, out IbnFileValueEntry newEntry))
					{
						string prefix = new string('-', level + 1);

						entries.Add(new IbnFileMenuEntry
						{
							Caption = prefix + " " + childCaption,
						});
						return false;
					}

					IValue valueObj = _GetValueFunction(valueDescriptor.Id);
					// A value that cannot be fetched still produces its row, just without a value.
					if (valueObj != null)
					{
						AddValueToEntry(valueDescriptor, valueObj, ref newEntry);
					}
					else
					{
						Logger.Default().Warn("Failed to fetch value while generating IBN configuration.");
					}

					entries.Add(newEntry);
					return true;
				});
			}
		}


		/// <summary>
		/// Creates a new entry of the correct type (parsed from the value) where *no* value is set.
		/// Returns <code>true</code> if we're dealing with a known valid value type, <code>false</code> otherwise.
		/// </summary>
		private bool TryGetMenuEntryWithoutValue(IValueDescriptor descriptor, string caption, short internalId, out IbnFileValueEntry newEntry)
		{
			string unitString = string.Empty;
			// A unit id that is present but not a TextId is logged and treated as having no unit.
			// A TextId missing from the language file also yields an empty unit.
			if (descriptor.UnitTextId != null)
			{
				if (descriptor.UnitTextId is TextId unitTextId)
				{
					if (_LanguageFile.TryGetValue(unitTextId, out string unitStr))
					{
						unitString = unitStr;
					}
				}
				else
				{
					Logger.Default().Error("[IbnConfigurationBuilder.TryGetMenuEntryWithoutValue] Unit was of unexpected type: " + descriptor.UnitTextId.GetType().Name);
				}
			}

			switch (descriptor.DescriptorType)
			{
				case DescriptorType.FloatValue:
				case DescriptorType.IntValue:
				case DescriptorType.IntStringPair:
				case DescriptorType.PointOfTime:
				case DescriptorType.ModuleConfiguration:
				case DescriptorType.DateTime:
				case DescriptorType.AnalogOutput:
					newEntry = new IbnFileValueEntry
					{
						ValueCaption = caption,
						Unit = unitString
					};
					break;
				// Only string selections carry the parameter id, written invariantly, which
				// switches the entry to the InternalId form.
				case DescriptorType.StringSelection:
					newEntry = new IbnFileValueEntry
					{
						ValueCaption = caption,
						Unit = unitString,
						InternalId = internalId.ToString(CultureInfo.InvariantCulture),
					};
					break;
				case DescriptorType.Boolean:
				case DescriptorType.Digital:
				case DescriptorType.ManualOperation:
				default:
					newEntry = null;
					return false;
			}
			return true;
		}

		/// <summary>
		/// Given a valid value, its descriptor and an existing entry (without value), adds that value
		/// in the expected representation to the entry.
		/// </summary>
		private void AddValueToEntry(IValueDescriptor valueDescriptor, IValue value,
			ref IbnFileValueEntry entry)
		{
			// Dispatch is on the runtime value type, not the descriptor category. A value type not
			// listed leaves the entry without a value.
			switch (value)
			{
				case AnalogOutputValue analogOutputValue:
					{
						entry.Value = analogOutputValue.Value.ToString(_ProcessingCulture);
						// The unit is overwritten here, which replaces any unit resolved from the
						// descriptor.
						entry.Unit = "%";
						break;
					}
				case BooleanValue booleanValue:
					{
						entry.Value = booleanValue.Value ? "1" : "0";
						entry.Unit = booleanValue.Value ? "JA" : "NEIN";
						break;
					}
				case DigitalValue digitalValue:
					{
						entry.Value = digitalValue.Value.Item1 ? "EIN" : "AUS";
						break;
					}
				case ManualOperationValue manualOperationValue:
					{
						entry.Value = manualOperationValue.Value ? "EIN" : "AUS";
						break;
					}
				case FloatValue floatValue:
					{
						entry.Value = floatValue.Value.ToString(_ProcessingCulture);
						break;
					}
				case IntValue intValue:
					{
						entry.Value = intValue.Value.ToString(_ProcessingCulture);
						// For selections, the numeric raw value stays in Value and the option's
						// text goes into Unit.
						if (valueDescriptor is StringSelectionValueDescriptor selectionDescriptor)
						{
							if (selectionDescriptor.PossibleValues.TryGetValue((int)intValue.Value, out StringSelectionOption selectionOption))
							{
								if (selectionOption.TextId is TextId decodedTextId && _LanguageFile.TryGetValue(decodedTextId, out string unitString))
								{
									entry.Unit = unitString;
								}
								else
								{
									Logger.Default().Warn("Did not find string selection option text while creating IBN configuration.");
								}
							}
							else
							{
								Logger.Default().Warn("Did not find string selection option for the given raw value (out of range) while creating IBN configuration.");
							}
						}

						break;
					}
				case IntTupleValue intTupleValue:
					{
						// The encoded form of the pair is written as the value. Unit becomes
						// "first, second" only when both options and both texts resolve.
						entry.Value = intTupleValue.EncodedValue.ToString(_ProcessingCulture);

						if (valueDescriptor is DoubleStringSelectionValueDescriptor doubleSelectionDescriptor)
						{
							IReadOnlyDictionary<int, StringSelectionOption> possibleValues = doubleSelectionDescriptor.PossibleValues;
							IReadOnlyDictionary<int, StringSelectionOption> secondPossibleValues = doubleSelectionDescriptor.SecondPossibleValues;
							int firstVal = intTupleValue.Value.Item1;
							int secondVal = intTupleValue.Value.Item2;
							if (possibleValues.TryGetValue(firstVal, out StringSelectionOption firstOption)
								&& secondPossibleValues.TryGetValue(secondVal, out StringSelectionOption secondOption))
							{
								if (firstOption.TextId is TextId firstTextId
									&& secondOption.TextId is TextId secondTextId
									&& _LanguageFile.TryGetValue(firstTextId, out string firstUnitStr)
									&& _LanguageFile.TryGetValue(secondTextId, out string secondUnitStr))
								{
									entry.Unit = firstUnitStr + ", " + secondUnitStr;
								}
								else
								{
									Logger.Default().Warn("Did not find string selection option (double string selection) text while creating IBN configuration.");
								}
							}
							else
							{
								Logger.Default().Warn("Did not find string selection option (double string selection) for the given raw value (out of range) while creating IBN configuration.");
							}
						}

						break;
					}
				case ModuleConfigurationValue moduleConfigurationValue:
					{
						// Value: '<first>.<second>'.
						entry.Value = $"{moduleConfigurationValue.Value.Item1}.{moduleConfigurationValue.Value.Item2}";

						// Only the pair 0.0 gets this fixed unit. Other pairs keep the
						// descriptor's unit.
						if (moduleConfigurationValue.Value.Item1 == 0 && moduleConfigurationValue.Value.Item2 == 0)
						{
							entry.Unit = "Pumpe 1";
						}

						break;
					}
				case StringValue stringValue:
					{
						entry.Value = stringValue.Value;
						break;
					}
				case PointOfTimeValue pointOfTimeValue:
					{
						// Minutes since midnight, for example 390 becomes "06:30".
						int totalMinutes = pointOfTimeValue.Value;
						// Transform to format HH:MM
						int hours = totalMinutes / 60;
						int minutes = totalMinutes % 60;
						entry.Value = $"{hours:D2}:{minutes:D2}";
						break;
					}
			}
		}


		private void BuildConfigCodesSection(ICollection<IbnFileMenuEntry> entries, IReadOnlyDictionary<int, ConfigCodeInfo> configurationInfos)
		{
			// <caption> group name <group> "GroupXX" <value> code <option> option code
			entries.Add(new IbnFileMenuEntry
			{
				Caption = string.Empty,
			});
			entries.Add(new IbnFileMenuEntry
			{
				Caption = string.Empty,
			});
			entries.Add(new IbnFileMenuEntry
			{
				Caption = "[CONFIG]",
			});

			// Echo value descriptions.
			IbnFileValueEntry captionEntry = new IbnFileValueEntry
			{
				Caption = "",
				InternalId = "Group",
				ValueCaption = "Configuration",
				Value = "Option",
			};
			entries.Add(captionEntry);

			foreach (BoilerConfigurationEntry configEntry in _ConfigurationCodes)
			{
				byte configGroup = configEntry.Group;
				// Two-digit group number, for example 3 becomes "Group03".
				string codeGroupString = configGroup.ToString("D2", CultureInfo.InvariantCulture);

				// A group with no collected info still gets a row, with a null InfoText.
				configurationInfos.TryGetValue(configGroup, out ConfigCodeInfo configInfo);

				IbnFileConfigurationCodeEntry configCodeEntry = new IbnFileConfigurationCodeEntry
				{
					// The captions are taken from a fixed list because the menu tree isn't guaranteed to contain them (e.g. group 1).
					Caption = GetConfigGroupName(configEntry.Group),
					ConfigurationGroup = "Group" + codeGroupString,
					ConfigurationCode = Convert.ToInt64(configEntry.Code),
					OptionCode = Convert.ToInt64(configEntry.Options),
				};
				if (configInfo != null)
				{
					string caption = configInfo.Caption ?? string.Empty;
					configCodeEntry.InfoText = caption;
				}

				entries.Add(configCodeEntry);
			}

		}

		// This is a hardcoded list of configuration group names; the list inside the menu tree for this is unreliable.
		private string GetConfigGroupName(int groupId)
		{
			// There are different displays for the SPS and for the LTC.
			Dictionary<int, string> configGroupNames = _Type == BoilerControllerType.Sps4000
				? IbnConfigurationDefinitions.ConfigCodesSection.GroupNames.Sps4000GroupNames()
				: IbnConfigurationDefinitions.ConfigCodesSection.GroupNames.Ltc3200GroupNames();
			if (!configGroupNames.TryGetValue(groupId, out string name))
			{
				// Groups missing from the fixed list are named "N.V.".
				return "N.V.";
			}
			return name;
		}

		private void BuildHeatingTimesSection(ICollection<IbnFileMenuEntry> entries)
		{
			// 'Window' + <Phase1>-<Phase4>
			IbnFileHeatingTimeEntry headingTimeCaptionEntry = new IbnFileHeatingTimeEntry
			{
				Caption = "",
				WindowId = "Window",
				Phase1 = "Phase1",
				Phase2 = "Phase2",
				Phase3 = "Phase3",
				Phase4 = "Phase4",
			};

			entries.Add(new IbnFileMenuEntry
			{
				Caption = string.Empty,
			});
			entries.Add(new IbnFileMenuEntry
			{
				Caption = "[TIMES]",
			});
			entries.Add(headingTimeCaptionEntry);

			// Rows keep the reply order. The id is zero-padded to three digits, for example 5
			// becomes "Window005".
			foreach (HeatingTimeListEntryReply entry in _HeatingTimes)
			{
				string windowId = "Window" + entry.Id.ToString("D3", CultureInfo.InvariantCulture);

				string windowCaption = GetHeatingTimesWindowCaption(entry.Id);

				entries.Add(new IbnFileHeatingTimeEntry
				{
					Caption = windowCaption,
					WindowId = windowId,
					Phase1 = GetHeatingTimePhaseString(entry.Phase1),
					Phase2 = GetHeatingTimePhaseString(entry.Phase2),
					Phase3 = GetHeatingTimePhaseString(entry.Phase3),
					Phase4 = GetHeatingTimePhaseString(entry.Phase4)
				});
			}
		}


		/// <summary>
		/// Generates the caption of a heating time window: the type and number for windows whose id is a
		/// multiple of seven (blank otherwise), followed by the short name of the day of week.
		/// </summary>
		/// <param name="windowId">The window id to generate a caption string for.</param>
		private string GetHeatingTimesWindowCaption(int windowId)
		{
			string typeStr = "        ";

			// Ids come in runs of seven, one per weekday, and only the first id of each run
			// carries a type label. For example, 0 gives "Boiler 1", 49 gives "Boiler 8", 56 gives
			// "Heizkreis 1", 182 gives "Puffer 1" and 210 gives "Zirkulation 1". Ids above 224
			// keep the blank padding.
			int typeId = windowId / 7;

			if ((windowId % 7) == 0)
			{
				if (windowId <= 7 * 7)
				{
					typeStr = $"{"Boiler"} {(typeId) + 1}";
				}
				else if (windowId <= 7 * 25)
				{
					typeStr = $"{"Heizkreis"} {typeId - 7}";
				}
				else if (windowId <= 7 * 29)
				{
					typeStr = $"{"Puffer"} {typeId - 25}";
				}
				else if (windowId <= 7 * 30)
				{
					typeStr = $"{"Kessel"} {typeId - 29}";
				}
				else if (windowId <= 7 * 31)
				{
					typeStr = $"{"Zirkulation"} {typeId - 30}";
				}
				else if (windowId <= 7 * 32)
				{
					typeStr = $"{"Differenzregler"} {typeId - 31}";
				}
			}

			// Day of week
			DayOfWeek day = (DayOfWeek)((1 + (windowId % 7)) % 7);

			return typeStr + " " + _ProcessingCulture.DateTimeFormat.GetShortestDayName(day).ToUpperInvariant();
		}

		private string GetHeatingTimePhaseString(HeatingTimePhase phase)
		{
			// Disabled phases are written as a fixed placeholder, whatever times they hold.
			if (!phase.IsEnabled)
			{
				return "--:-- - --:--";
			}

			int startTotalMinutes = phase.StartTotalMinutes;
			int startHour = startTotalMinutes / 60;
			int startMinute = startTotalMinutes % 60;

			int endTotalMinutes = phase.EndTotalMinutes;
			int endHour = endTotalMinutes / 60;
			int endMinute = endTotalMinutes % 60;

			// Start 360 and end 1320 give "06:00 - 22:00". The minutes are not range-checked.
			return string.Format(_ProcessingCulture, "{0:D2}:{1:D2} - {2:D2}:{3:D2}", startHour, startMinute, endHour, endMinute);
		}

		/// <summary>
		/// For simple data access purposes
		/// </summary>
		private class ConfigCodeInfo
		{
			public string Caption { get; set; } = string.Empty;

			public List<string> Options { get; } = new List<string>();

			public override string ToString()
			{
				StringBuilder builder = new StringBuilder();
				builder.Append(Caption);
				builder.Append(": ");
				builder.Append(string.Join(", ", Options));
				return builder.ToString();
			}
		}
	}
}
