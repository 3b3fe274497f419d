/*
 * Its only member, Default, is 0, so an unset field holds it.
 */
namespace Moon
{
    public enum RecordableParsingGroup
    {
        Default,
    }
}
