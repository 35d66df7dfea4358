/*
 * Holds the editable settings of one static node and gives it value semantics, with copying
 * through Clone and field-by-field equality.
 */
using System;

namespace Visualization.App.Model.Plugins.OpcServer.Config
{
    internal class StaticNodeConfiguration
        : ICloneable, IEquatable<StaticNodeConfiguration>
    {
        public int Position { get; set; } = 0;
        public string Caption { get; set; }
        public string AssignedId { get; set; }
        public double InstrumentRangeMin { get; set; }
        public double InstrumentRangeMax { get; set; }
        public string Unit { get; set; }
        
        /// <summary>
        /// Copies each field. The only reference fields are immutable strings, so the clone shares
        /// nothing that can change under the original.
        /// </summary>
        public StaticNodeConfiguration Clone()
        {
            return new StaticNodeConfiguration
            {
                Position = Position,
                Caption = Caption,
                AssignedId = AssignedId,
                InstrumentRangeMin = InstrumentRangeMin,
                InstrumentRangeMax = InstrumentRangeMax,
                Unit = Unit
            };
        }

        /// <summary>
        /// Shows only Position, Caption and AssignedId; the range and the unit are left out of log
        /// output.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(StaticNodeConfiguration)} {{ " +
                   $"{nameof(Position)}={Position}; " +
                   $"{nameof(Caption)}={Caption}; " +
                   $"{nameof(AssignedId)}={AssignedId}; " +
                   $"}}";
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        #region Equality

        /// <summary>
        /// Strings compare ordinally and case-sensitively, so "Bar" and "bar" differ. Doubles use
        /// Equals, under which two NaN values count as equal, unlike with ==.
        /// </summary>
        public bool Equals(StaticNodeConfiguration other)
        {
            if (ReferenceEquals(other, null))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Position == other.Position 
                   && Caption == other.Caption  
                   && AssignedId == other.AssignedId 
                   && InstrumentRangeMin.Equals(other.InstrumentRangeMin) 
                   && InstrumentRangeMax.Equals(other.InstrumentRangeMax)
                   && Unit == other.Unit;
        }
        
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) 
                return false;
            
            if (ReferenceEquals(this, obj)) 
                return true;
            
            // Requires the exact same runtime type, so an instance of a derived class never equals
            // a base instance, even when all fields match.
            if (obj.GetType() != GetType()) 
                return false;
            
            return Equals((StaticNodeConfiguration) obj);
        }
        
        /// <summary>
        /// Uses the static object.Equals, which returns true for two nulls and false when only one
        /// side is null, before calling the virtual Equals.
        /// </summary>
        public static bool operator==(StaticNodeConfiguration left, StaticNodeConfiguration right)
        {
            return Equals(left, right);
        }
        
        public static bool operator!=(StaticNodeConfiguration left, StaticNodeConfiguration right)
        {
            return !Equals(left, right);
        }
        
        #endregion
    }
}
