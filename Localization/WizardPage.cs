namespace Localization {
    using System.Windows.Forms;

    /// <summary>
    /// A page of the WizardForm that holds it.
    /// </summary>
    internal class WizardPage : UserControl
    {
        internal void GoToNextPage()
        {
            WizardForm wizard = (WizardForm)Parent;
            wizard.ShowPage(wizard.currentIndex + 1);
        }

        internal void GoToPreviousPage()
        {
            WizardForm wizard = (WizardForm)Parent;
            wizard.ShowPage(wizard.currentIndex - 1);
        }
    }
}
