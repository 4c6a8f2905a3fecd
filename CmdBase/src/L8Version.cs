namespace L8Version
{
    /// <summary>Version of the tool set the commands belong to.</summary>
    public static class L8Version
    {
        public const string Version5 = "5.0.0";
    }
}
