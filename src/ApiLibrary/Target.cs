namespace ApiLibrary
{
    /// <summary>
    /// How a card read is converted to text: one character, three decimal digits or two hex
    /// characters a byte.
    /// </summary>
    public enum Target
    {
        ASCII,
        Decimal,
        Hex,
    }
}
