/*
 * Holds an approval status as plain text, not as the ApprovalStatus enum.
 */
namespace TerProAdmModule.ApiModels
{
    internal class ApprovalModel
    {
        public ApprovalModel()
        {
        }

        public string ApprovalStatus { get; set; }
    }
}
