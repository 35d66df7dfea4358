/*
 * Holds the text of an echo field and prints it as Echo {Text=...}.
 */
namespace Communication.Legacy.ProtocolImpl
{
    /// <summary>
    /// Reflects the Echo field
    /// </summary>
    internal struct Echo
    {
        public string Text;

        public override string ToString()
        {
            return $"{nameof(Echo)} {{{nameof(Text)}={Text}}}";
        }
    }
}
