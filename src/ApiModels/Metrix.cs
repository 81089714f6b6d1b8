/*
 * Defines the transfer models for Metrix. They cover a model of geometries with revision, ETag and
 * Crs text, quantities spread along chainage, and per-file totals for measurement items. They also
 * cover contracts with their posts and post number plan, and the pairing of estimated and actual
 * files. ChainMasses is the shared chainage shape, also used by Measurement.Chainage.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    /// <summary>
    /// Attached at enum level, so every property of this type is written as the member name exactly
    /// as spelled, such as lineDef. A name that is not a member fails deserialization.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MetrixGeometryType
    {
        lineDef,
        lineAnn,
        boundary,
        point,
        line,
        polygon,
    }

    /// <summary>
    /// This enum has no converter of its own; MetrixFileInfo attaches one on its property. None is
    /// value 0, so a file whose JSON lacks the field reads as None.
    /// </summary>
    public enum MetrixFileType
    {
        None,
        Estimated,
        Actual,
        ActualAndEstimated,
    }

    public class MetrixModelMetadata : BaseEntity
    {
        public MetrixModelMetadata()
        {
        }

        public MetrixGeometryType Type { get; set; }

        public string Text { get; set; }

        public double TextLength { get; set; }
    }

    public class MetrixModelGeometry : BaseEntity
    {
        public MetrixModelGeometry()
        {
        }

        public string Geometry { get; set; }

        public MetrixModelMetadata Metadata { get; set; }
    }

    public class MetrixModel : BaseEntity
    {
        public MetrixModel()
        {
        }

        /// <summary>
        /// Null when the JSON omits it, because the constructor creates no list.
        /// </summary>
        public List<MetrixModelGeometry> Model { get; set; }

        public int Revision { get; set; }

        public string ETag { get; set; }

        public string Crs { get; set; }
    }

    /// <summary>
    /// Carries only the revision and ETag, without the geometry list of MetrixModel.
    /// </summary>
    public class MetrixModelRevision : BaseEntity
    {
        public MetrixModelRevision()
        {
        }

        public int Revision { get; set; }

        public string ETag { get; set; }
    }

    /// <summary>
    /// A quantity for one item identified by its connected file id, optionally split along
    /// chainage.
    /// </summary>
    public class MetrixQuantity : BaseEntity
    {
        public MetrixQuantity()
        {
        }

        public EstimatedQuantityItem Item { get; set; }

        public double Quantity { get; set; }

        public ChainMasses Chainage { get; set; }
    }

    /// <summary>
    /// Running total for one measurement item in one file, tagged with contract, post,
    /// client-provided id and connected file id.
    /// </summary>
    public class MeasurementItemFileTotal
    {
        public MeasurementItemFileTotal()
        {
        }

        public string contractId { get; set; }

        public string postId { get; set; }

        public string clientProvidedId { get; set; }

        public string connectedFileId { get; set; }

        public double accumulatedQuantity { get; set; }

        public DateTime dateCreated { get; set; }

        public DateTime dateModified { get; set; }

        public string etag { get; set; }

        public string id { get; set; }
    }

    public class MeasurementItemsFileTotal
    {
        public MeasurementItemsFileTotal()
        {
        }

        public List<MeasurementItemFileTotal> measurementItems { get; set; }
    }

    public class ContractMeta: BaseEntity
    {
        public ContractMeta()
        {
        }

        public List<Contract> contracts { get; set; }
    }

    public class RelatedContract
    {
        public RelatedContract()
        {
        }

        public string Id { get; set; }

        public string Status { get; set; }
    }

    public class Contract : BaseEntity
    {
        public Contract()
        {
        }

        public string Name { get; set; }

        public string Number { get; set; }

        public string Prefix { get; set; }

        public string Standard { get; set; }

        public string Status { get; set; }

        public RelatedContract RelatedContract { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public PostNumberPlan PostNumberPlan { get; set; }

        public bool isDefault { get; set; }

        public string Type { get; set; }

        public List<Post> posts { get; set; }

        /// <summary>
        /// For example, Name "Road" with Number "12" gives "Road (12)"; a null Name leaves " (12)".
        /// </summary>
        public override string ToString()
        {
            return $"{Name} ({Number})";
        }
    }

    public class EstimatedQuantityItem
    {
        public EstimatedQuantityItem()
        {
        }

        public string ConnectedFileId { get; set; }
    }

    /// <summary>
    /// Distribution of a quantity along chainage: each entry in Masses pairs an integer Chain with
    /// a Mass, and an integer Resolution is carried alongside.
    /// </summary>
    public class ChainMasses
    {
        public ChainMasses()
        {
        }

        public List<ChainMass> Masses { get; set; }

        public int Resolution { get; set; }
    }

    public class ChainMass
    {
        public ChainMass()
        {
        }

        public int Chain { get; set; }

        public double Mass { get; set; }
    }

    /// <summary>
    /// Internal pair holding the same two file ids as MetrixCorrelation, but derived from
    /// BaseEntity so it also has an Id.
    /// </summary>
    internal class MetrixCorrelatedFilePair : BaseEntity
    {
        public MetrixCorrelatedFilePair()
        {
        }

        public string EstimatedConnectedFileId { get; set; }

        public string ActualConnectedFileId { get; set; }
    }

    public class MetrixFileInfo : BaseEntity
    {
        public MetrixFileInfo()
        {
        }

        public string ConnectedFileId { get; set; }

        public string ClientProvidedId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public MetrixFileType MetrixFileType { get; set; }

        public int Resolution { get; set; }
    }

    public class MetrixCorrelation
    {
        public MetrixCorrelation()
        {
        }

        public string ActualFileConnectedId { get; set; }

        public string EstimatedFileConnectedId { get; set; }
    }

    /// <summary>
    /// Bundles the file descriptions with the correlations that pair an actual file with an
    /// estimated one by connected file id.
    /// </summary>
    public class MetrixFilesAndCorrelations
    {
        public MetrixFilesAndCorrelations()
        {
        }

        public List<MetrixCorrelation> FilesCorrelations { get; set; }

        public List<MetrixFileInfo> Files { get; set; }
    }
}
