/*
 * Declares the modal dialog for editing a project's contract posts. Callers fill it through
 * Initialize and the Update methods, then show it with ShowDialog. They listen for its saved,
 * shown and help events and read the edited Posts and ProjectInfo back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TerProAdmModule.ApiModels;
using TerProAdmModule.Models;

namespace TerProAdmModule.Views
{
    public interface IContractPostsForm
    {
        event EventHandler ContractPostsSaved;

        event EventHandler FormShown;

        event EventHandler HelpShown;

        List<ContractPost> Posts { get; }

        Project ProjectInfo { get; }

        void Initialize(Project project, List<Contract> contracts, List<ContractPost> posts);

        void UpdateProjects(List<Project> projects);

        void UpdateContracts(List<Contract> contracts);

        void ClearStatusText();

        void SetStatusText(GetText getText);

        void BeginUpdate();

        void EndUpdate();

        DialogResult ShowDialog();
    }
}
