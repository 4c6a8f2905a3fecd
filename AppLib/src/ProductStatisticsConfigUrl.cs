/*
 * XML-stored server URL. The constructor sets the built-in default, so a file without the element
 * keeps that default.
 */
using System;

namespace AppLib
{
    [Serializable()]
    public class ProductStatisticsConfigUrl
    {
        public string ServerUrl { get; set; }

        public ProductStatisticsConfigUrl()
        {
            ServerUrl = ProductStatistics.SERVER_URL;
        }
    }
}
