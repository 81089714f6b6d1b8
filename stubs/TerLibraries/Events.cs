// Stand-in for the maker's notification event models (not served by any registry): the types that
// SignalRConnection and ProAdmWorkerClass name, with the members that code reads. The stand-in
// server sends them as well.
using System.Collections.Generic;

namespace Volue.Infrastructure.GeminiConnected.SignalR.Models.Identity
{
    public class DisconnectEvent { }

    public class PermissionProjectPair
    {
        public string ProjectId { get; set; }
        public string PermissionName { get; set; }
    }

    public class RoleProjectPair
    {
        public string ProjectId { get; set; }
        public string RoleName { get; set; }
    }

    public class RolesAddedEvent
    {
        public List<PermissionProjectPair> ProjectPermissionsAdded { get; set; } = new List<PermissionProjectPair>();
        public List<RoleProjectPair> ProjectRolesAdded { get; set; } = new List<RoleProjectPair>();
    }

    public class RolesRemovedEvent
    {
        public List<PermissionProjectPair> ProjectPermissionsRemoved { get; set; } = new List<PermissionProjectPair>();
        public List<RoleProjectPair> ProjectRolesRemoved { get; set; } = new List<RoleProjectPair>();
    }
}

namespace Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects
{
    public class ContractsAddedEvent { }
    public class ContractsRemovedEvent { }
    public class ContractsUpdatedEvent { }
    public class PostsAddedEvent { }
    public class PostsRemovedEvent { }
    public class PostsUpdatedEvent { }
    public class MetrixFileUpdatedEvent { }
}

namespace Volue.Infrastructure.GeminiConnected.SignalR.Models.TerrainSync
{
    public class FilesAddedToTagEvent { }
    public class FilesRemovedFromTagEvent { }
    public class FilesRenamedEvent { }
    public class FilesContentUpdatedEvent { }
    public class FilesLockedEvent { }
    public class FilesUnlockedEvent { }
    public class JobStatusChangedEvent { }
    public class WorkflowStatusChangedEvent { }
    public class FileMarkedAsImportedEvent { }
    public class ImportedFilesRenamedEvent { }
    public class ImportedFileDeletedEvent { }
    public class TagDeletedEvent { }
}
