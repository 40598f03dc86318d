namespace ApiLibrary
{
    /// <summary>
    /// How a card read is converted to text. The readers switch only on ASCII, Decimal and
    /// Hexadecimal, so the other names are aliases of those three.
    /// </summary>
    public enum Target
    {
        ASCII,
        Decimal,
        Hexadecimal,
        Hex = Hexadecimal,
        Controller = Hexadecimal,
        File = ASCII,
        Character = ASCII,
        Byte = ASCII,
    }
}
