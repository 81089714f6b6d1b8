namespace TerProAdmModule.ApiModels
{
    /// <summary>
    /// We use an intermediate model for the measurement comments
    /// instead of the regular Comment-model. This is because the
    /// Comment-model requires properties which the server sets/controls.
    /// Therefore the server will not accept the HTTP POST containing a Comment.
    /// </summary>
    internal class CommentModel
    {
        public CommentModel()
        {
        }

        /// <summary>
        /// Only the text is posted. Comment's Author and DateCreated are left to the server.
        /// </summary>
        public string Comment { get; set; }
    }
}
