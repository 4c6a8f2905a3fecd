/*
 * XML-stored opt-in flag that defaults to false and stays false when the file has no element for
 * it.
 */
using System;

namespace AppLib
{
    [Serializable()]
    public class ProductStatisticsConfig
    {
        public bool SendStatistics { get; set; }

        public ProductStatisticsConfig()
        {
            SendStatistics = false;
        }
    }
}
