internal static partial class Program
{
    // PENDING (issue 4): accounts, calendar and the player's card.
    internal sealed partial class LauncherWindow : Form
    {
        void OpenAccount(bool register) => throw new NotImplementedException();
        void OpenEventTimes() => throw new NotImplementedException();
        Task RefreshYou(bool force) => throw new NotImplementedException();
    }
}

internal static class AccountText
{
    internal static string Error(LauncherText words, AccountServiceException error) => error.Message;
}
