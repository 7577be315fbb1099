/*
 * Return codes for native calls: zero is success, and negatives name specific failures.
 */
namespace dalledex
{
    public static class CaltanorError
    {
        public const int SUCCESS = 0;
        public const int WAIT_TIMEOUT = -1;
        public const int READ_EVENT_CANCELLED = -2;
        public const int INVALID_HANDLE = -3;
    }
}
