using System.Runtime.CompilerServices;
using Communication.Common.Values;

namespace Communication.Common.Values
{
	public static class ValueDescriptorExtensionMethods
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsDigitalValue(this IValueDescriptor desc)
		{
			if(desc == null)
				return false;
			// Must stay in step with the ValueCategory overload below, which classifies the same
			// three categories as digital.
			return desc.ValueCategory == (ValueCategory.DigitalInput) || desc.ValueCategory == (ValueCategory.ManualOperation) || desc.ValueCategory == (ValueCategory.DigitalOutput);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsDigitalValue(this ValueCategory category)
		{
			switch(category)
			{
				case ValueCategory.DigitalInput:
				case ValueCategory.ManualOperation:
				case ValueCategory.DigitalOutput:
					return true;
				default:
					return false;
			}
		}

	}
}
