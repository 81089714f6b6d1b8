/*
 * Defines the project entity and the enums that describe what a user may do. Project holds a name,
 * number, customer, timestamps, report due dates and a contract id. UserRole, UserPermission and
 * ApplicationModule list roles, individual permissions and application modules. All three enums
 * carry StringEnumConverter on the type, so JSON uses member names wherever they appear.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    public class Project : BaseEntity
    {
        public string Name { get; set; }

        public string ProjectNumber { get; set; }

        public string CustomerName { get; set; }

        /// <summary>
        /// Nullable, so an absent or null JSON value stays null instead of becoming
        /// DateTime.MinValue; check HasValue before use.
        /// </summary>
        public DateTime? DateCreated { get; set; }

        public DateTime? DateModified { get; set; }

        public List<ReportDueDate> ReportDueDates { get; set; }

        public string ContractId { get; set; }

        public override string ToString()
        {
            // For example, Name "Bridge" with Id "p1" gives "Bridge (p1)".
            return $"{Name} ({Id})";
        }
    }

    /// <summary>
    /// One named deadline in a project's ReportDueDates. DueDate is not nullable, so a missing
    /// value reads as DateTime.MinValue.
    /// </summary>
    public class ReportDueDate
    {
        public string Name { get; set; }

        public DateTime DueDate { get; set; }
    }

    /// <summary>
    /// Conversion is by name, so renaming a member changes the JSON text and stops old values from
    /// reading; reordering changes only the underlying numbers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UserRole
    {
        /// <summary>
        /// First member, value 0, so an unset UserRole equals OrganizationAdministrator.
        /// </summary>
        OrganizationAdministrator,
        ProjectsOwner,
        ProjectAdministrator,
        ProjectLeader,
        ContractEngineer,
        Surveyor,
        Foreman,
        FieldWorker,
        SurveyorManager,
        HseManager,
        ConstructionClient,
        Observer,
    }

    /// <summary>
    /// The list is flat: related rights such as reading and updating the same area are separate
    /// values, with no hierarchy between them in this code.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UserPermission
    {
        /// <summary>
        /// Value 0, so default(UserPermission), for example an unset field, compares equal to
        /// Owner.
        /// </summary>
        Owner,
        CreateOrganizationMembers,
        ReadOrganizationMembers,
        UpdateOrganizationMembers,
        UpdateOrganizationProperties,
        CreateProjectAdministrators,
        ReadProjectsAdministrators,
        UpdateProjectAdministrators,
        DeleteProjectAdministrators,
        ReadProjectMembers,
        UpdateProjectMembers,
        DeleteProjectMembers,
        CreateProjects,
        ReadProjects,
        UpdateProjects,
        DeleteProjects,
        CreateContracts,
        ReadContracts,
        UpdateContracts,
        DeleteContracts,
        CreatePosts,
        ReadPosts,
        UpdatePosts,
        DeletePosts,
        CreateMeasurementProposals,
        UpdateMeasurementProposals,
        CreateComments,
        ReadComments,
        CreateDocumentsReferences,
        ReadDocumentsReferences,
        UpdateDocumentsReferences,
        DeleteDocumentsReferences,
        UpdateMeasurementInvoice,
        CreateDocuments,
        ReadDocuments,
        UpdateDocuments,
        DeleteDocuments,
        ReadProjectConsumptionReport,
        ReadTenantConsumptionReport,
        CreateMeasurements,
        ReadMeasurements,
        UpdateMeasurements,
        DeleteMeasurements,
        UpdateMeasurementStatus,
        ReadMeasurementsSummaries,
        CreateFilesTags,
        UpdateFilesTags,
        InitializeFilesProject,
        DeleteFilesTags,
        ReadFilesTags,
        AddFiles,
        DeleteFiles,
        UpdateFiles,
        TagFiles,
        ReadJobs,
        LockFilesUnversioned,
        ForceUnlockFiles,
        DownloadFiles,
        ReadFileHistory,
        DownloadFileHistoricContent,
        CreateProjectInvitations,
        ModifyInternalEventCommunication,
        ReadInternalEventCommunication,
        ModifyExternalEventCommunication,
        ReadExternalEventCommunication,
        ManageInternalEventCommunication,
        SetRevisionAsCurrent,
        CreateQhseEvents,
        ReadQhseEvents,
        UpdateQhseEvents,
        SetQhseEventStatusToClosed,
        SetQhseEventStatusToQualityControlled,
        ReadQualityControlledQhseEvents,
        ReadDomains,
        CreateDomains,
        DeleteDomains,
        ReadExportFormats,
        ExportFiles,
        DeleteExportRules,
        ReadExportRules,
        ModifyExportRules,
        CreateExportRules,
        ReadMachineControlConnections,
        CreateMachineControlConnections,
        DeleteMachineControlConnections,
        ReadVisualizationToolsConnections,
        CreateVisualizationToolsConnections,
        DeleteVisualizationToolsConnections,
        ReadNvdbConnections,
        CreateNvdbConnections,
        DeleteNvdbConnections,
        ReadUnitTypes,
        ReadUnitLocations,
        CalculateProjectConsumptionReport,
        CalculateTenantConsumptionReport,
        ReadActiveProjectModules,
        ReadActiveOrganizationModules,
        UpdateActiveProjectModules,
        UpdateActiveOrganizationModules,
        UpdateModels,
        DeleteModels,
        ConvertTerrainProjects,
        AcceptElevatedMembershipRequests,
        DeleteElevatedMembershipRequests,
        ReadElevatedMembershipRequests,
        /// <summary>
        /// Each level is its own member for accepting, reading and deleting, and no ordering
        /// between levels is enforced here.
        /// </summary>
        AcceptOrganizationAdministratorMembershipRequestsLevel1,
        AcceptOrganizationAdministratorMembershipRequestsLevel2,
        AcceptOrganizationAdministratorMembershipRequestsLevel3,
        ReadOrganizationAdministratorMembershipRequestsLevel1,
        ReadOrganizationAdministratorMembershipRequestsLevel2,
        ReadOrganizationAdministratorMembershipRequestsLevel3,
        DeleteOrganizationAdministratorMembershipRequestsLevel1,
        DeleteOrganizationAdministratorMembershipRequestsLevel2,
        DeleteOrganizationAdministratorMembershipRequestsLevel3,
        CreateOrganizationAdministratorMembershipRequests,
        UpdateMapServiceCredentials,
        DeleteMapServiceCredentials,
        UpdateUserListSetting,
        UpdateModelGroupings,
        ReadOrganizationMembersWithGlobalRoles,
        ReadGlobalUnitTypes,
        CreateGlobalDomains,
        ReadGlobalDomains,
        DeleteGlobalDomains,
        ReadGlobalExportRules,
        ModifyGlobalExportRules,
        CreateGlobalExportRules,
        DeleteGlobalExportRules,
        ExportVisualizationToolsFiles,
        ReadVisualizationToolsExportJournalEntries,
        ReadMachineControlExportJournalEntries,
        /// <summary>
        /// Members appended after this one leave every earlier numeric value unchanged; inserting
        /// in the middle shifts all later values.
        /// </summary>
        RestoreFiles,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApplicationModule
    {
        /// <summary>
        /// Value 0, and so the default of an unset ApplicationModule.
        /// </summary>
        Events,
        Qhse,
        Quantities,
        MachineControl,
        GeminiSync,
        Metrix,
    }
}
