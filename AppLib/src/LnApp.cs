namespace AppLib
{
    /// <summary>
    /// Application-wide state the library's converters and items read; the application sets LnMain.
    /// </summary>
    public static class LnApp
    {
        public static LnMain LnMain { get; set; }

        public static uint DefaultHostPort { get; set; } = Const.DefaultServerHostPort;
    }
}
