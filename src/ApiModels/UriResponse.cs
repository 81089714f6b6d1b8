/*
 * Wraps a single Uri value under the lowercase property uri.
 */
using System;

namespace TerProAdmModule.ApiModels
{
    public class UriResponse
    {
        public UriResponse()
        {
        }

        public Uri uri { get; set; }
    }
}
