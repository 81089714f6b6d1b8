/*
 * Describes one post of a contract. It holds the number, title and unit, the contract and
 * accumulated quantities, notes and work codes, the measurement items, and the typed parts of its
 * number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    public class Post : BaseEntity
    {
        public Post()
        {
        }

        public double AccumulatedQuantity { get; set; }

        public double ContractQuantity { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public string Description { get; set; }

        public string InternalNote { get; set; }

        public List<MeasurementItem> MeasurementItems { get; set; }

        public string PostNumber { get; set; }

        public string Title { get; set; }

        public string Unit { get; set; }

        public List<string> WorkCodes { get; set; }

        public List<PostNumberPart> PostNumberParts { get; set; }

        public override string ToString()
        {
            // For example, PostNumber "1.2", Title "Fill", Unit "m3" and Id "a" give "1.2 Fill m3
            // (a)"; null fields leave empty gaps.
            return $"{PostNumber} {Title} {Unit} ({Id})";
        }
    }
}
