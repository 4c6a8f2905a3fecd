namespace pclibCS.Generated.GeneratedTables
{
    /// <summary>
    /// Intercom types of the LIFT table's lift_type column.
    /// </summary>
    public enum GenLIFT_TYPE
    {
        To4 = 4,
        To8 = 8,
    }
}
