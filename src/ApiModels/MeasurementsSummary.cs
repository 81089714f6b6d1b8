/*
 * Flattens one post's quantity status for listing: its number, title and unit, contract and
 * accumulated quantities, counts of attachments, comments, new comments and proposals, and a
 * suspicious flag.
 */
namespace TerProAdmModule.ApiModels
{
    public class MeasurementsSummary
    {
        public string Id { get; set; }

        public double AccumulatedQuantity { get; set; }

        public int AttachmentCount { get; set; }

        public int CommentCount { get; set; }

        public double ContractQuantity { get; set; }

        public int NewCommentsCount { get; set; }

        public string PostNumber { get; set; }

        public int ProposalCount { get; set; }

        public double Quantity { get; set; }

        public bool Suspicious { get; set; }

        public string Title { get; set; }

        public string Unit { get; set; }
    }
}
