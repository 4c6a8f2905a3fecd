using pclibCS.Generated.GeneratedTables;

namespace serverModelLib.Model
{
    /// <summary>A lift's intercom (host table LIFT).</summary>
    public class LIFT
    {
        public uint Id { get; set; }
        /// <summary>The lift's identification, told apart from others sharing the contact number.</summary>
        public string lift_id { get; set; }
        public GenLIFT_TYPE lift_type { get; set; }
        public TEL_NUM tel_num { get; set; }
    }

    /// <summary>An intercom's contact number (host table TEL_NUM).</summary>
    public class TEL_NUM
    {
        public uint Id { get; set; }
        public string tel_num { get; set; }
    }
}
