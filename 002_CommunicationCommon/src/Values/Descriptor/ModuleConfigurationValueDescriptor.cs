using System;
using Communication.Common.Api.Requests;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// Describes a value that contains module configuration
    /// </summary>
    [Serializable]
    public class ModuleConfigurationValueDescriptor : AbstractValueDescriptor<ModuleConfigurationValue>
    {
        /// <inheritdoc />
        /// <summary>
        /// An object which describes the configuration of a module
        /// </summary>
        /// <param name="id">The value id</param>
        public ModuleConfigurationValueDescriptor(string id)
            : base(id)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// An object which describes the configuration of a module
        /// </summary>
        /// <param name="id">The value id</param>
        /// <param name="minValue">The minimum of this value (given as literal).</param>
        /// <param name="maxValue">The maximum of this value (given as literal).</param>
        public ModuleConfigurationValueDescriptor(string id,
                                                  ModuleConfigurationValue minValue,
                                                  ModuleConfigurationValue maxValue)
            : base(id, minValue, maxValue)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a descriptor with the given id and default and min and max values literally defined.
        /// </summary>
        /// <param name="id">Id of the descriptor.</param>
        /// <param name="minValue">Minimal value as literal.</param>
        /// <param name="maxValue">Maximal values as literal.</param>
        /// <param name="defaultValue">Default value as literal.</param>
        public ModuleConfigurationValueDescriptor(string id,
                                                  ModuleConfigurationValue minValue,
                                                  ModuleConfigurationValue maxValue,
                                                  ModuleConfigurationValue defaultValue)
            : base(id, minValue, maxValue, defaultValue)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a descriptor with the given id and a default value and min and max values by reference.
        /// </summary>
        /// <param name="id">Id of the descriptor.</param>
        /// <param name="minValueId">Id of the value which holds the minimal value.</param>
        /// <param name="maxValueId">Id of the value which holds the maximal value.</param>
        /// <param name="defaultValue">default value as literal.</param>
        public ModuleConfigurationValueDescriptor(string id,
                                                  string minValueId,
                                                  string maxValueId,
                                                  ModuleConfigurationValue defaultValue)
            : base(id, minValueId, maxValueId, defaultValue)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a descriptor with the given id and a default value, min literal and max value by reference.
        /// </summary>
        /// <param name="id">Id of the descriptor.</param>
        /// <param name="minValue">Minimal value as literal.</param>
        /// <param name="maxValueId">Id of the value which holds the maximal value.</param>
        /// <param name="defaultValue">default value as literal.</param>
        public ModuleConfigurationValueDescriptor(string id,
                                                  ModuleConfigurationValue minValue,
                                                  string maxValueId,
                                                  ModuleConfigurationValue defaultValue)
            : base(id, minValue, maxValueId, defaultValue)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a descriptor with the given id and a default value, min value by reference and max value literal.
        /// </summary>
        /// <param name="id">Id of the descriptor.</param>
        /// <param name="minValueId">Id of the value which holds the minimal value.</param>
        /// <param name="maxValue">Maximal value as literal.</param>
        /// <param name="defaultValue">default value as literal.</param>
        public ModuleConfigurationValueDescriptor(string id,
                                                  string minValueId,
                                                  ModuleConfigurationValue maxValue,
                                                  ModuleConfigurationValue defaultValue)
            : base(id, minValueId, maxValue, defaultValue)
        {
        }

        /// <inheritdoc />
        public override DescriptorType DescriptorType => DescriptorType.ModuleConfiguration;
    }
}
