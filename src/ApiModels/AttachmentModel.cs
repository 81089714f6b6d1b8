/*
 * Internal counterpart of Attachment with the same text fields except OwnerUniqueId, and with
 * displayName spelled in lowercase.
 */
namespace TerProAdmModule.ApiModels
{
    internal class AttachmentModel
    {
        public AttachmentModel()
        {
        }

        public string Id { get; set; }

        public string Uri { get; set; }

        public string Note { get; set; }

        public string Chainage { get; set; }

        public string displayName { get; set; }
    }
}
