/*
 * Checks how ContractPostList turns a flat list of contract posts into a tree of ContractPostNode,
 * and how that tree is searched. Post gives each post a DisciplineChapter part "A" plus a Process
 * part when a process code is given; a post without one, such as "rigg", lands under a "00" node.
 * Process codes nest by prefix, so post "241" sits under a "24" node under the "2" node, and a
 * node with no post of its own has a null Value. FindContractPost and GetContractPostList walk the
 * tree either by a code string or by a list of post number parts.
 */
using System.Collections.Generic;
using System.Linq;
using TerProAdmModule.ApiModels;
using TerProAdmModule.Models;
using TerProAdmModule.Utils;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class PostTreeTests
    {
        /// <summary>
        /// The id is also used as the post number. Without a process the parts list stays empty,
        /// and such a post goes under the "00" node.
        /// </summary>
        private static ContractPost Post(string id, string contractId, string type, string title, string process = null, string description = null)
        {
            var parts = new List<PostNumberPart>();
            if (process != null)
            {
                parts.Add(new PostNumberPart { Type = PostNumberPartType.DisciplineChapter, Code = "A" });
                parts.Add(new PostNumberPart { Type = PostNumberPartType.Process, Code = process });
            }
            return new ContractPost { Id = id, ContractId = contractId, ContractType = type, Title = title, PostNumber = id, Description = description, PostNumberParts = parts };
        }

        /// <summary>
        /// The part-code plan names chapter A "Earthworks", and the chapter node takes that name as
        /// its CodeTitle.
        /// </summary>
        private static readonly Contract Budget = new Contract
        {
            Id = "c1", Type = "Budget", Prefix = "K", Number = "1", Name = "Main",
            PostNumberPlan = new PostNumberPlan { PartCodes = new List<PostNumberPartCode> { new PostNumberPartCode { Type = PostNumberPartType.DisciplineChapter, Code = "A", Name = "Earthworks" } } },
        };

        private static readonly List<ContractPost> Posts = new List<ContractPost>
        {
            Post("2", "c1", "Budget", "Sprenging og masseflytting", "2", "Blasting."),
            Post("241", "c1", "Budget", "Rensk", "241"),
            Post("31", "c1", "Budget", "Tunnel", "31", "Tunnel work."),
            Post("rigg", "c1", "Budget", "Rigg"),
            Post("t1", "c2", "Addition", "Extra", "26"),
            Post("u1", "c3", "Addition", "Other", "27"),
        };

        [Fact]
        public void TheBudgetTreeHasChaptersAndProcessesNestedByPrefix()
        {
            List<ContractPostNode> nodes = new ContractPostList(Posts, Budget, "Budget", null).Nodes;

            Assert.Equal(new[] { "A", "00" }, nodes.Select(n => n.PostNumberPartCode));
            ContractPostNode chapter = nodes[0];
            Assert.Equal("Earthworks", chapter.CodeTitle);
            // The chapter's top-level processes are "2" and "3": post 241 goes under "2", and post
            // 31 goes under a "3" node made for it.
            Assert.Equal(new[] { "2", "3" }, chapter.Nodes.Select(n => n.Process));
            // "24" has no post of its own; "3" takes its title from the process code table.
            Assert.Equal("241", chapter.Nodes[0].Nodes.Single(n => n.Process == "24").Nodes.Single().Value.Id);
            Assert.Equal("Tunneler og bergrom", chapter.Nodes[1].CodeTitle);
            Assert.Equal("31", chapter.Nodes[1].Nodes.Single().Value.Id);
            // rigg has no parts, so it is the single post under the "00" node.
            Assert.Equal("rigg", nodes[1].Nodes.Single().Value.Id);
        }

        [Fact]
        public void AdditionsAreGroupedUnderTheirContractsForABudgetContract()
        {
            var contracts = new List<Contract>
            {
                Budget,
                new Contract { Id = "c2", Type = "Addition", Prefix = "T", Number = "2", Name = "Extra works", RelatedContract = new RelatedContract { Id = "c1" } },
                new Contract { Id = "c3", Type = "Addition", Prefix = "U", Number = "3", Name = "Elsewhere", RelatedContract = new RelatedContract { Id = "c9" } },
            };

            // Only the addition related to c1, which is c2, forms a group, coded "T2" from its
            // prefix and number; c3 points at c9 and is left out.
            List<ContractPostNode> nodes = new ContractPostList(Posts, null, "Addition", contracts, null, "c1").Nodes;

            Assert.Equal("T2", nodes.Single().PostNumberPartCode);
            Assert.Equal("Extra works", nodes.Single().CodeTitle);
            // FindContractPost searches the group's subtree and finds t1 by its process code "26".
            Assert.Equal("t1", nodes.Single().Nodes.FindContractPost("26").Id);
        }

        [Fact]
        public void ASearchKeepsEachContractsPostsUnderItsOwnContract()
        {
            var contracts = new List<Contract> { Budget, new Contract { Id = "c2", Type = "Addition", Prefix = "T", Number = "2", Name = "Extra works" } };
            var criteria = new List<PostNumberPart> { new PostNumberPart { Type = PostNumberPartType.DisciplineChapter, Code = "A" }, new PostNumberPart { Type = PostNumberPartType.Process, Code = "26" } };

            // The search for A/26 builds one group per contract, K1 and T2, each with its own
            // chapter and "2" node.
            List<ContractPostNode> nodes = new ContractPostList(Posts, null, null, contracts, criteria).Nodes;

            Assert.Equal(new[] { "K1", "T2" }, nodes.Select(n => n.PostNumberPartCode));
            ContractPostNode budgetTwo = nodes[0].Nodes.Single().Nodes.Single(), extraTwo = nodes[1].Nodes.Single().Nodes.Single();
            // Under K1 the "2" node holds post 2 and has no children, because 241 does not match
            // the search; under T2 the "2" node has no post and holds t1 beneath it.
            Assert.Equal("2", budgetTwo.Value.Id);
            Assert.Empty(budgetTwo.Nodes);
            Assert.Null(extraTwo.Value);
            Assert.Equal("t1", extraTwo.Nodes.Single().Value.Id);
        }

        [Fact]
        public void PostsAreFoundAtEveryProcessLevel()
        {
            List<ContractPostNode> nodes = new ContractPostList(Posts, null, null, null).Nodes;
            ContractPost deep = Posts[1];

            // Looking up "2" returns the post object itself, and a lookup of 241 by its number or
            // by its parts reaches the same deep post.
            Assert.Same(Posts[0], nodes.FindContractPost("2"));
            Assert.Same(deep, nodes.FindContractPost("241"));
            Assert.Same(deep, nodes.FindContractPost(deep.PostNumberParts.ToArray()));

            // "26" lands beside post "2", under the "2" made for "25": the search passes the "2" post.
            var mixed = new List<ContractPost> { Post("25", "c1", "Budget", "Five", "25"), Post("2", "c1", "Budget", "Two", "2"), Post("26", "c1", "Budget", "Six", "26") };
            nodes = new ContractPostList(mixed, null, null, null).Nodes;
            Assert.Same(mixed[2], nodes.FindContractPost("26"));
            Assert.Same(mixed[2], nodes.FindContractPost(mixed[2].PostNumberParts.ToArray()));
            // The path runs through the "2" node made for "25", which holds no post, so only "26"
            // is listed.
            Assert.Equal(new[] { "26" }, nodes.GetContractPostList(mixed[2].PostNumberParts).Select(p => p.Id));
        }

        [Fact]
        public void APathListsOnlyThePostsOnIt()
        {
            List<ContractPostNode> nodes = new ContractPostList(Posts, null, null, null).Nodes;
            List<PostNumberPart> parts = Posts[1].PostNumberParts;

            // Lists every post on the path, from the "2" post down to 241; the "24" node between
            // them holds no post and adds nothing.
            Assert.Equal(new[] { "2", "241" }, nodes.GetContractPostList(parts).Select(p => p.Id));
            // With the second argument true, the result for the same path is only "2", without the
            // post at the end of the path.
            Assert.Equal(new[] { "2" }, nodes.GetContractPostList(parts, true).Select(p => p.Id));

            var absent = new List<PostNumberPart> { parts[0], new PostNumberPart { Type = PostNumberPartType.Process, Code = "2419" } };
            // A process code that has no node gives an empty list, not the part of the path that
            // was found.
            Assert.Empty(nodes.GetContractPostList(absent));

            // A part after a process is looked for, and listed, below the deepest process.
            nodes[0].Nodes[0].Nodes.Single(n => n.Process == "24").Nodes.Single().Nodes.Add(
                new ContractPostNode { PostNumberPartType = PostNumberPartType.DisciplineChapter, PostNumberPartCode = "B", Value = Posts[3] });
            var below = new List<PostNumberPart>(parts) { new PostNumberPart { Type = PostNumberPartType.DisciplineChapter, Code = "B" } };
            // The B node added under 241 extends the path, so rigg is listed after 2 and 241.
            Assert.Equal(new[] { "2", "241", "rigg" }, nodes.GetContractPostList(below).Select(p => p.Id));
        }

        [Fact]
        public void ATitleIsTheFirstLineOfAPlainOrRtfDescription()
        {
            // Blank and whitespace-only lines are skipped, and the first line with text is
            // trimmed.
            Assert.Equal("Site setup", ContractPostUtil.GetTitleFromDescription("\r\n  \n  Site setup \nmore"));
            // For RTF the header and control words are dropped, and the text up to \par becomes
            // the title.
            Assert.Equal("Ditch work", ContractPostUtil.GetTitleFromDescription(@"{\rtf1\ansi Ditch work\par Second line}"));
            // An empty description gives null instead of a title.
            Assert.Null(ContractPostUtil.GetTitleFromDescription(""));
        }
    }
}
