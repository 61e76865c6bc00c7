namespace belmetra_base
{
    /// <summary>
    /// Shared between the client's start-up and its window.
    /// </summary>
    public class BelmetraIpc
    {
        /// <summary>
        /// Whether the main window opens the setup wizard or the search page.
        /// </summary>
        public enum WizardMode
        {
            Wizard,
            SearchWindow
        }
    }
}
