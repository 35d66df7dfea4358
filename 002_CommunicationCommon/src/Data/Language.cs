/*
 * Language codes stored as int, with Default at 0 and the languages set explicitly from German at
 * 1 to Slovak at 17.
 */
namespace Communication.Common.Data
{
    public enum Language : int
    {
        /// <summary>
        /// Zero is also default(Language), so an unassigned field or a zeroed value reads as
        /// Default.
        /// </summary>
        Default = 0,

        // European languages
        German      =  1,
        English     =  2,
        French      =  3,
        Italian     =  4,
        Slovenian   =  5,
        Czech       =  6,
        Polish      =  7,
        Swedish     =  8,
        Spanish     =  9,
        Hungarian   = 10,
        Finnish     = 11,
        Danish      = 12,
        Dutch       = 13,
        Russian     = 14,
        Serbian     = 15,
        Croatian    = 16,
        Slovak      = 17
    }
}
