/*
 * Models a history of actual quantities. HistoricalQuantities wraps a list, and each
 * HistoricalQuantity in it pairs a quantity value with its creation time and inherited Id.
 */
using System;
using System.Collections.Generic;

namespace TerProAdmModule.ApiModels
{
    public class HistoricalQuantity : BaseEntity
    {
        public HistoricalQuantity()
        {
        }

        public double Quantity { get; set; }

        public DateTime DateCreated { get; set; }
    }

    public class HistoricalQuantities
    {
        public HistoricalQuantities()
        {
        }

        public List<HistoricalQuantity> HistoricalActualMeasurements { get; set; }
    }
}
