/*
 * Groups three enums that each define only an INVALID member with value zero.
 */
namespace luaLibCS.Generated
{
    public static class Enums
    {
        public enum SysTextType
        {
            INVALID = 0,
        }

        public enum StatusCallEvent
        {
            INVALID = 0,
        }

        public enum NotificationType
        {
            INVALID = 0,
        }
    }
}
