/*
 * Declares a modal username prompt that Initialize seeds with the last user name and that exposes
 * the entry through GivenUsername.
 */
using System.Windows.Forms;

namespace TerProAdmModule.Views
{
    public interface IUserPasswordForm
    {
        string GivenUsername { get; }

        DialogResult ShowDialog();

        void Initialize(string lastUserName);
    }
}
