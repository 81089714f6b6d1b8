/*
 * Checks how ProAdmIntegration loads, numbers, filters and stores the contract posts of projects
 * p1, p2 and p3 of the test service. The tests change Visible directly on the post objects
 * returned and write that with SavePosts or SaveProject. Any test that hides a post shows it again
 * at its end, so later tests find the held posts as they were.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TerProAdmModule.ApiModels;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class PostTests
    {
        private readonly ProAdmWorkerClass _worker = TestService.SignIn();

        [Fact]
        public void AllPostsAreNumberedByContractAndKeepTheirVisibility()
        {
            var posts = ProAdmIntegration.GetAllPosts("p1", true, out int code);

            // The posts of p1's contracts come back as one list, numbered with their contract's
            // prefix and number.
            Assert.Equal(new[] { "K1_1", "K1_2", "K1_3", "K1_4", "K1_T2_15" }, posts.Select(p => p.PostNumber));
            // A missing title comes from the description, here RTF.
            Assert.Equal("Ditch work", posts[1].Title);
            Assert.Equal(5, ProAdmIntegration.GetPostCount("p1"));
            Assert.Equal("Main project", ProAdmIntegration.GetContractProject("p1", out code).Name);

            // Hides the first post, saves, and reads again; the hidden state survives the new read
            // and drops the post from the visible list.
            posts[0].Visible = false;
            ProAdmIntegration.SavePosts("p1", out code);
            posts = ProAdmIntegration.GetAllPosts("p1", true, out code);

            Assert.False(posts[0].Visible);
            Assert.DoesNotContain(ProAdmIntegration.GetVisiblePosts("p1", out code), p => p.Id == "k1-1");
            posts[0].Visible = true;
        }

        [Fact]
        public void AnAddendumWithoutABasePrefixOrRelatedContractIsNumberedWithoutThem()
        {
            var posts = ProAdmIntegration.GetAllPosts("p2", true, out _);

            // In p2 one post is numbered plainly "3", while the other posts keep their prefixes.
            Assert.Equal(new[] { "3", "A1_7", "L2_5" }, posts.Select(p => p.PostNumber));
        }

        [Fact]
        public void ContractsWithoutPrefixAreReportedAndLeftOut()
        {
            // Registered before the read: a message box that appears while GetAllPosts runs is
            // closed at once, and message.Result is set only if such a box was seen.
            var message = Ui.OnWindow(f => f.GetType().Name.Contains("MessageBox"), f => f.Close());

            var posts = ProAdmIntegration.GetAllPosts("p3", true, out _);

            Assert.NotNull(message.Result);
            Assert.Contains(posts, p => p.PostNumber == "B_1");
            // Post n-1, from the contract without a prefix, is missing, while posts of the other
            // contracts, such as B_1, remain.
            Assert.DoesNotContain(posts, p => p.Id == "n-1");
        }

        [Fact]
        public void ContractsAndPostsAreReadFromTheService()
        {
            Assert.Equal(3, ProAdmIntegration.GetContracts("p1", out _).contracts.Count);
            Assert.Equal(4, ProAdmIntegration.GetPostsMeta("p1", out _).First(c => c.Id == "c1").posts.Count);
            Assert.Equal(new[] { "k1-1", "k1-2", "k1-3", "k1-4" }, ProAdmIntegration.GetPosts("p1", "c1", out _).Select(p => p.Id));
        }

        [Fact]
        public void ANewPostIsWrittenToItsContract()
        {
            var post = new Post { PostNumber = "2", Title = "Written post", PostNumberParts = new List<PostNumberPart>() };

            // The post is written through ProjectsApi directly, and the read through
            // ProAdmIntegration.GetPosts must then show it.
            Post created = TestService.Api().NewPost(post, "p1", "c3", out int code);

            Assert.Equal(200, code);
            Assert.Equal(created.Id, ProAdmIntegration.GetPosts("p1", "c3", out _).Single(p => p.Title == "Written post").Id);
        }

        [Fact]
        public void SavedPostsLoadBackWithTheirVisibility()
        {
            var posts = ProAdmIntegration.GetAllPosts("p2", true, out int code);
            posts[1].Visible = false;
            ProAdmIntegration.SavePosts("p2", out code);
            posts[1].Visible = true;

            // LoadPosts reads the saved file back, so p2's second post is hidden again even though
            // it was shown in memory after the save.
            ProAdmIntegration.LoadPosts("p2", out code);

            Assert.True(File.Exists(ProAdmIntegration.GetPostDataFileName("p2")));
            Assert.Equal(new[] { "3", "L2_5" }, ProAdmIntegration.GetVisiblePosts("p2", out code).Select(p => p.PostNumber));
            // Shows the post again and saves, so p2's stored data is left as the test found it.
            ProAdmIntegration.GetAllPosts("p2", false, out code)[1].Visible = true;
            ProAdmIntegration.SaveProject("p2", out code);
        }
    }
}
