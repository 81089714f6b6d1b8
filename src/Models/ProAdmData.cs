using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using TerProAdmModule.ApiModels;

namespace TerProAdmModule.Models
{
  public class ProAdmData
  {
    public ProAdmData()
    {
      ContractPosts = new List<ContractPost>();
      ContractPostNodes = new List<ContractPostNode>();
    }

    /// <summary>
    /// Contracts is set only here and by the update methods, so after the parameterless constructor
    /// it stays null.
    /// </summary>
    public ProAdmData(Project project)
      : this()
    {
      Project = project;
      Contracts = new List<Contract>();
    }

    /// <summary>
    /// The node tree is rebuilt from the posts each time, so ContractPostNodes never holds nodes
    /// from an earlier post list.
    /// </summary>
    private void UpdateData(Project project, List<ContractPost> contractPosts)
    {
      Project = project;
      ContractPosts = contractPosts;
      UpdateContractPostNodes();
    }

    /// <summary>
    /// Oppdaterer kontrakt
    /// </summary>
    public void UpdateContractData(List<Contract> contracts)
    {
      Contracts = contracts;
    }

    /// <summary>
    /// Ved endring på kontraktpostene
    /// </summary>
    public void UpdateContractPostData(Project project, List<ContractPost> contractPosts)
    {
      UpdateData(project, contractPosts);
    }

    /// <summary>
    /// Oppdaterer kontraktpostene etter valgt prosjekt fra API (med default verdier for kontrakt, kontrakttype = obligatoriske og ingen filtering for kontrakt)
    /// </summary>
    public void UpdateContractPostNodes()
    {
      // All filters are null: every post of every contract and type goes into one tree with no
      // contract level.
      var contractPostList = new ContractPostList(ContractPosts, null, null, null, null, null);
      ContractPostNodes = contractPostList.Nodes;
    }

    /// <summary>
    /// Update for new project from API, set back to default settings - contract = budsjett, contract type = mandatory and remove contractpost filter
    /// </summary>
    public void UpdateProjectData(Project project)
    {
      // Clears the contracts and posts together and rebuilds an empty tree for the new project.
      Contracts = new List<Contract>();
      UpdateData(project, new List<ContractPost>());
    }

    /// <summary>
    /// API Project
    /// </summary>
    [JsonProperty]
    public Project Project { get; private set; }

    /// <summary>
    /// List of contracts for the project
    /// </summary>
    [JsonProperty]
    public List<Contract> Contracts { get; private set; }

    /// <summary>
    /// All contract posts for the project
    /// </summary>
    [JsonProperty]
    public List<ContractPost> ContractPosts { get; private set; }

    /// <summary>
    /// All Post nodes. This is a builded tree for the contract posts
    /// </summary>
    [JsonIgnore]
    public List<ContractPostNode> ContractPostNodes { get; private set; }
  }
}
