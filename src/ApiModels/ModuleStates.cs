/*
 * Maps each string key to an on/off state, with an inherited Id.
 */
using System.Collections.Generic;

namespace TerProAdmModule.ApiModels
{
    public class ModuleStates : BaseEntity
    {
        public Dictionary<string, bool> moduleStates { get; set; }
    }
}
