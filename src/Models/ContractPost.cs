/*
 * Data shapes for contract posts. ContractPost holds the fields of one post, and ContractPostNode
 * wraps a post in a tree node that carries a process, a post number part with its type and code,
 * chapter and code titles, and a list of child nodes.
 */
using System.Collections.Generic;
using TerProAdmModule.ApiModels;

namespace TerProAdmModule.Models
{
    public class ContractPostNode
    {
        public ContractPostNode()
        {
            // Children start as an empty list, so callers can add nodes without a null check.
            Nodes = new List<ContractPostNode>();
        }

        public ContractPost Value { get; set; }

        public string Process { get; set; }

        public PostNumberPartType PostNumberPartType { get; set; }

        public string PostNumberPartCode { get; set; }

        public string ChapterTitle { get; set; }

        public string CodeTitle { get; set; }

        public List<ContractPostNode> Nodes { get; set; }
    }

    public class ContractPost
    {
        public string Id { get; set; }

        public string PostNumber { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Unit { get; set; }
        
        public bool Visible { get; set; }

        public List<PostNumberPart> PostNumberParts { get; set; }

        public string ContractId { get; set; }

        public string Prefix { get; set; }

        public string ContractType { get; set; }

        public bool IsDefault { get; set; }
    }
}
