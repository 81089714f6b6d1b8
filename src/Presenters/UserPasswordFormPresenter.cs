/*
 * Shows the user name dialog, prefilled with the last user name, and exposes what was entered as
 * GivenUsername.
 */
using System;
using System.Windows.Forms;

namespace TerProAdmModule.Presenters
{
    using TerProAdmModule.Views;

    public class UserPasswordFormPresenter
    {
        private readonly IUserPasswordForm _view;

        public string GivenUsername { get; private set; }

        public UserPasswordFormPresenter(IUserPasswordForm view, string lastUsername)
        {
            _view = view;
            _view.Initialize(lastUsername);
        }

        public DialogResult StartUi()
        {
            var res = DialogResult.None;
            try
            {
                res = _view.ShowDialog();
                // GivenUsername is copied whatever the result, Cancel included; if ShowDialog
                // throws, it stays unset.
                GivenUsername = _view.GivenUsername;
                return res;
            }
            catch (Exception ex)
            {
                TerLogger.Logger.Error("User name dialog failed: " + ex.Message, ex);
            }
            return res;
        }
    }
}
