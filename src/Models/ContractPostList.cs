using System;
using System.Collections.Generic;
using System.Linq;
using TerProAdmModule.ApiModels;
using TerProAdmModule.Utils;

namespace TerProAdmModule.Models
{
  /// <summary>
  /// Builds a tree of contract posts: optional contract level, then chapter-type parts, then
  /// process codes nested by prefix. Posts with no number parts go under a "00" chapter node.
  /// </summary>
  public class ContractPostList
  {
    /// <summary>
    /// Make a node tree of contract posts
    /// </summary>
    /// <param name="posts">List of contract posts</param>
    /// <param name="mainContract">The main contract</param>
    /// <param name="type">Mandatory or suggested or all posts</param>
    /// <param name="contracts">All available contracts</param>
    /// <param name="searchCriteria">To only include posts wich matches search criteria</param>
    /// <param name="budgetContractId">To only include contracts related to this budget contract</param>
    /// <exception cref="ArgumentNullException"></exception>
    public ContractPostList(
      List<ContractPost> posts, 
      Contract mainContract, 
      string type, 
      List<Contract> contracts, 
      List<PostNumberPart> searchCriteria = null, 
      string budgetContractId = null)
    {
      if (posts == null)
        throw new ArgumentNullException("posts");

      _posts = posts;
      this.Nodes = new List<ContractPostNode>();

      // With no contract list, one tree is built straight into Nodes, filtered only by the main
      // contract (null means every contract) and by type.
      if (contracts == null)
      {
        //Vi bygger ut treet ved å filtrere per kontrakttype.
        //Hvis vi ikke behandler flere kontrakter, starter vi her og bygger hele treet.
        BuildTree(searchCriteria, mainContract, this.Nodes, type);
        return;
      }

      //Vi skal bygge treet per kontrakt og evt deres underliggende (filter på relatedTree = kontrakt)
      foreach (Contract contract in contracts)
      {
        //Hvis vi har satt opp budsjett, må alle underliggende kontrakter ha dette som relatedTree
        if (budgetContractId != null && 
          (contract.RelatedContract == null || contract.RelatedContract.Id != budgetContractId))
          continue;

        // Each contract gets a top node keyed by prefix plus number. It is added only if at least
        // one post landed under it, so empty contracts never show.
        ContractPostNode contractNode = new ContractPostNode()
        {
          PostNumberPartType = PostNumberPartType.None,
          PostNumberPartCode = string.Format("{0}{1}", contract.Prefix, contract.Number),
          CodeTitle = string.Format("{0}", contract.Name),
          Nodes = new List<ContractPostNode>()
        };
        BuildTree(searchCriteria, contract, contractNode.Nodes, type);

        if (contractNode.Nodes.Count > 0)
          this.Nodes.Add(contractNode);
      }
    }

    #region Private members

    private readonly List<ContractPost> _posts;

    /// <summary>
    /// Found lazily from the posts on the first new process parent, then cached for the life of
    /// this list.
    /// </summary>
    private ProcessCodeStandard _ProcessStandard = ProcessCodeStandard.Unknown;
    private readonly string UncategorizedPartCode = "00";

    private void BuildTree(List<PostNumberPart> searchCriteria, Contract contract, List<ContractPostNode> root, string type)
    {
      // A null contract gives a null id, which the filter below treats as "no contract filter".
      string contractId = contract?.Id;
      PostNumberPlan postNumberPlan = contract?.PostNumberPlan;

      //Fjern alle poster som har annen kontrakt
      IEnumerable<ContractPost> posts = _posts.Where(p => ValidPost(p, searchCriteria)
        && (p.ContractId == contractId || string.IsNullOrEmpty(contractId)) && (p.ContractType == type || string.IsNullOrEmpty(type)));

      foreach (ContractPost cp in posts)
      {
        //Nåværende nodes, det skal vi bruke til å finne eller lage ny level
        var nodes = root;

        //For poster som ikke har sammensatt prosesskode: Disse skal ikke i komponenttreet
        if (cp.PostNumberParts.Count == 0)
        {
          //Legg til et kapittel med 00
          nodes = GetOrCreateFictiveChapterNode(nodes);

          //Legg posten inn under kapittelet som ikke skal vises
          nodes.Add(new ContractPostNode { Value = cp });
          continue;
        }

        // Parts are walked in order. Each chapter part moves one level down, and a process part
        // ends the walk for that post because of the continue.
        for (int i = 0; i < cp.PostNumberParts.Count; i++)
        {
          PostNumberPart part = cp.PostNumberParts[i];

          //Bygg prosessnode som skal finnes i hele treet fra kapittelnode
          if (part.Type == PostNumberPartType.Process)
          {
            //Levelen til prosess kommer nå ALLTID på levelen før kapittelnode (som evt må finnes forfra)
            if (cp.PostNumberParts.Count == 1)
            {
              nodes = GetOrCreateFictiveChapterNode(nodes);
            }
            string process = part.Code;
            // The process node goes under the deepest existing process node whose code is a prefix
            // of this one, or under newly created prefix parents.
            nodes = FindLevelForProcessNode(nodes, root, process, cp);

            //Legg prosess inn og sett nå level til prosess.Nodes
            nodes.Add(new ContractPostNode
            {
              PostNumberPartType = part.Type,
              PostNumberPartCode = part.Code,
              Process = process,
              Value = cp
            });
            continue;
          }
          else
          {
            //Hvis vi har kapittel: finnes det allerede i dette nivået?
            //Ny nodes eller igjen previous hvis level i kontrakttreet fortsatt den samme?
            ContractPostNode node = nodes.FirstOrDefault(n => n.PostNumberPartType == part.Type && n.PostNumberPartCode == part.Code);
            if (node == null)
            {
              //Ny node, kapittelet for prosessen skal være resultatet av denne søkingen:
              node = new ContractPostNode()
              {
                PostNumberPartType = part.Type,
                PostNumberPartCode = part.Code,
                ChapterTitle = FindChapterTitle(root, cp),
                CodeTitle = postNumberPlan?.GetTitleFromCodes(part.Type, cp.PostNumberParts) ?? "",
                Nodes = new List<ContractPostNode>()
              };
              nodes.Add(node);
            }

            //Sett denne til posten
            if (i == cp.PostNumberParts.Count - 1)
            {
              node.Value = cp;
            }

            //Bytt til subnodes (neste ledd i posten)
            nodes = node.Nodes;
          }
        }
      }
    }

    #region For FindContractPost finner vi kapitelnode først

    //If post has no process codes: Add a ContractPostNode 00 chapter for the no-showing chapter post
    private List<ContractPostNode> GetOrCreateFictiveChapterNode(List<ContractPostNode> nodes)
    {
      // Returns the child list of the shared "00" chapter at this level, creating that chapter on
      // first use, so all partless posts end up together.
      ContractPostNode node = nodes.FirstOrDefault(n => n.PostNumberPartType == PostNumberPartType.None && n.PostNumberPartCode == UncategorizedPartCode);

      if (node == null)
      {
        node = new ContractPostNode()
        {
          PostNumberPartType = PostNumberPartType.None,
          PostNumberPartCode = UncategorizedPartCode,
          CodeTitle = Resources.Strings.PostsWithoutChapter,
          Nodes = new List<ContractPostNode>()
        };
        nodes.Add(node);
      }

      return node.Nodes;
    }

    #endregion

    /// <summary>
    /// Method for including ONLY contracts that match search criterias
    /// </summary>
    /// <param name="post"></param>
    /// <param name="searchCriteria"></param>
    /// <returns></returns>
    private bool ValidPost(ContractPost post, List<PostNumberPart> searchCriteria)
    {
      if (searchCriteria == null)
        return true;

      // The post must have exactly as many parts as the criteria. Chapter codes must be equal, and
      // a process code only needs to be a prefix of the searched code.
      if (post.PostNumberParts.Count != searchCriteria.Count)
        return false;

      for (int i = 0; i < post.PostNumberParts.Count; i++)
      {
        var partA = post.PostNumberParts[i];
        var partB = searchCriteria[i];

        if (partA.Type != partB.Type)
          return false;

        if (partA.Type == PostNumberPartType.Process)
        {
          // Example: a post with process "2" matches the criterion "24", but a post with "24" does
          // not match the criterion "2".
          if (!partB.Code.StartsWith(partA.Code))
            return false;
        }
        else if (partA.Code != partB.Code)
          return false;
      }

      return true;
    }

    /// <summary>
    /// Recursion stops at the first node whose process is a prefix, so the first match wins and
    /// sibling order matters.
    /// </summary>
    private List<ContractPostNode> FindLevelForProcessNode(List<ContractPostNode> currentnodes, List<ContractPostNode> root, string process, ContractPost post)
    {
      //Legges til der prosesskoden passer aller best i hele treet
      foreach (ContractPostNode node in currentnodes)
      {
        //Hvis denne begynner med samme prosesskode som noden
        if (node.Process != null && process.StartsWith(node.Process))
        {
          //Denne kan ligge under noden, søk videre med noden sine under-nodes
          return FindLevelForProcessNode(node.Nodes, root, process, post);
        }
      }
      //Vi kommer hit hvis alle komponentnodene har blitt sjekket og ingen er 'større' (matcher en større del av prosesskoden)
      //Lag komponentnodene samt evt deres forelderenode denne posten skal legges til i          
      //Legg dette inn i toppen av dette systemet, legg prosessen inn og åpne den
      ContractPostNode parent = CreateParentsForProcessNode(root, post, process);

      // Null when no chapter node was found or the process has a single character. The node is
      // then added at the current level.
      if (parent == null)
        return currentnodes;

      return parent.Nodes;
    }

    /// <summary>
    /// Create parental nodes for the process node
    /// </summary>
    /// <param name="root">Root for the node structure</param>
    /// <param name="process"></param>
    private ContractPostNode CreateParentsForProcessNode(List<ContractPostNode> root, ContractPost post, string process)
    {
      //Finn riktig kapittelnode å koble til
      ContractPostNode node = FindChapterNode(root, post);

      string chapterTitle = FindChapterTitle(root, post);
      string proc = "";
      ContractPostNode parent = null;

      if (node != null)
      {
        List<ContractPostNode> nodes = node.Nodes;

        // Creates one parent per digit-ending prefix of the process, excluding the full code.
        // Example: "241" gives parents "2" and "24". Non-digit characters only extend the prefix.
        foreach (char c in process)
        {
          proc += c;

          if (char.IsDigit(c))
          {
            //Selve prosessnoden legges ikke til her
            if (proc == process)
              break;

            //Hvis allerede eksisterende ledd, fortsett under denne:
            parent = nodes.FirstOrDefault(n => n.Process == proc);
            if (parent == null)
            {
              if (_ProcessStandard == ProcessCodeStandard.Unknown)
                _ProcessStandard = FindProcessStandardRevision();

              //Ny node
              parent = new ContractPostNode()
              {
                ChapterTitle = chapterTitle,
                CodeTitle = ProcessCodes.GetTitle(_ProcessStandard, proc),
                PostNumberPartCode = proc,
                PostNumberPartType = PostNumberPartType.Process,
                Process = proc,
                Nodes = new List<ContractPostNode>(),
                Value = null
              };

              //Lagre
              nodes.Add(parent);
            }

            //Ny forelder er parent i treet fra nå
            nodes = parent.Nodes;
          }
        }
      }
      return parent;
    }

    /// <summary>
    /// To find the correct standard revision from prosesskoderev2011
    /// </summary>
    private ProcessCodeStandard FindProcessStandardRevision()
    {
      foreach (var post in _posts)
      {
        foreach (var part in post.PostNumberParts)
        {
          // The standard is guessed from the first one-character process code, by comparing the
          // post title with each standard's title. Any mismatch, or no such code at all, falls
          // back to Prosess2012.
          if (part.Type == PostNumberPartType.Process && part.Code.Length == 1)
          {
            //En av postene har prosess med bare kun ETT siffer. Sjekk hvilken standard denne fins i, og bruk denne standarden
            if (post.Title == ProcessCodes.GetTitle(ProcessCodeStandard.Prosess2012, part.Code))
              return ProcessCodeStandard.Prosess2012;

            if (post.Title == ProcessCodes.GetTitle(ProcessCodeStandard.Prosess2007, part.Code))
              return ProcessCodeStandard.Prosess2007;

            if (post.Title == ProcessCodes.GetTitle(ProcessCodeStandard.Prosess2001, part.Code))
              return ProcessCodeStandard.Prosess2001;

            //Default for ukjent Prosesskodetittel
            return ProcessCodeStandard.Prosess2012;
          }
        }
      }
      //Default for ukjent Prosesskodetittel for alle posttitler vi har
      return ProcessCodeStandard.Prosess2012;
    }

    private string FindChapterTitle(List<ContractPostNode> nodes, ContractPost post)
    {
      //Default til ingen kapittel
      string result = "";
      // Joins the codes of matching chapter nodes with dots, for example "A.3". Parts not yet in
      // the tree are skipped, and the next part is still searched at the same level.
      foreach (PostNumberPart pnp in post.PostNumberParts)
      {
        if (pnp.Type == PostNumberPartType.Process)
        {
          break;
        }

        //Hvis vi har kapittel: finnes det allerede i det nivået vi er på?
        ContractPostNode chapter = nodes.FirstOrDefault(n => n.PostNumberPartType == pnp.Type && n.PostNumberPartCode == pnp.Code);
        if (chapter != null)
        {
          if (!string.IsNullOrEmpty(result))
            result += ".";
          result += chapter.PostNumberPartCode;
          nodes = chapter.Nodes;
        }
      }
      return result;
    }
    private ContractPostNode FindChapterNode(List<ContractPostNode> nodes, ContractPost post)
    {
      //Hvis postnr består kun av prosesskoden alene: skal bruke den "tomme"-noden
      if (post.PostNumberParts.Count == 1 && post.PostNumberParts[0].Type == PostNumberPartType.Process)
        return nodes.FirstOrDefault(n => n.PostNumberPartType == PostNumberPartType.None && n.PostNumberPartCode == UncategorizedPartCode);

      //Ellers, fortsett søkingen under det aller øverste nivået i postnummeret og i treet
      ContractPostNode result = null;
      foreach (PostNumberPart pnp in post.PostNumberParts)
      {
        if (pnp.Type == PostNumberPartType.Process)
        {
          break;
        }

        //Hvis vi har kapittel: finnes det allerede i dette nivået?
        result = nodes.FirstOrDefault(n => n.PostNumberPartType == pnp.Type && n.PostNumberPartCode == pnp.Code);
        if (result != null)
          nodes = result.Nodes;
      }
      return result;
    }

    #endregion

    /// <summary>
    /// Posts structured in a tree
    /// </summary>
    public List<ContractPostNode> Nodes { get; set; }
  }
}
