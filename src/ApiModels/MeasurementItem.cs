/*
 * Defines two views of a measurement item. MeasurementItemShort is the compact reference stored in
 * Measurement.Item, with file ids, revision and etag. MeasurementItem groups full Measurements
 * under a name with an accumulated quantity and an invoice number.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    public class MeasurementItemShort
    {
        public string ClientProvidedId { get; set; }

        public string ConnectedFileId { get; set; }

        public string Name { get; set; }

        public int FileRevision { get; set; }

        public string etag { get; set; }

        public string id { get; set; }
    }

    public class MeasurementItem
    {
        public string Name { get; set; }

        public double AccumulatedQuantity { get; set; }

        public int InvoiceNumber { get; set; }

        public List<Measurement> Measurements { get; set; }
    }
}
