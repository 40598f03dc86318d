/*
 * Defines reader card-state flags, context scope choices and card insert or eject states.
 */
namespace SmartTerminal
{
    /// <summary>
    /// Values past None are distinct powers of two, so they can be combined bitwise.
    /// </summary>
    enum CardState
    {
        None = 0,
        Ignore = 1,
        Changed = 2,
        Unknown = 4,
        Unavailable = 8,
        Empty = 16,
        Present = 32,
        AttributeMatch = 64,
        Exclusive = 128,
        InUse = 256,
        Mute = 512,
        Unpowered = 1024,
    }

    enum ScopeOption
    {
        None,
        Terminal,
        System,
    }
    enum SmartcardState
    {
        None,
        Inserted,
        Ejected,
    }
}
