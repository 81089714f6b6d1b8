/*
 * Returns the text of a file embedded in the executing assembly under this class's namespace plus
 * ".Resources.", or null when no resource has that id.
 */
using System.IO;
using System.Reflection;

namespace TerProAdmModule.Utils
{
    class ResourceUtil
    {
        internal static string ReadEmbeddedTextResource(string filename)
        {
            // For example, "a.txt" is looked up as "TerProAdmModule.Utils.Resources.a.txt".
            string resourceId = typeof(ResourceUtil).Namespace + ".Resources." + filename;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceId))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            return null;
        }
    }
}
