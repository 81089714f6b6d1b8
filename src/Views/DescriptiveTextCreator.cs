namespace TerProAdmModule.Views
{
    /// <summary>
    /// Method signature for a method that supplies textual information.
    /// That text information is supposed to describe some part of the UI and
    /// is suitable for display in a tool-tip.
    /// </summary>
    /// <returns>The descriptive text to be used in the user interface.</returns>
    public delegate string GetText();
}
