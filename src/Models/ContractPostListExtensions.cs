using System.Collections.Generic;
using System.Linq;
using TerProAdmModule.ApiModels;

namespace TerProAdmModule.Models
{
  /// <summary>
  /// Henter ut post/poster fra posttreets nodes som en list
  /// </summary>
  public static class ContractPostListExtensions
  {

    /// <summary>
    /// Hjelpemetode for GetContractPostNodes:
    /// Finner og returnerer en prosess uansett hvor mange nivåer den er nødt til å søke til
    /// Lager en ny node med prosesstreet under denne og returnerer denne
    /// </summary>
    private static ContractPostNode GetProcessContractPostNode(string process, ref List<ContractPostNode> nodes)
    {
      // Returns a copy of the first node whose process prefixes the search code and whose branch
      // holds it, with only the matching branch copied under it. ref moves the caller's level to
      // the children of the matched node.
      foreach (ContractPostNode node in nodes)
      {
        if (node.Process != null && process.StartsWith(node.Process))
        {
          //Ny node, kapittelet for prosessen skal være resultatet av denne søkingen:
          var output = new ContractPostNode()
          {
            ChapterTitle = node.ChapterTitle,
            CodeTitle = node.CodeTitle,
            PostNumberPartCode = node.PostNumberPartCode,
            PostNumberPartType = node.PostNumberPartType,
            Process = node.Process,
            Value = node.Value,
            Nodes = new List<ContractPostNode>()
          };
          //New node structure:
          nodes = node.Nodes;
          //Traverse this tree
          ContractPostNode deeper = GetProcessContractPostNode(process, ref nodes);
          if (deeper != null)
          {
            output.Nodes.Add(deeper);
          }
          //An ancestor whose branch lacks the process is no match: look on next node
          else if (process != node.Process)
          {
            continue;
          }
          return output;
        }
      }
      return null;
    }

    /// <summary>
    /// Hjelpemetode for GetContractPostList
    /// Finner og returnerer en prosess uansett hvor mange nivåer den er nødt til å søke til
    /// </summary>
    private static ContractPost GetProcessContractPost(string process, List<ContractPostNode> nodes)
    {
      for (int i = 0; i < nodes.Count; i++)
      {
        ContractPostNode node = nodes[i];
        //If this process node has the same process as the searching criteria, or is earlier in the process tree
        if (node.Process != null && process.StartsWith(node.Process))
        {
          //If this is the process we are searching for we have found it!!!
          if (process == node.Process)
          {
            return node.Value;
          }
          //If not: This is one of this processes parents - search for a child
          //Traverse this tree
          ContractPost deeper = GetProcessContractPost(process, node.Nodes);
          if (deeper != null)
          {
            return deeper;
          }
        }
        //Else: look on next node
      }
      return null;
    }

    /// <summary>
    /// Hjelpemetode for GetContractPostNodes
    /// Finner og returnerer et kapittel
    /// </summary>
    private static ContractPostNode GetChapterContractPostNode(PostNumberPart postNumberPart, ref List<ContractPostNode> nodes)
    {
      ContractPostNode node = nodes.FirstOrDefault(cpn => cpn.PostNumberPartType == postNumberPart.Type && cpn.PostNumberPartCode == postNumberPart.Code);
      //If we match this node
      if (node != null)
      {
        var cpn = new ContractPostNode();
        cpn.ChapterTitle = node.ChapterTitle;
        cpn.CodeTitle = node.CodeTitle;
        cpn.PostNumberPartCode = node.PostNumberPartCode;
        cpn.PostNumberPartType = node.PostNumberPartType;
        cpn.Process = node.Process;
        cpn.Value = node.Value;
        cpn.Nodes = new List<ContractPostNode>();
        //New node structure:
        nodes = node.Nodes;
        return cpn;
      }
      return null;
    }

    /// <summary>
    /// Hjelpemetode for FindContractPost
    /// </summary>
    private static ContractPostNode FindProcessContractPostNode(string process, List<ContractPostNode> nodes)
    {
      foreach (ContractPostNode node in nodes)
      {
        // Like GetProcessContractPost, a prefix match whose branch lacks the process gives way to
        // its siblings.
        if (node.Process != null && process.StartsWith(node.Process))
        {
          //If we want this very node, we have found it
          if (process == node.Process)
          {
            return node;
          }
          //If not: Go on searching in the tree functional model. 
          ContractPostNode found = FindProcessContractPostNode(process, node.Nodes);
          if (found != null)
            return found;
        }
      }
      return null;
    }

    /// <summary>
    /// Hjelpemetode for FindContractPost
    /// </summary>
    private static ContractPostNode FindChapterContractPostNode(PostNumberPart postNumberPart, List<ContractPostNode> nodes)
    {
      return nodes.FirstOrDefault(cpn => cpn.PostNumberPartType == postNumberPart.Type && cpn.PostNumberPartCode == postNumberPart.Code);
    }

    /// <summary>
    /// Find a Post from post number part definitions and their codes
    /// </summary>
    /// <param name="nodes"></param>
    /// <param name="postNumberPartDefinitions"></param>
    /// <param name="postNumberPartCodes"></param>
    /// <returns></returns>
    public static ContractPost FindContractPost(this List<ContractPostNode> nodes, List<PostNumberPartDefinition> postNumberPartDefinitions, string[] postNumberPartCodes)
    {
      // Definitions and codes are paired by index, so any difference in length returns null.
      if (postNumberPartDefinitions.Count != postNumberPartCodes.Length)
        return null;

      List<PostNumberPart> postNumberParts = new List<PostNumberPart>();
      for (int i = 0; i < postNumberPartDefinitions.Count; i++)
        postNumberParts.Add(new PostNumberPart() { Type = postNumberPartDefinitions[i].Type, Code = postNumberPartCodes[i] });
      return FindContractPost(nodes, postNumberParts.ToArray());
    }

    /// <summary>
    /// Find a Post by searching for parts from level to level
    /// </summary>
    public static ContractPost FindContractPost(this List<ContractPostNode> nodes, string process)
    {
      for (int i = 0; i < nodes.Count; i++)
      {
        ContractPostNode node = nodes[i];
        // Chapter nodes are searched recursively; a process node is searched from itself down.
        if (node.PostNumberPartType != PostNumberPartType.Process)
        {
          var cp = FindContractPost(node.Nodes, process);
          if (cp != null)
            return cp;
        }
        else
        {
          var cp = GetProcessContractPost(process, new List<ContractPostNode> { node });
          if (cp != null)
            return cp;
        }
      }
      return null;
    }

    /// <summary>
    /// Find a Post by searching for parts from level to level
    /// </summary>
    public static ContractPost FindContractPost(this List<ContractPostNode> nodes, PostNumberPart[] postNumberParts)
    {
      // Each part must match in turn, one level deeper than the last. The first part that fails
      // returns null.
      var searchNodes = nodes;
      ContractPostNode resultNode = null;
      //Loop through every part of the search criteria:
      foreach (PostNumberPart postNumberPart in postNumberParts)
      {
        if (postNumberPart.Type == PostNumberPartType.Process)
        {
          resultNode = FindProcessContractPostNode(postNumberPart.Code, searchNodes);
          if (resultNode == null)
            return null;
        }
        else
        {
          //search for chapter on the same level
          resultNode = FindChapterContractPostNode(postNumberPart, searchNodes);
          if (resultNode == null)
            return null;
        }
        searchNodes = resultNode.Nodes;
      }
      return resultNode?.Value;
    }

    /// <summary>
    /// Finner nodene til en post, specified by postnummerdefinisjon
    /// </summary>
    public static List<ContractPostNode> GetContractPostNodes(this List<ContractPostNode> nodes, List<PostNumberPart> postNumberParts)
    {
      // Builds a single-path copy of the matched branch. Any part that is not found gives an empty
      // list instead of a partial path.
      List<ContractPostNode> contractPostNodeList = new List<ContractPostNode>();
      List<ContractPostNode> tmpResultNodes = contractPostNodeList;
      List<ContractPostNode> localNodes = nodes;

      foreach (PostNumberPart numdef in postNumberParts)
      {
        if (numdef.Type == PostNumberPartType.Process)
        {
          // localNodes is advanced by the helper through ref, so the next part is searched below
          // this match.
          ContractPostNode node = GetProcessContractPostNode(numdef.Code, ref localNodes);
          if (node == null)
          {
            //Hvis kode ikke finnes
            return new List<ContractPostNode>();
          }
          tmpResultNodes.Add(node);
          //New level for searching, tmpResultNodes: below the deepest process of the copied path
          while (node.Nodes.Count > 0)
            node = node.Nodes[0];
          tmpResultNodes = node.Nodes;
        }
        else
        {
          ContractPostNode node = GetChapterContractPostNode(numdef, ref localNodes);
          if (node == null)
          {
            //Hvis kode ikke finnes
            return new List<ContractPostNode>();
          }
          tmpResultNodes.Add(node);
          //Level for søking finnes på nytt, tmpResultNodes
          tmpResultNodes = node.Nodes;
        }
      }
      return contractPostNodeList;
    }

    /// <summary>
    /// Traverse the tree defined for this class to find the Value posts from a list op post part criteria
    /// </summary>
    /// <param name="postNumberParts"></param>
    /// <param name="withDescriptionOnly">Only include posts with description: To search only for contract post elements</param>
    public static List<ContractPost> GetContractPostList(this List<ContractPostNode> nodes, List<PostNumberPart> postNumberParts, bool withDescriptionOnly = false)
    {
      var contractPostList = new List<ContractPost>();
      var contractPostNodes = GetContractPostNodes(nodes, postNumberParts);
      if (contractPostNodes.Count > 0)
      {
        // Walks the copied path by always taking the first child. Each node on the path is visited
        // once; nodes that carry no post are left out.
        for (var lnode = contractPostNodes[0];
          lnode != null;
          lnode = lnode.Nodes != null && lnode.Nodes.Count > 0 ? lnode.Nodes[0] : null)
        {
          if (lnode.Value != null && (!withDescriptionOnly || !string.IsNullOrEmpty(lnode.Value.Description)))
          {
            contractPostList.Add(lnode.Value);
          }
        }
      }
      return contractPostList;
    }
  }
}
