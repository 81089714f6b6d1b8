/*
 * Defines one measurement entry: a quantity recorded against a short reference to its measurement
 * item. It also carries a post id, approval status, kind, attachments, comments, audit fields and
 * an optional chainage distribution.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    public enum ApprovalStatus
    {
        NA,
        Proposed,
        QualityAssured,
        QualityUndetermined,
        Invoiced,
    }

    public enum MeasurementType
    {
        NA,
        Differential,
        CalculatedDifferential,
        Total,
    }

    public class Measurement : BaseEntity
    {
        public Measurement()
        {
            this.Item = new MeasurementItemShort();
        }

        public MeasurementItemShort Item { get; set; }

        public double Quantity { get; set; }

        public string PostId { get; set; }

        /// <summary>
        /// The converter is attached to this property rather than to the enum, so the name form is
        /// set only here. NA is value 0, the default when the JSON omits the field.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ApprovalStatus Status { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public MeasurementType Type { get; set; }

        public List<Attachment> Attachments { get; set; }

        public List<Comment> Comments { get; set; }

        public string Creator { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public string Description { get; set; }

        public ChainMasses Chainage { get; set; }

        public override string ToString()
        {
            // Item can still be null after deserialization, hence the ?. guard. For example, Name
            // "Fill" with Quantity 12.5 gives "Fill (12.5)", with the number in the current
            // culture's format.
            return $"{this.Item?.Name ?? ""} ({this.Quantity})";
        }
    }
}
