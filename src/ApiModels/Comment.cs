/*
 * Holds one comment's text, its author name and its creation time.
 */
using System;

namespace TerProAdmModule.ApiModels
{
    public class Comment
    {
        public string Text { get; set; }

        public string Author { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
