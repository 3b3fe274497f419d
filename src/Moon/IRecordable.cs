/*
 * Declares an object carrying a RecordableParsingGroup that can be read and changed.
 */
namespace Moon
{
    public interface IRecordable
    {
        RecordableParsingGroup ParsingGroup { get; set; }
    }
}
