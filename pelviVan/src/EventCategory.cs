/*
 * Byte-backed event category codes: None is zero, followed by Detection and UserFeedback.
 */
namespace pelviVan
{
    public enum EventCategory : byte
    {
        None = 0,
        Detection = 1,
        UserFeedback = 2,
    }
}
