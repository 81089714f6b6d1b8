namespace TerProAdmModule
{
    /// <summary>
    /// Delegate that fires when the user has selected to view help using F1.
    /// If the listener has a help opportunity they should listen to this event and
    /// check if the helpKey is associated with it.
    /// </summary>
    /// <param name="helpKey">A key that identifies a specific context in the module that the user want's help on.</param>
    /// <returns>True if the call was handled, false if it was not handled or the
    /// module doesn't have custom handling of the specific help key.</returns>
    public delegate bool HelpAction(string helpKey);
}
