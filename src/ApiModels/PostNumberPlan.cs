/*
 * Models a contract's post number plan: rule definitions for each number part, plus a tree of
 * known part codes with names. GetTitleFromCodes walks that tree along a post's PostNumberParts to
 * find the display name for one part type. When the tree gives no answer, it falls back to the raw
 * code taken from the parts themselves.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PostNumberPartType
    {
        None,
        DisciplineChapter,
        BuildingPart,
        MainSerialNumber,
        SubSerialNumber,
        MainGroup,
        SubGroup,
        Place,
        Element,
        Process,
        RequisitionId,
        Type1,
        Type2,
        Type3,
        Type4,
        Type5,
        Type6,
    }

    public class PostNumberPart
    {
        public PostNumberPart()
        {
        }

        public PostNumberPartType Type { get; set; }

        public string Code { get; set; }
    }

    public class PostNumberPartCode
    {
        public PostNumberPartCode()
        {
        }

        public PostNumberPartType Type { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Child codes one level deeper; GetTitleFromCodes descends into this list after each
        /// matched part.
        /// </summary>
        public List<PostNumberPartCode> PostPartCodes { get; set; }
    }

    public class PostNumberPartDefinition
    {
        public PostNumberPartDefinition()
        {
        }

        public PostNumberPartType Type { get; set; }

        public string Name { get; set; }

        public bool Numeric { get; set; }

        public int MinLength { get; set; }

        public int MaxLength { get; set; }

        public string IllegalCharacters { get; set; }

        public string SeparatorBefore { get; set; }

        public string SeparatorAfter { get; set; }
    }

    public class PostNumberPlan
    {
        /// <summary>
        /// Both lists start empty, so a new plan can be searched at once; an explicit JSON null can
        /// still replace them.
        /// </summary>
        public PostNumberPlan()
        {
            this.Parts = new List<PostNumberPartDefinition>();
            this.PartCodes = new List<PostNumberPartCode>();
        }

        public List<PostNumberPartDefinition> Parts { get; set; }

        public List<PostNumberPartCode> PartCodes { get; set; }

        /// <summary>
        /// Matches each part in order against the current tree level by Type and Code. A match of
        /// targetType returns its Name; any other match moves the search to that code's children.
        /// Example: parts MainGroup "1" and SubGroup "12" with target SubGroup match "1" at the
        /// root, descend, then match "12" and return its Name. If "12" is missing from the
        /// children, the fallback returns "12".
        /// </summary>
        public string GetTitleFromCodes(PostNumberPartType targetType, List<PostNumberPart> postNumberParts)
        {
            if (postNumberParts == null)
            {
                return "";
            }

            if (PartCodes == null)
            {
                return TitleFromPostNumberPart(targetType, postNumberParts);
            }

            var currentPartCode = PartCodes;
            foreach (var part in postNumberParts)
            {
                if (currentPartCode == null)
                {
                    return TitleFromPostNumberPart(targetType, postNumberParts);
                }

                // Codes compare with ordinal, case-sensitive equality, and among duplicates the
                // first listed entry wins.
                var code = currentPartCode.FirstOrDefault(pc => pc.Type == part.Type && pc.Code == part.Code);
                if (code == null)
                {
                    return TitleFromPostNumberPart(targetType, postNumberParts);
                }

                if (code.Type == targetType)
                {
                    return code.Name;
                }

                currentPartCode = code.PostPartCodes;
            }

            return TitleFromPostNumberPart(targetType, postNumberParts);
        }

        /// <summary>
        /// Returns the Code of the first part whose Type equals targetType, or an empty string when
        /// none does.
        /// </summary>
        private string TitleFromPostNumberPart(PostNumberPartType targetType, List<PostNumberPart> postNumberParts)
        {
            foreach (PostNumberPart postNumberPart in postNumberParts)
            {
                if (postNumberPart.Type == targetType)
                {
                    return postNumberPart.Code;
                }
            }

            return "";
        }
    }
}
