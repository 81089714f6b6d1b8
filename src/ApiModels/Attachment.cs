/*
 * Describes one attached file, as listed in Measurement.Attachments: its id, Uri, chainage and
 * note as text, display name and owner id.
 */
namespace TerProAdmModule.ApiModels
{
    public class Attachment
    {
        public string Id { get; set; }

        public string Uri { get; set; }

        public string Chainage { get; set; }

        public string Note { get; set; }

        public string DisplayName { get; set; }

        public string OwnerUniqueId { get; set; }

        public Attachment()
        {
        }
    }
}
