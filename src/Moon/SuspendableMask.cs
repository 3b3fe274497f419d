/*
 * A flags enum whose only member, None, is zero; no bits are defined.
 */
namespace Moon
{
    [System.Flags]
    public enum SuspendableMask
    {
        None = 0,
    }
}
