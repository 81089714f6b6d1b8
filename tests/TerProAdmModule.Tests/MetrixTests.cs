/*
 * Tests Metrix data through ProAdmIntegration: file info and correlations between files, the
 * per-project cache of file info and how hub events clear it, estimated and actual quantities, and
 * the revisions stored with models and geometries. xUnit builds a new instance for each test, and
 * its field initializer signs in first. FileInfo builds the file info that the write tests send;
 * only the file type varies between calls. Quantities and models are created, read back and then
 * deleted by file or id in the same test, so each test removes what it made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TerProAdmModule.ApiModels;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class MetrixTests
    {
        private readonly ProAdmWorkerClass _worker = TestService.SignIn();

        private static MetrixFileInfo FileInfo(MetrixFileType type) => new MetrixFileInfo { MetrixFileType = type, ClientProvidedId = "cp", Resolution = 5 };

        [Fact]
        public void FilesAndCorrelationsAreWrittenAndRead()
        {
            // Two files of p2 are given info first, so that the correlation set next joins an
            // estimated file to an actual one.
            ProAdmIntegration.SetMetrixFileInfo("p2", "mf-1", FileInfo(MetrixFileType.Estimated), out int code);
            ProAdmIntegration.SetMetrixFileInfo("p2", "mf-2", FileInfo(MetrixFileType.Actual), out code);
            ProAdmIntegration.SetMetrixCorrelatedFiles("p2", "mf-1", "mf-2", out code);

            Assert.Equal(MetrixFileType.Estimated, ProAdmIntegration.GetMetrixFileInfo("p2", "part", "mf-1", out code).MetrixFileType);
            // Looking the correlation up from mf-2, the second file of the pair, returns mf-1.
            Assert.Equal("mf-1", ProAdmIntegration.GetMetrixCorrelatedFileId("p2", "part", "mf-2", out code));
            Assert.Single(ProAdmIntegration.GetMetrixCorrelations("p2", "part", out code));

            // Deleting by mf-1 removes the only correlation of p2, so the list read next is empty.
            ProAdmIntegration.DeleteMetrixCorrelatedFiles("p2", "mf-1", out code);
            Assert.Empty(ProAdmIntegration.GetMetrixCorrelations("p2", "part", out code));
        }

        [Fact]
        public void TheCacheAnswersOnlyForItsOwnProject()
        {
            // mf-data has info in p1, but the same file id under p3 gives null, so a cached entry
            // answers only for its own project.
            Assert.NotNull(ProAdmIntegration.GetMetrixFileInfo("p1", "part", "mf-data", out int code));
            Assert.Null(ProAdmIntegration.GetMetrixFileInfo("p3", "part", "mf-data", out code));
        }

        [Fact]
        public void AMetrixEventFromAnotherClientClearsTheCache()
        {
            // Opens p1 for this test; CloseProject at the end closes it again, so later tests
            // start with no open project.
            ProAdmIntegration.SetProject("p1");
            // A file the module has not seen yet first reads as null.
            Assert.Null(ProAdmIntegration.GetMetrixFileInfo("p1", "part", "mf-web", out int code));

            // A PUT straight to the service acts as another client writing file info for mf-web.
            TestService.Post("t1/projects/p1/files/mf-web", "{\"metrixFileType\":\"Actual\"}", "PUT");

            // The event arrives asynchronously, so the test polls with WaitFor until the info can
            // be read, instead of reading only once.
            Assert.True(TestService.WaitFor(() => ProAdmIntegration.GetMetrixFileInfo("p1", "part", "mf-web", out _) != null));
            ProAdmIntegration.CloseProject();
        }

        [Fact]
        public void QuantitiesAreCreatedListedAndDeletedByFile()
        {
            // Local helper that sets only the quantity and the connected file id; the other fields
            // are left at their defaults.
            Measurement Quantity(string fileId, double quantity) => new Measurement { Quantity = quantity, Item = new MeasurementItemShort { ConnectedFileId = fileId } };

            Measurement estimated = ProAdmIntegration.NewEstimatedQuantity("p1", "c1", "k1-1", Quantity("ef-1", 3), out int code);
            Assert.Contains(ProAdmIntegration.GetEstimatedQuantities("p1", out code), q => q.Id == estimated.Id && q.Quantity == 3);
            // Deleting by file id ef-1 removes the estimated quantity made for that file.
            ProAdmIntegration.DeleteEstimatedQuantities("p1", "ef-1", out code);
            Assert.DoesNotContain(ProAdmIntegration.GetEstimatedQuantities("p1", out code), q => q.Id == estimated.Id);

            Measurement actual = ProAdmIntegration.NewActualQuantity("p1", "c1", "k1-1", Quantity("af-1", 7), out code);
            Assert.Contains(ProAdmIntegration.GetActualQuantities("p1", out code), q => q.Id == actual.Id);
            // The new actual quantity on file af-1 has exactly one history entry, with quantity 7.
            HistoricalQuantity history = ProAdmIntegration.GetActualHistoricalQuantities("p1", "c1", "k1-1", "af-1", out code).Single();
            Assert.Equal(7, history.Quantity);
            // The history entry is deleted by its own id, and the actual quantity itself stays
            // until DeleteActualQuantities removes it by file.
            ProAdmIntegration.DeleteActualHistoricalQuantity("p1", "c1", "k1-1", history.Id, out code);
            Assert.Empty(ProAdmIntegration.GetActualHistoricalQuantities("p1", "c1", "k1-1", "af-1", out code));
            ProAdmIntegration.DeleteActualQuantities("p1", "af-1", out code);
            Assert.DoesNotContain(ProAdmIntegration.GetActualQuantities("p1", out code), q => q.Id == actual.Id);
        }

        [Fact]
        public void ModelsAndGeometriesKeepTheirRevision()
        {
            var model = new List<MetrixModelGeometry> { new MetrixModelGeometry { Geometry = "LINESTRING (0 0, 1 1)", Metadata = new MetrixModelMetadata { Type = MetrixGeometryType.line } } };

            ProAdmIntegration.PutMetrixModel(model, "p1", "mf-9", 3, "etag-3", 25832, out int code);
            ProAdmIntegration.PutEstimatedQuantityGeometry(model, "p1", "c1", "k1-1", "eq-1", 4, "etag-4", 25832, out code);
            ProAdmIntegration.PutActualQuantityGeometry(model, "p1", "c1", "k1-1", "aq-1", 5, "etag-5", 25832, out code);

            MetrixModelRevision revision = ProAdmIntegration.GetMetrixModelRevision("p1", "mf-9", out code);
            // The revision and ETag passed to PutMetrixModel are read back unchanged, and the two
            // geometry revisions below are read back the same way.
            Assert.Equal(new object[] { 3, "etag-3" }, new object[] { revision.Revision, revision.ETag });
            Assert.Equal(4, ProAdmIntegration.GetEstimatedQuantityGeometryRevision("p1", "c1", "k1-1", "eq-1", out code).Revision);
            Assert.Equal(5, ProAdmIntegration.GetActualQuantityGeometryRevision("p1", "c1", "k1-1", "aq-1", out code).Revision);

            ProAdmIntegration.DeleteMetrixModel("p1", "mf-9", out code);
            // Once the model is deleted, reading its revision throws an exception whose message
            // contains NotFound.
            Assert.Contains("StatusCode=NotFound", Assert.ThrowsAny<Exception>(() => ProAdmIntegration.GetMetrixModelRevision("p1", "mf-9", out _)).Message);
        }
    }
}
