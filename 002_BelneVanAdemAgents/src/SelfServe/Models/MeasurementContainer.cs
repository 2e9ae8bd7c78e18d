/*
 * Builds three levels of keyed records: single values, arrays of them under a key, and arrays of
 * those groups under an outer key.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelneVan.Adem.Agents.SelfServe.Models
{
    using Quality = KeyValuePair<string, IList<Measurement>>;

    public record Measurement(string key, object value);

    public record MeasurementContainer(string key, Measurement[] value);

    public record WifiQualityMeasurement(string key, MeasurementContainer[] value)
    {
        /// <summary>
        /// Each pair's list is copied into a new array, and the pairs keep their order.
        /// </summary>
        public WifiQualityMeasurement(string key, Quality[] collection) : this(key, (from v in collection select new MeasurementContainer(v.Key, v.Value.ToArray())).ToArray())
        {
        }
    }
}
