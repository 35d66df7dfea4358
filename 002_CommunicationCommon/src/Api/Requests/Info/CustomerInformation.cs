/*
 * The customer details stored on a boiler: number, name, phone number and postal address. The
 * customer number starts at NOT_SET_VALUE (-1) until assigned.
 */
using System;

namespace Communication.Common.Api.Requests.Info
{
    public class CustomerInformation
    {
        public const long NOT_SET_VALUE = -1;

        public long CustomerNumber { get; set; } = NOT_SET_VALUE;
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PhoneNumber { get; set; }
        public Address Address { get; set; }
    }

    /// <summary>
    /// A postal address; equal when all parts are equal.
    /// </summary>
    public class Address : ICloneable, IEquatable<Address>
    {
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }

        public object Clone() => MemberwiseClone();

        public bool Equals(Address? other) => other != null
            && Street == other.Street && ZipCode == other.ZipCode && City == other.City && Country == other.Country;

        public override bool Equals(object? obj) => obj is Address other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Street, ZipCode, City, Country);
    }
}
