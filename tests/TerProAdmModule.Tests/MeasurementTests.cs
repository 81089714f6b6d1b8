/*
 * Exercises measurement proposals through ProAdmIntegration and the signed-in worker: reading and
 * filtering them, creating them with comments, approvals and attachments, deleting them,
 * summarizing them, caching their details and opening their pages. Propose creates a proposal of
 * quantity 4 on contract c1 of p1 for a given post, with the client id "ci-" plus the file id, so
 * deletion by file can match on both ids. Some tests post straight to the test service with
 * TestService.Post to act as another client, then check when the module sees the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TerProAdmModule.ApiModels;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class MeasurementTests
    {
        private readonly ProAdmWorkerClass _worker = TestService.SignIn();

        /// <summary>
        /// The returned Measurement carries the Id given by the service, which the tests use for
        /// later reads, comments and deletes.
        /// </summary>
        private static Measurement Propose(string postId, string fileId) => ProAdmIntegration.NewMeasurementProposal(
            new Measurement { Quantity = 4, Item = new MeasurementItemShort { Name = "New", ClientProvidedId = "ci-" + fileId, ConnectedFileId = fileId } },
            "p1", "c1", postId, out _);

        [Fact]
        public void ProposalsAreReadFilteredAndWrittenBack()
        {
            // Only ids starting with "m" are compared, so proposals that other tests create in p1
            // do not change the result.
            Assert.Equal(new[] { "m1" }, ProAdmIntegration.GetMeasurementProposals("p1", new List<ApprovalStatus> { ApprovalStatus.Proposed }, out int code)
                .Where(m => m.Id.StartsWith("m")).Select(m => m.Id));
            Assert.Equal(10, ProAdmIntegration.GetMeasurementProposalByID("p1", "c1", "k1-1", "m1", out code).Quantity);
            // The worker takes the status filter as its name, a string, unlike the ApprovalStatus
            // list given to GetMeasurementProposals.
            Assert.Equal(new[] { "m2" }, _worker.GetMeasurementsByPostId("p1", "k1-2", "QualityAssured", out code).Select(m => m.Id));

            Measurement created = Propose("k1-3", "f-9");
            ProAdmIntegration.NewMeasurementProposalComment(new Comment { Text = "Looks fine" }, "p1", "k1-3", created.Id, out code);
            ProAdmIntegration.NewMeasurementProposalApproval("QualityAssured", "p1", "k1-3", created.Id, out code);
            ProAdmIntegration.NewMeasurementProposalAttachment(new Attachment { Uri = "documentid:/d1/photo.jpg", DisplayName = "photo.jpg" }, "p1", "c1", "k1-3", created.Id, out code);

            Measurement read = ProAdmIntegration.GetMeasurementProposalByID("p1", "c1", "k1-3", created.Id, out code);
            // The comment was sent with text only, and it is read back with the signed-in user
            // filled in as its author.
            Assert.Equal(new[] { "Looks fine", TestService.User }, new[] { read.Comments.Single().Text, read.Comments.Single().Author });
            Assert.Equal(ApprovalStatus.QualityAssured, read.Status);
            Assert.Equal("photo.jpg", read.Attachments.Single().DisplayName);
        }

        [Fact]
        public void ProposalsAreDeletedOneByOneAndByFile()
        {
            Measurement first = Propose("k1-3", "f-8"), second = Propose("k1-3", "f-8");

            ProAdmIntegration.DeleteMeasurementProposal("p1", "c1", "k1-3", first.Id, out int code);
            // Reading a deleted proposal by id throws an exception whose message contains
            // NotFound, and does not return null.
            Assert.Contains("StatusCode=NotFound", Assert.ThrowsAny<Exception>(() => ProAdmIntegration.GetMeasurementProposalByID("p1", "c1", "k1-3", first.Id, out _)).Message);
            // Both proposals used file f-8, so after the first delete one still matches the file.
            Assert.True(_worker.AnyMeasurementsExistsForFileId("p1", "f-8", "ci-f-8", out code));

            // Deletes every proposal that matches both the file id and the client id.
            ProAdmIntegration.DeleteAllMeasurementsForFileId("p1", "f-8", "ci-f-8", out code);
            Assert.False(_worker.AnyMeasurementsExistsForFileId("p1", "f-8", "ci-f-8", out code));
        }

        [Fact]
        public void SummariesCountCommentsNewerThanTheGivenDate()
        {
            // Comments dated after this instant count as new: k1-1 has one new comment here and
            // none when the date moves six months later.
            var since = new DateTime(2025, 12, 31, 0, 0, 0, DateTimeKind.Utc);
            MeasurementsSummary summary = ProAdmIntegration.GetMeasurementProposalsSummaries("p1", ApprovalStatus.Proposed, since, out int code).Single(s => s.Id == "k1-1");
            Assert.Equal(new[] { 1, 1, 1 }, new[] { summary.ProposalCount, summary.CommentCount, summary.NewCommentsCount });

            summary = ProAdmIntegration.GetMeasurementProposalsSummaries("p1", ApprovalStatus.Proposed, since.AddMonths(6), out code).Single(s => s.Id == "k1-1");
            Assert.Equal(0, summary.NewCommentsCount);

            Assert.Contains(ProAdmIntegration.GetMeasurementItemsFileTotal("p1", out code),
                t => t.postId == "k1-2" && t.clientProvidedId == "ci-1" && t.connectedFileId == "f-1" && t.accumulatedQuantity == 5);
        }

        [Fact]
        public void DetailsComeFromTheCacheUntilInvalidatedOrOlderThan15Seconds()
        {
            Measurement created = Propose("k1-2", "f-7");
            // The first read fills the details cache, and the proposal has no comments yet.
            ProAdmIntegration.GetMeasurementProposalDetails("p1", created.Id, out bool hasComments, out _, out ApprovalStatus status, out int code);
            Assert.False(hasComments);

            // A comment posted straight to the service is not seen yet, because the details still
            // come from the cache.
            TestService.Post($"t1/projects/p1/posts/k1-2/measurements/{created.Id}/comments", "{\"comment\":\"From the web\"}");
            ProAdmIntegration.GetMeasurementProposalDetails("p1", created.Id, out hasComments, out _, out status, out code);
            Assert.False(hasComments);

            // Clearing the cache makes the next read fetch again, so the comment posted from the
            // web now shows.
            ProAdmIntegration.InvalidateMeasurementProposalsCache();
            ProAdmIntegration.GetMeasurementProposalDetails("p1", created.Id, out hasComments, out _, out status, out code);
            Assert.True(hasComments);

            TestService.Post($"t1/projects/p1/posts/k1-2/measurements/{created.Id}/approval", "{\"approvalStatus\":\"QualityAssured\"}");
            // Sleeping 16 seconds lets the cached details age enough for the approval posted to
            // the service to be read without clearing the cache first.
            Thread.Sleep(16000);
            ProAdmIntegration.GetMeasurementProposalDetails("p1", created.Id, out hasComments, out _, out status, out code);
            Assert.Equal(ApprovalStatus.QualityAssured, status);
        }

        [Fact]
        public void ProposalPagesAreNotOpenedWithoutAWebAddress()
        {
            // Opening the browser itself (Process.Start of the page address) fails under this
            // machine's Mono; see README.md.
            string vmp = Utils.TerSettings.VmpBaseUrl;
            // With an empty base address, ShowMeasurementProposals opens no page but still reports
            // code 200. The old address is put back right after the call so that other tests keep
            // it.
            Utils.TerSettings.VmpBaseUrl = "";
            ProAdmIntegration.ShowMeasurementProposals("p1", "c1", "k1-1", true, out int code);
            Utils.TerSettings.VmpBaseUrl = vmp;
            Assert.Equal(200, code);
        }
    }
}
